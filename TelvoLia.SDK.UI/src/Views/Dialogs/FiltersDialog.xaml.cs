/*
 * Modal filters dialog that binds to its view model and registers itself as the view model's
 * presenter. The filter page appears only after a FiltersDataLoaded event, and choosing the
 * saved-filters tab loads saved filters. A FiltersDialogCloseRequested event unsubscribes, ends
 * the view model's lifetime scope and closes the window with the event's result, but closing is
 * refused until the data load is complete.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;
using TelvoLia.SDK.UI.Views.Pages.Tasks.Filters;

namespace TelvoLia.SDK.UI.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for FiltersDialog.xaml
    /// </summary>
    public partial class FiltersDialog : Window, IFiltersDialog
    {
        IFiltersViewModel FiltersViewModel { get; }
        private FilterPage? _filterPage;

        public FiltersDialog(IFiltersViewModel filtersViewModel)
        {
            InitializeComponent();
            FiltersViewModel = filtersViewModel;
            FiltersViewModel.Presenter = this;

            this.DataContext = filtersViewModel;

            FiltersViewModel.EventBus.Subscribe<FiltersDialogCloseRequested>(OnCloseDialog, SubscriptionLifetime.OneTime, FiltersViewModel.UserContext);
            // Each FiltersDataLoaded event builds a new FilterPage on the UI thread and replaces
            // the frame content, so the frame stays empty until the first such event.
            FiltersViewModel.EventBus.Subscribe<FiltersDataLoaded>(@event => FiltersViewModel.UIInvoke(() =>
            {
                _filterPage = new FilterPage(FiltersViewModel.FilterItemViewModel);
                frame.Content = _filterPage;
            }));
            
            this.Deactivated += FiltersDialog_Deactivated;
        }

        private void FiltersDialog_Deactivated(object? sender, EventArgs e)
        {
            _filterPage?.Deactivate();
        }

        private void OnCloseDialog(FiltersDialogCloseRequested @event)
        {
            FiltersViewModel.EventBus.Unsubscribe<FiltersDialogCloseRequested>(OnCloseDialog);
            // Unsubscribing and ending the scope both happen before DialogResult is set, because
            // setting it closes the window.
            FiltersViewModel.EventBus.EndLifetimeScope(FiltersViewModel);

            Application.Current.Dispatcher.Invoke(() => DialogResult = @event.DialogResult);
        }

        /// <summary>
        /// Pull back filters from db when the saved filters tab is hit
        /// </summary>
        private async void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event, so selectors nested inside the tabs also reach
            // this handler. Any added item that is not the saved-filters tab, including one that
            // is not a TabItem, takes the else branch.
            if (e.AddedItems.Count > 0)
            {
                TabItem? tabItem = e.AddedItems[0] as TabItem;

                if (tabItem == savedFilters)
                {
                    // The flags are set before the await, so the tab state updates at once while
                    // the saved filters are still loading.
                    FiltersViewModel.ClearAllButtonVisible = false;
                    FiltersViewModel.IsFiltersTabSelected = false;
                    await FiltersViewModel.LoadSavedFilters();
                }
                else
                {
                    FiltersViewModel.ClearAllButtonVisible = true;
                    FiltersViewModel.IsFiltersTabSelected = true;
                }
            }
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // Any close, including one from the title bar, is cancelled while DataLoadCompleted is
            // false.
            e.Cancel = !FiltersViewModel.DataLoadCompleted;
        }
    }
}
