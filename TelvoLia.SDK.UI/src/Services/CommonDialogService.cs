/*
 * Turns dialog-request events from the event bus into modal CustomDialog windows, and also offers
 * the same dialogs as direct calls. Each event handler marshals onto the UI thread through the
 * injected uiInvoke delegate before it builds a window. Each Show method builds a dialog model
 * from a title, a message and one or two buttons. It passes a callback that maps the pressed
 * button kind to the caller's actions, then shows the dialog modally. GetDialog builds the same OK
 * dialog but returns it without showing it.
 */
using System.Windows;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.Views.Dialogs;
using TelvoLia.SDK.UI.ViewModels.CommonDialogs;

namespace TelvoLia.SDK.UI.Services;

public class CommonDialogService : ICommonDialogService
{
    private readonly IEventBus _eventBus;

    /// <summary>
    /// Runs the given action on the UI thread; windows must be created there, so every subscription
    /// goes through it.
    /// </summary>
    private readonly Action<Action> _uiInvoke;

    private readonly IResourceHandler _resourceHandler;

    public CommonDialogService(IEventBus eventBus, IResourceHandler resourceHandler, Action<Action> uiInvoke)
    {
        _eventBus = eventBus;
        _resourceHandler = resourceHandler;
        _uiInvoke = uiInvoke;

        // Subscribe returns the bus, which lets the six subscriptions be chained on one statement.
        _eventBus.Subscribe<CustomCancelDialogRequested>(@event =>
             _uiInvoke(() => ShowCustomCancelDialog(@event.Message, @event.Title, @event.PositiveActionTitle, @event.NegativeActionTitle, @event.OkAction, @event.CancelAction)))
        .Subscribe<ErrorDialogRequested>(@event =>
            _uiInvoke(() => ShowErrorDialog(@event.Message, @event.OkAction)))
        .Subscribe<OkCancelDialogRequested>(@event =>
            _uiInvoke(() => ShowOkCancelDialog(@event.Message, @event.Title, @event.OkAction, @event.CancelAction)))
        .Subscribe<SuccessDialogRequested>(@event =>
            _uiInvoke(() => ShowSuccessDialog(@event.Message, @event.OkAction)))
        .Subscribe<WarningDialogRequested>(@event =>
            _uiInvoke(() => ShowWarningDialog(@event.Message, @event.Title, @event.OkAction)))
        .Subscribe<CustomDialogRequested>(@event =>
            _uiInvoke(() => OnShowCustomDialog(@event)));
    }

    /// <summary>
    /// OK is the positive button and Cancel the neutral one. Any button kind other than POSITIVE
    /// runs cancelAction, which may be null.
    /// </summary>
    public void ShowOkCancelDialog(string message, string title, Action okAction, Action cancelAction = null)
    {
        new CustomDialog(_eventBus, new(
            title,
            message,
            CustomDialogButtonExtensions.GetOkButton(CustomDialogButtonKind.POSITIVE, true),
            CustomDialogButtonExtensions.GetCancelButton(CustomDialogButtonKind.NEUTRAL, false)),
            async kind =>
            {
                if (kind == CustomDialogButtonKind.POSITIVE)
                {
                    okAction();
                }
                else
                {
                    cancelAction?.Invoke();
                }
            })
            .ShowDialogEx();
    }

    /// <summary>
    /// The event carries resource keys, not text, so the message, title and both button labels are
    /// looked up here. The left button is positive and the right one negative, and either action
    /// may be null.
    /// </summary>
    public void OnShowCustomDialog(CustomDialogRequested @event)
    {
        new CustomDialog(_eventBus, new(
            _resourceHandler.GetResource<string>(@event.MessageKey),
            _resourceHandler.GetResource<string>(@event.TitleKey),
            CustomDialogButtonExtensions.GetCustomButton(@event.LeftButtonTitleKey, CustomDialogButtonKind.POSITIVE, true),
            CustomDialogButtonExtensions.GetCustomButton(@event.RightButtonTitleKey, CustomDialogButtonKind.NEGATIVE, false)),
            async kind =>
            {
                if (kind == CustomDialogButtonKind.POSITIVE)
                {
                    @event.LeftButtonAction?.Invoke();
                }
                else
                {
                    @event.RightButtonAction?.Invoke();
                }
            })
            .ShowDialogEx();
    }

    /// <summary>
    /// The dialog is owned by whichever application window is active, or has no owner if none is
    /// active.
    /// </summary>
    public void ShowCustomCancelDialog(string message, string title, string positiveActionTitle, string negativeActionTitle, Action okAction, Action cancelAction = null)
    {
        new CustomDialog(_eventBus, new(
            title,
            message,
            new(CustomDialogButtonKind.POSITIVE, positiveActionTitle, true),
            new(CustomDialogButtonKind.NEGATIVE, negativeActionTitle, false)),
            async kind =>
            {
                if (kind == CustomDialogButtonKind.POSITIVE)
                {
                    okAction();
                }
                else
                {
                    cancelAction?.Invoke();
                }
            },
            Application.Current.Windows.OfType<Window>().FirstOrDefault(wnd => wnd.IsActive))
            .ShowDialogEx();
    }

    /// <summary>
    /// Only the OK button exists, so okAction runs whatever kind is reported. A null title falls
    /// back to CustomDialog.WarningTitle.
    /// </summary>
    public void ShowWarningDialog(string message, string title = null, Action okAction = null, Window owner = null)
    {
        new CustomDialog(_eventBus, new(
            title ?? CustomDialog.WarningTitle,
            message,
            CustomDialogButtonExtensions.GetOkButton(CustomDialogButtonKind.POSITIVE, true)),
            async kind =>
            {
                okAction?.Invoke();
            }, owner)
       .ShowDialogEx();
    }

    /// <summary>
    /// Always titled with CustomDialog.ErrorTitle; okAction runs on any button.
    /// </summary>
    public void ShowErrorDialog(string message, Action okAction = null)
    {
        new CustomDialog(_eventBus, new(
            CustomDialog.ErrorTitle,
            message,
            CustomDialogButtonExtensions.GetOkButton(CustomDialogButtonKind.POSITIVE, true)),
            async kind =>
            {
                okAction?.Invoke();
            })
       .ShowDialogEx();
    }

    /// <summary>
    /// Always titled with CustomDialog.SuccessTitle; okAction runs on any button.
    /// </summary>
    public void ShowSuccessDialog(string message, Action okAction = null)
    {
        new CustomDialog(_eventBus, new(
            CustomDialog.SuccessTitle,
            message,
            CustomDialogButtonExtensions.GetOkButton(CustomDialogButtonKind.POSITIVE, true)),
            async kind =>
            {
                okAction?.Invoke();
            })
       .ShowDialogEx();
    }

    /// <summary>
    /// Builds the same single-OK dialog as ShowWarningDialog with no fallback title, and returns it
    /// unshown, so the caller chooses when and how to display it.
    /// </summary>
    public CustomDialog GetDialog(string message, string title, Action okAction, Window owner = null)
    {
        return new CustomDialog(_eventBus, new(
            title,
            message,
            CustomDialogButtonExtensions.GetOkButton(CustomDialogButtonKind.POSITIVE, true)),
            async kind =>
            {
                okAction?.Invoke();
            }, owner);
    }
}
