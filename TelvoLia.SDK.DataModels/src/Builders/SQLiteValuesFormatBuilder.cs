/*
 * Produces the select list for data model queries. The parsed ValuesFormat becomes one display
 * expression: plain-text pieces turn into quoted literals and column pieces into their formatted
 * SQL, joined with SQLite's || and aliased XCONTACT_NAME_COMPLEX, which the filter builder treats
 * as a String column. The flags decide which stored columns, Id and the UniqueId alias follow it.
 */
using System.Collections.Generic;
using System.Linq;
using TelvoLia.SDK.DataModels.Parsers.ValueFormatParser;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Interfaces.DataModels;
using LanguageExt;
using TelvoLia.SDK.DAL.Extensions;

namespace TelvoLia.SDK.DataModels.Builders
{
    /// <summary>
    /// Represents builder for "sqliteparametrizedview.valueFormat"
    /// </summary>
    public class SQLiteValuesFormatBuilder : IValuesFormatSQLBuilder
    {
        /// <inheritdoc />
        public string Build(string valuesFormat, IEnumerable<DataModelColumn> columns, bool addAllColumnsToSelect = true,
         bool formatAllColumns = false, bool addIdentityColumn = true)
        {
            if (valuesFormat == null)
                throw new System.ArgumentNullException(nameof(valuesFormat));
            if (columns == null)
                throw new System.ArgumentNullException(nameof(columns));

            var valueFormatEntries = ValueFormatParser.Parse(valuesFormat, columns).Map(BuildFormat()).ToArray();

            // An empty format still gives a valid '' XCONTACT_NAME_COMPLEX; entries for column A,
            // a space and column B give A's expression || ' ' || B's expression.
            var contactNameComplex =
                $"{string.Join(" || ", valueFormatEntries.Any() ? valueFormatEntries : new[] { "''" })} XCONTACT_NAME_COMPLEX";

            var identityFieldName = GetIdentityFieldName(columns);

            // Each column is parsed as a bracketed reference of its own, so it is formatted the
            // same way as in the display expression and then aliased to its c_ name.
            if (formatAllColumns)
            {
                //SQLite "all columns for autogenerate" section of query implement
                var formatedColumnsToSelect = columns.Select(_ => ValueFormatParser.Parse($"[{_.ColumnId}]", columns).Map(BuildFormat()).Select(formatted => $"{formatted} {_.ColumnId.GetColumnNameById("c_")}")
                ).Select(c => string.Join(",", c)).ToList();

                return AddColumnsToFormatedQuery(formatedColumnsToSelect, addAllColumnsToSelect);
            }
            else
            {
                //SQLite "filter columns" section of query implement
                var fieldEquivalents = columns.Where(c => addAllColumnsToSelect).Select(c => c.ColumnId.GetColumnNameById("c_")).ToList();

                // The Where above keeps either every column or none, depending on
                // addAllColumnsToSelect.
                return AddColumnsToFormatedQuery(fieldEquivalents, addAllColumnsToSelect);
            }

            // The final order is the display expression, then the column list, then Id if
            // addIdentityColumn is set, then the UniqueId alias if addAllColumnsToSelect is set.
            string AddColumnsToFormatedQuery(List<string> target, bool addAllColumnsToSelect)
            {
                //SQLite "add columns" section of query implement
                target.Insert(0, contactNameComplex);
                if (addIdentityColumn)
                {
                    target.Add("Id");
                }
                if(addAllColumnsToSelect)
                {
                    target.Add(identityFieldName);
                }

                return string.Join(", ", target);
            }

        }

        /// <summary>
        /// Returns id field name
        /// </summary>
        /// <param name="columns">select part</param>
        /// <returns>identity field name</returns>
        public static string GetIdentityFieldName(IEnumerable<DataModelColumn> columns)
        {
            // The first unique column in sequence order supplies the UniqueId alias; with no
            // unique column, Id is used.
            return columns
            .Find(c => c.IsUnique)
            .Match(
                Some: c =>
                $"{c.ColumnId.GetColumnNameById("c_")} UniqueId",
                None: () =>
                $"Id UniqueId"
            );
        }

        private static System.Func<ValueFormatEntryBase, string> BuildFormat() => formatEntry =>
            {
                switch (formatEntry)
                {
                    case PlainTextValueFormatEntry plainText:
                        // Single quotes are doubled so the text stays inside the literal, and a
                        // null value becomes ''.
                        return $"'{plainText.GetValue()?.Replace("'", "''")}'";
                    case ColumnValueFormatEntry column:
                        return column.GetValue();
                    default:
                        // Any other entry type stops the build instead of being skipped.
                        throw new System.NotSupportedException($"{formatEntry.GetType()} entry type is not supported");
                }
            };
    }
}
