/*
 * Builds CustomDialogButton values whose labels come from the shared resource handler on
 * AbstractViewModel, looked up by resource key when each method is called. GetCustomButton takes
 * any key. The other methods pair a fixed key with default kind and default flags: Ok, Yes and
 * Save are positive and default, Cancel is neutral and not default, and No and Discard are
 * negative and not default. Callers may override kind and flag on any of them.
 */
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.UI.ViewModels.CommonDialogs;

public static class CustomDialogButtonExtensions {
  /// <summary>
  /// Both optional arguments default to a positive default button, so a custom secondary button
  /// needs explicit kind and isDefault values.
  /// </summary>
  public static CustomDialogButton GetCustomButton(string labelKey, CustomDialogButtonKind kind = CustomDialogButtonKind.POSITIVE, bool isDefault = true) {
    var label = AbstractViewModel.ResourceHandler.GetResource<string>(labelKey);
    return new CustomDialogButton(kind, label, isDefault);
  }

  public static CustomDialogButton GetOkButton(CustomDialogButtonKind kind = CustomDialogButtonKind.POSITIVE, bool isDefault = true) {
    var label = AbstractViewModel.ResourceHandler.GetResource<string>("CustomDialog.OkButtonLabel");
    return new CustomDialogButton(kind, label, isDefault);
  }
  /// <summary>
  /// Because Cancel is not default, the pair GetOkButton() and GetCancelButton() yields exactly one
  /// default button, which gets the accent style in CustomDialogButtonViewModel.
  /// </summary>
  public static CustomDialogButton GetCancelButton(CustomDialogButtonKind kind = CustomDialogButtonKind.NEUTRAL, bool isDefault = false) {
    var label = AbstractViewModel.ResourceHandler.GetResource<string>("CustomDialog.CancelButtonLabel");
    return new CustomDialogButton(kind, label, isDefault);
  }

  public static CustomDialogButton GetYesButton(CustomDialogButtonKind kind = CustomDialogButtonKind.POSITIVE, bool isDefault = true) {
    var label = AbstractViewModel.ResourceHandler.GetResource<string>("CustomDialog.YesButtonLabel");
    return new CustomDialogButton(kind, label, isDefault);
  }
  /// <summary>
  /// No and Discard share the negative kind, so onButtonPressed in CustomDialogViewModel cannot
  /// tell them apart by kind alone.
  /// </summary>
  public static CustomDialogButton GetNoButton(CustomDialogButtonKind kind = CustomDialogButtonKind.NEGATIVE, bool isDefault = false) {
    var label = AbstractViewModel.ResourceHandler.GetResource<string>("CustomDialog.NoButtonLabel");
    return new CustomDialogButton(kind, label, isDefault);
  }

  public static CustomDialogButton GetSaveButton(CustomDialogButtonKind kind = CustomDialogButtonKind.POSITIVE, bool isDefault = true) {
    var label = AbstractViewModel.ResourceHandler.GetResource<string>("CustomDialog.SaveButtonLabel");
    return new CustomDialogButton(kind, label, isDefault);
  }
  public static CustomDialogButton GetDiscardButton(CustomDialogButtonKind kind = CustomDialogButtonKind.NEGATIVE, bool isDefault = false) {
    var label = AbstractViewModel.ResourceHandler.GetResource<string>("CustomDialog.DiscardButtonLabel");
    return new CustomDialogButton(kind, label, isDefault);
  }
}
