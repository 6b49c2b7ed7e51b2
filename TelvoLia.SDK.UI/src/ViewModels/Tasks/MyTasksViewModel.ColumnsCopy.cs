/*
 * Builds the column set for the task table of the currently selected task definition, and holds a
 * small property-info cache helper and a filter reset routine. Each data column takes its width
 * from user settings through DataGridColumnsService, with a fallback computed by GetColumnWidth.
 * The finished list is then reordered from the same settings. The column list depends on
 * SelectedTaskDefinition, BulkActionsFeatureAvailable and TaskDefinitionFilterViewModel, so these
 * must be set before GetColumns runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using Autofac;

using LanguageExt;

using LanguageExt.UnsafeValueAccess;

using static LanguageExt.Prelude;

using TelvoLia.Common;
using TelvoLia.SDK.DAL;
using TelvoLia.SDK.DataModels;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Contact;
using TelvoLia.SDK.DTO.Entities.Custom;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Entities.Tasks.Filter;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Contacts.CustomProperty;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.Controls;
using TelvoLia.SDK.UI.Converters;
using TelvoLia.SDK.UI.CustomPropertyProviders;
using TelvoLia.SDK.UI.Services;
using TelvoLia.SDK.UI.ViewModels.Filter;

namespace TelvoLia.SDK.UI.ViewModels.Tasks
{
    public partial class MyTasksViewModel : ViewModelBase, IMyTasksViewModel
    {
        /// <summary>
        /// Adds the optional selector and alert columns first, then the fixed data columns in a set
        /// order, then custom property columns, and finally hands the list to the settings service
        /// to restore the saved order.
        /// </summary>
        private ObservableCollection<DataGridColumn> GetColumns()
        {
            // Settings are read once, so every width lookup and the final reordering use the same
            // snapshot.
            var userSettings = _settingsService.GetSettings();

            ObservableCollection<DataGridColumn> cols = [];
            // Width, MinWidth and MaxWidth are all the same constant, and sorting, reordering and
            // resizing are off, so this column keeps a fixed size and place.
            if (BulkActionsFeatureAvailable)
            {
                cols.Add(
                    new DataGridCheckBoxColumn
                    {
                        Header = this,
                        CellStyle = _selectorGridCellStyle,
                        Width = Constants.Tasks.SELECTOR_COLUMN_WIDTH,
                        MinWidth = Constants.Tasks.SELECTOR_COLUMN_WIDTH,
                        MaxWidth = Constants.Tasks.SELECTOR_COLUMN_WIDTH,
                        CanUserSort = false,
                        CanUserReorder = false,
                        CanUserResize = false,
                        Visibility = Visibility.Visible
                    });
            }

            // The alert column is added only when the definition does not show the up-to-date
            // state; the same flag is passed to the reordering call at the end.
            if (!SelectedTaskDefinition.IsUptodateVisible)
            {
                cols.Add(
                    new DataGridTextColumn
                    {
                        Header = this,
                        Binding = new Binding { Source = this },
                        CellStyle = _gridCellWithAlertIconStyle,
                        Width = Constants.Tasks.ALERT_COLUMN_WIDTH,
                        MinWidth = Constants.Tasks.ALERT_COLUMN_WIDTH,
                        MaxWidth = Constants.Tasks.ALERT_COLUMN_WIDTH,
                        CanUserSort = false,
                        CanUserReorder = false,
                        CanUserResize = false
                    });
            }

            // Summary is always present and cannot be reordered by the user. GetColumnWidth is
            // called twice here: its Value becomes DefaultWidth, and the whole result is the
            // fallback when no saved width exists for this definition id, IsManaged flag and key.
            cols.Add(new DataGridTextColumnEx
            {
                Header = SUMMARY_COLUMN_HEADER,
                Binding = new Binding("Summary"),
                Tag = nameof(Summary),
                CellStyle = _defaultGridCellStyle,
                DefaultWidth = GetColumnWidth("Summary", None).Value,
                Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(
                    userSettings,
                    SelectedTaskDefinition.TaskDefinitionId,
                    IsManaged,
                    nameof(Summary),
                    GetColumnWidth("Summary", None)),
                CanUserReorder = false,
                MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
            });

            // Only the all-tasks definition gets this column, which binds each row's
            // TaskDefinitionName.
            if (SelectedTaskDefinition.IsAllTasksTD)
            {
                cols.Add(new DataGridTextColumnEx
                {
                    Header = ResourceHandler.GetResource<string>("Tasks.TableView.Header.Type"),
                    Binding = new Binding("TaskDefinitionName"),
                    Tag = nameof(TaskListModel.TaskDefinitionName),
                    CellStyle = _defaultGridCellStyle,
                    DefaultWidth = GetColumnWidth("TaskDefinitionName", None).Value,
                    Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(
                        userSettings,
                        SelectedTaskDefinition.TaskDefinitionId,
                        IsManaged,
                        nameof(TaskListModel.TaskDefinitionName),
                        GetColumnWidth("TaskDefinitionName", None)),
                    MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
                });
            }

            cols.Add(new DataGridTextColumnEx
            {
                Header = ResourceHandler.GetResource<string>("Tasks.TableView.Header.Status"),
                Binding = new Binding("Status"),
                Tag = nameof(Status),
                CellStyle = _defaultGridCellStyle,
                DefaultWidth = GetColumnWidth(nameof(Status), None).Value,
                Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(
                    userSettings,
                    SelectedTaskDefinition.TaskDefinitionId,
                    IsManaged,
                    nameof(Status),
                    GetColumnWidth(nameof(Status), None)),
                MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
            });

            // The Tag here is "DueDateAsString" while the width is saved under nameof(DueDate), so
            // the Tag and the width key are separate strings. The bound value goes through
            // LongToShortDateConverter for display.
            cols.Add(new DataGridTextColumnEx
            {
                Header = ResourceHandler.GetResource<string>("Tasks.TableView.Header.DueDate"),
                Binding = new Binding("DueDate") { Converter = new LongToShortDateConverter() },
                Tag = "DueDateAsString",
                CellStyle = _defaultGridCellStyle,
                DefaultWidth = GetColumnWidth(nameof(DueDate), None).Value,
                Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(
                    userSettings,
                    SelectedTaskDefinition.TaskDefinitionId,
                    IsManaged,
                    nameof(DueDate),
                    GetColumnWidth(nameof(DueDate), None)),
                MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
            });

            // Unlike the other data columns, this one sets no Tag; the bound flag is shown through
            // BoolToYesNoConverter.
            cols.Add(new DataGridTextColumnEx
            {
                Header = ResourceHandler.GetResource<string>("Tasks.TableView.Header.Uploaded"),
                Binding = new Binding("Uploaded") { Converter = new BoolToYesNoConverter() },
                CellStyle = _defaultGridCellStyle,
                DefaultWidth = GetColumnWidth(nameof(Uploaded), None).Value,
                Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(
                    userSettings,
                    SelectedTaskDefinition.TaskDefinitionId,
                    IsManaged,
                    nameof(Uploaded),
                    GetColumnWidth(nameof(Uploaded), None)),
                MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
            });

            // Same pattern as the due-date column: the Tag is "AssignDateAsString" while the width
            // key is nameof(AssignDate).
            cols.Add(new DataGridTextColumnEx
            {
                Header = ResourceHandler.GetResource<string>("Tasks.TableView.Header.AssignDate"),
                Binding = new Binding("AssignDate") { Converter = new LongToShortDateConverter() },
                Tag = "AssignDateAsString",
                CellStyle = _defaultGridCellStyle,
                DefaultWidth = GetColumnWidth(nameof(AssignDate), None).Value,
                Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(
                    userSettings,
                    SelectedTaskDefinition.TaskDefinitionId,
                    IsManaged,
                    nameof(AssignDate),
                    GetColumnWidth(nameof(AssignDate), None)),
                MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
            });

            // Custom property columns are built only for a single, specific definition and only
            // when the filter view model exists; otherwise the list ends with the fixed columns.
            if (!SelectedTaskDefinition.IsAllTasksTD && TaskDefinitionFilterViewModel != null)
            {
                string contextId;
                // Properties are sorted by Id and those with a negative QuestionId are dropped, so
                // the index i below counts positions in this sorted, filtered array.
                var customProps = TaskDefinitionFilterViewModel.CustomProperties.Values
                    .OrderBy(a => a.Id).Filter(a => a.QuestionId >= 0).ToArray();
                for (var i = 0; i < customProps.Length; i++)
                {
                    var taskCustProp = customProps[i];
                    // Skipping a property does not renumber the rest. For example, if index 0 has
                    // MyTasks false and index 1 has it true, only one column is added and it binds
                    // to index 1.
                    if (!taskCustProp.MyTasks)
                        continue;

                    // This path serves as the binding path, the saved-width key and the
                    // GetColumnWidth key. The Tag is only the index as text. The property's
                    // ValueType is passed to GetColumnWidth instead of None.
                    contextId = $"{nameof(TaskDetailsViewModel.CustomPropertiesViewModels)}[{i}]";
                    cols.Add(
                        new DataGridTextColumnEx
                        {
                            Header = taskCustProp.Title,
                            Binding = new Binding(contextId),
                            IsCustomProperty = true,
                            Tag = i.ToString(),
                            TaskDefinitionCustomProperty = taskCustProp,
                            CellStyle = _defaultGridCellStyle,
                            DefaultWidth = GetColumnWidth(contextId, taskCustProp.ValueType).Value,
                            Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(
                                userSettings,
                                SelectedTaskDefinition.TaskDefinitionId,
                                IsManaged,
                                contextId,
                                GetColumnWidth(contextId, taskCustProp.ValueType)),
                            MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
                        });
                }
            }

            // The columns built above are passed in their build order. The definition id,
            // IsManaged and IsUptodateVisible select which saved ordering is applied.
            return DataGridColumnsService.RestoreColumnOrderingFromSettings(
                userSettings,
                SelectedTaskDefinition.TaskDefinitionId,
                IsManaged,
                SelectedTaskDefinition.IsUptodateVisible,
                cols);
        }

        /// <summary>
        /// Stores the property in the cache under its own name.
        /// </summary>
        private void AppendPropertyInfo(PropertyInfo pi) => _propertyInfoCache.Add(pi.Name, pi);

        /// <summary>
        /// All filter state is changed first, then sorting is updated and the views are
        /// invalidated, so the refresh sees the final filter state rather than a partly reset one.
        /// </summary>
        private void ResetFilters()
        {
            ResetTasksFilters(false);
            ResetQuickFilters();
            // Set after both resets, so the recent-tasks flag is true once this method returns.
            RecentTasksFilterApplied = true;

            UpdateSortingOnViews();
            InvalidateAll();
        }
    }
}
