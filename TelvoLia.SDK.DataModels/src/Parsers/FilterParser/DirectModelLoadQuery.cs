using TelvoLia.SDK.DTO.DataModels;

namespace TelvoLia.SDK.DataModels.Parsers.FilterParser
{
    /// <summary>
    /// Represents the model getting query that will be used to conctruct the sql query
    /// </summary>
    /// <param name="Columns">List of columns to include in select syntax, all if empty list</param>
    /// <param name="ListId">DataModel identifier to get data from</param>
    /// <param name="ViewId">View identifier to getting data from</param>
    /// <param name="Limit">Number of records to get</param>
    /// <param name="Offset">Offset to the first record</param>
    /// <param name="Filters"><see cref="QueryFilter"/> to filter records by or null, if no filter is specified</param>
    public record DirectModelLoadQuery(
        long[] Columns,
        long ListId,
        long ViewId,
        int? Limit,
        int? Offset,
        QueryFilter Filters);
}
