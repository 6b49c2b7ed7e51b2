/*
 * Declares the contracts for task-filter view models: a filters panel with a filter set, saved
 * filters and commands to apply, cancel, save, clear, edit and delete; per-field filters for value
 * lists and numeric ranges that share one base interface; and views for saving a filter and
 * showing a saved one. Every interface extends INotifyPropertyChanged, so bindings can observe
 * property changes. IFiltersViewModel also extends Autofac's ILifetimeScope, so an implementation
 * is itself a scope that can resolve dependencies.
 */
using Autofac;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Tasks;

namespace TelvoLia.SDK.Interfaces.UI.Tasks.Filters
{
    public interface IFiltersViewModel : IViewModelBase, IContextlessViewModelBase, IAbstractViewModel, System.ComponentModel.INotifyPropertyChanged, ILifetimeScope
    {
        IFilterItemViewModel FilterItemViewModel { get; }
        IFiltersSet FilterSet { get; }
        long? AffectedTasks { get; }
        bool ShowAffectedTasks { get; }
        int FiltersAppliedCount { get; }
        bool IsFiltersTabSelected { get; set; }
        /// <summary>
        /// The view model holds a settable reference to the WPF window that presents it.
        /// </summary>
        Window Presenter { get; set; }
        bool ClearAllButtonVisible { get; set; }
        ObservableCollection<ISavedFilterViewModel> SavedFilters { get; }
        bool DataLoadCompleted { get; }
        ICommand ApplyCommand { get; }
        ICommand CancelCommand { get; }
        ICommand SaveFilterCommand { get; }
        ICommand ClearAllFilterCommand { get; }
        ICommand DeleteFilterCommand { get; }
        ICommand EditFilterCommand { get; }
        ICommand SaveCurrentFilterCommand { get; }

        /// <summary>
        /// Asynchronous, so callers should await the returned Task before relying on anything it
        /// loads.
        /// </summary>
        Task LoadSavedFilters();
    }

    /// <summary>
    /// T is the type of each selectable value exposed through Values.
    /// </summary>
    public interface IGeneralTaskFilterViewModel<T> : ITaskFilterViewModelBase, IAbstractViewModel, System.ComponentModel.INotifyPropertyChanged
    {
        int CollapsedRows { get; }
        int ExpandedRows { get; }
        int SelectedCount { get; }
        GeneralTaskFilterUIStyles UIStyle { get; }
        IList<IFilterValueViewModel<T>> Values { get; }
        bool IsSearchFieldVisible { get; }
        string SearchString { get; set; }
        ICommand SelectFilterValueCommand { get; }
        ICommand ClearSearchFieldCommand { get; }
    }

    public interface INumericTaskFilterViewModel : ITaskFilterViewModelBase, IAbstractViewModel, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Both bounds are nullable, so either end of the range can be left unset on its own.
        /// </summary>
        double? From { get; set; }
        double? To { get; set; }

        bool IsManaged { get; }
    }

    public interface ISaveFilterViewModel : IViewModelBase, IContextlessViewModelBase, IAbstractViewModel, System.ComponentModel.INotifyPropertyChanged
    {
        string Title { get; set; }
        bool IsFilterExist { get; set; }
        bool IsSaveButtonEnabled { get; set; }

        ICommand SaveCommand { get; }
        ICommand CancelCommand { get; }
    }

    public interface ISavedFilterViewModel : IViewModelBase, IContextlessViewModelBase, IAbstractViewModel, System.ComponentModel.INotifyPropertyChanged
    {
        bool IsCurrentFilter { get; set; }
        string Title { get; set; }
        long? AffectedTasks { get; set; }
        /// <summary>
        /// This is typed IFilterSet, a different type from the IFiltersSet that IFiltersViewModel
        /// exposes.
        /// </summary>
        IFilterSet TasksFilterSet { get; }
        bool IsSelected { get; set; }
    }


    public interface ITaskFilterViewModelBase : IAbstractViewModel, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// FilterType lets callers tell filter kinds apart through this shared base.
        /// </summary>
        TaskFilterType FilterType { get; }
        bool IsEmpty { get; }
        bool IsMultiSelection { get; }
        string Label { get; }
        string SearchHintLabel { get; }
        string PropertyName { get; }

        void Clear();
        /// <summary>
        /// The result is typed object, so callers must know the concrete type for each filter kind.
        /// </summary>
        object GetConfiguration();
    }
}
