namespace TelvoLia.SDK.Interfaces.DataModels;

using System.Collections.Generic;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Entities.DataModels;

/// <summary>
/// Produces the filter part of a data model SQL query from the query's filter values.
/// </summary>
public interface IFilterSQLBuilder
{
    /// <summary>
    /// Build only columns filters part of sql query.
    /// </summary>
    /// <param name="columns">
    /// List of all columns in a data model (not only filter columns).
    /// If data model column has IsBusinessKey == false, it must be ignored and skipped.
    /// </param>
    string Build(DataModelQuery query, IEnumerable<DataModelColumn> columns);
}
