/*
 * Range filter with optional inclusive bounds and a flag that lets missing values through.
 * Configure and GetConfiguration exchange the state as a (From, To, include-empty) tuple.
 */
using TelvoLia.SDK.DTO;

namespace TelvoLia.Common.TaskFilters;

public class NumericTaskFilter : TaskFilterBase<double>
{
	public NumericTaskFilter(string label) : base(TaskFilterType.Numeric, label)
	{
	}

	public Option<double> From { get; set; }

	public Option<double> To { get; set; }

	public override bool IsEmpty => From.IsNone && To.IsNone && IsIncludeEmptyValue == false;

	public override bool Apply(Option<double> value)
	{
		// checking empty value
		if (value.IsNone && From.IsNone && To.IsNone && IsIncludeEmptyValue)
			return true;

		// With no bounds and include-empty on, only missing values are selected, so a present
		// value fails.
		if (value.IsSome && From.IsNone && To.IsNone && IsIncludeEmptyValue == true)
			return false;

		if (value.IsNone && IsIncludeEmptyValue)
			return true;

		// checking range
		return value.Match(
			val => From.Match(from => val >= from, () => true) &&
					  To.Match(to => to >= val, () => true),
			() => From.Match(val => false, () => true) &&
					 To.Match(val => false, () => true));
	}

	public override void Configure(object values)
	{
		if (values is Tuple<Option<double>, Option<double>, bool> range)
		{
			From = range.Item1;
			To = range.Item2;
			IsIncludeEmptyValue = range.Item3;
		}
	}

	public override object GetConfiguration() => new Tuple<Option<double>, Option<double>, bool>(From, To, IsIncludeEmptyValue);
}
