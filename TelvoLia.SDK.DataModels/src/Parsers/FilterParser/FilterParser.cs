/*
 * Builds a FilterNode tree from a query's filter description and simplifies it. Parse converts the
 * QueryFilter recursively, then prunes it: empty logic levels become null and single-child levels
 * collapse to their child. A query with no filter yields null.
 */
using TelvoLia.SDK.DataModels.Exceptions;
using TelvoLia.SDK.DTO.DataModels;

namespace TelvoLia.SDK.DataModels.Parsers.FilterParser;

public static class FilterParser
{
    /// <summary>
    /// Transforms the <see cref="QueryFilter"/> into <see cref="FilterNode"/> tree
    /// </summary>
    /// <param name="query"><see cref="DataModelQuery"/></param>
    /// <returns>filter tree root that can be null</returns>
    public static FilterNode? Parse(DataModelQuery query)
    {
        return query.Filters == null ? null : RemoveEmptyFilterLevels(ConvertQueryNodeToFilterNode(query.Filters));
    }

    public static FilterNode ConvertQueryNodeToFilterNode(QueryFilter queryFilter)
    {
        // Cases are tried in order: Logic wins over ColumnId; value and operator are required
        // before a leaf is built; ColumnId is preferred to Name; a complex node gets a fixed
        // column id and is never case-sensitive.
        return queryFilter switch
        {
            { Logic: { } logic } => new FilterBoolLogicNode(logic,
                queryFilter.Nodes.Select(c => ConvertQueryNodeToFilterNode(c)).ToArray()),
            { Value: null } and ({ ColumnId: not null } or { Name: not null }) => throw new FilterFormatException(
                "Invalid node filter format. attribute 'value' is required."),
            { Operator: null } and ({ ColumnId: not null } or { Name: not null }) => throw new FilterFormatException(
                "Invalid node filter format. attribute 'operator' is required."),
            { ColumnId: not null } or { Name: not null } => new FilterOperatorNode(queryFilter.ColumnId ?? queryFilter.Name, queryFilter.Operator.Value, queryFilter.Value, false, queryFilter.IsCaseSensitive.GetValueOrDefault()),
            { IsComplex: true } => new FilterOperatorNode("XCONTACT_NAME_COMPLEX", queryFilter.Operator.Value, queryFilter.Value, true, false),
            _ => throw new FilterFormatException("Invalid node filter format.")
        };
    }

    /// <summary>
    /// Example: an And level holding one Or level holding one leaf reduces to that leaf. Children
    /// that prune to null are dropped, but a level left with one child after that is kept as is.
    /// </summary>
    public static FilterNode? RemoveEmptyFilterLevels(FilterNode root) => root switch
    {
        null => null,
        FilterOperatorNode fon => fon,
        FilterBoolLogicNode fbn when fbn.Nodes == null => null,
        FilterBoolLogicNode { Nodes.Length: 0 } => null,
        FilterBoolLogicNode { Nodes.Length: 1 } fbn => RemoveEmptyFilterLevels(fbn.Nodes.First()),
        FilterBoolLogicNode fbn => new FilterBoolLogicNode(fbn.Logic,
            fbn.Nodes.Map(c => RemoveEmptyFilterLevels(c)).Filter(c => c is not null).ToArray()),
        _ => throw new NotSupportedException($"{root.GetType()} node type is not supported")
    };
}
