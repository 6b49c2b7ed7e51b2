/*
 * Mutable task model whose settable properties are filled by Newtonsoft.Json, with most timestamps
 * read through a custom converter.
 */
using TelvoLia.SDK.DTO.Forms;
using Newtonsoft.Json;
namespace TelvoLia.SDK.DTO.Tasks;

public class TaskDTO
{
    /// <summary>
    /// Id is a non-nullable long, so when the JSON has no Id it stays 0.
    /// </summary>
    public long Id { get; set; } 
    public long TaskDefinitionId { get; set; }

public string? Summary { get; set; }

    public string? SummaryExpression { get; set; }
    public long? AssigneeId { get; set; }
    public TaskAssigneeDTO? Assignee { get; set; }
    /// <summary>
    /// Newtonsoft.Json reads and writes this property through StringToDateTimeOffset instead of its
    /// built-in date handling; AssignDate, Closed, Created, DueDate and Updated all carry this
    /// attribute.
    /// </summary>
    [JsonConverter(typeof(StringToDateTimeOffset))]
    public DateTimeOffset? AssignDate { get; set; }
    [JsonConverter(typeof(StringToDateTimeOffset))]
    public DateTimeOffset? Closed { get; set; }
    [JsonConverter(typeof(StringToDateTimeOffset))]
    public DateTimeOffset? Created { get; set; }
    public string? CreatedBy { get; set; }
    public TaskAssigneeDTO? Creator { get; set; }
    public TaskPropertyValueDTO[]? CustomValues { get; set; }
    public string? Description { get; set; }
    public string? DescriptionExpression { get; set; }
    [JsonConverter(typeof(StringToDateTimeOffset))]
    public DateTimeOffset? DueDate { get; set; }
    public TaskPermissionsDTO? TaskPermissions { get; set; }
    public ClientResponseDTO? Response { get; set; }
    /// <summary>
    /// Unlike AssigneeId, StatusId is non-nullable, so it is always a number and defaults to 0.
    /// </summary>
    public long StatusId { get; set; }
    [JsonConverter(typeof(StringToDateTimeOffset))] 
    public DateTimeOffset? Updated { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// ViewDate has no JsonConverter attribute, so the serializer's default date handling applies
    /// to it.
    /// </summary>
    public DateTimeOffset? ViewDate { get ; set; }

}
