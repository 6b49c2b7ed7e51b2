/*
 * Typed base for task filters. The untyped Apply casts a present value to T and passes a missing
 * one on as None.
 */
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.Common.TaskFilters;

public abstract class TaskFilterBase<T> : AbstractTaskFilter
{
	public override bool Apply(Option<object> value) => value.Match(val => Apply((T)val), () => Apply(None));

	public abstract bool Apply(Option<T> value);

	protected TaskFilterBase(TaskFilterType filterType, string label) : base(filterType, label)
	{
	}
}
