/*
 * Answers four kinds of data-model queries by running generated SQL against a model's row
 * repository and shaping the returned rows into typed responses. Each public Process method passes
 * the shared ProcessQuery pipeline three delegates: one that builds the SQL, one that checks the
 * loaded rows, and one that builds the response. ProcessQuery finds the model view and its
 * columns, rejects requested column IDs the model lacks, runs the query, and applies the check and
 * the builder. Every failure, including exceptions, comes back as the Left of an Either, carrying
 * an ErrorResponse.
 */
using System.Data;
using System.Globalization;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using TelvoLia.SDK.DataModels.Builders;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.DataModels;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.DataModels;

public class DataModelQueryProcessor : IDataModelQueryProcessor
{
    private readonly IDataLayer _dataLayer;
    private readonly ISQLQueryBuilder _sqlBuilder;
    private readonly IFilterSQLBuilder _filterBuilder;
    private readonly IValuesFormatSQLBuilder _formatBuilder;

    /// <summary>
    /// Only the data layer is injected; the SQL, filter and value-format builders are always the
    /// SQLite implementations.
    /// </summary>
    public DataModelQueryProcessor(IDataLayer dataLayer)
    {
        _dataLayer = dataLayer;
        _sqlBuilder = new SQLiteQueryBuilder();
        _filterBuilder = new SQLiteFilterBuilder();
        _formatBuilder = new SQLiteValuesFormatBuilder();
    }

    public async Task<Either<ErrorResponse, Response>> ProcessFiltersQuery(Some<DataModelQuery> query, string storageId)
        => await ProcessQuery(
            query,
            storageId,
             (dataModel, columns) => _sqlBuilder.BuildFiltersQuery(_formatBuilder, _filterBuilder, query, dataModel, columns),
            (rows) => true,
             (rows, count) =>
            {
                // Each row becomes an item whose first argument is the second column formatted
                // with the invariant culture and whose second is the first column's text; any row
                // count is accepted.
                var items = rows
                    .Select(
                        c => new FilterQueryResponseItem(string.Format(CultureInfo.InvariantCulture, "{0}", c.ItemArray[1]),
                        c.ItemArray[0]!.ToString()!))
                    .ToArray();


                return new FilterQueryResponse(count, items);
            });


    public async Task<Either<ErrorResponse, Response>> ProcessFinalSelectQuery(Some<DataModelQuery> query, string storageId)
    => await ProcessQuery(
        query,
        storageId,
         (dataModel, columns) => _sqlBuilder.BuildFinalSelectQuery(_formatBuilder, _filterBuilder, query, dataModel, columns),
        (rows) => true,
         (rows, count) =>
         {
             // The display value is the first column's string, or the Id when that string is null
             // or whitespace.
             var items = rows.Select(c => new FinalSelectQueryResponseItem(c.Field<object>("Id").ToString()!, c.Field<object>("UniqueId").ToString()!, string.IsNullOrWhiteSpace(c.Field<string>(0)) ? c.Field<object>("Id").ToString() : c.Field<string>(0))).ToArray();

             // Collects display values that occur more than once, so that two rows showing "Smith"
             // make "Smith" a duplicate.
             var duplicateValues = items
             .Select(c => new { c.Value, Count = 1 })
             .GroupBy(c => c.Value, c => c.Count)
             .Where(c => c.Count() > 1)
             .Select(c => c.Key);

             // Each item with a duplicated value gets its UniqueId appended, e.g. "Smith (u1)" and
             // "Smith (u2)", so entries can be told apart; the list is re-sorted by value only
             // when such duplicates exist.
             items = items.Map(item => duplicateValues.Any(c => c == item.Value) ? item! with { Value = $"{item.Value} ({item.UniqueId})" } : item).ToArray();

             return new FinalSelectQueryResponse(
                 count,
                 duplicateValues.Any() ? items.OrderBy(item => item.Value).ToArray() : items
                 );

         });

