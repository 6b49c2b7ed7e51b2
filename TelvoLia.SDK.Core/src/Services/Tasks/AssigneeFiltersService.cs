/*
 * Builds and runs SQL against the rows table of a contact-manager data model. It lists the
 * filterable columns, the distinct values of one column and the number of rows that match a set of
 * applied filters. GetColumns loads the column definitions for the model/view pair, and
 * GetFilterColumns narrows them to the task definition's filter columns. Both query methods reuse
 * that list to build a select list and a where clause, then ask the rows repository for a data
 * reader. BuildWhereCondition puts every identifier and literal it inserts through the two quoting
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.DAL.Repositories;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services.Tasks;

namespace TelvoLia.SDK.Core.Services.Tasks;

public class AssigneeFiltersService : IAssigneeFiltersService
{
    private readonly IDataLayer _dataLayer;
    private readonly ITasksService _tasksService;

    public AssigneeFiltersService(IDataLayer dataLayer, ITasksService tasksService)
    {
        _dataLayer = dataLayer ?? throw new ArgumentNullException(nameof(dataLayer));
        _tasksService = tasksService ?? throw new ArgumentNullException(nameof(tasksService));
    }

    /// <summary>
    /// Returns the column definitions whose ModelId and ViewId both match. The same list is later
    /// handed to the rows repository, so both query methods call this with the same pair they use
    /// to find the data model.
    /// </summary>
    public async Task<IEnumerable<DataModelColumn>> GetColumns(long contactManagerModelId, long contactManagerViewId)
    {
        return await _dataLayer.DataModelsColumns.GetManyAsync(c => c.ModelId == contactManagerModelId && c.ViewId == contactManagerViewId);
    }

    public async Task<IEnumerable<DataModelColumn>> GetFilterColumns(IEnumerable<DataModelColumn> columns, long taskDefinitionId, CancellationToken cancellationToken = default)
    {
        var filters = await _tasksService.GetTaskDefinitionFilterColumns(taskDefinitionId, cancellationToken);

        // Keeps the columns whose ColumnId appears in the task definition's filter list. It orders
        // them by the Id of the first filter row with that ColumnId, so the output follows the
        // filter rows' Id order rather than the input order. A column with no matching filter is
        // dropped.
        return columns
            .Filter(_ => filters.Any(filter => filter.ColumnId == _.ColumnId))
            .OrderBy(_ => filters.FirstOrDefault(filter => filter.ColumnId == _.ColumnId)?.Id);
    }

    public async Task<long> GetFilteredAssigneeCount(IEnumerable<AssigneeAppliedFilters> appliedfilters, long taskDefinitionId, long contactManagerModelId, long contactManagerViewId, CancellationToken cancellationToken = default)
    {
        var dataModel = (await _dataLayer.DataModels.GetManyAsync(c => c.ModelId == contactManagerModelId && c.ViewId == contactManagerViewId, cancellationToken)).FirstOrDefault();
        IEnumerable<DataModelColumn> columns = await GetColumns(contactManagerModelId, contactManagerViewId);

        // Each filter column adds its raw column and its formatted expression, aliased with the
        // _formatted suffix, and the pieces are comma-joined. An empty result makes the query
        // select * instead.
        string staticPart = (await GetFilterColumns(columns, taskDefinitionId, cancellationToken)).Map(c => $"{c.ColumnId.GetColumnNameById("c_")}, {c.GetFormat(false)} {c.ColumnId.GetColumnNameById("c_")}_formatted").Join(",");

        // The repository is cast to the concrete DataModelRowsRepository so that its TableName and
        // its raw-SQL GetManyAsync can be used with the hand-built queries. The task definition id
        // is passed in as a string.
        var repository = (_dataLayer.GetDataModelRowsRepository(dataModel, columns, $"{taskDefinitionId}") as DataModelRowsRepository)!;
        string whereCondition = BuildWhereCondition(appliedfilters);
        string query = BuildContactManagerQuery(string.IsNullOrWhiteSpace(staticPart) ? " * " : staticPart, whereCondition, repository.TableName);
        string countQuery = BuildContactManagerCountQuery(whereCondition, repository.TableName);

        IDataReader dataReader = await repository.GetManyAsync(countQuery, cancellationToken);

        // Takes the count(*) value from the first column of the first row. If the reader yields no
        // row, the result stays 0.
        int rowCount = 0;
        if (dataReader.Read())
        {
            rowCount = dataReader.GetInt32(0);
        }

        return rowCount;
    }

    /// <summary>
    /// Produces value pairs for one column from the distinct filtered rows. The column must be one
    /// of the task definition's filter columns, because only those get a _formatted alias in the
    /// select list.
    /// </summary>
    public async Task<IEnumerable<ICMValue>> GetValues(IEnumerable<AssigneeAppliedFilters> appliedfilters, DataModelColumn column, long taskDefinitionId, long contactManagerModelId, long contactManagerViewId, CancellationToken cancellationToken = default)
    {
        var dataModel = (await _dataLayer.DataModels.GetManyAsync(c => c.ModelId == contactManagerModelId && c.ViewId == contactManagerViewId, cancellationToken)).FirstOrDefault();
        IEnumerable<DataModelColumn> columns = await GetColumns(contactManagerModelId, contactManagerViewId);

        string staticPart = (await GetFilterColumns(columns, taskDefinitionId, cancellationToken)).Map(c => $"{c.ColumnId.GetColumnNameById("c_")}, {c.GetFormat(false)} {c.ColumnId.GetColumnNameById("c_")}_formatted").Join(",");

        var repository = (_dataLayer.GetDataModelRowsRepository(dataModel, columns, $"{taskDefinitionId}") as DataModelRowsRepository)!;
        string whereCondition = BuildWhereCondition(appliedfilters);
        string query = BuildContactManagerQuery(string.IsNullOrWhiteSpace(staticPart) ? " * " : staticPart, whereCondition, repository.TableName);

        var testTable = new DataTable();
        // DataTable.Load consumes the whole reader, so every matching row is held in memory before
        // projection.
        testTable.Load(await repository.GetManyAsync(query, cancellationToken));

        // Raw values of any type become strings through ToString, and a database null stays null.
        // DistinctBy keeps the first row seen for each FormattedValue.
        var values = testTable.AsEnumerable().Map(c => new CMValue
        {
            Value = c.Field<object>(column.ColumnId.GetColumnNameById("c_"))?.ToString(),
            FormattedValue = c.Field<string>(column.ColumnId.GetColumnNameById("c_") + "_formatted")
        }).DistinctBy(c => c.FormattedValue);

        return values;
    }

    private static string BuildWhereCondition(IEnumerable<AssigneeAppliedFilters>? filters)
    {
        // With no filters, or with none that has a SelectedValue, the result is an empty string
        // and the query runs without a where clause. The non-empty result starts with a space so
        // it can follow the table name directly.
        if (filters == null || !filters.Any(c => c.SelectedValue != null))
        {
            return string.Empty;
        }

        // Each selected filter becomes one parenthesised equality, and the equalities are joined
        // with and. An empty value also matches nulls. For example, column A set to x and column B
        // set to empty give ("A" = 'x') and ("B" = '' or ("B" is null)).
        string joinedFilters = filters.Filter(c => c.SelectedValue != null).Map(c => $"({QuoteIdentifier(c.ColumnName)} = {QuoteLiteral(c.SelectedValue!.Value)}{(string.IsNullOrEmpty(c.SelectedValue.Value) ? $" or ({QuoteIdentifier(c.ColumnName)} is null)" : string.Empty)})").Join(" and ");
        return " where " + joinedFilters;
    }

    private static string QuoteIdentifier(string? name)
    {
        // Wraps the name in double quotes and doubles any double quote inside it. A null name
        // becomes an empty quoted identifier.
        return "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }

    private static string QuoteLiteral(string? value)
    {
        // Wraps the value in single quotes and doubles any single quote inside it, so O'Neil
        // becomes 'O''Neil'. A null value becomes ''.
        return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
    }

    private static string BuildContactManagerQuery(string selection, string whereCondition, string tableName)
    {
        // The selection and table name are inserted as given. Only values from the where clause
        // pass through the quoting helpers.
        return $"select distinct {selection} from {tableName}{whereCondition}";
    }

    private static string BuildContactManagerCountQuery(string whereCondition, string tableName)
    {
        return $"select count(*) from {tableName}{whereCondition}";
    }
}
