/*
 * Base contract for view models: an event bus, a logger, a replaceable cancellation source, change
 * notification, and dialog helpers for OK/cancel, custom-caption, warning and error prompts.
 */
using Serilog;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TelvoLia.SDK.Interfaces.UI
{
    public interface IAbstractViewModel : INotifyPropertyChanged
    {
        IEventBus EventBus { get; }

        ILogger Logger { get; }

        CancellationTokenSource CancellationTokenSource { get; set; }

        void InvalidateAll();

        /// <summary>
        /// CallerMemberName fills propertyName with the caller's member name, so a property setter
        /// can call this method with no argument.
        /// </summary>
        void OnPropertyChanged([CallerMemberName] string propertyName = null);

        void ShowOkCancelDialog(string message, string title, Action okAction, Action cancelAction = null);

        void ShowCustomCancelDialog(string message, string title, string positiveActionTitle, string negativeActionTitle, Action okAction, Action cancelAction = null);

        void ShowWarningDialog(string message, string title, Action okAction = null, System.Windows.Window owner = null);

        void ShowErrorDialog(string message, Action okAction = null);
    }
}