    public async Task<Either<ErrorResponse, Response>> ProcessFullModelQuery(Some<DataModelQuery> query, string storageId)
    => await ProcessQuery(
        query,
        storageId,
         (dataModel, columns) => _sqlBuilder.BuildFullModelQuery(_formatBuilder, query, dataModel, columns),
        (rows) => rows.Count() == 1,
         (rows, count) =>
         {
             // The validator above has already guaranteed exactly one row, so First cannot fail
             // here.
             var row = rows.First();

             var values = new Dictionary<string, string>();
             for (var i = 0; i < row.Table.Columns.Count; i++)
             {
                 var columnName = row.Table.Columns[i].ColumnName.ToLower();
                 // Column names are lowercased on both sides, so these three columns are skipped
                 // regardless of case.
                 if (columnName == "XCONTACT_NAME_COMPLEX".ToLower()
                 || columnName == nameof(DataModelRow.Id).ToLower()
                 || columnName == "globalCount".ToLower())
                 {
                     continue;
                 }

                 // Removes every "c_" in the name, so "c_42" becomes the key "42".
                 var columnId = columnName.Replace("c_", string.Empty);
                 values[columnId] = row[i].ToString()!;
             }

             return new FullModelQueryResponse(
                 row.Field<object>(nameof(DataModelRow.Id)).ToString()!,
                 row.Field<string>("XCONTACT_NAME_COMPLEX"),
                 values);
         });

    /// <summary>
    /// The result is rejected when more rows come back than the query's Limit.
    /// </summary>
    public async Task<Either<ErrorResponse, Response>> ProcessDirectDataModelLoadQuery(Some<DataModelQuery> query, string storageId)
    => await ProcessQuery(
        query,
        storageId,
         (dataModel, columns) => _sqlBuilder.BuildDirectModelLoadQuery(dataModel, query, _filterBuilder, columns),
        (rows) => rows.Count() <= query.Value.Limit,
        (rows, count) => new DirectDataModelLoadQueryResponse(
            Total: count,
            Items: ExtractColumnsPortion(rows, GetColumns(rows), query)
       ));

    /// <summary>
    /// Steps run in a fixed order: model lookup, column check, SQL build, execution, validation,
    /// response. Any exception thrown along the way becomes a Left with its message.
    /// </summary>
    private async Task<Either<ErrorResponse, Response>> ProcessQuery(
        Some<DataModelQuery> query,
        string storageId,
        Func<DataModel, IEnumerable<DataModelColumn>, string> buildSQL,
        Func<IEnumerable<DataRow>, bool> validateResults,
        Func<IEnumerable<DataRow>, long, Response> buildResponse)
    {
        try
        {
            var dataModel = await GetDataModelWithColumns(query.Value.ListId, query.Value.ViewId, storageId);
            // GetDataModelWithColumns signals an unknown model or view by returning nulls, which
            // are checked here before any column is used.
            if (dataModel.Item1.IsNull())
            {
                return Left<ErrorResponse, Response>(new ErrorResponse($"Data Model with ID={query.Value.ListId} and viewId={query.Value.ViewId} doesn't exist."));
            }

            if (query.Value.Columns != null && query.Value.Columns.Length > 0)
            {
                // Each requested column ID that matches no ColumnId of the model is kept,
                // producing the list of missing IDs for the error.
                var missignColumns = query
                    .Value
                    .Columns
                    .Map(columnId => dataModel.Item2.Any(c => c.ColumnId == columnId) ? None : Some(columnId))
                    .Filter(c => c.IsSome)
                    .Map(c => c.Value().ToString());

                if (missignColumns.Length() > 0)
                {
                    return Left<ErrorResponse, Response>(new ErrorResponse($"No such column(s) with ID(s)={string.Join(",", missignColumns)}"));
                }
            }

            var queryResult = await GetDataModelRowsByQuery(dataModel, buildSQL(dataModel.Item1, dataModel.Item2));

            // A failed check is always reported as a missing item with the query's Id, whichever
            // validator rejected the rows.
            if (!validateResults(queryResult.rows))
            {
                return Left<ErrorResponse, Response>(new ErrorResponse($"Item with ID={query.Value.Id} doesn't exist."));
            }

            return Right<ErrorResponse, Response>(buildResponse(queryResult.rows, queryResult.count));
        }
        catch (Exception ex)
        {
            return Left<ErrorResponse, Response>(new ErrorResponse($"An error occured when processing filter query: {ex.Message}"));
        }
    }

    /// <summary>
    /// Loads the reader into a DataTable and orders rows by their first column.
    /// </summary>
    private static async Task<(IEnumerable<DataRow> rows, long count)> GetDataModelRowsByQuery(
        (DataModel, IEnumerable<DataModelColumn>, IEntityRepository<DataModelRow>) dataModel,
        Some<string> sql)
    {
        var reader = await dataModel.Item3.GetManyAsync(sql);
        var table = new DataTable();
        table.Load(reader);
        var rows = table.Select().OrderBy(c => c[0]);
        // The total is read from the globalCount column of the first row, and is 0 when no rows
        // come back.
        var count = rows.HeadOrNone().Match(row => row.Field<long>("globalCount"), () => 0);
        return (rows, count);
    }

