/*
 * Backs a copy-response form whose cancel command publishes a ResponseCopyCancelled event on the
 * event bus, so other subscribers can react without referencing this view model.
 */
using System.Windows.Input;

using TelvoLia.SDK.Core;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.UI.Commands;

namespace TelvoLia.SDK.UI.ViewModels.Forms;

public class CopyResponseViewModel : ViewModelBase, ICopyResponseViewModel
{
    public CopyResponseViewModel(IEventBus eventBus, IUserContext userContext, Serilog.ILogger logger) : base(eventBus, userContext, logger)
    {
        CancelCopyCommand = new ActionCommand<ICopyResponseViewModel>(
            () => EventBus.Publish(new ResponseCopyCancelled()),
            this,
            UICommands.ResponseCopyCancel);
    }

    public ICommand CancelCopyCommand { get; }

    /// <summary>
    /// Assigns the parent logger to Logger and returns that same instance, so this view model logs
    /// through the parent's logger unchanged.
    /// </summary>
    protected override Serilog.ILogger CreateLogger(Serilog.ILogger parentLogger) => Logger = parentLogger;
}
