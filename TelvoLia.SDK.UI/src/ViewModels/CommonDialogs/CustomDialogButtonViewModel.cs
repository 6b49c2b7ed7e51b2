/*
 * Wraps one CustomDialogButton for binding in a dialog and chooses its style when constructed:
 * default buttons get the accent style and all others get the plain style.
 */
using System.Windows;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.SDK.UI.ViewModels.CommonDialogs;

public class CustomDialogButtonViewModel: AbstractViewModel, ICustomDialogButtonViewModel {
  public CustomDialogButtonViewModel(IEventBus         eventBus,
                                     CustomDialogButton customDialogButton,
                                     Style              defaultButtonStyle,
                                     Style              accentButtonStyle
                                    ) :
    base(eventBus) {
    CustomDialogButton = customDialogButton;
    // Style has only a getter, so this choice is made once, and later changes to IsDefault do not
    // update it.
    Style              = CustomDialogButton.IsDefault ? accentButtonStyle : defaultButtonStyle;
  }

  public CustomDialogButton CustomDialogButton { get; }
  public Style              Style              { get; }
}
