/*
 * Supplies the task list page's table columns, its task filtering and the assignee name lookup.
 * Assignee names come from the task definition's contact manager data model: it is fetched first,
 * then queried through its name formula. Columns are built in a fixed sequence, each width taken
 * from saved settings or a default multiple of _gridColumnMeasureWidth, and the saved order is
 * applied last. FilterTask checks a task against the current filter set, and named filters read
 * task values through a name-to-PropertyInfo cache of MyTaskViewModel that CreatePropertyInfoCache
 * fills, so that cache must be built before such filters run.
 */
#nullable enable
using LanguageExt;
using LanguageExt.ClassInstances;
using LanguageExt.Common;
using Newtonsoft.Json;
using Serilog;
using Serilog.Filters;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using TelvoLia.Common;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.DataModels;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.DataModels;
using TelvoLia.SDK.Interfaces.Services.Forms;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;
using TelvoLia.SDK.Synchronization;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.Controls;
using TelvoLia.SDK.UI.Converters;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.Services;
using static LanguageExt.List;
using static LanguageExt.Prelude;
using Constants = TelvoLia.SDK.DTO.Constants;
using DateTime = System.DateTime;
using Path = System.IO.Path;
using StringBuilder = System.Text.StringBuilder;
using Task = System.Threading.Tasks.Task;
using ValueType = TelvoLia.SDK.DTO.ValueType;
using TelvoLia.SDK.DTO.DataModels;

namespace TelvoLia.SDK.UI.ViewModels.Tasks;

/// <summary>
/// Task list page view model.
/// </summary>
public partial class MyTasksViewModel : ViewModelBase, IMyTasksViewModel
{
    /// <summary>
    /// Fetches the contact manager data model named by the task definition's model and view ids and
    /// hands it to the overload below; when no data model comes back (None) the result is an empty
    /// string rather than an error.
    /// </summary>
    private async Task<string> GetAssigneeNameFormatted(long assigneeId, TaskDefinition taskDefinition)
    {
        return await (await _dataModelsService.GetDataModel(taskDefinition.ContactManagerModelId, taskDefinition.GetContactManagerViewId(), CancellationToken))
            .MatchAsync(
                async cm => await GetAssigneeNameFormatted(assigneeId, cm, taskDefinition.TaskDefinitionId),
                () => string.Empty);
    }

    /// <summary>
    /// The assignee's name as the contact manager's name formula shows it, read from the task
    /// definition's copy of the contact manager; empty when the contact is not there.
    /// </summary>
    private async Task<string> GetAssigneeNameFormatted(long assigneeId, DataModel contactManager, long taskDefinitionId) =>
        (await _queryProcessor.ProcessFinalSelectQuery(new DataModelQuery
        {
            ListId = contactManager.ModelId,
            ViewId = contactManager.ViewId,
            ValuesFormat = contactManager.NameFormula,
            IndexStart = 0,
            IndexEnd = int.MaxValue,
            Filters = new QueryFilter { Logic = FilterLogic.Or, Nodes = [] }
        }, $"{taskDefinitionId}"))
        .Match(
            response => (response as FinalSelectQueryResponse)?.Items.Find(item => item.Id == $"{assigneeId}").Map(item => item.Value).IfNone(string.Empty) ?? string.Empty,
            _ => string.Empty,
            () => string.Empty);

    /// <summary>
    /// Method for "unselect all" logic
    /// </summary>
    public void ClearSelection()
    {
        // Both the card and the table view are cleared so that no selection survives in whichever
        // view is not on screen.
        CardViewPage.UnselectAll();
        TableViewPage.UnselectAll();
    }

