/*
 * Describes task filter state for the UI. A filter set holds quick-filter flags, visibility
 * switches for some of them, a title and an array of property filters. It is cloneable and can
 * copy its quick filters to another set, reset them and count the filters applied. A filter value
 * view model links a displayed value to task, property, question, value and optional answer ids,
 * and it raises change notifications.
 */
using System.ComponentModel;
using TelvoLia.SDK.DTO.Entities.Tasks;

namespace TelvoLia.SDK.Interfaces.UI
{
    public interface IFiltersSet : ICloneable
    {
        bool AssignedToMe { get; set; }

        bool AssignedToOthers { get; set; }

        bool CreatedByMe { get; set; }

        bool CreatedByMeTasksFilterVisibility { get; set; }

        IAbstractTaskFilter[] Filters { get; set; }

        bool IsOutdated { get; set; }

        bool KioskMode { get; set; }

        bool NotUploaded { get; set; }

        bool Open { get; set; }

        bool OpenTasksFilterVisibility { get; set; }

        bool Overdue { get; set; }

        bool OverdueTasksFilterVisibility { get; set; }

        bool Recent { get; set; }

        bool RecentTasksFilterVisibility { get; set; }

        string Title { get; set; }

        bool Unassigned { get; set; }

        bool Unread { get; set; }

        void CopyQuickFiltersTo(IFiltersSet filterSet);

        int GetAppliedFiltersCount();

        void ResetQuickFilters();
    }

    /// <summary>
    /// Adds a typed Value on top of the untyped base, so code that handles values of mixed types
    /// can still work with them through IFilterValueViewModelBase.
    /// </summary>
    public interface IFilterValueViewModel<T> : IFilterValueViewModelBase, INotifyPropertyChanged, ICloneable
    {
        T Value { get; set; }
    }

    public interface IFilterValueViewModelBase : INotifyPropertyChanged
    {
        long? AnswerId { get; set; }

        string DisplayValue { get; set; }

        bool IsEmptyValue { get; set; }

        bool IsSelected { get; set; }

        long PropertyId { get; set; }

        long QuestionId { get; set; }

        long TaskId { get; set; }

        long ValueId { get; set; }
    }
}
