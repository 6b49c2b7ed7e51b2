/*
 * Code-behind for a WPF page that hosts a navigation pane, sync and upload-all callouts, a
 * change-assignee popup, task-definition and form lists, and a content Frame. Initialize must run
 * first: it binds the view model as the DataContext, subscribes to event-bus events that open or
 * close popups, refresh list views and re-measure the pane, then starts navigation to the initial
 * page. The UI event handlers then translate mouse, size, scroll and selection changes into
 * view-model calls. They also publish a few events back onto the same bus.
 */
using LanguageExt;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.UI.Extensions;

namespace TelvoLia.SDK.UI.Views.Pages
{
    /// <summary>
    /// Interaction logic for RootPage.xaml
    /// </summary>
    public partial class RootPage : Page, IRootPage
    {
        public RootPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets up the page around the given view model; most handlers below read ViewModel without
        /// a null check, so this has to run before they fire.
        /// </summary>
        public void Initialize(IRootViewModel viewModel)
        {
            // DataContext and ViewModel are assigned in one expression, so XAML bindings and the
            // code-behind refer to the same object.
            viewModel.UIInvoke<object>(() => DataContext = ViewModel = viewModel);

            ViewModel.NotifyBrandChanged();

            // An unsynced view model starts with the nav pane shifted open instead of collapsed.
            if (!ViewModel.Synced)
            {
                ViewModel.ShiftNavPane();
            }

            // Two subscriptions are Permanent with no context; the rest are Scoped to
            // ViewModel.UserContext. Each handler that touches a control goes through UIInvoke;
            // the list refreshes rely on RefreshView doing so.
            ViewModel.EventBus
                .Subscribe<AppInitialNavigationCompleted>(OnInitialNavgigationCompleted, SubscriptionLifetime.Permanent, null)
                .Subscribe<SyncCalloutStateChangeRequested>(
                    @event => ViewModel.UIInvoke(() => syncCallout.IsOpen = @event.IsOpen),
                    SubscriptionLifetime.Scoped, ViewModel.UserContext)
                .Subscribe<UploadAllCalloutStateChangeRequested>(
                    @event => ViewModel.UIInvoke(() => uploadAllCallout.IsOpen = @event.IsOpen),
                    SubscriptionLifetime.Scoped, ViewModel.UserContext)
                .Subscribe<TDListRefreshRequested>(
                    @event => RefreshView(ListTaskDefinitions.ItemsSource),
                    SubscriptionLifetime.Scoped, ViewModel.UserContext)
                .Subscribe<FormsListRefreshRequested>(
                    @event => RefreshView(ListForms.ItemsSource),
                    SubscriptionLifetime.Scoped, ViewModel.UserContext)
                .Subscribe<UpdateNavPaneContentMaxHeightRequested>(
                    @event => ViewModel.UIInvoke(() => ForceUpdateNavPaneContentMaxHeight()),
                    SubscriptionLifetime.Scoped, ViewModel.UserContext)
                .Subscribe<TaskDetailsChangeAssigneePopupRequested>(
                    @event => ViewModel.UIInvoke(() => changeAssigneePopup.IsOpen = true),
                    SubscriptionLifetime.Scoped, ViewModel.UserContext)
                .Subscribe<TaskDetailsChangeAssigneePopupCloseRequested>(
                    @event => ViewModel.UIInvoke(() => changeAssigneePopup.IsOpen = false),
                    SubscriptionLifetime.Scoped, ViewModel.UserContext)
                .Subscribe<GlobalCancellationRequested>(
                    @event => ViewModel.UIInvoke<object>(() => DataContext = null),
                    SubscriptionLifetime.Permanent, null);

            // Navigation starts only after the subscriptions exist, so the
            // AppInitialNavigationCompleted handler is already registered when that event is
            // raised.
            ViewModel.UIInvoke(() => ViewModel.NavigateToInitialPage());
        }

        public IRootViewModel ViewModel { get; private set; }

        /// <summary>
        /// GetDefaultView returns an option; when the source has no default view, nothing is
        /// refreshed.
        /// </summary>
        private void RefreshView(object source)
            => ViewModel.GetDefaultView(source)
                   .IfSome(view => ViewModel.UIInvoke(() => view.Refresh()));

        private async Task OnInitialNavgigationCompleted(AppInitialNavigationCompleted @event)
        {
            // Waits one second after initial navigation before handing off to deep-link
            // processing.
            await Task.Delay(1000);
            await ViewModel?.ProcessDeepLink();
        }
        public System.Windows.Navigation.NavigationService RooFrameNavigationService => Frame.NavigationService;

