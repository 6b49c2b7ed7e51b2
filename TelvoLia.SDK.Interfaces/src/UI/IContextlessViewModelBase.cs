/*
 * Extends the base view model with feature configuration, notification and navigation-pane flags,
 * search, and helpers that run work on the WPF dispatcher.
 */
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Threading;
using LanguageExt;
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.Interfaces.UI
{
    public interface IContextlessViewModelBase : IAbstractViewModel, INotifyPropertyChanged
    {
        IFeatureConfig FeatureConfig { get; }

        bool HasVisibleNotifications { get; }

        bool NavpaneExpanded { get; }
        void ShowNoInternetConnectionDialog();

        /// <summary>
        /// Returns an Option, so the result may hold no view.
        /// </summary>
        Option<ListCollectionView> GetDefaultView(object source);

        void NegativeNotification(NotificationTypes notificationType);

        void PositiveNotification(NotificationTypes notificationType);

        /// <summary>
        /// The UIInvoke overloads hand back the function's result directly, and one of them takes a
        /// DispatcherPriority. The UIInvokeAsync overloads return a DispatcherOperation that the
        /// caller can await.
        /// </summary>
        void UIInvoke(Action action);

        TResult UIInvoke<TResult>(Func<TResult> func);

        TResult UIInvoke<TResult>(Func<TResult> func, DispatcherPriority priority);

        DispatcherOperation UIInvokeAsync(Action action);

        DispatcherOperation<TResult> UIInvokeAsync<TResult>(Func<TResult> func);

        bool Search(string searchPhrase, IDictionary<string, string> foundDictionary);
    }
}
