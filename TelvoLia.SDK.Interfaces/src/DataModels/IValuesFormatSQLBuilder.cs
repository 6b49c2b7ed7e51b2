namespace TelvoLia.SDK.Interfaces.DataModels;

using System.Collections.Generic;
using TelvoLia.SDK.DTO.Entities.DataModels;

/// <summary>
/// Produces the select and value-formatting part of a data model SQL query.
/// </summary>
public interface IValuesFormatSQLBuilder
{
    /// <summary>
    /// Build only values formatting part of sql query.
    /// </summary>
    /// <param name="columns">
    /// List of columns for which the query will be built and it must include only columns required for select.
    /// For most cases it will be the same list as for the whole data model.
    /// But the process of sync requires only columns with Displayed == true.
    /// So use the same list that is used in IFilterSQLBuilder.
    /// </param>
    string Build(string valuesFormat, IEnumerable<DataModelColumn> columns, bool addAllColumnsToSelect = true, bool formatAllColumns = false, bool addIdentityColumn = true);
}
