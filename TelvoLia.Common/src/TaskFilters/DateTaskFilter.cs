/*
 * Filters tasks by a date stored as a tick count, matching it against one chosen DateFilterType,
 * with optional From and To bounds for ranges. Its settings travel as a four-item tuple:
 * GetConfiguration builds it and Configure reads it back. This is how MergeFilterValuesTo copies a
 * date filter into another one.
 */
using System;
using TelvoLia.SDK.DTO;
using LanguageExt;
using LanguageExt.Common;
using Newtonsoft.Json;

namespace TelvoLia.Common.TaskFilters;

public class DateTaskFilter(string label)
    : TaskFilterBase<long>(TaskFilterType.Date, label)
{
    public Option<DateFilterType> DateFilterKind { get; set; }
    public Option<DateTime> From { get; set; }
    public Option<DateTime> To { get; set; }

    /// <summary>
    /// When no kind is set at all, Apply returns true for any non-empty value, so an empty filter
    /// lets dated tasks through.
    /// </summary>
    public override bool IsEmpty => DateFilterKind.IsNone || DateFilterKind == DateFilterType.None;

    public override bool Apply(Option<long> value)
    {
        // A missing value or a zero tick count counts as empty. It passes only when
        // IsIncludeEmptyValue is set, and it never reaches the date checks below.
        if (value.IsNone || value == 0)
        {
            if (IsIncludeEmptyValue)
            {
                return true;
            }
        }
        
        if (value.IsNone || value == 0)
        {
            return false;
        }
        
        return DateFilterKind.Match(
            type => value.Match(
                val =>
                {
                    // The long is read as DateTime ticks, the same unit that DateTime.Ticks
                    // produces.
                    var date = new DateTime(val);

                    // Kinds not listed here, DateFilterType.None among them, throw
                    // InvalidOperationException rather than returning false.
                    return type switch
                    {
                        DateFilterType.Range => date.IsInRange(From, To),
                        DateFilterType.CurrentMonth => date.IsInCurrentMonth,
                        DateFilterType.PreviousMonth => date.IsInPreviousMonth,
                        DateFilterType.CurrentWeek => date.IsInCurrentWeek,
                        DateFilterType.NextWeek => date.IsInNextWeek,
                        DateFilterType.Today => date.IsToday,
                        DateFilterType.Yesterday => date.IsYesterday,
                        DateFilterType.Tomorrow => date.IsTomorrow,
                        DateFilterType.NextMonth => date.IsInNextMonth,
                        DateFilterType.PreviousWeek => date.IsInPreviousWeek,
                        DateFilterType.NoDate => date == new DateTime(),
                        _ => throw new InvalidOperationException(
                            $"Date filter type {type} is not supported")
                    };
                },
                () =>
                {
                    if (type == DateFilterType.Range)
                    {
                        return From.Match
                        (
                            from => false,
                            () => true
                        );
                    }
                    return false;
                }
            ),
            () => true
        );
    }

    /// <summary>
    /// Accepts only the exact tuple type that GetConfiguration returns. Any other object leaves
    /// every setting unchanged, without an error.
    /// </summary>
    public override void Configure(object values)
    {
        if (values is Tuple<Option<DateFilterType>, Option<DateTime>, Option<DateTime>, bool> tuple)
        {
            DateFilterKind = tuple.Item1;
            From = tuple.Item2;
            To = tuple.Item3;
            IsIncludeEmptyValue = tuple.Item4;
        }
    }

    public override object GetConfiguration()
    {
        return new Tuple<Option<DateFilterType>, Option<DateTime>, Option<DateTime>, bool>(DateFilterKind, From, To, IsIncludeEmptyValue);
    }
}
