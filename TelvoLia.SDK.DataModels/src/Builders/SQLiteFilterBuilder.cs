/*
 * Turns the filter tree parsed from a DataModelQuery into the text of a SQLite WHERE clause. Build
 * parses once and returns an empty string when the parser yields nothing; otherwise BuildNode
 * walks the tree, wrapping each logic group in parentheses and passing each comparison to
 * BuildOperatorNode. FormatValueForOperator writes the right-hand literal of a comparison and uses
 * the column's base type to choose date conversion and case-insensitive collation. GetColumn and
 * RemoveCustomFormat are public and static, so the query builder resolves columns the same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanguageExt;
using TelvoLia.SDK.DataModels.Exceptions;
using TelvoLia.SDK.DataModels.Parsers.FilterParser;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Interfaces.DataModels;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.DataModels.Builders
{
    /// <summary>
    /// Represents builder for "sqliteparametrizedview.filterQueryFormat"
    /// </summary>
    public partial class SQLiteFilterBuilder : IFilterSQLBuilder
    {
        private const string CollateNoCase = "COLLATE NOCASE";

        /// <summary>
        /// Contains and Not_Contains map to like forms, so their values need the % wildcards that
        /// FormatValueForOperator adds.
        /// </summary>
        private readonly Dictionary<Operators, string> _operatorsMapping = new Dictionary<Operators, string>()
        {
            {Operators.After, ">"},
            {Operators.After_Or_Equals, ">="},
            {Operators.Before, "<"},
            {Operators.Before_Or_Equals, "<="},
            {Operators.Contains, "like"},
            {Operators.Not_Contains, "not like"},
            {Operators.Equals, "="},
            {Operators.In, "in"},
            {Operators.Not_Equals, "<>"},
            {Operators.Not_In, "not in"}
        };

        /// <summary>
        /// Pairs an operator with a base type it does not apply to: ordering comparisons are listed
        /// against String columns.
        /// </summary>
        private readonly LanguageExt.Map<Operators, BaseType> _operatorsInapplicability = Map(
                (Operators.After, BaseType.String),
                (Operators.After_Or_Equals, BaseType.String),
                (Operators.Before, BaseType.String),
                (Operators.Before_Or_Equals, BaseType.String));

        /// <inheritdoc />
        public string Build(DataModelQuery query, IEnumerable<DataModelColumn> columns)
        {
            if (query == null)
                throw new ArgumentNullException(nameof(query));
            if (columns == null)
                throw new ArgumentNullException(nameof(columns));

            // An empty result means no filter, and BuildQuery then leaves out the where keyword.
            var parsedFilter = FilterParser.Parse(query);
            return
                parsedFilter == null
                    ? string.Empty
                    : BuildNode(parsedFilter, columns);
        }

        /// <summary>
        /// Looks for a matching display Name first and, only if none matches, for a ColumnId whose
        /// string form matches; if neither matches, a FilterFormatException names the unresolved
        /// id.
        /// </summary>
        public static DataModelColumn GetColumn(string columnId, IEnumerable<DataModelColumn> columns) =>
            columns.Find(c => c.Name == columnId).IfNone(() => columns.Find(c => c.ColumnId.ToString() == columnId)
                .IfNone(() => throw new FilterFormatException($"Column with ID = {columnId} doesn't exist.")));

        private string BuildNode(FilterNode root, IEnumerable<DataModelColumn> columns)
        {
            switch (root)
            {
                case FilterBoolLogicNode node:
                    // Children are rendered recursively and joined with the lowercased logic name,
                    // so a node named And over x and y gives "(x and y)"; the parentheses keep
                    // precedence when groups nest.
                    return $"({string.Join($" {node.Logic.ToString().ToLower()} ", node.Nodes.Select(c => BuildNode(c, columns)))})";
                case FilterOperatorNode node:
                    return BuildOperatorNode(node, columns);
                default:
                    throw new FilterFormatException($"{root.GetType()} is not supported node type");
            }
        }

        private static string FormatValueForOperator(FilterOperatorNode node, IEnumerable<DataModelColumn> columns)
        {
            var columnBaseType = GetColumnBaseType(node, columns);
            // Collation is added only for String columns whose node is not case sensitive.
            var collate = columnBaseType == BaseType.String && !node.IsCaseSensitive ? " COLLATE NOCASE " : string.Empty;
            const string quote = "'";

            switch (node.Operator)
            {
                // These guarded cases must stay above the plain In/Not_In cases, because the first
                // matching case wins and date lists must become tick counts instead of raw quoted
                // text.
                case Operators.In when columnBaseType == BaseType.Date:
                case Operators.Not_In when columnBaseType == BaseType.Date:
                    return $"({string.Join(", ", node.Value.Select(c => quote + FormatDateForInNotInOperators(c, GetColumn(node.ColumnId, columns)) + quote))})";

                // Only the first value is used, wrapped in % for a substring match, so O'Neil
                // becomes '%O''Neil%' plus any collation.
                case Operators.Contains:
                case Operators.Not_Contains:
                    return quote + "%" +
                           EscapeSingleQuote(node.Value.First()) +
                           "%" +
                           quote + collate;

                // Each value is trimmed and escaped, so " a " and "b'c" give ('a', 'b''c'); list
                // operators get no collation.
                case Operators.In:
                case Operators.Not_In:
                    return $"({string.Join(", ", node.Value.Map(c => quote + EscapeSingleQuote(c.Trim()) + quote))})";
            }
            // Any other operator uses the first value with prefix, suffix and thousand divider
            // stripped, so "$1,000" style input compares as the stored form. The computed
            // contact-name alias has no column, so its value is used as given.
            var escapedValue = EscapeSingleQuote(node.ColumnId == "XCONTACT_NAME_COMPLEX"
                ? node.Value.First()
                : RemoveCustomFormat(node.Value.First(), GetColumn(node.ColumnId, columns)));
            return quote + escapedValue + quote + collate;
        }

        /// <summary>
        /// Parses exactly with the column's UTFormat under the invariant culture and returns the
        /// ticks of the date part, which drops any time of day.
        /// </summary>
        private static string FormatDateForInNotInOperators(string value, DataModelColumn column)
        {
            if (DateTime.TryParseExact(
                value,
                column.UTFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var date))
            {
                return date.Date.Ticks.ToString();
            }

            // A value that fails to parse becomes -1, which is never the tick count of a DateTime,
            // so the bad entry does not abort the query.
            return (-1).ToString();
        }

        /// <summary>
        /// Doubling single quotes keeps the value inside an SQL string literal; null stays null.
        /// </summary>
        private static string EscapeSingleQuote(string s) => s?.Replace("'", "''");

        public static string RemoveCustomFormat(string value, DataModelColumn column)
        {
            switch (column.BaseType)
            {
                default:
                    return value.Remove(column.UTPrefix).Remove(column.UTSuffix).Remove(column.UTThousandDivider);
                case BaseType.Date:
                    // The Trim is needed because TryParseExact with DateTimeStyles.None rejects
                    // surrounding spaces.
                    var removedFormat = value.Remove(column.UTPrefix).Remove(column.UTSuffix).Remove(column.UTThousandDivider).Trim();
                    string[] customDateFormats = { "MM/dd/yyyy", "MM-dd-yyyy", "dd/MM/yyyy","yyyy-MM-dd" };
                   
                    // Formats are tried in the listed order, so an ambiguous value like 03/04
                    // followed by a year reads month first.
                    if (DateTime.TryParseExact(removedFormat, customDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                    {
                        return date.Ticks.ToString();
                    }
                    else if (long.TryParse(removedFormat, out long convertedDate))
                    {
                        // A plain integer is taken as ticks already and printed again, so "+0042"
                        // becomes "42".
                        return convertedDate.ToString();
                    }
                    return 0.ToString();
            }
        }

        /// <summary>
        /// XCONTACT_NAME_COMPLEX is the computed alias from SQLiteValuesFormatBuilder, not a model
        /// column, so it is treated as String without a lookup.
        /// </summary>
        private static BaseType GetColumnBaseType(FilterOperatorNode node, IEnumerable<DataModelColumn> columns) =>
        node.ColumnId == "XCONTACT_NAME_COMPLEX" ? BaseType.String : GetColumn(node.ColumnId, columns).BaseType;
    }
}
