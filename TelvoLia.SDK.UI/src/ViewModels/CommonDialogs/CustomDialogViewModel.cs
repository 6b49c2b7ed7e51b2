/*
 * Turns a CustomDialogRequest into dialog state for binding. Each requested button becomes a
 * button view model with the given styles, and one command reports the pressed button's kind to
 * the onButtonPressed callback. Layout values depend only on the number of buttons. With one
 * button there are 2 columns starting at column 1, a 272-wide panel and 134-wide buttons. With two
 * buttons there are 2 columns from column 0 with the same widths. With three or more there are 3
 * columns from column 0, a 302-wide panel and 98-wide buttons.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.UI.Commands;

namespace TelvoLia.SDK.UI.ViewModels.CommonDialogs;

public class CustomDialogViewModel: AbstractViewModel, ICustomDialogViewModel {
  private readonly CustomDialogRequest _customDialogRequest;

  public CustomDialogViewModel(IEventBus                                                                     eventBus,
                               CustomDialogRequest                                                           customDialogRequest,
                               Func<CustomDialogButtonKind, Task>                                            onButtonPressed,
                               Style                                                                         defaultButtonStyle,
                               Style                                                                         accentButtonStyle
                              ) :
    base(eventBus) {
    _customDialogRequest = customDialogRequest;
    // ToArray builds the view models once in request order, so Buttons keeps their order and
    // identity across reads.
    Buttons              = customDialogRequest.Buttons.Select(a => new CustomDialogButtonViewModel(EventBus, a, defaultButtonStyle, accentButtonStyle)).ToArray();

    ButtonPressedCommand = new ParameteredRelayCommand<ICustomDialogViewModel, ICustomDialogButtonViewModel>(delegate(ICustomDialogButtonViewModel args) {
                                                                             // Only the button kind reaches the callback. The
                                                                             // returned Task is not awaited here, and a null
                                                                             // callback makes a press do nothing.
                                                                             onButtonPressed?.Invoke(args.CustomDialogButton.Kind);
                                                                           }, this, UICommands.CustomDialogButtonPressed
                                                                          );
  }

  /// <inheritdoc />
  public ICommand ButtonPressedCommand { get; set; }

  /// <inheritdoc />
  public CustomDialogRequest CustomDialogRequest => _customDialogRequest;

  /// <inheritdoc />
  public ICustomDialogButtonViewModel[] Buttons { get; }

  /// <inheritdoc />
  public int ColumnsCount => CustomDialogRequest.Buttons.Length <= 2 ? 2 : 3;

  /// <inheritdoc />
  public int FirstColumn => CustomDialogRequest.Buttons.Length < 2 ? 1 : 0;

  /// <inheritdoc />
  public int ButtonsPanelWidth => CustomDialogRequest.Buttons.Length > 2 ? 302 : 272;
  /// <inheritdoc />
  public int ButtonWidth => CustomDialogRequest.Buttons.Length > 2 ? 98 : 134;
}
