/*
 * Produces SQL text for the same four query kinds as the query processor, from a DataModelQuery,
 * its DataModel and that model's columns. Callers pass in the builders that render the
 * values-format and filter fragments.
 */
namespace TelvoLia.SDK.Interfaces.DataModels;

using System.Collections.Generic;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Entities.DataModels;

public interface ISQLQueryBuilder
{
    string BuildFinalSelectQuery(
        IValuesFormatSQLBuilder valuesFormatSQLBuilder, 
        IFilterSQLBuilder filterSQLBuilder,
        DataModelQuery query, 
        DataModel dataModel, 
        IEnumerable<DataModelColumn> columns);
    
    string BuildFiltersQuery(
        IValuesFormatSQLBuilder valuesFormatSQLBuilder, 
        IFilterSQLBuilder filterSQLBuilder,
        DataModelQuery query, 
        DataModel dataModel, 
        IEnumerable<DataModelColumn> columns);
    
    /// <summary>
    /// Unlike the final-select and filters variants, the full-model query receives no
    /// IFilterSQLBuilder.
    /// </summary>
    string BuildFullModelQuery(
        IValuesFormatSQLBuilder valuesFormatSQLBuilder,
        DataModelQuery query, 
        DataModel dataModel, 
        IEnumerable<DataModelColumn> columns);

    /// <summary>
    /// Takes its arguments in a different order from the other three methods and receives no
    /// IValuesFormatSQLBuilder.
    /// </summary>
    string BuildDirectModelLoadQuery(
        DataModel dataModel,
        DataModelQuery query,
        IFilterSQLBuilder filterSQLBuilder,
        IEnumerable<DataModelColumn> columns);
}
