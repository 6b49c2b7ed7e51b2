/*
 * Base view model that raises property-change notifications for data binding and turns dialog
 * requests into events published on the injected event bus, so view models never open windows
 * themselves. Each instance creates its own cancellation source in the constructor, and the token
 * property reads from whichever source is currently set. String resources come from one static
 * handler that all view models share.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.UI.Views.Dialogs;

namespace TelvoLia.SDK.UI.ViewModels
{
    public abstract class AbstractViewModel : Interfaces.UI.IAbstractViewModel, INotifyPropertyChanged
    {
        public static readonly Interfaces.IResourceHandler ResourceHandler = new ResourceHandler();

        public AbstractViewModel(Interfaces.IEventBus eventBus)
        {
            EventBus = eventBus;
            // The setter on CancellationTokenSource lets callers replace this source later, and
            // CancellationToken always reads from the current one.
            CancellationTokenSource = new CancellationTokenSource();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises OnPropertyChanged for the specified property name.
        /// </summary>
        /// <param name="propertyName">To be supplied by compiler.</param>
        public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // With no subscribers nothing is raised, and the property name defaults to the calling
            // member's name through CallerMemberName.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises OnPropertyChanged for all properties.
        /// </summary>
        public virtual void InvalidateAll() => OnPropertyChanged(string.Empty);

        public Serilog.ILogger Logger { get; protected set; }

        public Interfaces.IEventBus EventBus { get; }

        public CancellationTokenSource CancellationTokenSource { get; set; }

        /// <summary>
        /// If the source has been set to null, this returns default(CancellationToken), which never
        /// signals cancellation.
        /// </summary>
        public CancellationToken CancellationToken => CancellationTokenSource?.Token ?? default;

        public static string GetResource(string key) => ResourceHandler.GetResource<string>(key);

        /// <summary>
        /// A null title falls back to CustomDialog.WarningTitle, and the same fallback applies to
        /// the custom and warning dialogs below.
        /// </summary>
        public void ShowOkCancelDialog(string message, string title, System.Action okAction, System.Action cancelAction = null) => EventBus.Publish(new OkCancelDialogRequested(message, title ?? CustomDialog.WarningTitle, okAction, cancelAction));

        public void ShowCustomCancelDialog(string message, string title, string positiveActionTitle, string negativeActionTitle, System.Action okAction, System.Action cancelAction = null) => EventBus.Publish(new CustomCancelDialogRequested(message, title ?? CustomDialog.WarningTitle, positiveActionTitle, negativeActionTitle, okAction, cancelAction));

        public void ShowWarningDialog(string message, string title = null, System.Action okAction = null, System.Windows.Window owner = null) => EventBus.Publish(new WarningDialogRequested(message, title ?? CustomDialog.WarningTitle, okAction));
        
        /// <summary>
        /// Error and success requests carry no title, only the message and an optional action.
        /// </summary>
        public void ShowErrorDialog(string message, System.Action okAction = null) => EventBus.Publish(new ErrorDialogRequested(message, okAction));

        public void ShowSuccessDialog(string message, System.Action okAction = null) => EventBus.Publish(new SuccessDialogRequested(message, okAction));
    }
}