    /// <summary>
    /// Method for "create columns" logic
    /// </summary>
    private ObservableCollection<DataGridColumn> CreateDataGridColumns() => UIInvoke(() =>
    {
        // Settings are read once and the same object serves every width lookup and the final
        // reordering, so all columns see one snapshot.
        var settings = _settingsService.GetSettings();
        var columns = new ObservableCollection<DataGridColumn>();

        // The selector column has equal Width, MinWidth and MaxWidth and cannot be sorted, moved
        // or resized; its Header is the view model itself.
        if (BulkActionsFeatureAvailable)
        {
            columns.Add(new DataGridCheckBoxColumn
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

        // The alert column exists only when IsUptodateVisible is false; the same flag goes to
        // RestoreColumnOrderingFromSettings so the saved order is applied to the matching set of
        // columns.
        if (!SelectedTaskDefinition.IsUptodateVisible)
            columns.Add(new DataGridTextColumn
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

        // Width is the saved width for this definition and IsManaged, or the default; for Summary
        // the default is 2 × _gridColumnMeasureWidth. Only this text column has CanUserReorder set
        // to false.
        columns.Add(new DataGridTextColumnEx
        {
            Header = SUMMARY_COLUMN_HEADER,
            Binding = new Binding("Summary"),
            Tag = "Summary",
            CellStyle = _defaultGridCellStyle,
            DefaultWidth = GetColumnWidth("Summary", None).Value,
            Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(
                settings,
                SelectedTaskDefinition.TaskDefinitionId,
                IsManaged,
                "Summary",
                GetColumnWidth("Summary", None)),
            CanUserReorder = false,
            MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
        });

        // The type column is added only for the all-tasks definition, where rows come from several
        // task definitions.
        if (SelectedTaskDefinition.IsAllTasksTD)
        {
            columns.Add(new DataGridTextColumnEx
            {
                Header = ResourceHandler.GetResource<string>("Tasks.TableView.Header.Type"),
                Binding = new Binding("TaskDefinitionName"),
                Tag = "TaskDefinitionName",
                CellStyle = _defaultGridCellStyle,
                DefaultWidth = GetColumnWidth("TaskDefinitionName", None).Value,
                Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(
                    settings,
                    SelectedTaskDefinition.TaskDefinitionId,
                    IsManaged,
                    "TaskDefinitionName",
                    GetColumnWidth("TaskDefinitionName", None)),
                MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
            });
        }

        // Status defaults to 1.5 × _gridColumnMeasureWidth, between Summary's 2 and the date
        // columns' 1.
        columns.Add(new DataGridTextColumnEx
        {
            Header = ResourceHandler.GetResource<string>("Tasks.TableView.Header.Status"),
            Binding = new Binding("Status"),
            Tag = "Status",
            CellStyle = _defaultGridCellStyle,
            DefaultWidth = GetColumnWidth("Status", None).Value,
            Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(
                settings,
                SelectedTaskDefinition.TaskDefinitionId,
                IsManaged,
                "Status",
                GetColumnWidth("Status", None)),
            MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
        });

        // The binding reads the raw DueDate value through LongToShortDateConverter, while Tag is
        // "DueDateAsString" and the width settings key stays "DueDate", so these three names
        // differ.
        columns.Add(new DataGridTextColumnEx
        {
            Header = ResourceHandler.GetResource<string>("Tasks.TableView.Header.DueDate"),
            Binding = new Binding("DueDate") { Converter = new LongToShortDateConverter() },
            Tag = "DueDateAsString",
            CellStyle = _defaultGridCellStyle,
            DefaultWidth = GetColumnWidth("DueDate", None).Value,
            Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(
                settings,
                SelectedTaskDefinition.TaskDefinitionId,
                IsManaged,
                "DueDate",
                GetColumnWidth("DueDate", None)),
            MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH,
        });

        // Unlike the other text columns, Uploaded gets no Tag; its bool is shown through
        // BoolToYesNoConverter.
        columns.Add(new DataGridTextColumnEx
        {
            Header = ResourceHandler.GetResource<string>("Tasks.TableView.Header.Uploaded"),
            Binding = new Binding("Uploaded") { Converter = new BoolToYesNoConverter() },
            CellStyle = _defaultGridCellStyle,
            DefaultWidth = GetColumnWidth("Uploaded", None).Value,
            Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(
                settings,
                SelectedTaskDefinition.TaskDefinitionId,
                IsManaged,
                "Uploaded",
                GetColumnWidth("Uploaded", None)),
            MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
        });

        columns.Add(new DataGridTextColumnEx
        {
            Header = ResourceHandler.GetResource<string>("Tasks.TableView.Header.AssignDate"),
            Binding = new Binding("AssignDate") { Converter = new LongToShortDateConverter() },
            Tag = "AssignDateAsString",
            CellStyle = _defaultGridCellStyle,
            DefaultWidth = GetColumnWidth("AssignDate", None).Value,
            Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(
                settings,
                SelectedTaskDefinition.TaskDefinitionId,
                IsManaged,
                "AssignDate",
                GetColumnWidth("AssignDate", None)),
            MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
        });

        // Custom property columns are added only for a specific definition and only when its
        // filter view model exists.
        if (!SelectedTaskDefinition.IsAllTasksTD && TaskDefinitionFilterViewModel != null)
        {
            // Sorting by Id and dropping entries with negative QuestionId gives the order that
            // column indexes refer to.
            var customPropertiesTDInfo = TaskDefinitionFilterViewModel.CustomProperties.Values.OrderBy(a => a.Id).Filter(a => a.QuestionId >= 0).ToArray();

            // i counts every entry in the sorted array, skipped ones included, so a column's index
            // stays that entry's position; if entries 0 and 2 are shown, their paths end in [0]
            // and [2].
            for (var i = 0;  i < customPropertiesTDInfo.Length; i++)
            {
                var cp = customPropertiesTDInfo[i];

                if (!cp.MyTasks)
                    continue;

                // Each column binds to element i of the row's CustomPropertiesViewModels, so that
                // array has to follow the same order for the right value to show. The path is also
                // the key for saved widths.
                var path = $"CustomPropertiesViewModels[{i}]";

                // GetColumnWidth finds no fixed name in the path and falls to the property's
                // ValueType: amount, date, number, natural number and percent get 1 ×
                // _gridColumnMeasureWidth, other types 1.5.
                columns.Add(new DataGridTextColumnEx
                {
                    Header = cp.Title,
                    Binding = new Binding(path),
                    IsCustomProperty = true,
                    Tag = i.ToString(),
                    TaskDefinitionCustomProperty = cp,
                    CellStyle = _defaultGridCellStyle,
                    DefaultWidth = GetColumnWidth(path, cp.ValueType).Value,
                    Width = DataGridColumnsService.GetColumnWidthSavedOrDefault(
                        settings,
                        SelectedTaskDefinition.TaskDefinitionId,
                        IsManaged,
                        path,
                        GetColumnWidth(path, cp.ValueType)),
                    MinWidth = Constants.TABLE_VIEW_MINIMAL_COLUMN_WIDTH
                });
            }
        }

        // The saved ordering for this definition and IsManaged is applied last, after every column
        // above exists.
        return DataGridColumnsService.RestoreColumnOrderingFromSettings(
            settings,
            SelectedTaskDefinition.TaskDefinitionId,
            IsManaged,
            SelectedTaskDefinition.IsUptodateVisible,
            columns);
    });

    /// <summary>
    /// Method for "get column width" task list page logic.
    /// </summary>
    /// 
    /// <param name="column">Column title.</param>
    public static DataGridLength GetColumnWidth(string column, Option<ValueType> customPropertyType) =>
        (column switch
        {
            "Summary" => 2,
            "TaskDefinitionName" => 2,
            "Status" => 1.5,
            "DueDate" => 1,
            "ReadUnread" => 1,
            "Uploaded" => 1,
            "AssignDate" => 1,
            _ => customPropertyType.Match(
                type =>
                    type switch
                    {
                        ValueType.AMOUNT => (double)1,
                        ValueType.DATE => (double)1,
                        ValueType.NUMBER => (double)1,
                        ValueType.NUMBER_NATURAL => (double)1,
                        ValueType.PERCENT => (double)1,
                        _ => (double)1.5
                    },
            () => (double)1.5)
        }) * _gridColumnMeasureWidth;

    /// <summary>
    /// Measures how wide a string renders in bold 14-unit Segoe UI with display text formatting, in
    /// the current culture, returning the width in device-independent units.
    /// </summary>
    private static double GetStringWidth(string candidate) =>
        new FormattedText(
            candidate,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("SegoeUI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
            14,
            Brushes.Black,
            new NumberSubstitution(),
            TextFormattingMode.Display)
            .Width;

    /// <summary>
    /// The new filter set is stored before sorting is refreshed and the views invalidated, so both
    /// steps use it.
    /// </summary>
    private void ApplyFilters(IFiltersViewModel filtersViewModel)
    {
        FilterSet = filtersViewModel.FilterSet;
        UpdateSortingOnViews();
        InvalidateAll();
    }

    /// <summary>
    /// Keys are the public property names of MyTaskViewModel; GetPropertyValue reads filter values
    /// through these PropertyInfo objects.
    /// </summary>
    private void CreatePropertyInfoCache()
    {
        typeof(MyTaskViewModel)
            .GetProperties()
            .Iter(pi => _propertyInfoCache.Add(pi.Name, pi));
    }

    /// <summary>
    /// Returns false at the first failing check and true only when every check passes;
    /// ommitTDFilter set to true turns off the match against the selected task definition.
    /// </summary>
    public bool FilterTask(
        IFiltersSet filterSet,
        ITaskViewModel task,
        bool ommitTDFilter = false)
    {
        if (task is null)
            return false;

        // Outside a sync, a task whose definition has an attached form but which has no offline
        // response is hidden and logged; during a sync this check is skipped.
        if (!_syncService.IsSyncInProgress && task.TaskDefinition.HasAttachedForm && task.ResponseOfflineId == null)
        {
            Logger.Warning($"| TASK IS HIDDEN | {task.TaskId} | TASK HAS NO RESPONSE");
            return false;
        }

        // A null SelectedTaskDefinition makes the lifted comparison false, so it counts as not
        // specific, as does an id below zero.
        var isSpecificTD = ommitTDFilter is false &&
                           SelectedTaskDefinition?.Model.TaskDefinitionId >= 0;

        if (isSpecificTD && task.TaskDefinitionId != SelectedTaskDefinition.Model.TaskDefinitionId)
            return false;

        // Kiosk mode and the Open flag each hide closed tasks.
        if (filterSet.KioskMode && task.IsClosed)
            return false;

        if (filterSet.Open && task.IsClosed)
            return false;

        if (filterSet.Unread && !task.IsUnread)
            return false;

        // NotUploaded keeps only tasks with local modifications.
        if (filterSet.NotUploaded && !task.IsModified)
            return false;

        if (filterSet.Overdue && !task.IsOverdue)
            return false;

        // Each filter receives the task value named by its PropertyName; one filter rejecting the
        // value rejects the task.
        if (filterSet.Filters != null)
        {
            foreach (var filter in filterSet.Filters)
            {
                var propertyValue = GetPropertyValue(task, filter.PropertyName);

                if (!filter.Apply(propertyValue))
                    return false;
            }
        }

        // IsTaskRecent is true for tasks updated two or more days ago, so with Recent set only
        // tasks updated within the last two days remain.
        if (filterSet.Recent && IsTaskRecent(task))
            return false;

        // When no sync settings exist, the current user id is taken as 0 for the comparison with
        // Creator.
        if (filterSet.CreatedByMe && task.Creator != _userService.SyncSettings.Match(a => a.UserId, () => 0L))
            return false;

        // A null text filter passes every task, and only an explicit false result rejects one.
        if (_filterByText?.Invoke(task) == false)
            return false;

        return
            !isSpecificTD ||
            (task.TaskDefinitionId == SelectedTaskDefinition.Model.TaskDefinitionId) ||
            !isSpecificTD;
    }

    /// <summary>
    /// Updated is treated as ticks and compared with local DateTime.Now; a task updated 3 days ago
    /// gives 3 ≥ 2, so true, and exactly 2 days also counts.
    /// </summary>
    private static bool IsTaskRecent(ITaskViewModel task) => TimeSpan.FromTicks(DateTime.Now.Ticks - task.Updated).TotalDays >= 2;

    /// <summary>
    /// Returns the task's value for a plain property name, or for an indexed name like
    /// "CustomPropertiesViewModels[3]" the ParsedValue of that array element; null when the
    /// property or element is not found.
    /// </summary>
    private object? GetPropertyValue(ITaskViewModel task, string propertyName)
    {
        if (propertyName.Contains('['))
        {
            // For "CustomPropertiesViewModels[3]", className is the text before '[' and indexStr
            // is the text between '[' and ']', here "3".
            var className = string.Concat(propertyName.TakeWhile(c => c is not '['));
            var indexStr = string.Concat((string.Concat(propertyName.SkipWhile(c => c is not '['))).Skip(1).TakeWhile(c => c is not ']'));
            // int.Parse throws when the text between the brackets is not a whole number.
            var index = int.Parse(indexStr);

            var pi = _propertyInfoCache[className];

            if (pi == null)
                return null;

            // The as cast gives null when the property's value is not an ICustomPropertyViewModel
            // array, and that leads to the null return below.
            var property = pi.GetValue(task, null) as ICustomPropertyViewModel[];

            if (property != null && property.Length > index)
                return property[index].ParsedValue;

            return null;
        }


        // Plain names return the property value as an object, boxed for value types.
        var prop = _propertyInfoCache[propertyName];
        if (prop == null)
            return null;

        return prop.GetValue(task, null);
    }
}
