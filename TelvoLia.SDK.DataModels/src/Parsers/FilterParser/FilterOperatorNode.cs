using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.DataModels.Parsers.FilterParser
{
    /// <summary>
    /// Represents the last level of filter tree - represents a where clause restriction
    /// </summary>
    /// <param name="ColumnId">Colum identifier - can be null if <see cref="IsComplex"/></param>
    /// <param name="Operator">Type of operation to use - i.e. ==...</param>
    /// <param name="Value">value to apply operation on - i.e. .. == 3 - the right operand</param>
    /// <param name="IsComplex">Describing special case when operating with compound column value. Uses same value formatting as on UI</param>
    /// <param name="IsCaseSensitive">indicates if the <see cref="Value"/> comparison will be case sensitive for the given <see cref="ColumnId"/></param>
    public record FilterOperatorNode(
        string ColumnId,
        Operators Operator,
        List<string> Value,
        bool IsComplex,
        bool IsCaseSensitive) : FilterNode;

}
