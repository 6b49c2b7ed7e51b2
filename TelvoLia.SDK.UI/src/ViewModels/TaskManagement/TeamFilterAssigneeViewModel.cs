/*
 * Manages a dialog of contact filters that narrows who a task can be assigned to. StartLoadContent
 * reads the contact-manager column types and turns the current Filters selections into criteria.
 * It starts a contact count in the background, then fetches the filter definitions and, for each
 * one, the values still available, and swaps in a new Filters collection on the UI thread. A
 * selection change on a filter calls StartLoadContent again, so one choice refreshes the options
 * of the others. SaveFilterState keeps clones and the count; CancelFilterChanges puts them back.
 */
using LanguageExt;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.Core.Services;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Builders;
using TelvoLia.SDK.UI.Collections;
using TelvoLia.SDK.UI.Commands;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.ViewModels.TaskManagement
{
    public class TeamFilterAssigneeViewModel : ViewModelBase, ITeamTaskFilterAssigneeViewModel
    {
        public long ContactManagerModelId { get; }
        public long ContactManagerViewId { get; }
        
        /// <summary>
        /// The setter also raises FormattedAssigneeCountText, because that text is built from this
        /// count and would otherwise show a stale number.
        /// </summary>
        public long FilteredAssigneeCount
        {
            get => _filteredAssigneeCount;
            private set
            {
                _filteredAssigneeCount = value;
                OnPropertyChanged(nameof(FilteredAssigneeCount));
                OnPropertyChanged(nameof(FormattedAssigneeCountText));
            }
        }
        
        /// <summary>
        /// The UI only sees a new value when OnPropertyChanged is raised for this name, which
        /// CancelFilterChanges and StartLoadContent do.
        /// </summary>
        public bool IsClearButtonEnabled =>
            Filters.Any(a => a.SelectedValue != null);
        
        /// <summary>
        /// With 12 filtered and 40 initial contacts, this reads "12 &lt;ContactsOutOf&gt; 40
        /// &lt;Found&gt;", with both words taken from resources.
        /// </summary>
        public string FormattedAssigneeCountText =>
            $"{FilteredAssigneeCount} {GetResource("FilterAssigneeDialog.ContactsOutOf")} {InitialAssigneeCount} {GetResource("FilterAssigneeDialog.Found")}";
        public System.Collections.ObjectModel.ObservableCollection<IFilterViewModel> Filters => _filters;
        /// <summary>
        /// Starts at -1, and nothing in this class assigns it, so the text shows -1 until a caller
        /// sets it.
        /// </summary>
        public long InitialAssigneeCount { get; set; } = -1;
        public long TaskDefinitionId { get; }
        public ICommand ClearAllFiltersCommand { get; }

        public bool IsLoading
        {
            get => _isLoading; 
            set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        public IDictionary<long, BaseType> ContactManagerColumnTypes { get; private set; } = new Dictionary<long, BaseType>();
        
        public bool IsApplyButtonEnabled
        {
            get => _isApplyButtonEnabled;
            set
            {
                _isApplyButtonEnabled = value;
                OnPropertyChanged(nameof(IsApplyButtonEnabled));
            }
        }
        
        /// <summary>
        /// Does nothing until SaveFilterState has run, because _savedState stays null until then.
        /// </summary>
        public void CancelFilterChanges()
        {
            if (_savedState != null)
            {
                Filters.Clear();
                
                _savedState.Iter(filter =>
                {
                    // Restored clones get a new handler that reloads every other filter while
                    // keeping this column's view model.
                    filter.SelectedValueChanged += (sender, value) =>
                    {
                        // for some reason, iterating through all values again clears selections of some other filters
                        // so instead load content only for specific column
                        StartLoadContent(filter.ColumnId);
                        IsApplyButtonEnabled = true;
                    };
                    Filters.Add(filter);
                    filter.InvalidateAll();
                });
                // The count comes from the snapshot and is not queried again.
                FilteredAssigneeCount = _savedFilteredAssigneeCount;
                OnPropertyChanged(nameof(Filters)); // causes refresh
                OnPropertyChanged(nameof(IsClearButtonEnabled));
            }
        }

        public void SaveFilterState()
        {
            // ToArray clones right away, so later edits to the live filters leave the snapshot
            // unchanged.
            _savedState = Filters.Map(a => a.Clone()).ToArray();
            _savedFilteredAssigneeCount = FilteredAssigneeCount;
        }
        
        /// <summary>
        /// The default of -1 matches no column, so every filter is rebuilt; a real column id keeps
        /// that column's existing view model.
        /// </summary>
        public async Task StartLoadContent(long columnIdToLeaveUnchanged = -1)
        {
            try
            {
                IsLoading = true;
                    
                // If CancellationTokenSource is null, the load runs with CancellationToken.None
                // and cannot be cancelled.
                var cancellationToken = CancellationTokenSource?.Token ?? CancellationToken.None;
                var contactManagerColumnTypes = await _apiGW.GetContactManagerColumnsAsync(Logger, ContactManagerModelId, cancellationToken);
                // Maps each column id to its base type, and a missing id becomes 0. Duplicate ids
                // make ToDictionary throw, and the outer catch logs it. Both branches of the
                // conditional give the same type.
                ContactManagerColumnTypes =
                    contactManagerColumnTypes.Items.ToDictionary(
                        columnDto => columnDto.Id.GetValueOrDefault(),
                        columnDto =>
                            columnDto.BaseType.GetValueOrDefault() ==
                            BaseType.Date
                            ? BaseType.Date : columnDto.BaseType.GetValueOrDefault()
                    );

                // Selections are read from the current Filters before the collection is replaced
                // further down.
                var selectedFilters = ManagedTaskReassignFilterBuilder.GetSelectedFilters(Filters, ContactManagerColumnTypes);
                // The same criteria object drives the count and every filter's value query, so all
                // of them reflect the current selections and the given task id.
                var contactFilterCriteriaDTO = new ContactFilterCriteriaDTO(
                    selectedFilters,
                    int.MaxValue,
                    0,
                    null,
                    new long[] { _taskId }
                );
                
                // The count request is not awaited, so IsLoading can turn false before
                // FilteredAssigneeCount changes.
                _ = _apiGW
                    .GetTaskDefinitionContactsAsync(Logger, contactFilterCriteriaDTO, TaskDefinitionId,
                        CancellationTokenSource?.Token ?? CancellationToken.None)
                    .ContinueWith(async counterTask =>
                    {
                        // The count is the length of the returned items array; a null result or
                        // null items gives 0.
                        FilteredAssigneeCount = counterTask.Result?.Items?.Length ?? 0;
                    });

                var contactFiltersDTO = await _apiGW.GetTaskDefinitionContactFiltersAsync(Logger, TaskDefinitionId, CancellationTokenSource?.Token ?? CancellationToken.None);
                // The value queries for all filters run at the same time, and WhenAll collects
                // their view models in definition order.
                var filterVMs = await contactFiltersDTO.Items.Map(async dto =>
                {
                    // The filter that just changed keeps its view model so its selection is not
                    // replaced; if none is found, a new one is built below.
                    if (dto.ColumnId == columnIdToLeaveUnchanged)
                    {
                        var uiFilterVM = Filters.FirstOrDefault(a => a.ColumnId == columnIdToLeaveUnchanged);
                        if (uiFilterVM != null)
                        {
                            return uiFilterVM;
                        }
                        
                        // The assignee list should have changed with the selected filter value
                        // show updated filter with existing value but more options, IFF
                        // the option is still available in the updated state 
                        // Otherwise, deselect it
                    }

                    var valuesDTO = await _apiGW.GetTaskDefinitionContactFilterValuesAsync(Logger, dto.Id,
                        contactFilterCriteriaDTO, CancellationTokenSource?.Token ?? CancellationToken.None);
                    var values = valuesDTO.Items.Map(ContactFilterRowDTOToICMValue).ToArray();
                    // The indexer throws when the column is missing from
                    // ContactManagerColumnTypes; the outer catch logs this and the filters stay as
                    // they were.
                    if (ContactManagerColumnTypes[dto.ColumnId] == BaseType.Date)
                    {
                        // Interpret the date using a culture-agnostic DateTimeOffset via InvariantCulture
                        // Serialize it over the wire using ISO 8601 string format which embeds the timezone offset
                        values = TryParseAndFormatDates(values);
                    }

                    // The previous selection carries over only if its value is still among the new
                    // values.
                    return new TeamFilterViewModel(EventBus, UserContext, Logger,
                        dto.Title, dto.ColumnId, values,
                        GetFilterSelectedValue(dto.ColumnId, selectedFilters, values));
                }).WhenAll(CancellationTokenSource?.Token ?? CancellationToken.None);

                filterVMs.Iter(filterVM =>
                {
                    // A reused view model already has its handler, so skipping it here avoids
                    // subscribing twice and reloading twice per change.
                    if (Filters.Any(f => ReferenceEquals(f, filterVM))) return;
                    filterVM.SelectedValueChanged += async (sender, value) =>
                    {
                        // for some reason, iterating through all values again clears selections of some other filters
                        // so instead load content only for specific column
                        await StartLoadContent(value == null ? -1 : filterVM.ColumnId);
                        IsApplyButtonEnabled = true;
                    };
                });
                
                // The collection is replaced by a new instance rather than edited, so raising
                // Filters is what makes bindings switch to it.
                UIInvoke(() =>
                {
                    _filters.Clear();
                    _filters = new ThreadSafeObservableCollection<IFilterViewModel>(filterVMs);
                    OnPropertyChanged(nameof(Filters));
                    OnPropertyChanged(nameof(IsClearButtonEnabled));
                });

            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Only the message is logged; cancellation is ignored above, and finally resets
                // IsLoading in every case.
                Logger.Error(ex.Message??"");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private bool _isApplyButtonEnabled = false;
        private long _filteredAssigneeCount;
        private long _savedFilteredAssigneeCount;
        private readonly long _taskId;
        private ThreadSafeObservableCollection<IFilterViewModel> _filters =
            new ThreadSafeObservableCollection<IFilterViewModel>();
        /// <summary>
        /// Null until SaveFilterState runs; CancelFilterChanges checks for this.
        /// </summary>
        private IEnumerable<IFilterViewModel> _savedState;
        private bool _isLoading;
        private readonly IApiGW _apiGW;

        public TeamFilterAssigneeViewModel(IEventBus eventBus, IUserContext userContext, IApiGW apiGW, ILogger logger, ITaskDefinitionViewModel taskDefinitionViewModel, long taskId)
            : base(eventBus, userContext, logger)
        {
            _apiGW = apiGW;
            var taskDefinitionId = taskDefinitionViewModel.TaskDefinitionId;
            var taskIdToExclude = taskId;
            var contactManagerModelId = taskDefinitionViewModel.Model.ContactManagerModelId;
            
            TaskDefinitionId = taskDefinitionId;
            _taskId = taskIdToExclude;
            ContactManagerModelId = contactManagerModelId;

            // The first load starts without being awaited, so its results arrive after the
            // constructor returns.
            StartLoadContent();

            ClearAllFiltersCommand = new ActionCommand<IFilterAssigneeViewModel>(() =>
            {
                Filters.Iter(filter =>
                {
                    // Each filter is cleared with ClearAllInProgress set, and then one
                    // StartLoadContent call rebuilds all filters once.
                    filter.ClearAllInProgress = true;
                    filter.SelectedValue = null; // do not wait for the event to propagate
                    filter.ClearAllInProgress = false;
                });
                StartLoadContent();
                IsApplyButtonEnabled = true;
            }, this, UICommands.ClearAllFilters);
        }

        /// <summary>
        /// Values that parse as dates under InvariantCulture are rewritten in the round-trip "o"
        /// format with their offset; values that fail to parse keep their text. FormattedValue is
        /// copied unchanged in both cases.
        /// </summary>
        private static CMValue[] TryParseAndFormatDates(IEnumerable<ICMValue> values) => values.Map(val =>
            {
                // Optimistically parse _some_ DateTime strings

                DateTimeOffset dateTimeOffset;
                var canParseDate = DateTimeOffset.TryParse(val.Value,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out dateTimeOffset);
                var normalizedISO8601FormattedDataTime = canParseDate ? dateTimeOffset.ToString("o") : val.Value;

                return new CMValue
                {
                    Value = normalizedISO8601FormattedDataTime,
                    FormattedValue = val.FormattedValue
                };
            }
        ).ToArray();

        /// <summary>
        /// Only the first field of the row is read, so a row with no fields throws.
        /// </summary>
        private static ICMValue ContactFilterRowDTOToICMValue(ContactFilterRowDTO dto) => new CMValue
        {
            Value = dto.Fields[0].Value, FormattedValue = dto.Fields[0].FormattedValue
        };

        /// <summary>
        /// Returns Some only when a selected filter exists for this column and its value matches
        /// one of the listed values by string equality; otherwise None.
        /// </summary>
        private static Option<ICMValue> GetFilterSelectedValue(long columnId,
            DataModelFilterValueDTO[] selectedFilters,
            IEnumerable<ICMValue> values)
        {
            var dataModelFilterValueDTO = selectedFilters.Find(a => a.ColumnId == columnId);
            return dataModelFilterValueDTO.Match(_ =>
            {
                var findByValue = values.Find(val => val.Value==_.Value);
                return findByValue.Match<Option<ICMValue>>(
                    value => Some(value),
                    () => None
                );
            }, () => None);
        }
        /// <summary>
        /// Returns the parent logger as it is, so this view model logs through the same instance.
        /// </summary>
        protected override ILogger CreateLogger(ILogger parentLogger)
        {
            return parentLogger;
        }
    }
}
