/*
 * Pairs a selected ICMValue with a column name.
 */
namespace TelvoLia.SDK.Interfaces.Services.Tasks;

public record AssigneeAppliedFilters(ICMValue SelectedValue, string ColumnName);
