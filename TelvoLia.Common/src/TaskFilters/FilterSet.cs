/*
 * Holds one saved set of task filters: boolean quick filters with their visibility flags, plus an
 * array of property filters. Clone builds a separate copy through CopyQuickFiltersTo and each
 * filter's own Clone. GetAppliedFiltersCount reports how many quick and property filters are
 * active.
 */
using System;
using System.Linq;
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.Common.TaskFilters;

public class FilterSet : IFiltersSet, ICloneable
{
    public string Title { get; set; }
    public bool Open { get; set; }
    public bool OpenTasksFilterVisibility { get; set; }
    public bool Unread { get; set; }
    public bool NotUploaded { get; set; }
    public bool Overdue { get; set; }
    public bool OverdueTasksFilterVisibility { get; set; }
    public bool Unassigned { get; set; }
    public bool AssignedToMe { get; set; }
    public bool AssignedToOthers { get; set; }
    public bool CreatedByMe { get; set; }
    public bool Recent { get; set; }
    public bool CreatedByMeTasksFilterVisibility { get; set; }
    public bool KioskMode { get; set; }
    public IAbstractTaskFilter[] Filters { get; set; }
    public bool IsOutdated { get; set; }
    public bool RecentTasksFilterVisibility { get; set; }

    public object Clone()
    {
        // IsOutdated and RecentTasksFilterVisibility are copied neither here nor by
        // CopyQuickFiltersTo, so the copy has them false.
        var set = new FilterSet
        {
            Title = Title?.Clone() as string,
            KioskMode = KioskMode
        };
        
        CopyQuickFiltersTo(set);
                
        if (Filters != null)
        {
            set.Filters = new AbstractTaskFilter[Filters.Length];
            for (int i = 0; i < Filters.Length; i++)
            {
                // A filter that is not ICloneable, or whose clone is not an AbstractTaskFilter,
                // becomes a null slot. This keeps indices aligned with the source array.
                set.Filters[i] = (Filters[i] as ICloneable)?.Clone() as AbstractTaskFilter;
            }
        }

        return set;
    }

    public void CopyQuickFiltersTo(IFiltersSet filterSet)
    {
        filterSet.Open = Open;
        filterSet.OpenTasksFilterVisibility = OpenTasksFilterVisibility;
        filterSet.Unread = Unread;
        filterSet.NotUploaded = NotUploaded;
        filterSet.Overdue = Overdue;
        filterSet.OverdueTasksFilterVisibility = OverdueTasksFilterVisibility;
        filterSet.Unassigned = Unassigned;
        filterSet.AssignedToMe = AssignedToMe;
        filterSet.AssignedToOthers = AssignedToOthers;
        filterSet.CreatedByMe = CreatedByMe;
        filterSet.Recent = Recent;
        filterSet.CreatedByMeTasksFilterVisibility = CreatedByMeTasksFilterVisibility;
    }

    /// <summary>
    /// Clears only the nine toggles; the visibility flags keep their values.
    /// </summary>
    public void ResetQuickFilters()
    {
        Open = Unread = NotUploaded = Overdue = Unassigned = AssignedToMe = AssignedToOthers = CreatedByMe = Recent = false;
    }

    /// <summary>
    /// Returns number of filters
    /// </summary>
    public int GetAppliedFiltersCount()
    {
        // Each true toggle adds one, and visibility flags are not counted. Example: Open and
        // Overdue set, with one non-empty filter out of three, gives 2 + 1 = 3. A null Filters
        // array adds 0.
        var quickFilters = Convert.ToInt32(Open) +
                           Convert.ToInt32(Unassigned) +
                           Convert.ToInt32(AssignedToMe) +
                           Convert.ToInt32(AssignedToOthers) +
                           Convert.ToInt32(Overdue) +
                           Convert.ToInt32(NotUploaded) +
                           Convert.ToInt32(Unread) +
                           Convert.ToInt32(CreatedByMe) +
                           Convert.ToInt32(Recent);
        var filters = Filters?.Count(_ => !_.IsEmpty) ?? 0;
        
        return quickFilters + filters;
    }
}
