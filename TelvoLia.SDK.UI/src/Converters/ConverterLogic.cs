/*
 * Static conversion functions for WPF bindings turn dates, counts, booleans, enums, portal ids and
 * LanguageExt options into display text or visibilities, and some of them back again. Localized
 * labels come by key through the settable ResourceHandler, and the task-count texts reuse tab
 * names cached by OnTabsCustomNameUpdated. The search converters climb from a TextBlock to its
 * DataGridCell and ITaskViewModel, check the column against the view model's found properties, and
 * either return the phrase to highlight or hand the text to MyTaskViewModel.GetFoundText.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using JetBrains.Annotations;
using LanguageExt;
using LanguageExt.Common;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Controls;
using TelvoLia.SDK.UI.ViewModels.Tasks;
using static LanguageExt.Prelude;
using static TelvoLia.SDK.DTO.SyncStages;
using ValueType = TelvoLia.SDK.DTO.ValueType;

namespace TelvoLia.SDK.UI.Converters
{
    public static class ConverterLogic
    {
        /// <summary>
        /// Every label lookup in this class goes through this handler; replacing it affects later
        /// conversions, while tab names already cached keep their text until the next tab event.
        /// </summary>
        public static IResourceHandler ResourceHandler { get; set; } = new TelvoLia.SDK.Core.ResourceHandler();

        /// <summary>
        /// The tab names stay null until OnTabsCustomNameUpdated first runs; string interpolation
        /// then renders them as empty text, so a count of 5 shows as "5 ".
        /// </summary>
        private static string _tasksTabName;
        
        private static string _formsTabName;
        
        private static string _dashboardsTabName;
        
        public static void OnTabsCustomNameUpdated(TabsCustomNameUpdated @event)
        {
	        // A null or empty custom name falls back to the localized default label, so clearing a
	        // custom name restores the standard text.
	        _tasksTabName = string.IsNullOrEmpty(@event.TasksTabName) ? ResourceHandler.GetResource<string>("Tasks.TabLabel") : @event.TasksTabName;
	        _formsTabName = string.IsNullOrEmpty(@event.FormsTabName) ? ResourceHandler.GetResource<string>("Forms.TabLabel") : @event.FormsTabName;
	        _dashboardsTabName = string.IsNullOrEmpty(@event.DashboardsTabName) ? ResourceHandler.GetResource<string>("Dashboard.DashboardsLabel") : @event.DashboardsTabName;
        }

        public static string LongToShortDate(long val)
        {
            // Zero is the no-date sentinel shown as "---"; any other value is decoded as a
            // DateTime.ToBinary value and printed in the current culture's short date pattern.
            return val == 0 ? "---" : DateTime.FromBinary(val).ToShortDateString();
        }

        public static string PercentToString(int val)
        {
            return $"{val}%";
        }

        public static ScrollBarVisibility BoolToScrollbarVisibility(bool val)
        {
            return val ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden;
        }

        public static bool SortDirectionToBool(TasksSortDirection val)
        {
            return val == TasksSortDirection.Descending;
        }

        public static TasksSortDirection BoolToSortDirection(bool val)
        {
            return val ? TasksSortDirection.Descending : TasksSortDirection.Ascending;
        }
	
        public static string BoolToYesNo(bool val)
        {
            return val ? GetResource("Tasks.CardView.UploadedStatusYesLabel") : GetResource("Tasks.CardView.UploadedStatusNoLabel");
        }

        public static string ToDataGridColumnName(object val)
        {
            return val as string ?? string.Empty;
        }

        public static Visibility InvertedBoolToVisibility(object val)
        {
            // Only a boolean false gives Visible; true, null and any non-boolean value all
            // collapse the element.
            return val is bool b ? !b ? Visibility.Visible : Visibility.Collapsed : Visibility.Collapsed;
        }

        public static string LongToDateTimeString(long val)
        {
            string returnValue;
            if (val != 0)
            {
                // The raw value is shifted by the machine's current UTC offset before decoding; at
                // +2 hours that adds 72,000,000,000 ticks, so a stored 10:00 prints as 12:00.
                var date = DateTime.FromBinary(val + DateTimeOffset.Now.Offset.Ticks);
                returnValue = $"{date}";
            }
            else
            {
                returnValue = "-";
            }

            return returnValue;
        }

        public static string PortalIdToString(long val)
        {
            // Zero and the empty string both mean no portal id, so the two methods round-trip: 0
            // gives "" and back, "42" gives 42.
            return val == 0 ? string.Empty : val.ToString();
        }

        public static long StringToPortalId(string val)
        {
            // Text that is not a valid long, such as "abc" or a number beyond long's range,
            // becomes 0 rather than an error.
            return !string.IsNullOrEmpty(val) && long.TryParse(val, out var portalId) ? portalId : 0;
        }

        public static DateTime? OptionToDate(Option<DateTime> val)
        {
            // MatchUnsafe is needed because the None branch returns null, which LanguageExt's
            // Match rejects.
            return val.MatchUnsafe(a => a, () => (DateTime?)null);
        }

        public static Option<DateTime> DateToOption(DateTime? val)
        {
            return val.HasValue ? val.Value : Option<DateTime>.None;
        }

        public static string TaskCountToString(long? val)
        {
	        // With a count of 5 and the tab name Tasks this gives "5 Tasks"; a null count shows
	        // "-".
	        return val.HasValue ? $"{val.Value} {_tasksTabName}" : "-";
        }

        public static string TaskCountToStringWithSuffix(long? val)
        {
	        return val.HasValue
		        ? $"{val.Value} {_tasksTabName} {ResourceHandler.GetResource<string>("FiltersDialog.FoundLabel")}"
		        : $"- {_tasksTabName} {ResourceHandler.GetResource<string>("FiltersDialog.FoundLabel")}";
        }

		/// <summary>
		/// The "invert" parameter flips the result only for booleans; any other value is judged by
		/// presence, non-null showing and null collapsing, whatever the parameter.
		/// </summary>
		public static Visibility BoolToVisibility(object val, string parameter)
        {
            switch (val)
            {
                // This guarded case must stay before the plain bool case, or inverted bindings
                // would never reach it.
                case bool bval when parameter == "invert": return !bval ? Visibility.Visible : Visibility.Collapsed;
                case bool bval:
                    return bval ? Visibility.Visible : Visibility.Collapsed;
            }
            return val != null ? Visibility.Visible : Visibility.Collapsed;
        }

        public static string DateTimeOffsetToShortDateString(DateTimeOffset val)
        {
            return val.ToString("d");
        }

        public static string ResponsesCountToString(int val)
        {
            // Only exactly 1 takes the singular label; 0 and every other count use the plural,
            // followed by the found label.
            var foundResponses = val == 1 ? GetResource("Forms.Responses.Filter.ResponseLabel") : GetResource("Forms.Responses.Filter.ResponsesLabel");
            return $"{val} {foundResponses} {GetResource("Forms.Responses.Filter.FoundLabel")}";
        }

        #region Uploaded converters

        public static string TaskUploadStatusToString(UploadStatus val)
        {
            switch (val)
            {
                case UploadStatus.Yes:
                    return GetResource("Tasks.CardView.UploadedStatusYesLabel");
                case UploadStatus.No:
                    return GetResource("Tasks.CardView.UploadedStatusNoLabel");
                case UploadStatus.Failed:
                    return GetResource("Tasks.CardView.UploadedStatusFailedLabel");
                default:
                    // An undefined enum value throws; the "f" format puts its name, or its number
                    // when it has none, into the message.
                    throw new NotSupportedException(val.ToString("f"));
            }
        }
        public static string TaskDetailsUploadStatusToString(UploadStatus val)
        {
            switch (val)
            {
                case UploadStatus.Yes:
                    return GetResource("Tasks.TaskDetails.UploadedStatusYesLabel");
                case UploadStatus.No:
                    return GetResource("Tasks.TaskDetails.UploadedStatusNoLabel");
                case UploadStatus.Failed:
                    return GetResource("Tasks.TaskDetails.UploadedStatusFailedLabel");
                default:
                    throw new NotSupportedException(val.ToString("f"));
            }
        }

        /// <summary>
        /// Only the upload, settings and download stages have labels; any other stage throws
        /// NotSupportedException naming it.
        /// </summary>
        public static string SyncStageToReadable(SyncStages val)
        {
            switch (val)
            {
                case Upload:
                    return GetResource("SyncStageToReadableConverter.Uploading");
                case Settings:
                    return GetResource("SyncStageToReadableConverter.SettingUp");
                case Download:
                    return GetResource("SyncStageToReadableConverter.Downloading");
                default:
                    throw new NotSupportedException($"{nameof(SyncStages)}.{val} is currently not supported");
            }
        }

        /// <summary>
        /// Expects a multi-binding array with the sort field first and the custom property name
        /// second; a null array throws, and an unresolved first binding (UnsetValue) gives empty
        /// text.
        /// </summary>
        public static string TasksSortFieldToReadable(object[] values)
        {
            if (values == null)
            {
                throw new NotSupportedException();
            }
            if (values[0] == DependencyProperty.UnsetValue)
                return string.Empty;
            var sortFieldType = (TasksSortFields) values[0];
            var customPropertyName = values[1] == null ? string.Empty : values[1].ToString();
            switch (sortFieldType)
            {
                case TasksSortFields.AssignDate:
                    // GetResource may return null, so each label falls back to empty text.
                    return GetResource("TasksSortFieldToReadableConverter.AssignDate") ?? "";
                case TasksSortFields.Assignee:
                    return GetResource("TasksSortFieldToReadableConverter.Assignee") ?? "";
                case TasksSortFields.DueDate:
                    return GetResource("TasksSortFieldToReadableConverter.DueDate") ?? "";
                case TasksSortFields.ReadUnread:
                    return GetResource("TasksSortFieldToReadableConverter.ReadUnread") ?? "";
                case TasksSortFields.Uploaded:
                    return GetResource("TasksSortFieldToReadableConverter.Uploaded") ?? "";
                case TasksSortFields.Status:
                    return GetResource("TasksSortFieldToReadableConverter.TaskStatus") ?? "";
                case TasksSortFields.TaskDefinitionName:
                    return GetResource("TasksSortFieldToReadableConverter.TaskType") ?? "";
                case TasksSortFields.Summary:
                    return GetResource("TasksSortFieldToReadableConverter.TaskSummary") ?? "";
                case TasksSortFields.CustomProperty:
                    return customPropertyName ?? "";
                default:
                    throw new NotSupportedException(nameof(sortFieldType));
            }
        }

        #endregion
        /// <summary>
        /// The parameter is the threshold: with 99, a value of 120 shows "99+" and 99 itself shows
        /// "99"; the overflow text is the literal "99+" whatever the threshold.
        /// </summary>
        public static string BoundedItemsCount(int val, int parameter)
        {
            return val > parameter 
                ? "99+" : val.ToString();
        }

        public static double BoolToDouble(bool val, double parameter)
        {
            return val ? parameter : 0;
        }

        /// <summary>
        /// Returns the text a table cell should highlight: empty unless the TextBlock sits directly
        /// in a DataGridCell of a DataGridTextColumnEx whose data context is an ITaskViewModel.
        /// </summary>
        public static string TasksTableViewCellHighlightedText(TextBlock value)
        {
            if (value?.Parent is DataGridCell { Column: DataGridTextColumnEx { } column } dataGridCell &&
                dataGridCell.DataContext is ITaskViewModel taskViewModel)
            {
                // Custom property columns carry their index into CustomPropertiesViewModels in
                // Tag; a Tag that does not parse falls through to empty text.
                if (column.IsCustomProperty)
                {
                    if (int.TryParse(column.Tag, out var index))
                    {
                        // With three custom properties only indexes 0 to 2 pass; 3 or -1 give
                        // empty text.
                        if (index < 0 || index > taskViewModel.CustomPropertiesViewModels.Length - 1)
                        {
                            return string.Empty;
                        }

                        var customProperty = taskViewModel.CustomPropertiesViewModels[index];

                        if (taskViewModel.FoundCustomProperties.Contains(customProperty))
                        {
                            return taskViewModel.SearchPhrase;
                        }
                    }
                }
                else
                {
                    // Ordinary columns use Tag as the key into FoundProperties, and the stored
                    // value is what gets highlighted.
                    if (!String.IsNullOrEmpty(column.Tag) && taskViewModel.FoundProperties.ContainsKey(column.Tag))
                    {
                        return taskViewModel.FoundProperties[column.Tag];
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Expects the cell value, which must not be null, in the first slot and its TextBlock in
        /// the second; outside a task grid cell, or with no search phrase, the text comes back
        /// unchanged.
        /// </summary>
        public static string TasksTableViewFoundCellText(object[] values)
        {
            var val = values[0].ToString();

            if (values[1] is TextBlock value)
            {
                if (value.Parent is DataGridCell {Column: DataGridTextColumnEx {} column} dataGridCell &&
                    dataGridCell.DataContext is ITaskViewModel taskViewModel)
                {
                    if (string.IsNullOrEmpty(taskViewModel.SearchPhrase) || string.IsNullOrEmpty(val))
                    {
                        return val;
                    }

                    // The column's binding path, not its Tag, is the key into FoundProperties
                    // below.
                    var columnName = ((Binding)column.Binding).Path.Path;
                    // Turns the column width into a character budget: width over
                    // _gridColumnMeasureWidth, times the ten-character sample's length, so 200
                    // against a measure of 100 allows 20 characters.
                    var columnWidth = (MyTasksViewModel.GetColumnWidth(columnName, ValueType.STRING).Value /
                                      MyTasksViewModel._gridColumnMeasureWidth) *
                                      "WWWWWWWWWW".Length;

                    if (column.IsCustomProperty)
                    {
                        if (int.TryParse(column.Tag, out var index))
                        {
                            var customProperty = taskViewModel.CustomPropertiesViewModels[index];

                            if (taskViewModel.FoundCustomProperties.Contains(customProperty))
                            {
                                return MyTaskViewModel.GetFoundText(val, taskViewModel.SearchPhrase, (int)columnWidth);
                            }

                            return val;
                        }
                    } 
                    else if (taskViewModel.FoundProperties.ContainsKey(columnName) && !string.IsNullOrEmpty(taskViewModel.FoundProperties[columnName]))
                    {
                        return MyTaskViewModel.GetFoundText(val, taskViewModel.SearchPhrase, (int)columnWidth);
                    }
                }
            }

            return val;
        }

        /// <summary>
        /// The first slot holds the text and the second the task view model; the parameter goes to
        /// GetFoundText as its length, as the column width does in the table converter.
        /// </summary>
        public static string TasksCardViewFoundText(object[] values, int parameter)
        {
            var val = values[0]?.ToString();

            if (string.IsNullOrEmpty(val))
            {
                return val;
            }

            if (values[1] is ITaskViewModel taskViewModel)
            {
                if (string.IsNullOrEmpty(taskViewModel.SearchPhrase))
                {
                    return val;
                }

                // The match runs on the WithoutDiacritics form of the text, ignoring case in the
                // invariant culture, but GetFoundText receives the unchanged text.
                if (val.WithoutDiacritics.Contains(taskViewModel.SearchPhrase,
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    return MyTaskViewModel.GetFoundText(val, taskViewModel.SearchPhrase, parameter);
                }
            }

            return val;
        }

        public static string SearchResultCustomPropertyLabelToReadable(string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                return null;
            }

            return val.Right(20) + ":";
        }

        /// <summary>
        /// None becomes default(T): null for reference types, zero or false for value types, which
        /// is why MatchUnsafe is used.
        /// </summary>
        public static T OptionToValue<T>(Option<T> value)
        {
            return value.MatchUnsafe(val => val, () => default);

        }

        public static Option<T> ValueToOption<T>(T value)
        {
            return Optional(value);
        }

        /// <typeparam name="A">Return type.</typeparam>
        /// <typeparam name="B">Type of the ignored value.</typeparam>
        /// <param name="val">Ignored value.</param>
        /// <returns>Never.</returns>
        /// <exception cref="NotImplementedException"></exception>
        public static A NotImplemented<A, B>(B val) => throw new NotImplementedException();

        /// <remarks>
        /// <see cref="NotImplemented{A,B} "/>
        /// </remarks>
        public static A NotImplemented<A, B, C>(B val, C param) => throw new NotImplementedException();

        [CanBeNull]
        private static string GetResource(string key)
        {
            return ResourceHandler.GetResource<string>(key);
        }
    }
}
