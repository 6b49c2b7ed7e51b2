/*
 * Wraps a DateTaskFilter so the dialog can edit its kind and date range, writing each change
 * straight back into that same filter object. Every setter raises property-change notification and
 * publishes TaskFilterParameterChanged on the event bus. The constructor copies the filter's
 * Option values through these setters, so building the view model already publishes events.
 * Choosing any kind other than Range clears both dates in the view model and in the filter.
 */
using System;
using TelvoLia.Common.TaskFilters;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;

namespace TelvoLia.SDK.UI.ViewModels.Tasks.Filters;

public class DateTaskFilterViewModel : TaskFilterViewModelBase, IDateTaskFilterViewModel
{
    private readonly string _label;
    private DateFilterType _dateFilterKind;
    private DateTime? _rangeFrom;
    private DateTime? _rangeTo;

    private readonly DateTaskFilter _filter; 

    public DateTaskFilterViewModel(IEventBus eventBus, DateTaskFilter filter): base(eventBus)
    {
        _filter = filter;
        PropertyName = filter.PropertyName;
        PropertyId = filter.PropertyId;
        _label = filter.Label;
        // The kind is set before the dates, because a non-Range kind clears both dates; the dates
        // stored on the filter are copied back afterwards.
        DateFilterKind = filter.DateFilterKind.Match(a => a, () => DateFilterType.None);
        filter.From.IfSome(a => RangeFrom = a);
        filter.To.IfSome(a => RangeTo = a);
    }

    public override TaskFilterType FilterType => TaskFilterType.Date;
    /// <summary>
    /// Only the kind decides emptiness, so a Range with neither date set still counts as not empty.
    /// </summary>
    public override bool IsEmpty => DateFilterKind == DateFilterType.None;
    public override string Label => _label;

    public DateFilterType DateFilterKind
    {
        get => _dateFilterKind;
        set
        {
            _dateFilterKind = value;
            _filter.DateFilterKind = value;
            if (_dateFilterKind != DateFilterType.Range)
            {
                RangeFrom = null;
                RangeTo = null;
                _filter.From = LanguageExt.Option<DateTime>.None;
                _filter.To = LanguageExt.Option<DateTime>.None;
            }
            OnPropertyChanged();
            EventBus.Publish(new TaskFilterParameterChanged());
        }
    }

    public DateTime? RangeFrom
    {
        get => _rangeFrom;
        set
        {
            _rangeFrom = value;
            _filter.From = value != null ? value.Value : LanguageExt.Option<DateTime>.None;
            OnPropertyChanged();
            EventBus.Publish(new TaskFilterParameterChanged());
        }
    }

    public DateTime? RangeTo
    {
        get => _rangeTo;
        set
        {
            if (value.HasValue)
            {
                // Both the field and the filter receive the value's EndOfDay rather than the raw
                // value passed in.
                _rangeTo = value.Value.EndOfDay; 
                _filter.To = value.Value.EndOfDay;
            }
            else
            {
                _rangeTo = null;
                _filter.To = LanguageExt.Option<DateTime>.None;
            }
            OnPropertyChanged();
            EventBus.Publish(new TaskFilterParameterChanged());
        }
    }

    /// <summary>
    /// Each setter publishes its own event, and setting the kind to None clears both dates again,
    /// so Clear publishes five TaskFilterParameterChanged events in all.
    /// </summary>
    public override void Clear()
    {
        RangeFrom = null;
        RangeTo = null;
        DateFilterKind = DateFilterType.None;
    }

    public override object GetConfiguration() => throw new NotImplementedException("GetConfiguration is not supported in DateTaskFilterViewModel");
}
