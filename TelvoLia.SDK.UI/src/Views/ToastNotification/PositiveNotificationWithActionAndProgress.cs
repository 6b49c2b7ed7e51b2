/*
 * Success toast that shows live progress read from a Channel<ProgressInfo> and cannot close until
 * that channel is completed. The constructor starts a background loop that drains the channel,
 * copies each item into the three progress properties and raises a change notification. Once the
 * reader reports completion, the loop sets CanClose. Lifetime follows CanClose, and the part's
 * close button runs the dismiss callback.
 */
using LanguageExt;
using System;
using System.Threading.Channels;
using System.Threading.Tasks;
using ToastNotifications.Core;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.Extensions;

namespace TelvoLia.SDK.UI.Views.ToastNotification;

public class PositiveNotificationWithActionAndProgress : PositiveNotification
{
    private PositiveNotificationWithActionAndProgressPart _displayPart;
    private readonly Func<bool> _isActionVisible;
    private readonly Channel<ProgressInfo> _progressChannel;
    private readonly string _message;

    public PositiveNotificationWithActionAndProgress(LanguageExt.Option<NotificationInfo> notificationInfo,
        MessageOptions messageOptions, Action action, string message, Func<bool> isActionVisible,
        Option<Action> onNotificationDismissed, Channel<ProgressInfo> progressChannel)
        : base(notificationInfo, messageOptions)
    {
        // Set before the reader task starts, so the toast stays pinned until the producer
        // completes the channel's writer.
        CanClose = false;
        ActionCommand = new SimpleActionCommand(action);
        _isActionVisible = isActionVisible;
        _message = message;
        OnNotificationDismissed = onNotificationDismissed;
        _progressChannel = progressChannel;

        // Start a task to monitor progress messages
        _ = Task.Run(async () =>
        {
            // WaitToReadAsync returns false only after the writer is completed and every item has
            // been read, which ends the outer loop.
            while (await _progressChannel.Reader.WaitToReadAsync())
            {
                // Drains all buffered items; when several are queued, each overwrites the last, so
                // the display ends on the newest.
                while (_progressChannel.Reader.TryRead(out ProgressInfo progressInfo))
                {
                    ProgressMessage = progressInfo.Message;
                    ProgressValue = progressInfo.Value;
                    ProgressTotal = progressInfo.Total;
                    // An empty property name tells WPF bindings that every property changed, so
                    // message, value and total refresh together.
                    OnPropertyChanged(string.Empty);
                }
            }

            CanClose = true;
        });
    }

    public string ActionLabel => NotificationInfo.ActionLabel;

    public SimpleActionCommand ActionCommand { get; set; }

    public Option<Action> OnNotificationDismissed { get; }

    public override NotificationDisplayPart DisplayPart => _displayPart ??= new PositiveNotificationWithActionAndProgressPart(this);

    /// <summary>
    /// While work runs the lifetime is TimeSpan.MaxValue, which also meets
    /// PermanentNotificationsClearStrategy's one-day test; after completion it drops to
    /// TimeSpan.MinValue.
    /// </summary>
    public override TimeSpan Lifetime => CanClose ? TimeSpan.MinValue : TimeSpan.MaxValue;

    public bool ActionVisible => _isActionVisible?.Invoke() ?? true;

    public string Message => _message;

    public string ProgressMessage { get; private set; }
    public double ProgressValue { get; private set; }
    public double ProgressTotal { get; private set; }
}
