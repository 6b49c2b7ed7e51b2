/*
 * Builds the SQLite SELECT statements for a data model's table, whose name comes from
 * GetDatabaseTableName with the dm_ prefix. Each public method picks a select list, a WHERE clause
 * from the filter builder and a paging tail, and hands all three to BuildQuery. BuildQuery adds
 * count(*) over() as globalCount; the window count is computed before LIMIT and OFFSET apply, so
 * every row of a page carries the total number of matching rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static LanguageExt.Prelude;
using TelvoLia.SDK.DataModels.Exceptions;
using TelvoLia.SDK.DataModels.Parsers.ValueFormatParser;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Interfaces.DataModels;
using TelvoLia.SDK.DAL.Extensions;


namespace TelvoLia.SDK.DataModels.Builders
{
    /// <summary>
    /// Sqlite implementation of <see cref="ISQLQueryBuilder"/>
    /// </summary>
    public class SQLiteQueryBuilder : ISQLQueryBuilder
    {
        /// <inheritdoc />
        public string BuildDirectModelLoadQuery(
            DataModel dataModel,
            DataModelQuery query,
            IFilterSQLBuilder filterSQLBuilder,
            IEnumerable<DataModelColumn> columns) =>
            BuildQuery("*",
                    dataModel.GetDatabaseTableName("dm_"),
                    filterSQLBuilder.Build(query, columns),
                    BuildPaginationQuery(query, "Id"));

        /// <inheritdoc />
        public string BuildFiltersQuery(
            IValuesFormatSQLBuilder valuesFormatSQLBuilder,
            IFilterSQLBuilder filterSQLBuilder,
            DataModelQuery query,
            DataModel dataModel,
            IEnumerable<DataModelColumn> columns)
        {
            if (valuesFormatSQLBuilder == null)
                throw new ArgumentNullException(nameof(valuesFormatSQLBuilder));
            if (filterSQLBuilder == null)
                throw new ArgumentNullException(nameof(filterSQLBuilder));
            if (query == null)
                throw new ArgumentNullException(nameof(query));
            if (dataModel == null)
                throw new ArgumentNullException(nameof(dataModel));
            if (columns == null)
                throw new ArgumentNullException(nameof(columns));
            // An empty ColumnId is rejected up front with the same message GetColumn gives for an
            // unknown column.
            if (string.IsNullOrEmpty(query.ColumnId))
                throw new FilterFormatException($"Column with ID = {query.ColumnId} doesn't exist.");

            var column = SQLiteFilterBuilder.GetColumn(query.ColumnId, columns);

            // With SQLiteValuesFormatBuilder and all three flags false, this is just the formatted
            // expression of the one column aliased XCONTACT_NAME_COMPLEX, so distinct yields each
            // display value paired with its stored value.
            var selectFieldEquivalent = valuesFormatSQLBuilder.Build($"[{column.ColumnId}]", columns, false, false, false)
                + ", "
                + column.ColumnId.GetColumnNameById("c_");

            // Rows are ordered by the stored column value, not by the display text.
            return BuildQuery($"distinct {selectFieldEquivalent}",
                dataModel.GetDatabaseTableName("dm_"),
                filterSQLBuilder.Build(query, columns),
                BuildPaginationQuery(query, column.ColumnId.GetColumnNameById("c_")));
        }


        /// <inheritdoc />
        public string BuildFinalSelectQuery(
            IValuesFormatSQLBuilder valuesFormatSQLBuilder,
            IFilterSQLBuilder filterSQLBuilder,
            DataModelQuery query,
            DataModel dataModel,
            IEnumerable<DataModelColumn> columns)
        {
            if (valuesFormatSQLBuilder == null)
                throw new ArgumentNullException(nameof(valuesFormatSQLBuilder));
            if (filterSQLBuilder == null)
                throw new ArgumentNullException(nameof(filterSQLBuilder));
            if (query == null)
                throw new ArgumentNullException(nameof(query));
            if (dataModel == null)
                throw new ArgumentNullException(nameof(dataModel));
            if (columns == null)
                throw new ArgumentNullException(nameof(columns));

            // The ORDER BY list holds the stored columns that ValuesFormat references, in their
            // order of appearance; plain-text pieces are dropped, and a format with no column
            // references gives an empty list, so no ORDER BY is written.
            var orderBy = ValueFormatParser
                .Parse(query.ValuesFormat ?? string.Empty, columns)
                .Filter(c => c is ColumnValueFormatEntry)
                .Cast<ColumnValueFormatEntry>()
                .Select(entry => entry.Column.ColumnId.GetColumnNameById("c_"))
                .ToArray()
                .Join(",");

            // These flags put every stored column, Id and the UniqueId alias after the display
            // expression, without formatting each column separately.
            return BuildQuery(valuesFormatSQLBuilder.Build(query.ValuesFormat ?? string.Empty, columns, true, false, true),
                    dataModel.GetDatabaseTableName("dm_"),
                    filterSQLBuilder.Build(query, columns),
                    BuildPaginationQuery(query, orderBy));
        }


        /// <inheritdoc />
        public string BuildFullModelQuery(IValuesFormatSQLBuilder valuesFormatSQLBuilder, DataModelQuery query,
             DataModel dataModel, IEnumerable<DataModelColumn> columns)
        {
            if (valuesFormatSQLBuilder == null)
                throw new ArgumentNullException(nameof(valuesFormatSQLBuilder));
            if (query == null)
                throw new ArgumentNullException(nameof(query));
            if (dataModel == null)
                throw new ArgumentNullException(nameof(dataModel));
            if (columns == null)
                throw new ArgumentNullException(nameof(columns));

            // Loads one record by Id with no paging: every column is formatted, and the Id is
            // written in double quotes with embedded double quotes doubled, so a"b becomes "a""b".
            return BuildQuery(valuesFormatSQLBuilder.Build(query.ValuesFormat ?? string.Empty, columns, true, true, true),
                dataModel.GetDatabaseTableName("dm_"),
                "Id = \"" + Convert.ToString(query.Id)?.Replace("\"", "\"\"") + "\"",
                string.Empty);
        }

        /// <summary>
        /// build Query
        /// </summary>
        /// <param name="fields">field list</param>
        /// <param name="table">table name</param>
        /// <param name="filters">filter list</param>
        /// <param name="pagination">pagination</param>
        /// <returns>SQL query</returns>
        public static string BuildQuery(string fields, string table, string filters, string pagination)
        {
            // The pagination text begins with its own space and is appended directly; the branches
            // differ only in the where clause.
            return string.IsNullOrEmpty(filters) ?
                @$"select {fields}, (count(*) over()) as {"globalCount"} from {table}{pagination}"
                : $@"select {fields}, count(*) over() as {"globalCount"} from {table} where {filters}{pagination}";
        }

        private static string BuildPaginationQuery(DataModelQuery query, string orderFields)
        {
            // IndexStart 20 and IndexEnd 30 give LIMIT 10 OFFSET 20; equal bounds still fetch one
            // row, so 5 and 5 give LIMIT 1 OFFSET 5.
            var fetch = query.IndexStart == query.IndexEnd ? 1 : query.IndexEnd - query.IndexStart;
            return $" {BuildOrderingSection(orderFields)} LIMIT {fetch} OFFSET {query.IndexStart}";
        }
        /// <summary>
        /// Blank or whitespace-only order fields write no ORDER BY, so SQLite's row order is then
        /// unspecified.
        /// </summary>
        private static string BuildOrderingSection(string orderFileds)
        => String.IsNullOrWhiteSpace(orderFileds) ? string.Empty : $"ORDER BY {orderFileds}";
    }
}
