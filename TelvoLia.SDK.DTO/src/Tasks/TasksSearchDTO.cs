/*
 * Immutable request records that pair a task filter with an array of sort keys and Limit/Offset
 * paging values.
 */
namespace TelvoLia.SDK.DTO.Tasks;

public record TasksSearchSortDTO(
    ManagedTasksSortFields Column,
    NullsPositions NullsPosition,
    TasksSearchOrder Order,
    long? Property
);

public record TasksSearchDTO(
    TasksFilterDTO Filter,
    TasksSearchSortDTO[] Sort,
    //PAGINATION START
    long Limit,
    long Offset
    //PAGINATION END
);
