using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.DataModels.Parsers.FilterParser
{
    /// <summary>
    /// Represents a level of the filter tree
    /// </summary>
    /// <param name="Logic">Type of logic between all FilterNodes in <paramref name="Nodes"/></param>
    /// <param name="Nodes">Node instances in current level</param>
    public record FilterBoolLogicNode(FilterLogic Logic, FilterNode[] Nodes) : FilterNode;
}
