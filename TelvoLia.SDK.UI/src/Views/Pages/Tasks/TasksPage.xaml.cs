/*
 * Code-behind for a WPF tasks page. The constructor binds the page to its view model and
 * subscribes to event-bus events tied to the user context, running each handler through the view
 * model's UI invoker. When certain data contexts change, the page publishes scroll-reset requests,
 * and those subscriptions then scroll the matching viewer to the top. The sort popup, the details
 * toolbar and four action buttons are stored in private fields by their Loaded handlers, so those
 * fields stay null until Loaded fires. Layout updates copy each action button's toolbar-overflow
 * state onto the view model.
 */
namespace TelvoLia.SDK.UI.Views.Pages.Tasks
{
    public partial class TasksPage : System.Windows.Controls.Page, TelvoLia.SDK.Interfaces.UI.Tasks.ITasksPage, TelvoLia.SDK.Interfaces.UI.IPage
    {
        /// <summary>
        /// Set by SortPopup_Loaded; SortButton_Checked and SortButton_Unchecked do nothing to the
        /// popup while this is null.
        /// </summary>
        private System.Windows.Controls.Primitives.Popup _sortPopup;
        private System.Windows.Controls.ToolBar _taskDetailsToolBar;
        private System.Windows.Controls.Button _uploadBtn;
        private System.Windows.Controls.Button _unassignBtn;
        private System.Windows.Controls.Button _changeDueDateBtn;
        private System.Windows.Controls.Button _changeStatusBtn;

        public TasksPage(TelvoLia.SDK.Interfaces.UI.Tasks.IMyTasksViewModel tasksViewModel)
        {
            InitializeComponent();
            TasksViewModel = tasksViewModel;

            var eventBus = TasksViewModel.EventBus;
            // The view model must also implement IContextlessViewModelBase, or this cast throws
            // during construction.
            var uiInvoker = (TelvoLia.SDK.Interfaces.UI.IContextlessViewModelBase)TasksViewModel;
            // The user context is passed as the scope of every subscription below, and each one
            // uses the Scoped lifetime.
            var scope = tasksViewModel.UserContext;

            eventBus
                .Subscribe<TelvoLia.SDK.Events.SortingChanged>(
                    @event => uiInvoker.UIInvoke(() =>
                    {
                        // Skips the reassignment while the pointer is directly over the sort
                        // button.
                        if (SortButton != System.Windows.Input.Mouse.DirectlyOver)
                        {
                            SortButton.IsChecked = SortButton.IsChecked;
                        }
                    }),
                    TelvoLia.SDK.DTO.SubscriptionLifetime.Scoped,
                    scope)
                .Subscribe<TelvoLia.SDK.Events.TaskHistoryScrollResetRequested>(
                    @event => uiInvoker.UIInvoke(() => taskHistoryScrollViewer.ScrollToTop()),
                    TelvoLia.SDK.DTO.SubscriptionLifetime.Scoped,
                    scope)
                .Subscribe<TelvoLia.SDK.Events.TaskDetailsScrollResetRequested>(
                    @event => uiInvoker.UIInvoke(() => taskDetailsScrollViewer.ScrollToTop()),
                    TelvoLia.SDK.DTO.SubscriptionLifetime.Scoped,
                    scope)
                .Subscribe<TelvoLia.SDK.Events.TaskDetailsViewClosed>(
                    @event => uiInvoker.UIInvoke<bool>(() => TaskViewFrame.Focus()),
                    TelvoLia.SDK.DTO.SubscriptionLifetime.Scoped,
                    scope);

            // Assigned after the subscriptions, so bindings resolve against the same view model
            // the handlers use.
            DataContext = TasksViewModel;
        }

        public TelvoLia.SDK.Interfaces.UI.Tasks.ITasksViewModel TasksViewModel { get; }

        private void RadioButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Choosing a sort option unchecks the button, and SortButton_Unchecked then closes the
            // popup.
            SortButton.IsChecked = false;
        }

