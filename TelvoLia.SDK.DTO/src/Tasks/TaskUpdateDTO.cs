using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.DTO.Tasks;

/// <summary>
/// Data required to update an individual Task.
/// </summary>
[DTOType(DTOCategory.Command, GeneratorMode.Feature)]
public record TaskUpdateDTO(
    /// <summary>
    /// New StatusId of the Task.
    /// </summary>
    long StatusId,
    /// <summary>
    /// Custom values of the updated Task.
    /// </summary>
    PropertyDTO[] Properties,
    /// <summary>
    /// New Summary of the Task.
    /// </summary>
    string Summary,
    /// <summary>
    /// Description of the Task (can be in html format).
    /// </summary>
    string Description);
