/*
 * Wraps one filter set for the task filter UI and turns it into one child view model per stored
 * filter, so the user can edit them. Nine toggle commands each flip one quick-filter flag on the
 * shared FilterSet and then publish TaskFilterParameterChanged, so listeners can react to the new
 * state. ClearAll resets the quick flags, clears each child, and raises ClearAllFilter. GetFilters
 * goes the other way: it turns every non-empty child back into a numeric, date or general filter
 * object, putting each From/To range in order. The base constructor runs first, so EventBus is
 * ready when the children are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using System.Collections.ObjectModel;
using System.Windows.Input;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;
using TelvoLia.Common.TaskFilters;
using LanguageExt;

namespace TelvoLia.SDK.UI.ViewModels.Tasks.Filters
{


    /// <summary>
    /// Logical set of filters
    /// <see cref="IFilterItemViewModel"/>
    /// </summary>
    public class FilterItemViewModel : ViewModelBase, IFilterItemViewModel
    {
        #region Constructor

        /// <summary>
        /// Initializes new instance of <see cref="FilterItemViewModel"/>
        /// </summary>
        public FilterItemViewModel(IEventBus eventBus, IUserContext userContext, ILogger logger, IFiltersSet filterSet, bool isManaged)
            : base(eventBus, userContext, logger)
        {
            // IsManaged must be set before Filters is built, because CreateFilter reads it for
            // numeric filters; moving this line below would give them the default false.
            IsManaged = isManaged;

            // The command lambdas below read FilterSet each time they run, not once here, so they
            // act on whichever set is assigned when they execute.
            FilterSet = filterSet;
            // Map calls CreateFilter once per stored filter and keeps their order; an unsupported
            // FilterType throws from CreateFilter and stops the constructor.
            Filters = new ObservableCollection<ITaskFilterViewModelBase>(filterSet.Filters.Map(CreateFilter));

            // Each toggle flips the flag and then publishes a parameter-changed event; no
            // property-changed notification is raised here, unlike ClearAll.
            ToggleOpenTasksFilterCommand = new ActionCommand<IFilterItemViewModel>(() =>
                                                                                   {
                                                                                       // Example: if Open is false, one run sets it to true
                                                                                       // and a second run sets it back to false.
                                                                                       FilterSet.Open = !FilterSet.Open;
                                                                                       EventBus.Publish(new TaskFilterParameterChanged());
                                                                                   },
                                                                                   this,
                                                                                   UICommands.TasksToggleOpenFilter
                                                                                  );

            // Same toggle-and-publish pattern, for the Unread flag.
            ToggleUnreadTasksFilterCommand = new ActionCommand<IFilterItemViewModel>(() =>
                                                                                     {
                                                                                         FilterSet.Unread = !FilterSet.Unread;
                                                                                         EventBus.Publish(new TaskFilterParameterChanged());
                                                                                     },
                                                                                     this,
                                                                                     UICommands.TasksToggleUnreadFilter
                                                                                    );

            // Same pattern, for the NotUploaded flag.
            ToggleNotUploadedTasksFilterCommand = new ActionCommand<IFilterItemViewModel>(() =>
                                                                                              {
                                                                                                  FilterSet.NotUploaded = !FilterSet.NotUploaded;
                                                                                                  EventBus.Publish(new TaskFilterParameterChanged());
                                                                                              },
                                                                                              this,
                                                                                              UICommands.TasksToggleNotUploadedFilter
                                                                                             );

            // Same pattern, for the Overdue flag.
            ToggleOverdueTasksFilterCommand = new ActionCommand<IFilterItemViewModel>(() =>
                                                                                      {
                                                                                          FilterSet.Overdue = !FilterSet.Overdue;
                                                                                          EventBus.Publish(new TaskFilterParameterChanged());
                                                                                      },
                                                                                      this,
                                                                                      UICommands.TasksToggleOverdueFilter
                                                                                     );

            // Same pattern, for the Unassigned flag.
            ToggleUnassignedTasksFilterCommand = new ActionCommand<IFilterItemViewModel>(() =>
                                                                                         {
                                                                                             FilterSet.Unassigned = !FilterSet.Unassigned;
                                                                                             EventBus.Publish(new TaskFilterParameterChanged());
                                                                                         },
                                                                                         this,
                                                                                         UICommands.TasksToggleUnassignedFilter
                                                                                        );

            // Same pattern, for the AssignedToMe flag; it is not tied to the AssignedToOthers
            // flag, so both can be on at once.
            ToggleAssignedToMeTasksFilterCommand = new ActionCommand<IFilterItemViewModel>(() =>
                                                                                           {
                                                                                               FilterSet.AssignedToMe = !FilterSet.AssignedToMe;
                                                                                               EventBus.Publish(new TaskFilterParameterChanged());
                                                                                           },
                                                                                           this,
                                                                                           UICommands.TasksToggleAssignedToMeFilter
                                                                                          );

            // Same pattern, for the AssignedToOthers flag.
            ToggleAssignedToOthersTasksFilterCommand = new ActionCommand<IFilterItemViewModel>(() =>
                                                                                               {
                                                                                                   FilterSet.AssignedToOthers = !FilterSet.AssignedToOthers;
                                                                                                   EventBus.Publish(new TaskFilterParameterChanged());
                                                                                               },
                                                                                               this,
                                                                                               UICommands.TasksToggleAssignedToOthersFilter
                                                                                              );

            // Same pattern, for the CreatedByMe flag.
            ToggleCreatedByMeTasksFilterCommand = new ActionCommand<IFilterItemViewModel>(() =>
                                                                                          {
                                                                                              FilterSet.CreatedByMe = !FilterSet.CreatedByMe;
                                                                                              EventBus.Publish(new TaskFilterParameterChanged());
                                                                                          },
                                                                                          this,
                                                                                          UICommands.TasksToggleCreatedByMeFilter
                                                                                         );

            // Same pattern, for the Recent flag.
            ToggleRecentTasksFilterCommand = new ActionCommand<IFilterItemViewModel>(() =>
                                                                                     {
                                                                                         FilterSet.Recent = !FilterSet.Recent;
                                                                                         EventBus.Publish(new TaskFilterParameterChanged());
                                                                                     },
                                                                                     this,
                                                                                     UICommands.TasksToggleRecentFilter
                                                                                    );

            // The handler is the static Clear(object), so this command clears only the object it
            // is given and leaves the quick-filter flags as they are, unlike ClearAll.
            ClearFilterCommand = new ParameteredRelayCommand<IFilterItemViewModel, object>(Clear, this, UICommands.FiltersDialogClearFilter);
        }
	
        /// <inheritdoc />
        protected override ILogger CreateLogger(ILogger parentLogger) => parentLogger;

        /// <summary>
        /// Uses the filter's FilterType tag to pick the child view model, then casts the filter to
        /// the matching concrete class; only numeric children receive IsManaged.
        /// </summary>
        private ITaskFilterViewModelBase CreateFilter(IAbstractTaskFilter filter)
        {
            // A filter kind not listed below reaches the default case and throws
            // NotImplementedException.
            switch (filter.FilterType)
            {
                case TaskFilterType.General:
                    return CreateGeneralTaskFilterViewModel(EventBus, filter);

                case TaskFilterType.Numeric:
                    return new NumericTaskFilterViewModel(EventBus, filter as NumericTaskFilter, IsManaged);

                case TaskFilterType.Date:
                    return new DateTaskFilterViewModel(EventBus, filter as DateTaskFilter);

                default:
                    throw new NotImplementedException("FilterType is not supported");
            }
        }

        /// <summary>
        /// The generic view model is built by reflection from the filter's first generic argument.
        /// For example, a GeneralTaskFilter&lt;int&gt; yields a
        /// GeneralTaskFilterViewModel&lt;int&gt;, built with (eventBus, filter).
        /// </summary>
        private static ITaskFilterViewModelBase CreateGeneralTaskFilterViewModel(IEventBus eventBus, IAbstractTaskFilter filter)
        {
            // This needs the filter's runtime type to be generic; for a non-generic type, the
            // empty argument array makes this index throw.
            var type = filter.GetType().GetGenericArguments()[0];
            var implementationType = typeof(GeneralTaskFilterViewModel<>);
            // Activator picks the constructor that matches eventBus and filter; the as cast
            // returns null if the created object does not implement ITaskFilterViewModelBase.
            return Activator.CreateInstance(implementationType.MakeGenericType(type), eventBus, filter) as ITaskFilterViewModelBase;
        }

        #endregion
		
        #region Public

        /// <summary>
        /// Represents command that toggles need to show only open offline tasks, managed by FilterSet
        /// <see cref="IFiltersSet"/>
        /// </summary>
        public ICommand ToggleOpenTasksFilterCommand { get; }

        /// <summary>
        /// Represents command that toggles need to show only unread offline tasks, managed by FilterSet
        /// <see cref="IFiltersSet"/>
        /// </summary>
        public ICommand ToggleUnreadTasksFilterCommand { get; }

        /// <summary>
        /// Represents command that toggles need to show only not uploaded offline tasks, managed by FilterSet
        /// <see cref="IFiltersSet"/>
        /// </summary>
        public ICommand ToggleNotUploadedTasksFilterCommand { get; }

        /// <summary>
        /// Represents command that toggles need to show only overdue offline tasks, managed by FilterSet
        /// <see cref="IFiltersSet"/>
        /// </summary>
        public ICommand ToggleOverdueTasksFilterCommand { get; }

        /// <summary>
        /// Represents command that toggles need to show only unassigned offline tasks, managed by FilterSet
        /// <see cref="IFiltersSet"/>
        /// </summary>
        public ICommand ToggleUnassignedTasksFilterCommand { get; }

        /// <summary>
        /// Represents command that toggles need to show only tasks, that are assigned to mee, managed by FilterSet
        /// <see cref="IFiltersSet"/>
        /// </summary>
        public ICommand ToggleAssignedToMeTasksFilterCommand { get; }

        /// <summary>
        /// Represents command that toggles need to show only tasks, that are assigned to other, managed by FilterSet
        /// <see cref="IFiltersSet"/>
        /// </summary>
        public ICommand ToggleAssignedToOthersTasksFilterCommand { get; }

        /// <summary>
        /// Represents command that toggles need to show only tasks, that are assigned by (created by) me, managed by FilterSet
        /// <see cref="IFiltersSet"/>
        /// </summary>
        public ICommand ToggleCreatedByMeTasksFilterCommand { get; }

        /// <summary>
        /// Represents command that toggles need to show only recent tasks, managed by FilterSet
        /// <see cref="IFiltersSet"/>
        /// </summary>
        public ICommand ToggleRecentTasksFilterCommand { get; }

        /// <summary>
        /// Represents command that clears all filter values
        /// </summary>
        public ICommand ClearFilterCommand { get; }
        /// <summary>
        /// Filters set
        /// </summary>
        public IFiltersSet FilterSet { get; set; }

        /// <summary>
        /// Filters list
        /// </summary>
        public ObservableCollection<ITaskFilterViewModelBase> Filters { get; private set; }
        /// <summary>
        /// Fixed at construction and passed only to numeric filter view models.
        /// </summary>
        public bool IsManaged { get; }
        /// <summary>
        /// Raised as the last step of ClearAll, after the flags and the children are reset.
        /// </summary>
        public event EventHandler ClearAllFilter;

        /// <summary>
        /// Resets filter values to their default state
        /// </summary>
        public void ClearAll()
        {
            // Quick-filter flags are reset first, so the notification on the next line reports the
            // reset values.
            FilterSet.ResetQuickFilters();
            // An empty property name tells WPF bindings that every property has changed, so all
            // toggle-state bindings refresh at once.
            OnPropertyChanged(string.Empty);
            // Each child goes through Clear(object); the null check skips this step if Filters was
            // never set.
            Filters?.Iter(Clear);
            // ClearAll publishes no TaskFilterParameterChanged, so this event is how outside code
            // learns that everything was cleared.
            ClearAllFilter?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Handles two shapes: a collection of value view models has its selected entries
        /// deselected, and a TaskFilterViewModelBase runs its own Clear; any other object is left
        /// untouched.
        /// </summary>
        private static void Clear(object model)
        {
            // The collection test runs first, so an object that is both a value collection and a
            // TaskFilterViewModelBase is only deselected and never reaches its own Clear.
            if (model is IEnumerable<IFilterValueViewModelBase> col)
            {
                // Only selected items are touched; for example, five values with two selected lead
                // to two setter calls.
                col.Filter(a => a.IsSelected).Iter(a => a.IsSelected = false);
                return;
            }

            if (model is TaskFilterViewModelBase viewModel) viewModel.Clear();
        }

        /// <inheritdoc />
        public IAbstractTaskFilter[] GetFilters(bool skipEmptyValues = true)
        {
            List<IAbstractTaskFilter> result = new List<IAbstractTaskFilter>();

            // Empty children are dropped before conversion, so an untouched filter adds nothing to
            // the result; ToList takes a snapshot of the current children.
            var filters = Filters.Filter(a => !a.IsEmpty)
                                 .ToList();

            filters.Iter(model =>
                         {            
                             // Cases are tested in order, so the numeric and date cases must stay
                             // ahead of the TaskFilterViewModelBase case; a child that matches no
                             // case is left out.
                             switch (model)
                             {
                                 case NumericTaskFilterViewModel numericViewModel:
                                     // Nullable bounds on the view model become LanguageExt
                                     // Options: a null From or To becomes None, which means that
                                     // side is open.
                                     var numericTaskFilter = new NumericTaskFilter(numericViewModel.Label)
                                                             {
                                                                 PropertyName = numericViewModel.PropertyName,
                                                                 From = numericViewModel.From.HasValue ? numericViewModel.From.Value : Option<double>.None,
                                                                 To = numericViewModel.To.HasValue ? numericViewModel.To.Value : Option<double>.None,
                                                                 IsIncludeEmptyValue = numericViewModel.IsIncludeEmptyValue,
                                                                 PropertyId = numericViewModel.PropertyId
                                                             };

                                     // Puts a reversed range in order. For example, From 10 and To
                                     // 5 become From 5 and To 10; if either side is None, the pair
                                     // is kept as is.
                                     var tuple = SwapIfNeeded(numericTaskFilter.From, numericTaskFilter.To);
                                     numericTaskFilter.From = tuple.Item1;
                                     numericTaskFilter.To   = tuple.Item2;
                                     result.Add(numericTaskFilter);
                                     break;

                                 // A date filter copies its DateFilterKind along with the range
                                 // bounds.
                                 case DateTaskFilterViewModel dateViewModel:
                                     // IsIncludeEmptyValue is not read from the view model here;
                                     // it is true only when the kind is NoDate.
                                     var dateTaskFilter = new DateTaskFilter(dateViewModel.Label)
                                                          {
                                                              PropertyName = dateViewModel.PropertyName,
                                                              DateFilterKind = dateViewModel.DateFilterKind,
                                                              From = dateViewModel.RangeFrom.HasValue ? dateViewModel.RangeFrom.Value : Option<DateTime>.None,
                                                              To = dateViewModel.RangeTo.HasValue ? dateViewModel.RangeTo.Value : Option<DateTime>.None,
                                                              IsIncludeEmptyValue = dateViewModel.DateFilterKind == DateFilterType.NoDate,
                                                              PropertyId = dateViewModel.PropertyId
                                                          };

                                     // Reversed date bounds are swapped the same way as numeric
                                     // ones, so From is never later than To when both are set.
                                     var dateFromToTuple = SwapIfNeeded(dateTaskFilter.From, dateTaskFilter.To);
                                     dateTaskFilter.From = dateFromToTuple.Item1;
                                     dateTaskFilter.To   = dateFromToTuple.Item2;
                                     result.Add(dateTaskFilter);
                                     break;

                                 // All other TaskFilterViewModelBase children become general
                                 // filters, and skipEmptyValues is used only on this path.
                                 case TaskFilterViewModelBase filterViewModel:
                                     var taskFilter = CreateGeneralTaskFilter(filterViewModel, skipEmptyValues);
                                     result.Add(taskFilter);

                                     break;
                             }
                         });

            // The array keeps the order of Filters, with empty children left out.
            return result.ToArray();
        }

        /// <summary>
        /// Builds a GeneralTaskFilter&lt;T&gt; whose T is the view model's first generic argument,
        /// passing the Label to its constructor, then copies the property identity and the
        /// include-empty choice onto it.
        /// </summary>
        private static AbstractTaskFilter CreateGeneralTaskFilter(TaskFilterViewModelBase model, bool skipEmptyValues)
        {
            // Like CreateGeneralTaskFilterViewModel, this needs the view model's runtime type to
            // be generic with at least one type argument.
            var type = model.GetType().GetGenericArguments()[0];
            var implementationType = typeof(GeneralTaskFilter<>);
            // The result is used without a null check, so the created type must derive from
            // AbstractTaskFilter for the next lines to work.
            var instance = Activator.CreateInstance(implementationType.MakeGenericType(type), model.Label) as AbstractTaskFilter;
            instance.PropertyName = model.PropertyName;
            instance.PropertyId = model.PropertyId;
            // This comes from the view model's include-empty selection, not from the list of
            // selected values below.
            instance.IsIncludeEmptyValue = model.IsIncludeEmptyValuesSelected;
            // When true, only selected values go to Configure; for example, a configuration of
            // four values with one selected passes just that one value.
            if (skipEmptyValues)
            {
                // The configuration must be enumerable, and each element must be a
                // FilterValueViewModelBase, or Cast throws when the sequence is enumerated.
                var collection = (model.GetConfiguration() as System.Collections.IEnumerable)
                    .Cast<FilterValueViewModelBase>()
                    .Filter(a => a.IsSelected);
                instance.Configure(collection);
            }
            else
            {
                // When false, the whole configuration is passed unchanged, including unselected
                // values.
                instance.Configure(model.GetConfiguration());
            }
            return instance;
        }



        /// <summary>
        /// Swaps the pair only when both are Some and the second is strictly less than the first,
        /// using LanguageExt's Option ordering; equal values keep their order, and callers read the
        /// result through Item1 and Item2.
        /// </summary>
        private static (Option<T> val1, Option<T> val2) SwapIfNeeded<T>(Option<T> val1, Option<T> val2) =>
            val1.IsSome && val2.IsSome && val2 < val1 
                ? (val2, val1) 
                : (val1, val2);

        #endregion
    }

}