        private void Popup_Closed(object sender, System.EventArgs e)
        {
            // When the pointer is directly over the button, the checked state is left for the
            // button's own click to change.
            if (SortButton != System.Windows.Input.Mouse.DirectlyOver)
            {
                SortButton.IsChecked = false;
            }
        }

        private void SortPopup_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _sortPopup = sender as System.Windows.Controls.Primitives.Popup;
        }

        private void SortButton_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // The popup opens only in card view and only after it has loaded. For example, if
            // IsChecked is null, GetValueOrDefault gives false and the popup stays closed.
            if (_sortPopup != null && TasksViewModel.IsCardView)
            {
                _sortPopup.IsOpen = SortButton.IsChecked.GetValueOrDefault();
            }
        }

        private void SortButton_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_sortPopup != null)
            {
                _sortPopup.IsOpen = false;
            }
        }

        private void ClearSelectionBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            (DataContext as TelvoLia.SDK.Interfaces.UI.Tasks.ITasksViewModel).ClearSelection();
        }

        private void Grid_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (taskDetailsView.IsVisible)
            {
                System.Windows.Input.Keyboard.Focus(taskDetailsView);
                // If the toolbar or its Items is null, the null-conditional makes the comparison
                // false and the block is skipped.
                if (_taskDetailsToolBar?.Items?.Count > 0)
                {
                    // Removes the first item and reinserts it at index 0. The order ends up
                    // unchanged, but the item collection records a removal and an insertion.
                    object firstItem = _taskDetailsToolBar.Items[0];
                    _taskDetailsToolBar.Items.Remove(firstItem);
                    _taskDetailsToolBar.Items.Insert(0, firstItem);
                }
            }
        }

        private void TeamTasksHistoryListView_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // Scrolling is not done here. It happens in the constructor's subscription, on the UI
            // invoker.
            TasksViewModel.EventBus.Publish(new TelvoLia.SDK.Events.TaskHistoryScrollResetRequested());
        }

        private void TaskDetailsScrollViewer_OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            TasksViewModel.EventBus.Publish(new TelvoLia.SDK.Events.TaskDetailsScrollResetRequested());
        }

        private void Button_LayoutUpdated(object sender, System.EventArgs e)
        {
            // Recomputed on every layout pass, so the view model follows items that move into or
            // out of overflow as the toolbar resizes.
            TasksViewModel.UploadActionIsInToolbarOverflow = IsButtonInToolbarOverflow(_uploadBtn);
            TasksViewModel.ChangeDueDateActionIsInToolbarOverflow = IsButtonInToolbarOverflow(_changeDueDateBtn);
            TasksViewModel.ChangeStatusActionIsInToolbarOverflow = IsButtonInToolbarOverflow(_changeStatusBtn);
            TasksViewModel.UnassignActionIsInToolbarOverflow = IsButtonInToolbarOverflow(_unassignBtn);
        }

        private bool IsButtonInToolbarOverflow(System.Windows.UIElement element)
        {
            // Returns false when the button hasn't loaded yet; otherwise it unboxes the attached
            // IsOverflowItem value.
            return (bool)(element?.GetValue(System.Windows.Controls.ToolBar.IsOverflowItemProperty) ?? false);
        }

        private void taskDetailsToolbar_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _taskDetailsToolBar = sender as System.Windows.Controls.ToolBar;
        }

        private void uploadBtn_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _uploadBtn = sender as System.Windows.Controls.Button;
        }

        private void changeDueDateBtn_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _changeDueDateBtn = sender as System.Windows.Controls.Button;
        }

        private void changeStatusBtn_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _changeStatusBtn = sender as System.Windows.Controls.Button;
        }

        private void unassignBtn_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _unassignBtn = sender as System.Windows.Controls.Button;
        }

        /// <summary>
        /// Exposes the page's own Title through IPage.
        /// </summary>
        string TelvoLia.SDK.Interfaces.UI.IPage.Title => Title;

        /// <summary>
        /// Reads and writes the page's DataContext, so a new value set through IPage replaces the
        /// view model assigned in the constructor.
        /// </summary>
        object TelvoLia.SDK.Interfaces.UI.IPage.DataContext
        {
            get => DataContext;
            set => DataContext = value;
        }
    }
}
