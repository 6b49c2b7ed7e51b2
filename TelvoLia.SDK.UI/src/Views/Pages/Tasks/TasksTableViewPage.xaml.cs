/*
 * Code-behind for a WPF page that shows tasks in a DataGrid whose DataContext is an
 * ITasksViewModel. The constructor wires grid events and scoped event-bus subscriptions, and
 * copies the view model's column collection into the grid. When the view is managed, a header
 * click is turned into the view model's sort field and direction. UpdateSorting then shows the
 * view model's sort back on the column headers. When a column is reordered, or a resize drag ends,
 * the layout is saved to user settings keyed by task definition id and the managed flag. The last
 * pressed mouse button is kept in a shared field, which steers selection and whether task details
 * open. Scroll handling publishes events that request more tasks and report whether the grid is
 * scrolled to the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LanguageExt;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Controls;
using TelvoLia.SDK.UI.Extensions;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Views.Pages.Tasks
{
    /// <summary>
    /// Interaction logic for TasksTableViewPage.xaml
    /// </summary>
    public partial class TasksTableViewPage : Page, ITasksTableViewPage
    {
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Result of the last scroll event that carried a ScrollViewer source: true when the
        /// vertical offset, truncated to an int, equals the scrollable height.
        /// </summary>
        private bool _scrolledToEnd = false;
        /// <summary>
        /// Set only when the grid reaches the end. Any change of the end state within 500 ms of it
        /// is ignored.
        /// </summary>
        private DateTime _lastScrollToEndEventTime = DateTime.MinValue;
        /// <summary>
        /// Makes the first non-card-view grid load clear both the grid selection and the view
        /// model's selected task, then is set to false.
        /// </summary>
        private bool _firstLoad = true;
        /// <summary>
        /// Set to None on key down. Grid_SelectionChanged treats None like a left click, while
        /// SelectTask treats None as not opening task details.
        /// </summary>
        private Option<MouseButton> _lastPressedMouseButton = Prelude.None;

        public TasksTableViewPage(ITasksViewModel viewModel, ISettingsService settingsService)
        {
            // InitializeComponent must run first because it creates the named grid used by the
            // event wiring below.
            InitializeComponent();
            _settingsService = settingsService;
            ViewModel = viewModel;

            DataContext = ViewModel;

            grid.Sorting += Grid_Sorting;
            grid.Items.CurrentChanged += Items_CurrentChanged;
            grid.ColumnHeaderDragDelta += Grid_ColumnHeaderDragDelta;
            grid.ColumnReordered += Grid_ColumnReordered;

            // DataGrid.Columns cannot be bound, so the view model's column set is copied in
            // whenever it is replaced.
            SyncColumns();
            // An empty or null PropertyName means all properties changed, so the columns are
            // resynced in that case too; the work is marshalled through UIInvoke.
            ViewModel.PropertyChanged += (_, e) =>
            {
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(ITasksViewModel.Columns))
                {
                    ViewModel.UIInvoke(SyncColumns);
                }
            };

            // A change of task definition recomputes frozen columns, sort glyphs and column widths
            // through UpdateView.
            viewModel.EventBus.Subscribe<SelectedTaskDefinitionChanged>(@event =>
            {
                viewModel.UIInvoke(() => UpdateView(viewModel));
            }, SubscriptionLifetime.Scoped, ViewModel.UserContext);

            viewModel.EventBus.Subscribe<ViewModeToggled>(@event =>
            {
                viewModel.UIInvoke(() => UpdateView(viewModel));
            }, SubscriptionLifetime.Scoped, ViewModel.UserContext);

            // Scrolls the row of the task whose Id matches the event into view. Nothing happens
            // when Tasks has no such task.
            viewModel.EventBus.Subscribe<TaskHighlightingRequested>(@event =>
            {
                Option<ITaskViewModel> maybeTask = ViewModel.Tasks.Find(taskVM => taskVM.Id == @event.Id);
                maybeTask.IfSome(taskVM => ViewModel.UIInvoke(() => grid.ScrollIntoView(taskVM)));
            }, SubscriptionLifetime.Scoped, ViewModel.UserContext);

            viewModel.EventBus.Subscribe<TasksViewResetRequested>(@event =>
            {
                ViewModel.UIInvoke(() =>
                {
                    // The ScrollViewer is looked up by its template name; if none is found, the
                    // reset does nothing.
                    ScrollViewer? sv = FindVisualChildByName<ScrollViewer>(grid, "DG_ScrollViewer");
                    if (sv is not null)
                    {
                        sv.ScrollToHome();
                    }
                });
            }, SubscriptionLifetime.Scoped, ViewModel.UserContext);
        }

        public System.Windows.Controls.Primitives.Popup TaskActionMenuPopup { get; private set; }

        /// <summary>
        /// The collection instance last copied into grid.Columns. It is compared by reference, so
        /// replacing the collection triggers a resync but items changed inside the same instance do
        /// not.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<DataGridColumn>? _syncedColumns;

        /// <summary>
        /// Returns early when the view model still exposes the same instance. Otherwise it clears
        /// the grid columns and adds each view model column in order. A null collection leaves the
        /// grid with no columns.
        /// </summary>
        private void SyncColumns()
        {
            if (ReferenceEquals(_syncedColumns, ViewModel.Columns))
            {
                return;
            }

            _syncedColumns = ViewModel.Columns;
            grid.Columns.Clear();
            _syncedColumns?.Iter(grid.Columns.Add);
        }

        private void Grid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Only managed views are sorted by the view model; otherwise the DataGrid's own
            // sorting runs. Setting Handled stops the grid from sorting its items itself.
            if (ViewModel.IsManaged)
            {
                e.Handled = true;

                DataGridColumn gridColumn = e.Column;
                // Cycles the header state: unsorted goes to Ascending, Ascending to Descending,
                // and Descending back to Ascending.
                gridColumn.SortDirection = e.Column.SortDirection switch
                {
                    null => ListSortDirection.Ascending,
                    ListSortDirection.Ascending => ListSortDirection.Descending,
                    ListSortDirection.Descending => ListSortDirection.Ascending,
                    _ => throw new NotSupportedException()
                };
                // Example: clicking an unsorted "Summary" header sets the field to Summary, then
                // only the direction to Ascending. A custom property column whose path differs
                // from the current custom property instead sets field, direction and path in one
                // call.
                ViewModel.TasksSortField = GetTasksSortField(e.Column.SortMemberPath);
                if (ViewModel.TasksSortField == TasksSortFields.CustomProperty && ViewModel.TasksSortFieldCustomProperty != e.Column.SortMemberPath)
                {
                    ViewModel.SetSortingFieldAndDirection(TasksSortFields.CustomProperty, ToTasksSortDirection(e.Column.SortDirection), e.Column.SortMemberPath);
                }
                else
                {
                    ViewModel.TasksSortDirection = ToTasksSortDirection(e.Column.SortDirection);
                }
            }
        }

        /// <summary>
        /// Maps a column's SortMemberPath to a sort field. Any path starting with
        /// "CustomPropertiesViewModels[" is a custom property. Any other unlisted path throws
        /// NotSupportedException, so each new sortable column needs a case here.
        /// </summary>
        private static TasksSortFields GetTasksSortField(string fieldName)
        {
            return fieldName switch
            {
                "DueDate" => TasksSortFields.DueDate,
                "Uploaded" => TasksSortFields.Uploaded,
                "ReadUnread" => TasksSortFields.ReadUnread,
                "Status" => TasksSortFields.Status,
                "TaskDefinitionName" => TasksSortFields.TaskDefinitionName,
                "Summary" => TasksSortFields.Summary,
                "AssignDate" => TasksSortFields.AssignDate,
                string x when x.StartsWith("CustomPropertiesViewModels[") => TasksSortFields.CustomProperty,
                "Assignee" => TasksSortFields.Assignee,
                _ => throw new NotSupportedException()
            };
        }

        /// <summary>
        /// A null direction throws. Grid_Sorting assigns a direction before calling this, so it is
        /// non-null there.
        /// </summary>
        private static TasksSortDirection ToTasksSortDirection(ListSortDirection? source)
        {
            return source switch
            {
                ListSortDirection.Ascending => TasksSortDirection.Ascending,
                ListSortDirection.Descending => TasksSortDirection.Descending,
                _ => throw new NotSupportedException()
            };
        }

        private void UpdateView(ITasksViewModel viewModel)
        {
            // Frozen columns are only recomputed when a task definition is selected; sort glyphs,
            // widths and invalidation run either way.
            if (viewModel.SelectedTaskDefinition != null)
            {
                grid.FrozenColumnCount = viewModel.CalculateFrozenColumnsCount();
            }

            UpdateSorting();

            ViewModel.ResizeColumns(grid.Columns, grid.ActualWidth);

            viewModel.InvalidateAll();
        }

        public ITasksViewModel ViewModel { get; private set; }

        public ContextMenu TaskContextMenu { get; private set; }

        private void Items_CurrentChanged(object sender, EventArgs e)
        {
            // Column widths are refitted when the current item changes, except in card view where
            // the grid columns are not used.
            if (!ViewModel.IsCardView)
            {
                ViewModel.ResizeColumns(grid.Columns, grid.ActualWidth);
            }
        }

        private void Overlay_Loaded(object sender, RoutedEventArgs e)
        {
            Border overlay = sender as Border;
            // Sizes the overlay to the grid's rendered height minus 32 units.
            overlay.Height = grid.ActualHeight - 32;
        }

        private void Grid_PreviewMouseLeftDown(object sender, MouseButtonEventArgs e)
        {
            // Records the button first, because SelectTask reads it.
            _lastPressedMouseButton = e.ChangedButton;
            if (e.Source is FrameworkElement fwe)
            {
                ITaskViewModel tvm = fwe.DataContext as ITaskViewModel;
                // An unselected task, or any task when bulk actions are unavailable, goes through
                // SelectTask. A click on the selector cell of a task that is already selected,
                // with bulk actions available, unselects it instead.
                if (!tvm.IsSelected || (tvm.IsSelected && !ViewModel.BulkActionsFeatureAvailable))
                {
                    SelectTask(tvm, e.OriginalSource as DependencyObject);
                }
                else 
                { 
                    if (e.OriginalSource is DependencyObject dobj
                        && dobj.IsDataGridSelectorCell(ViewModel.BulkActionsFeatureAvailable))
                    {
                        tvm.IsSelected = false;
                    }
                }
            }
        }

        /// <summary>
        /// Loaded handler; GridLoaded runs the same work on the named grid for callers that need to
        /// await it.
        /// </summary>
        public async void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            await OnGridLoaded(sender as DataGrid);
        }

        public Task GridLoaded()
        {
            return OnGridLoaded(grid);
        }

        private async Task OnGridLoaded(DataGrid sender)
        {
            // Scrolls the ScrollViewer under the mouse, or its nearest ScrollViewer ancestor,
            // sideways. Example: offset 40 at HorizontalOffset 100 scrolls to 140; nothing happens
            // when no such viewer is found.
            grid.RegisterHorizontalScrollHandler(offset =>
            {
                UIElement? element = GetElementUnderMouse();
                if (element is null)
                {
                    return;
                }

                ScrollViewer? scrollViewer = element as ScrollViewer ?? element.FindParent<ScrollViewer>();
                if (scrollViewer is null)
                {
                    return;
                }

                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + offset);
            });

            UpdateSorting();

            // Clears the grid selection on the first load, or whenever the view model has no
            // selected task.
            if (ViewModel.SelectedTask == null || _firstLoad)
            {
                grid.SelectedItem = null;
            }

            if (!ViewModel.IsCardView && _firstLoad)
            {
                ViewModel.SelectedTask = null;
                _firstLoad = false;
            }

            UserSettings settings = await _settingsService.GetSettingsAsync();
            // Creates an empty DataGridConfig so the reorder and resize handlers can read
            // ColumnsOrderingInfo and ColumnsResizeInfo from it.
            if (settings.DataGridConfig == null)
            {
                settings = settings with { DataGridConfig = new DataGridConfig([], []) };
                await _settingsService.UpdateSettings(settings);
            }

            // Passing true also delivers drag events already marked handled, such as those from
            // column header resize thumbs.
            sender.AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(Grid_DragDelta), true);
            sender.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(Grid_DragCompleted), true);
        }

        /// <summary>
        /// Mouse.DirectlyOver can be a Run, which is not a UIElement, so its parent is used
        /// instead; anything else yields null.
        /// </summary>
        internal static UIElement? GetElementUnderMouse()
        {
            return Mouse.DirectlyOver switch
            {
                UIElement element => element,
                Run run => run.Parent as UIElement,
                _ => null
            };
        }

        /// <summary>
        /// Saves nothing when no task definition is selected. Otherwise it replaces the saved
        /// entries for the current definition and managed flag with one entry per
        /// DataGridTextColumnEx that has a Binding, storing the binding path and DisplayIndex.
        /// Entries for other definitions are kept.
        /// </summary>
        private async void Grid_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            if (ViewModel.SelectedTaskDefinition == null)
            {
                return;
            }

            UserSettings settings = await _settingsService.GetSettingsAsync();

            List<DataGridColumnOrderInfo> savedColumnsOrderingInfo = [.. settings.DataGridConfig.ColumnsOrderingInfo];

            // ToList materialises the matches first, so the list is not changed while it is being
            // enumerated.
            savedColumnsOrderingInfo.Filter(a => a.TaskDefinitionId == ViewModel.SelectedTaskDefinition.TaskDefinitionId && a.IsManaged == ViewModel.IsManaged)
                .ToList()
                .Iter(a => savedColumnsOrderingInfo.Remove(a));

            grid.Columns.Filter(a => a is DataGridTextColumnEx)
                .Cast<DataGridTextColumnEx>()
                .Iter(a =>
                {
                    if (a.Binding is Binding binding)
                    {
                        savedColumnsOrderingInfo.Add(new DataGridColumnOrderInfo(
                                                         ViewModel.SelectedTaskDefinition.TaskDefinitionId,
                                                         ViewModel.IsManaged,
                                                         binding.Path.Path,
                                                         a.DisplayIndex));
                    }
                });

            settings = settings with
            {
                DataGridConfig = settings.DataGridConfig with { ColumnsOrderingInfo = savedColumnsOrderingInfo.ToArray() },
            };

            await _settingsService.UpdateSettings(settings);
        }

        /// <summary>
        /// Returns the first column whose Binding path equals bindingPath, or None when there is no
        /// such column.
        /// </summary>
        private static Option<DataGridTextColumnEx> FindDataGridColumnByBindingPath(
            IEnumerable<DataGridTextColumnEx> columns, string bindingPath)
        {
            return columns.Find(a =>
            {
                if (a is DataGridTextColumnEx tac)
                {
                    if (tac.Binding is Binding binding)
                    {
                        if (binding.Path.Path == bindingPath)
                        {
                            return true;
                        }
                    }
                }

                return false;
            });
        }

        public void UpdateSorting()
        {
            // ".ParsedValue" is stripped so the name matches the column binding path. Example:
            // custom property "X.ParsedValue" becomes "X", while TasksSortFields.DueDate becomes
            // "DueDate".
            var sortFieldName = (ViewModel.TasksSortField == TasksSortFields.CustomProperty
                                    ? ViewModel.TasksSortFieldCustomProperty
                                    : ViewModel.TasksSortField.ToString())
            .Replace(".ParsedValue", string.Empty);
            // All glyphs are cleared first, so at most the first matching bound column shows a
            // sort direction.
            grid.Columns.Iter(a => a.SortDirection = null);
            grid.Columns
                .Map(a => a as DataGridBoundColumn)
                .Filter(a => (a.Binding as Binding)?.Path != null)
                .Find(a => (a.Binding as Binding).Path.Path == sortFieldName)
                .IfSome(a => a.SortDirection = ViewModel.TasksSortDirection == TasksSortDirection.Ascending
                                                   ? ListSortDirection.Ascending
                                                   : ListSortDirection.Descending);
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection is not mirrored into the view model while task details are open or in card
            // view.
            if (ViewModel.TaskDetailsViewVisible || ViewModel.IsCardView)
            {
                return;
            }

            // Added rows are marked selected when the last button was left, or when it is None
            // after a key press. Right and middle clicks do not mark them.
            if (_lastPressedMouseButton.Match(button => button == MouseButton.Left, () => true))
            {
                foreach (var item in e.AddedItems)
                {
                    ITaskViewModel tvm = item as ITaskViewModel;
                    tvm.IsSelected = true;
                }
            }
        }

        private void Grid_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape clears the grid selection and then asks the view model to refresh sorting
                // on its views.
                grid.UnselectAll();
                ViewModel.UpdateSortingOnViews();
            }
        }

        /// <summary>
        /// Grid_PreviewMouseDown opens this menu, so it must have loaded before a right click can
        /// show it.
        /// </summary>
        private void ContextMenu_Loaded(object sender, RoutedEventArgs e) => TaskContextMenu = sender as ContextMenu;

        private async void Grid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _lastPressedMouseButton = e.ChangedButton;
            // Every preview mouse-down is marked handled, so the grid does no further processing
            // of it.
            e.Handled = true;
            // Right clicks on the rows presenter open the context menu, with the presenter's
            // DataContext, after a 100 ms delay. They are skipped when a bulk selection is in
            // progress and the feature is available.
            if (e.ChangedButton == MouseButton.Right && e.Source is DataGridRowsPresenter presenter &&
                (!ViewModel.BulkActionsViewModel.SelectionInProgress
              || !ViewModel.BulkActionsFeatureAvailable))
            {
                TaskContextMenu.DataContext = presenter.DataContext;
                await Task.Delay(100);
                TaskContextMenu.IsOpen = true;
            }
        }

        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Refits the column widths to the new grid width.
            ViewModel.ResizeColumns(grid.Columns, grid.ActualWidth);
        }

        /// <summary>
        /// Auto-scrolls while a header is dragged, by 1 unit per drag delta. Example: with a width
        /// of 800, a mouse X of 760 lies past 750 and scrolls right. Left of the first column's
        /// right edge, it scrolls left.
        /// </summary>
        private void Grid_ColumnHeaderDragDelta(object sender, DragDeltaEventArgs e)
        {
            Point mousePos = Mouse.GetPosition(grid);
            double mouseX = mousePos.X;
            ScrollViewer? sv = FindVisualChildByName<ScrollViewer>(grid, "DG_ScrollViewer");
            if (sv != null)
            { 
                if (mouseX > grid.RenderSize.Width - 50)
                {
                    sv.ScrollToHorizontalOffset(sv.HorizontalOffset + 1);
                }
                else
                {
                    var frozenColumn = grid.Columns.FirstOrDefault();
                    if (frozenColumn is not null && mouseX < frozenColumn.ActualWidth)
                    {
                        sv.ScrollToHorizontalOffset(sv.HorizontalOffset - 1);
                    }
                }
            }

        }

        /// <summary>
        /// Depth-first search of the visual tree by Name. The first element with a matching name is
        /// returned cast to T, so a match of another type returns null and ends the search.
        /// </summary>
        private static T? FindVisualChildByName<T>(DependencyObject parent, string name)
        where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                string childName = child.GetValue(FrameworkElement.NameProperty) as string;
                if (childName == name)
                {
                    return child as T;
                }

                T? result = FindVisualChildByName<T>(child, name);
                if (result is not null)
                {
                    return result;
                }
            }
            return null;
        }

        private void SelectTask(ITaskViewModel task, DependencyObject dependencyObject)
        {
            // True for any recorded button except right, and false when no button is recorded, as
            // after a key press.
            bool processActiveCell = _lastPressedMouseButton
                                        .Match(
                                            button => !(button == MouseButton.Right), 
                                                    () => false);

            // Sets SelectedTask when no bulk selection is in progress, the target is not a
            // selector cell, and it is a grid cell or processActiveCell holds. Details open only
            // when processActiveCell holds, so a right click on a cell selects without opening.
            // All other cases select without opening details.
            if (!ViewModel.BulkActionsViewModel.SelectionInProgress 
                && !dependencyObject.IsDataGridSelectorCell(ViewModel.BulkActionsFeatureAvailable) 
                && (dependencyObject.IsDataGridCell || 
                    processActiveCell))
            {
                ViewModel.SelectedTask = task;
                if (processActiveCell)
                {
                    ViewModel.TaskDetailsViewVisible = true;
                }
            }
            else
            {
                ViewModel.SelectTaskWithoutOpenTaskDetails(task);
            }
        }

        private void Grid_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Shows the frozen-column shadow when scrolled right, and the header shadow when
            // scrolled down.
            ViewModel.ShowShadowForFrozenColumn = e.HorizontalOffset > 0;
            ViewModel.ShowHorizontalShadow = e.VerticalOffset > 0;
            // Example: an offset of 1500 in an extent of 2000 gives 0.75 and requests another
            // portion of managed tasks.
            if ((e.VerticalOffset / e.ExtentHeight) >= 0.75)
            {
                ViewModel.EventBus.Publish(new ManagedTasksPortionNeeded(false));
            }

            if ((e.VerticalOffset / e.ExtentHeight) >= 0.75)
            {
                ViewModel.EventBus.Publish(new ManagedTasksPortionNeeded(false));
            }

            if (e.OriginalSource is not ScrollViewer sv)
            {
                return;
            }

            // Truncating both values makes fractional offsets such as 899.6 against 899.9 count as
            // reaching the end.
            _scrolledToEnd = (int)e.VerticalOffset == (int)sv.ScrollableHeight;

            // Acts only when the end state differs from the visibility of the get-more control.
            if (ViewModel.GetMoreViewModel.Visible != _scrolledToEnd)
            {
                var currentEventTime = DateTime.Now;
                if ((currentEventTime - _lastScrollToEndEventTime).TotalMilliseconds < 500)
                {
                    return;
                }

                if (_scrolledToEnd)
                {
                    _lastScrollToEndEventTime = DateTime.Now;
                    // At the end, adds 100 units of bottom padding; leaving the end removes it.
                    grid.Padding = new Thickness(0, 0, 0, 100);
                }
                else
                {
                    grid.Padding = new Thickness(0);
                }

                ViewModel.EventBus.Publish(new TasksViewScrollStateChanged(_scrolledToEnd));
            }
        }

        /// <summary>
        /// Any key press forgets the mouse button, so the selection that follows is treated as
        /// keyboard-driven.
        /// </summary>
        private void Grid_PreviewKeyDown(object sender, KeyEventArgs e) => _lastPressedMouseButton = Prelude.None;

        public object FindResource(string key) => base.FindResource(key);

        public void UnselectAll() => grid.UnselectAll();

        public double GridActualWidth
        {
            get => grid.ActualWidth;
        }

        public System.Collections.ObjectModel.ObservableCollection<DataGridColumn> Columns
        {
            get => grid.Columns;
        }

        public int FrozenColumnCount
        {
            get => grid.FrozenColumnCount;
            set => grid.FrozenColumnCount = value;
        }

        string IPage.Title
        {
            get => Title;
        }

        object IPage.DataContext
        {
            get => DataContext;
            set => DataContext = value;
        }

        /// <summary>
        /// Any thumb drag inside the grid recomputes the horizontal scroll bar's left margin.
        /// </summary>
        private void Grid_DragDelta(object s, DragDeltaEventArgs e)
        {
            ViewModel.HorizontalScrollBarMargin = ViewModel.GetGridHorizontalScrollBarLeftMargin();
        }

        /// <summary>
        /// Saves nothing when no task definition is selected. It collects the width of each text
        /// column whose width differs from the DefaultWidth of the view model column with the same
        /// binding path. Saved entries for the current definition and managed flag are replaced, so
        /// a column back at its default width loses its saved width.
        /// </summary>
        private async void Grid_DragCompleted(object s, DragCompletedEventArgs e)
        {
            if (ViewModel.SelectedTaskDefinition != null)
            {
                List<DataGridColumnResizeInfo> columnsResizeInfo = new();

                grid.Columns.Iter(a =>
                {
                    if (a is DataGridTextColumnEx column && column.Binding is Binding binding)
                    {
                        FindDataGridColumnByBindingPath(
                            ViewModel.Columns.Where(c => c is DataGridTextColumnEx).Cast<DataGridTextColumnEx>(),
                            binding.Path.Path).IfSome(c =>
                        {
                            // Exact double comparison; a column at exactly its default width is
                            // not stored.
                            if (column.ActualWidth == c.DefaultWidth)
                            {
                                return;
                            }

                            columnsResizeInfo.Add(new DataGridColumnResizeInfo(
                                                      ViewModel.SelectedTaskDefinition.TaskDefinitionId,
                                                      ViewModel.IsManaged,
                                                      binding.Path.Path,
                                                      column.ActualWidth));
                        });
                    }
                });

                UserSettings settings = await _settingsService.GetSettingsAsync();

                List<DataGridColumnResizeInfo> savedColumnsResizeInfo = [.. settings.DataGridConfig.ColumnsResizeInfo];

                savedColumnsResizeInfo.Filter(info => info.TaskDefinitionId
                                                   == ViewModel.SelectedTaskDefinition.TaskDefinitionId && info.IsManaged
                                                   == ViewModel.IsManaged)
                    .ToList()
                    .Iter(a => savedColumnsResizeInfo.Remove(a));

                columnsResizeInfo.Iter(a => savedColumnsResizeInfo.Add(a));
                settings = settings with { DataGridConfig = settings.DataGridConfig with { ColumnsResizeInfo = savedColumnsResizeInfo.ToArray() } };
                await _settingsService.UpdateSettings(settings);
            }
        }
    }
}
