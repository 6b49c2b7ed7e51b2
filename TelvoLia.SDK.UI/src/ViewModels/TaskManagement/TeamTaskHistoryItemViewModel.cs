/*
 * Turns one task history record into display text. At construction, each changed field becomes a
 * readable property name plus current and previous value strings. Values are chosen by the runtime
 * type of the value object, and localized labels come from the shared resource lookup. The first
 * converted field backs the single-change properties, while the date and author come from the
 * record's update time and user.
 */
using System.ComponentModel;
using LanguageExt;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.UI;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.ViewModels.TaskManagement;

public class TeamTaskHistoryItemViewModel : AbstractViewModel, ITaskHistoryItemViewModel
{
    public TeamTaskHistoryItemViewModel(IEventBus eventBus, TaskHistoryDTO model, bool isCreationItem, bool newHistoryDesign) : base(eventBus: eventBus)
    {
        Model = model;
        IsCreationItem = isCreationItem;

        // ToArray builds the converted entries once here, so later reads reuse the same strings;
        // an unsupported field type throws from this constructor.
        PropertyValues = Model.Items.Map(item => new TaskHistoryItemPropertyValueViewModel(
            Property: TaskHistoryItemPropertyToReadable(item.Type, Optional(item.CustomProperty), newHistoryDesign),
            Value: TaskHistoryItemValueToReadable(item.Current, item.Type),
            PreviousValue: TaskHistoryItemValueToReadable(item.Previous, item.Type))).ToArray();
    }

    public TaskHistoryDTO Model { get; }

    public bool IsCreationItem { get; }

    /// <summary>
    /// The update time is converted to local time using the default DateTime format, unlike
    /// UpdateDate below.
    /// </summary>
    public string UpdateDateAndAuthor => $"{Model.UpdateDate.LocalDateTime} {GetResource("By")} {Model.User.Name}";

    public IEnumerable<ITaskHistoryItemPropertyValueViewModel> PropertyValues { get; }

    /// <summary>
    /// The Updated* properties read only the first entry and are null when the record has no items.
    /// </summary>
    public string? UpdatedProperty => PropertyValues.FirstOrDefault()?.Property;

    public string? UpdatedPropertyValue => PropertyValues.FirstOrDefault()?.Value;

    /// <summary>
    /// Unlike the two above, this is never null: with no items it still yields the label followed
    /// by a colon and a space.
    /// </summary>
    public string? UpdatedPropertyPreviousValue => GetResource("Tasks.History.PreviousLabel") + ": " + PropertyValues.FirstOrDefault()?.PreviousValue;

    /// <summary>
    /// The "g" pattern gives the current culture's short date plus short time.
    /// </summary>
    public string UpdateDate => $@"{Model.UpdateDate.LocalDateTime:g}";

    public string Author => GetResource("By") + " " + Model.User.Name;

    public override string ToString() => Model.ToString();

    /// <summary>
    /// Cases are tried in order, so a blank string shows the Empty label even for due dates. A null
    /// value also shows Empty, and any other value subtype yields an empty string.
    /// </summary>
    private static string TaskHistoryItemValueToReadable(TaskHistoryItemValueDTO dto, TaskHistoryItemFieldTypes fieldType) => dto switch
    {
        TaskHistoryItemActorValueDTO actorValueDTO => actorValueDTO.ActorValue.Name,
        TaskHistoryItemDateValueDTO dateValueDTO => dateValueDTO.DateValue.Date.ToString("d"),
        TaskHistoryItemStringValueDTO stringValueDTO when string.IsNullOrWhiteSpace(stringValueDTO.StringValue) => GetResource("Empty"),
        TaskHistoryItemStringValueDTO stringValueDTO when fieldType == TaskHistoryItemFieldTypes.DUEDATE =>
             stringValueDTO.StringValue[0..^Constants.HISTORY_DUEDATE_TIMEZONE_LENGTH].Split(Constants.HISTORY_DUEDATE_SPLIT_CHAR).Join(" "),
        TaskHistoryItemStringValueDTO stringValueDTO => stringValueDTO.StringValue,
        null => GetResource("Empty"),
        _ => string.Empty,
    };

    private static string FormatDueDateHistoryItemValue(string rawValue) => rawValue[0..^Constants.HISTORY_DUEDATE_TIMEZONE_LENGTH].Split(Constants.HISTORY_DUEDATE_SPLIT_CHAR).Join(" ");

    private static string TaskHistoryItemPropertyToReadable(TaskHistoryItemFieldTypes type, Option<TaskHistoryCustomPropertyDTO> customProperty, bool newHistoryDesign) => type switch
    {
        TaskHistoryItemFieldTypes.SUMMARY => GetResource("Tasks.SortControl.SummaryLabel"),
        TaskHistoryItemFieldTypes.DESCRIPTION => GetResource("Tasks.History.DescriptionFieldLabel"),
        TaskHistoryItemFieldTypes.CONTACT => GetResource("Tasks.History.AssigneeFieldLabel"),
        TaskHistoryItemFieldTypes.DUEDATE => GetResource("Tasks.Details.DueDateLabel"),
        TaskHistoryItemFieldTypes.STATUS => GetResource("Tasks.Details.StatusLabel"),
        TaskHistoryItemFieldTypes.CUSTOM => customProperty.Match(cp => newHistoryDesign ? $@"{GetResource("Tasks.History.Property")} {cp.Title}" : cp.Title, () => string.Empty),
        _ => throw new NotSupportedException($"Unsupported field type {type:f}")
    };
}