    /// <summary>
    /// Derives numeric column IDs from the result's column names, skipping "Id" and "globalCount"
    /// (exact case) and stripping "c_". For example, Id, c_5, c_7 and globalCount give [5, 7]. With
    /// no rows it returns an empty array.
    /// </summary>
    internal static long[] GetColumns(IEnumerable<DataRow> dataRows)
    => dataRows
        .HeadOrNone()
        .Match(
            firstRow => firstRow
            .Table
            .Columns.Cast<DataColumn>()
            .Filter(column => column.ColumnName != nameof(DataModelRow.Id) && column.ColumnName != "globalCount")
            .Map(column => column.ColumnName.ToLower().Replace("c_", string.Empty).ToLong())
            .ToArray(),
            () => []);

    /// <summary>
    /// Treats two rows as equal when their first column's text matches, and hashes that same text
    /// so equal rows share a hash.
    /// </summary>
    public class FilterDataRowEqualityComparer : IEqualityComparer<DataRow>
    {
        public bool Equals(DataRow? x, DataRow? y) => x!.ItemArray[0]!.ToString() == y!.ItemArray[0]!.ToString();
        public int GetHashCode(DataRow obj) => obj.ItemArray[0]!.ToString()!.GetHashCode();
    }

    private async Task<(DataModel, IEnumerable<DataModelColumn>, IEntityRepository<DataModelRow>)> GetDataModelWithColumns(long modelId, long viewId, string storageId)
    {
        var dataModel = await GetDataModelViewById(modelId, viewId);
        // A triple of nulls marks a missing model view for the caller.
        if (dataModel.IsNull()) return (null!, null!, null!);

        var columns = await GetDataModelColumns(dataModel!);
        var repository = _dataLayer.GetDataModelRowsRepository(dataModel, columns, storageId);

        return (dataModel!, columns, repository);
    }

    private async Task<DataModel?> GetDataModelViewById(long modelId, long viewId)
    {
        var dataModels = await _dataLayer.DataModels.GetManyAsync(c => c.ModelId == modelId);
        if (!dataModels.Any()) return null;

        // SingleOrDefault throws if several entries share the view ID; ProcessQuery turns that
        // into an error response.
        var dataModel = dataModels.Where(c => c.ViewId == viewId).SingleOrDefault();
        if (dataModel == null) return null;

        return dataModel;
    }

    /// <summary>
    /// A positive ViewId selects the view's columns at its ViewVersion; otherwise the columns with
    /// view 0 at the ModelVersion are used.
    /// </summary>
    public async Task<IEnumerable<DataModelColumn>> GetDataModelColumns(Some<DataModel> dataModel)
    => dataModel.Value.ViewId > 0
        ? await _dataLayer.DataModelsColumns.GetManyAsync(c => c.ModelId == dataModel.Value.ModelId && c.ViewId == dataModel.Value.ViewId && c.ModelViewVersion == dataModel.Value.ViewVersion)
        : await _dataLayer.DataModelsColumns.GetManyAsync(c => c.ModelId == dataModel.Value.ModelId && c.ViewId == 0 && c.ModelViewVersion == dataModel.Value.ModelVersion);

    private static IDictionary<long, string>[] ExtractColumnsPortion(
         IEnumerable<DataRow> dataRows,
         long[] columns,
         Some<DataModelQuery> query)
         => dataRows
            .Map(row =>
            {
                var rowValues = new Dictionary<long, string>();
                // Index 0 and the last column are skipped, so columns[i - 1] lines up with
                // GetColumns only when Id is the first column and globalCount the last. With Id,
                // c_5, c_7 and globalCount, i = 1 maps to 5 and i = 2 maps to 7.
                for (var i = 1; i < row.Table.Columns.Count - 1; i++)
                {
                    long columnId = columns[i - 1];
                    // With no requested columns every value is kept; otherwise only the requested
                    // IDs are copied into the row's dictionary.
                    if (query.Value.Columns == null || query.Value.Columns.Length == 0 || query.Value.Columns.Contains(columnId))
                    {
                        rowValues[columns[i - 1]] = row[i].ToString()!;
                    }
                }
                return rowValues;
            }
            ).ToArray();
}