        #region ======== UI Events ========


        private void UploadAllButton_Click(object sender, RoutedEventArgs e)
        {
            uploadAllCallout.IsOpen = true;
        }

        private void SyncButton_Click(object sender, RoutedEventArgs e)
        {
            syncCallout.IsOpen = true;
        }

        /// <summary>
        /// Hovering opens the pane as an overlay only if it is not shifted and the pointer is not
        /// on the shift button. The pointer must still be over navPane after 600 ms, so a quick
        /// pass across the grid does nothing.
        /// </summary>
        private async void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            if (!ViewModel.NavPaneShifted && !navPaneShiftButton.IsMouseOver)
            {
                await Task.Delay(600);

                if (navPane.IsMouseOver)
                {
                    ViewModel.OverlayNavPane();
                }
            }
        }

        /// <summary>
        /// Mirrors the hover delay: after 500 ms the pane is minimized only if the pointer has not
        /// come back over navPane. A shifted pane is never minimized here.
        /// </summary>
        private async void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!ViewModel.NavPaneShifted)
            {
                await Task.Delay(500);

                if (!navPane.IsMouseOver)
                {
                    ViewModel.MinimizeNavPane();
                }
            }
        }

        /// <summary>
        /// A click on the grid pins the pane by shifting it, unless it is already shifted.
        /// </summary>
        private void Grid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!ViewModel.NavPaneShifted)
            {
                ViewModel.ShiftNavPane();
            }
        }

        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ViewModel?.UpdateNavPaneContentMaxHeight(e.NewSize.Height);
        }

        /// <summary>
        /// Reached from the UpdateNavPaneContentMaxHeightRequested subscription. It uses navPane's
        /// current ActualHeight, whereas Grid_SizeChanged passes the grid's new height.
        /// </summary>
        public void ForceUpdateNavPaneContentMaxHeight()
        {
            ViewModel?.UpdateNavPaneContentMaxHeight(navPane.ActualHeight);
        }

        /// <summary>
        /// Runs only on width changes. Left margin is 38 when the pane is expanded and -20 when
        /// collapsed. For example, a collapsed pane gives "image" the margin (-20, 2, 13, 0) and
        /// the other two images (-20, 0, 13, 3). Any image that is not found is skipped.
        /// </summary>
        private void FormRadioButton_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged && sender is RadioButton radioButton)
            {
                radioButton.FindChildOpt<Image>("image")
                    .IfSome(image => image.Margin = new Thickness(ViewModel.NavPaneExpanded ? 38 : -20, 2, 13, 0));

                radioButton.FindChildOpt<Image>("imageNotAvailable")
                   .IfSome(image => image.Margin = new Thickness(ViewModel.NavPaneExpanded ? 38 : -20, 0, 13, 3));

                radioButton.FindChildOpt<Image>("imageNotSynced")
                   .IfSome(image => image.Margin = new Thickness(ViewModel.NavPaneExpanded ? 38 : -20, 0, 13, 3));
            }
        }

        /// <summary>
        /// Same pattern as the form buttons, with a left margin of 33 expanded and -20 collapsed,
        /// and no vertical offsets.
        /// </summary>
        private void TaskRadioButton_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged)
            {
                if (sender is RadioButton radioButton)
                {
                    radioButton.FindChildOpt<Image>("image")
                        .IfSome(image => image.Margin = new Thickness(ViewModel.NavPaneExpanded ? 33 : -20, 0, 13, 0));

                    radioButton.FindChildOpt<Image>("imageNotAvailable")
                       .IfSome(image => image.Margin = new Thickness(ViewModel.NavPaneExpanded ? 33 : -20, 0, 13, 0));

                    radioButton.FindChildOpt<Image>("imageNotSynced")
                       .IfSome(image => image.Margin = new Thickness(ViewModel.NavPaneExpanded ? 33 : -20, 0, 13, 0));
                }

                // The Label/DotsImage swap happens only when both are found. Hidden, rather than
                // Collapsed, keeps their layout space.
                ListTaskDefinitions.FindChildOpt<TextBlock>("Label")
                    .IfSome(label =>
                    {
                        ListTaskDefinitions.FindChildOpt<Image>("DotsImage")
                            .IfSome(dotsImage =>
                            {
                                if (ViewModel.NavPaneExpanded)
                                {
                                    label.Visibility = Visibility.Visible;
                                    dotsImage.Visibility = Visibility.Hidden;
                                }
                                else
                                {
                                    label.Visibility = Visibility.Hidden;
                                    dotsImage.Visibility = Visibility.Visible;
                                }
                            });
                    });
            }
        }

        /// <summary>
        /// Copies the loaded page's AutomationId onto the Frame, then raises change notifications
        /// so bindings on TasksSelected and FormsSelected re-read after navigation.
        /// </summary>
        private void Frame_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            if (e.Content is Page navigatedPage)
            {
                Frame.SetValue(AutomationProperties.AutomationIdProperty,
                    navigatedPage.GetValue(AutomationProperties.AutomationIdProperty));
            }

            ViewModel.OnPropertyChanged(nameof(ViewModel.TasksSelected));
            ViewModel.OnPropertyChanged(nameof(ViewModel.FormsSelected));
        }

        /// <summary>
        /// Stops the list from being deselected: a change that only removes one item puts that item
        /// back. The restoring change adds one item, so it does not trigger this branch again.
        /// </summary>
        private void ListTaskDefinitions_SelectionChanged(object sender, SelectionChangedEventArgs ea)
        {
            if (ea.AddedItems.Count == 0 && ea.RemovedItems.Count == 1)
            {
                ListTaskDefinitions.SelectedItem = ea.RemovedItems[0];
            }
        }

        /// <summary>
        /// Reports the callout's IsOpen value at close time on the event bus and refreshes
        /// MainProgressVisibility.
        /// </summary>
        private void SyncCallout_Closed(object sender, EventArgs e)
        {
            ViewModel.EventBus.Publish(new SyncCalloutStateChanged(syncCallout.IsOpen));
            ViewModel.OnPropertyChanged(nameof(ViewModel.MainProgressVisibility));
        }

        /// <summary>
        /// Leaving the search box empty while a context search phrase is still active clears the
        /// search through the view model's command.
        /// </summary>
        private void ContextSearchTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && string.IsNullOrEmpty(textBox.Text) &&
                !string.IsNullOrEmpty(ViewModel.SearchService.ContextSearchPhrase))
            {
                ViewModel.ContextSearchClearCommand.Execute(null);
            }
        }

        private void SyncButton_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            AlignCallout(syncCallout);
        }

        private void UploadAllButton_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            AlignCallout(uploadAllCallout);
        }

        /// <summary>
        /// Closing and reopening an open popup makes it recompute its placement against the resized
        /// button. A closed popup stays closed.
        /// </summary>
        private void AlignCallout(Popup popup)
        {
            if (popup.IsOpen)
            {
                popup.IsOpen = false;
                popup.IsOpen = true;
            }
        }

        private void settingsButton_PreviewMouseDown(object sender, MouseButtonEventArgs e) =>
            HandleSettingOrDashboardsMouseClick(sender as System.Windows.Controls.Primitives.ToggleButton, ViewModel.SettingsSelected, e);

        private void dashboardsButton_PreviewMouseDown(object sender, MouseButtonEventArgs e) =>
            HandleSettingOrDashboardsMouseClick(sender as System.Windows.Controls.Primitives.ToggleButton, ViewModel.DashboardsSelected, e);

        /// <summary>
        /// When the button is already checked and its view-model flag is set, the press is marked
        /// handled in the preview phase, so the button does not toggle itself off. A null sender
        /// gives false and lets the press through.
        /// </summary>
        private void HandleSettingOrDashboardsMouseClick(System.Windows.Controls.Primitives.ToggleButton toogleButton,
            bool selected, MouseButtonEventArgs e)
        {
            var settingAlreadySelected = toogleButton?.IsChecked == true && selected;
            if (settingAlreadySelected)
            {
                e.Handled = true;
            }
        }

        private void taskDetailsScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Margin is 200 minus the scroll offset, floored at 0. For example, offset 50 gives
            // 150, and offset 250 gives 0.
            var tabsGridMarginTop = 200 - e.VerticalOffset > 0 ? 200 - e.VerticalOffset : 0;

            TabsGrid.Margin =
                new Thickness(0, tabsGridMarginTop, 0, 0);

            // Once the tabs grid reaches the top, the details scroll viewer gets a 40-unit top
            // margin. Otherwise it has none.
            if (tabsGridMarginTop == 0)
            {
                newTaskDetailsScrollViewer.Margin = new Thickness(0, 40, 0, 0);
            }
            else
            {
                newTaskDetailsScrollViewer.Margin = new Thickness(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Any DataContext change on the history list publishes a scroll-reset request.
        /// </summary>
        private void teamTasksHistoryListView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ViewModel.EventBus.Publish(new TaskHistoryScrollResetRequested());
        }

        #endregion
    }
}
