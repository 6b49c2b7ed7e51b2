/*
 * Immutable positional record that bundles a task definition's title, form, custom properties and
 * statuses with its due-date and form-submission rules; StatusQuestionId may be null.
 */
using TelvoLia.SDK.DTO.Forms;

namespace TelvoLia.SDK.DTO.Tasks;

/// <summary>
/// Record equality compares these array members by reference, not element by element.
/// </summary>
public record TaskDefinitionDTO(
    long Id,
    string Title,
    long[] AppliedContactFilterColumns,
    ModelDTO ContactManager,
    TaskDefinitionCustomPropertyDTO[] CustomProperties,
    FormDTO Form,
    bool FormAvailableForVoting,
    string DefaultTaskSummary,
    string DefaultTaskDescription,
    long ActiveForDays,
    bool RequireDueDate,
    bool RequireFormSubmissionToCloseTask,
    ResponsiblePartiesPermissionsDTO ResponsiblePartiesPermissions,
    long? StatusQuestionId,
    TaskStatusDTO[] Statuses
);
