/*
 * Common base record for the logic-level and operator-leaf nodes of a filter tree.
 */
namespace TelvoLia.SDK.DataModels.Parsers.FilterParser
{
    public abstract record FilterNode;
}
