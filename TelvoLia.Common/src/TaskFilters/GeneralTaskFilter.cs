/*
 * Filters string values against a list of selectable options. A value passes when it equals a
 * selected option's display text. MergeValues folds a new option set into the list and keeps
 * selections, and Clone copies each option.
 */
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.Common.TaskFilters;

public class GeneralTaskFilter<T> : TaskFilterBase<string>
{
	public GeneralTaskFilter(string label) : base(TaskFilterType.General, label)
	{
	}

	public IList<FilterValueViewModel<T>> Values { get; set; }

	/// <summary>
	/// The filter counts as empty when there are no options or none is selected.
	/// </summary>
	public override bool IsEmpty => Values?.Any(k => k.IsSelected) != true;

	public override bool Apply(Option<string> value)
	{
		if (value.IsNone && IsIncludeEmptyValue)
			return true;

		// A present value passes if it matches a selected option or if Values is null. A missing
		// value passes only when the option list is null or empty.
		return value.Match(
				  v => Values?.Any(k => k.DisplayValue == v && k.IsSelected) != false,
				  () => Values?.Any() != true);
	}

	public override void Configure(object values)
	{
		if (values is System.Collections.IEnumerable filterValues)
		{
			Values = new List<FilterValueViewModel<T>>();
			foreach (var value in filterValues)
			{
				// Items that are not FilterValueViewModel<T> are added as null.
				Values.Add(value as FilterValueViewModel<T>);
			}
		}
	}

	public override object GetConfiguration() => Values;

	public override void MergeValues(IEnumerable<IFilterValueViewModelBase> values)
	{
		if (values == null)
			return;

		Values ??= new List<FilterValueViewModel<T>>();
		var mergedValues = new List<FilterValueViewModel<T>>();
		var partOfValues = new List<FilterValueViewModel<T>>();
		values.Iter(value =>
		{
			// Options match on task, value and property ids, and SingleOrDefault throws if the
			// current list holds duplicates of one.
			var valueToUpdate = Values.SingleOrDefault(k => k.TaskId == value.TaskId && k.ValueId == value.ValueId && k.PropertyId == value.PropertyId);
			if (valueToUpdate != null)
				valueToUpdate.IsSelected = value.IsSelected;

			partOfValues.Add((FilterValueViewModel<T>)value);
		});

		Values.Iter(value =>
		{
			// Existing options absent from the incoming set are kept. Matching ones give way to
			// the incoming instances.
			if (partOfValues.SingleOrDefault(k => k.TaskId == value.TaskId && k.ValueId == value.ValueId && k.PropertyId == value.PropertyId) == null)
				mergedValues.Add(value);
		});

		mergedValues.AddRange(partOfValues);

		var list = new List<FilterValueViewModel<T>>();
		// Selected options come first by display text. The rest follow with empty-value options
		// first, then by display text.
		var selected = mergedValues.Filter(k => k.IsSelected).OrderBy(k => k.DisplayValue).ToList();
		if (selected.Any())
		{
			list.AddRange(selected);
			list.AddRange(mergedValues.Filter(k => k.IsSelected != true).OrderByDescending(k => k.IsEmptyValue).ThenBy(k => k.DisplayValue));
		}
		else
		{
			list.AddRange(mergedValues.OrderByDescending(k => k.IsEmptyValue).ThenBy(k => k.DisplayValue));
		}

		Values = list;
	}

	public override object Clone()
	{
		var filter = (GeneralTaskFilter<T>)base.Clone();
		filter.Values = Values == null ? null : new List<FilterValueViewModel<T>>();
		foreach (var value in Values ?? Enumerable.Empty<FilterValueViewModel<T>>())
		{
			filter.Values.Add((FilterValueViewModel<T>)value.Clone());
		}

		return filter;
	}
}
