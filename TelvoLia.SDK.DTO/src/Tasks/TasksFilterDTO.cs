/*
 * Immutable records that build task filter criteria, where each value filter bundles include and
 * exclude arrays with a range.
 */
namespace TelvoLia.SDK.DTO.Tasks;

public record ValuesFilterDTO<T>(T[] Exclude, T[] Include, RangeFilterDTO<T> Range);

/// <summary>
/// Applies one string value filter to a property identified by a numeric id.
/// </summary>
public record TaskPropertyFilterDTO(long Property, ValuesFilterDTO<string> Values);

public record TasksFilterDTO(
    RangeFilterDTO<string> AssignDate,
    ValuesFilterDTO<long?> Assignee,
    RangeFilterDTO<string> DueDate,
    TaskPropertyFilterDTO[] Properties,
    string Search,
    ValuesFilterDTO<long> Statuses,
    IdSet<long> TaskDefinitions,
    IdSet<long> Tasks
);
