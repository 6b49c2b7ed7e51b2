/*
 * Holds the state and merge behaviour shared by all task filters. Subclasses supply IsEmpty, Apply
 * and Configure, and may supply GetConfiguration. MergeFilterValuesTo copies this filter's
 * settings into the filter with the same PropertyName in another array. General filters merge
 * value lists, and other kinds use a Configure round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.UI;
using LanguageExt;
using Newtonsoft.Json;

namespace TelvoLia.Common.TaskFilters;

public abstract class AbstractTaskFilter : IAbstractTaskFilter, ICloneable
{
    public TaskFilterType FilterType { get; }
    public string Label { get; set; }
    public string PropertyName { get; set; }
    public long PropertyId { get; set; }
    public long QuestionId { get; set; }
    public bool IsIncludeEmptyValue { get; set; }

    public abstract bool IsEmpty { get; }

    public abstract bool Apply(Option<object> value);

    public abstract void Configure(object values);

    public virtual object GetConfiguration() => null;

    /// <summary>
    /// Only the first filter that matches by PropertyName is updated, and with no match nothing
    /// changes. For General filters, a configuration that is not an
    /// IEnumerable&lt;FilterValueViewModelBase&gt; reaches MergeValues as null.
    /// </summary>
    public virtual void MergeFilterValuesTo(IAbstractTaskFilter[] to)
    {
        var found = to.FirstOrDefault(_ => _.PropertyName == PropertyName);
        if (found != null)
        {
            if (FilterType == TaskFilterType.General)
            {
                found.MergeValues(
                    (GetConfiguration() as IEnumerable<FilterValueViewModelBase>));
            }
            else
            {
                found.Configure(GetConfiguration());
            }
        }
    }

    /// <summary>
    /// The base version throws, so any filter that receives a General merge must override it.
    /// </summary>
    public virtual void MergeValues(IEnumerable<IFilterValueViewModelBase> values)
    {
        throw new NotImplementedException("Should be implemented in GeneralTaskFilter");
    }

    protected AbstractTaskFilter(TaskFilterType filterType, string label)
    {
        FilterType = filterType;
        Label = label;
    }

    public virtual object Clone() => MemberwiseClone();
}
