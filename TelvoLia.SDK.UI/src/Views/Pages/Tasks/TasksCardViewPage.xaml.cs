/*
 * Code-behind for a WPF page that lists tasks in the lvTasks list view, bound to an
 * ITasksViewModel. The constructor makes the view model the data context and subscribes to two
 * event-bus messages: one scrolls a matching task into view, and one scrolls back to the first
 * task. The read-only members give callers access to lvTasks' items without touching the control.
 * The scroll handler asks for more tasks near the bottom, and it tracks whether the list sits at
 * its end, adjusting padding and publishing that state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using LanguageExt;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Views.Pages.Tasks
{
    public partial class TasksCardViewPage : Page, ITasksCardViewPage, IPageWithContextMenu, IPage
    {
        public TasksCardViewPage(ITasksViewModel viewModel)
        {
            InitializeComponent();
                ViewModel = viewModel;
                DataContext = ViewModel;

                // Find yields an Option, so an id that matches no task scrolls nothing; both
                // subscriptions are Scoped to the view model's UserContext.
                ViewModel.EventBus
                    .Subscribe<TaskHighlightingRequested>(@event => ViewModel.Tasks.Find(taskVM => taskVM.Id == @event.Id)
                                                                              .IfSome(taskVM => ViewModel.UIInvoke(() => lvTasks.ScrollIntoView(taskVM))),
                                                          SubscriptionLifetime.Scoped, ViewModel.UserContext)
                    .Subscribe<TasksViewResetRequested>(@event => ViewModel.UIInvoke(() => lvTasks.ScrollIntoView(ViewModel.Tasks.FirstOrDefault()))
                                                        , SubscriptionLifetime.Scoped, ViewModel.UserContext);
        }

        public ITasksViewModel ViewModel { get; }

        /// <summary>
        /// Captured from the sender in ContextMenu_Loaded, so it stays null until that menu has
        /// loaded once.
        /// </summary>
        public ContextMenu? TaskContextMenu { get; private set; }
        public Popup? TaskActionMenuPopup { get; private set; }

        string IPage.Title => Title;

        public Option<ItemCollection> Items => Optional(lvTasks?.Items);
        public object? ItemsSource => lvTasks?.ItemsSource;

        /// <summary>
        /// Returns -1 when lvTasks is null, the same value IndexOf gives for an item it does not
        /// hold.
        /// </summary>
        public int GetTaskIndex(object item) => lvTasks?.Items.IndexOf(item) ?? -1;
        public int Count => lvTasks?.Items.Count ?? 0;
        public object? GetItem(int index) => lvTasks?.Items.GetItemAt(index);
        public void UnselectAll() => lvTasks?.UnselectAll();

        object IPage.DataContext
        {
            get => DataContext;
            set => DataContext = value;
        }

        private void LvTasks_KeyUp(object sender, KeyEventArgs e)
        {
            // Return clears the selection first, then re-sorts through the view model.
            if (e.Key == Key.Return)
            {
                lvTasks.UnselectAll();
                ViewModel.UpdateSortingOnViews();
            }
        }

        private void ContextMenu_Loaded(object sender, RoutedEventArgs e)
        {
            TaskContextMenu = sender as ContextMenu;
        }
        private void CardBorder_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A right-button press is marked handled, so the card and its parents do not act on
            // it.
            if(e.ChangedButton == MouseButton.Right && e.ButtonState == MouseButtonState.Pressed)
                e.Handled = true;
        }

        private void TaskActionListPopup_Opened(object sender, EventArgs e)
        {
            TaskActionMenuPopup = sender as Popup;
        }

        private void TaskActionListBtn_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // The popup is looked up by name from the clicked button rather than held in a field.
            if(button.FindName("taskActionListPopup") is Popup popup)
                popup.IsOpen = true;
        }
        
        private bool _scrolledToEnd = false;
        private DateTime _lastScrollToEndEventTime = DateTime.MinValue;
        
        private void lvTasks_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // With offset 750 and extent 1000 the ratio is 0.75, so a portion request is
            // published, and again on each later scroll event at or past that point.
            if (e.VerticalOffset / e.ExtentHeight >= 0.75)
            {
                ViewModel.EventBus.Publish(new ManagedTasksPortionNeeded(false));
            }
            
            if (e.OriginalSource is ScrollViewer scrollViewer)
            {
                // Both values are truncated to int before comparing, so offsets 499.6 and 499.2
                // both count as the end.
                _scrolledToEnd = (int)e.VerticalOffset == (int)scrollViewer.ScrollableHeight;


                // Example: the end is reached at time t, and a not-at-end event 200 ms later
                // returns here, leaving padding and published state unchanged; from 300 ms on, it
                // resets them.
                if (!_scrolledToEnd && (DateTime.Now - _lastScrollToEndEventTime).TotalMilliseconds < 300)
                    return;

                if (_scrolledToEnd)
                {
                    _lastScrollToEndEventTime = DateTime.Now;
                    // While at the end, the list gets 100 units of extra bottom padding.
                    lvTasks.Padding = new Thickness(0, 0, 0, 100);
                }
                else
                {
                    lvTasks.Padding = new Thickness(0);
                }

                    // Published on every scroll event that gets this far, not only when the end
                    // state flips.
                    ViewModel.EventBus.Publish(new TasksViewScrollStateChanged(_scrolledToEnd));
            }
        }
    }
}
