using System.Collections.Generic;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.DataModels.Exceptions;
using TelvoLia.SDK.DataModels.Parsers.FilterParser;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.DataModels;

namespace TelvoLia.SDK.DataModels.Builders
{
    public partial class SQLiteFilterBuilder
    {
        /// <summary>
        /// Builds "&lt;column&gt; &lt;operator&gt; &lt;value&gt;". A complex node compares
        /// XCONTACT_NAME_COMPLEX; an operator listed as inapplicable to the column's base type
        /// throws FilterFormatException. Case-insensitive In/Not_In on text collate the column.
        /// </summary>
        private string BuildOperatorNode(FilterOperatorNode node, IEnumerable<DataModelColumn> columns)
        {
            var baseType = GetColumnBaseType(node, columns);
            if (_operatorsInapplicability.Find(node.Operator).Exists(type => type == baseType))
                throw new FilterFormatException($"Operator {node.Operator} can't be applied to column with ID = {node.ColumnId}.");

            var column = node.IsComplex ? node.ColumnId : GetColumn(node.ColumnId, columns).ColumnId.GetColumnNameById();
            if (baseType == BaseType.String && !node.IsCaseSensitive && node.Operator is Operators.In or Operators.Not_In)
                column += " " + CollateNoCase;

            return $"{column} {_operatorsMapping[node.Operator]} {FormatValueForOperator(node, columns).TrimEnd()}";
        }
    }
}
