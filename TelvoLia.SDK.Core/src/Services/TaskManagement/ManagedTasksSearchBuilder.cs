/*
 * Translates a task list's filter set into the request DTOs of a managed-task search. GetFilterDTO
 * is the entry point. It picks the task definition ids, then asks the helpers below for the
 * assign-date and due-date ranges, the assignee and status value lists and the per-property
 * filters; each yields null when nothing applies. The assignee and status helpers look first for
 * an explicit filter with a selected value and fall back to the set's quick flags only when there
 * is none. Dates are sent as yyyy-MM-dd strings, with relative periods computed from DateTime.Now
 * at call time, while GetSortingDTO stands apart and builds only the sort order.
 */
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TelvoLia.Common.TaskFilters;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.UI;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.Core.Services.TaskManagement
{
    /// <summary>
    /// Holds no state; every method reads only its arguments and the clock.
    /// </summary>
    public static class ManagedTasksSearchBuilder
    {
        public static TasksFilterDTO GetFilterDTO(long contactId, Option<long[]> taskDefinitionIds, TaskDefinitionsMetaDTO managementRules, IEnumerable<TaskStatusDTO> statuses,
            IFiltersSet filterSet, string searchText)
        {
            // Explicit ids win; otherwise the ids of every definition marked Managed are used. If
            // managementRules.Items is null the null-conditional chain yields null, so the set is
            // built with no ids rather than throwing.
            var defIdSet = taskDefinitionIds
                .Match(
                    Some: (tdId) => new IdSet<long>(null, tdId),
                    None: () => new IdSet<long>(null, managementRules.Items?.Filter(td => td.Managed).Map(td => td.TaskDefinitionId).ToArray())
                    );

            // Assign dates never get the quick bound, so without an AssignDate filter this stays
            // null. The due date gets the open-ended up-to-today bound when Overdue is set, and
            // the flag is read lazily, only if no explicit RawDueDate kind applies.
            var assignDate = GetDateFilter(filterSet, "AssignDate", () => false).MatchUnsafe(c => c, () => null);
            var dueDate = GetDateFilter(filterSet, "RawDueDate", () => filterSet.Overdue).MatchUnsafe(c => c, () => null);
            var assignee = GetAssigneeFilter(filterSet, contactId).MatchUnsafe(c => c, () => null);

            var dates = dueDate;
            // Only filters tied to a property id above zero are sent. The && short-circuits, so
            // IsSelected, which throws on unknown filter types, is reached only for those filters.
            var propertiesFilters = GetTaskPropertyFilterDTOs(filterSet.Filters.Filter(filter => filter.PropertyId > 0 && IsSelected(filter)));
            var search = searchText;
            var status = GetStatusFilter(filterSet, statuses).MatchUnsafe(c => c, () => null);

            // The due-date range goes in the position after the assignee filter, and the last
            // argument is always null.
            return new TasksFilterDTO(assignDate, assignee, dates, propertiesFilters, search, status, defIdSet, null);
        }

        /// <summary>
        /// Returns null, not an empty array, when no filter is given, which HeadOrNone decides.
        /// Otherwise each filter maps to exactly one DTO in input order, and any filter type other
        /// than the three handled aborts the whole call with NotSupportedException.
        /// </summary>
        public static TaskPropertyFilterDTO[] GetTaskPropertyFilterDTOs(IEnumerable<IAbstractTaskFilter> cpFilters) =>
            cpFilters.HeadOrNone().MatchUnsafe(_ => cpFilters.Map(filter =>
            {
                TaskPropertyFilterDTO returnDTO = filter switch
                {
                    GeneralTaskFilter<ICustomPropertyViewModel> generalFilter => GetGeneralTaskPropertyFilterDTO(generalFilter.PropertyId, generalFilter.Values),
                    NumericTaskFilter numericFilter => GetNumericTaskPropertyFilterDTO(numericFilter.PropertyId, numericFilter.From, numericFilter.To),
                    DateTaskFilter dateFilter => GetDateTaskPropertyFilterDTO(dateFilter.PropertyId, dateFilter.DateFilterKind, dateFilter.From, dateFilter.To),
                    _ => throw new NotSupportedException($"{filter.GetType()} filter type is not supported"),
                };

                return returnDTO;
            }).ToArray(), () => null);

        /// <summary>
        /// Only the second slot of the values filter is filled, with the selected values as
        /// strings; the first slot and the range stay null.
        /// </summary>
        public static TaskPropertyFilterDTO GetGeneralTaskPropertyFilterDTO(long propertyId, IEnumerable<FilterValueViewModel<ICustomPropertyViewModel>> values) =>
            new
            (
                propertyId,
                new ValuesFilterDTO<string>(
                    null,
                    GetGeneralFilterValuesToInclude(values),
                    null
                )
            );

        /// <summary>
        /// Keeps the raw Value of each selected entry. When one of them is null an empty string is
        /// added too, so a blank selection matches both null and empty stored values: selected "A"
        /// and null give ["A", null, ""], while "A" alone gives ["A"].
        /// </summary>
        public static string[] GetGeneralFilterValuesToInclude(IEnumerable<FilterValueViewModel<ICustomPropertyViewModel>> values)
        {
            var included = values
                .Filter(val => val.IsSelected)
                .Map(val => val.Value.Value);

            return included.Contains(null)
                ? included.Append([string.Empty]).ToArray()
                : included.ToArray();
        }

        public static TaskPropertyFilterDTO GetNumericTaskPropertyFilterDTO(long propertyId, Option<double> from, Option<double> to)
        {
            // Each missing bound is sent as null, and with no bound at all the range itself is
            // null. Values are formatted with the invariant culture.
            var bounds =
                (from.IsSome, to.IsSome) switch
                {
                    (true, true) => new RangeFilterDTO<string>(from.Match(val => val.ToString(CultureInfo.InvariantCulture), () => string.Empty), to.Match(val => val.ToString(CultureInfo.InvariantCulture), () => string.Empty)),
                    (true, false) => new RangeFilterDTO<string>(from.Match(val => val.ToString(CultureInfo.InvariantCulture), () => string.Empty), null),
                    (false, true) => new RangeFilterDTO<string>(null, to.Match(val => val.ToString(CultureInfo.InvariantCulture), () => string.Empty)),
                    _ => null
                };

            // For from 1.5 and no upper bound, bounds is ("1.5", null) and lands in the range
            // slot; with both bounds missing the DTO still carries the property id but a values
            // filter of three nulls.
            return new
                (
                    propertyId,
                    new ValuesFilterDTO<string>(
                            null,
                            null,
                            bounds
                    )
                 );
        }

        public static TaskPropertyFilterDTO GetDateTaskPropertyFilterDTO(long propertyId, Option<DateFilterType> dateFilterType, Option<DateTime> from, Option<DateTime> to)
        {
            // A NoDate kind becomes an include list holding a single null, meaning the property
            // has no value, with no range. Other kinds leave the include list null and rely on
            // GetDateTaskFilterRangeDTO, which also gives null for None or a missing kind.
            return new
                (
                    propertyId,
                    new ValuesFilterDTO<string>(
                        null,
                        dateFilterType.MatchUnsafe<string[]>(type => type == DateFilterType.NoDate ? [null] : null, () => null),
                        GetDateTaskFilterRangeDTO(dateFilterType, from, to)
                    )
                 );
        }

        /// <summary>
        /// Decides whether a filter carries any user choice. A general filter needs at least one
        /// selected value, with null Values counting as none; a date filter needs a kind other than
        /// None; a numeric filter needs either bound. Any other type throws NotSupportedException.
        /// </summary>
        public static bool IsSelected(IAbstractTaskFilter filterToCheck) =>
            filterToCheck switch
            {
                GeneralTaskFilter<ICustomPropertyViewModel> generalTaskFilter => generalTaskFilter.Values?.Any(val => val.IsSelected) ?? false,
                DateTaskFilter dateTaskFilter => dateTaskFilter.DateFilterKind.Match(kind => kind != DateFilterType.None, () => false),
                NumericTaskFilter numericTaskFilter => numericTaskFilter.From.IsSome || numericTaskFilter.To.IsSome,
                _ => throw new NotSupportedException($"{filterToCheck.GetType()} filter type is not supported"),
            };

        /// <summary>
        /// Nulls always sort last, and any direction other than Ascending yields DESC. propertyId
        /// is kept only when sorting by CustomProperty and dropped otherwise, so its value is
        /// irrelevant for other fields.
        /// </summary>
        public static TasksSearchSortDTO GetSortingDTO(TasksSortFields sortField, TasksSortDirection direction, long propertyId)
        {
            var field = sortField.ManagedSortField;
            var nullsPositions = NullsPositions.LAST;
            var order = direction == TasksSortDirection.Ascending
                ? TasksSearchOrder.ASC
                : TasksSearchOrder.DESC;
            long? sortByPropertyId = null;

            if (sortField == TasksSortFields.CustomProperty)
                sortByPropertyId = propertyId;

            return new TasksSearchSortDTO(field, nullsPositions, order, sortByPropertyId);
        }

        public static Option<ValuesFilterDTO<long?>> GetAssigneeFilter(IFiltersSet filterSet, long contactId)
        {
            // Only the first assignee filter found counts. If it has a selected value, the include
            // list is the selected ValueIds with no exclusions. If nothing is selected or no such
            // filter exists, the quick flags decide, and a null from them becomes None through
            // Optional.
            return filterSet.Filters.Find(filters => filters is GeneralTaskFilter<TaskAssigneeFilterValueDTO>)
                            .Match(
                                Some: assigneeFilter => (assigneeFilter as GeneralTaskFilter<TaskAssigneeFilterValueDTO>).Values.Find(val => val.IsSelected)
                                                            .Match(
                                                                Some: _ => new ValuesFilterDTO<long?>(
                                                                                        null,
                                                                                        (assigneeFilter as GeneralTaskFilter<TaskAssigneeFilterValueDTO>).Values
                                                                                                                                                        .Filter(assignee => assignee.IsSelected)
                                                                                                                                                        .Map(assignee => (long?)assignee.ValueId)
                                                                                                                                                        .ToArray(),
                                                                                        null
                                                                                    ),
                                                                None: () => Optional(OtherwiseGetAssigneeFilter(filterSet, contactId))
                                                            ),
                                None: () => Optional(OtherwiseGetAssigneeFilter(filterSet, contactId))
                            );
        }

        /// <summary>
        /// Maps the flags Unassigned, AssignedToMe and AssignedToOthers to lists where contactId
        /// pairs with AssignedToMe and a null entry with Unassigned. Unassigned with AssignedToMe
        /// includes [contactId, null]; Unassigned with AssignedToOthers excludes [contactId];
        /// AssignedToMe with AssignedToOthers excludes [null]; AssignedToOthers alone excludes
        /// both.
        /// </summary>
        internal static ValuesFilterDTO<long?> OtherwiseGetAssigneeFilter(IFiltersSet filterSet, long contactId)
        {
            var includedHere = new long?[] { contactId };
            var includedSomewhereElse = new long?[] { null };
            var bothHere = new long?[] { contactId, null };
            long?[] excluded = null;

            var (included, excluded1) = (filterSet.Unassigned, filterSet.AssignedToMe, filterSet.AssignedToOthers) switch
            {
                (true, true, false) => (bothHere, excluded),
                (true, false, true) => (excluded, includedHere),
                (true, false, false) => (includedSomewhereElse, excluded),
                (false, true, true) => (excluded, includedSomewhereElse),
                (false, true, false) => (includedHere, excluded),
                (false, false, true) => (excluded, bothHere),
                _ => (excluded, excluded)
            };

            // No flag or all three flags leave both lists null; returning null lets the caller
            // turn it into None and send no assignee filter.
            if (included is null && excluded1 is null)
                return null;

            // The exclude list goes first and the include list second, the slot order the other
            // values filters here also use.
            return new ValuesFilterDTO<long?>(excluded1, included, null);
        }

        /// <summary>
        /// Same shape as GetAssigneeFilter: selected ValueIds of the first status filter win, and
        /// only when none is selected or no such filter exists do the Open and Overdue flags apply.
        /// </summary>
        public static Option<ValuesFilterDTO<long>> GetStatusFilter(IFiltersSet filterSet, IEnumerable<TaskStatusDTO> statuses) =>
            filterSet.Filters.Find(filters => filters is GeneralTaskFilter<TaskStatusDTO>)
                            .Match(
                                Some: statusFilter => (statusFilter as GeneralTaskFilter<TaskStatusDTO>).Values.Find(val => val.IsSelected)
                                                            .Match(
                                                                Some: _ => new ValuesFilterDTO<long>(null, (statusFilter as GeneralTaskFilter<TaskStatusDTO>).Values.Filter(status => status.IsSelected).Map(status => status.ValueId).ToArray(), null),
                                                                None: () => Optional(OtherwiseGetStatusFilter(filterSet.Open, filterSet.Overdue, statuses))
                                                            ),
                                None: () => Optional(OtherwiseGetStatusFilter(filterSet.Open, filterSet.Overdue, statuses))
                            );

        /// <summary>
        /// Either flag restricts the search to the ids of every status not marked Closed; with
        /// neither flag it returns null, meaning no status filter. Overdue therefore also limits
        /// results to open statuses, besides bounding the due date in GetFilterDTO.
        /// </summary>
        internal static ValuesFilterDTO<long> OtherwiseGetStatusFilter(bool openFilterApplied, bool overdueFilterApplied, IEnumerable<TaskStatusDTO> statuses) =>
            !(openFilterApplied || overdueFilterApplied) ? null : new ValuesFilterDTO<long>(null, statuses.Filter(c => !c.Closed).Map(c => c.Id).ToArray(), null);

        /// <summary>
        /// Only the first DateTaskFilter whose PropertyName equals propertyName is used. No such
        /// filter, a missing kind, None and NoDate all fall back to GetQuickDueDateFilter, so the
        /// result is None unless haveToBound returns true. Range uses the filter's own From and To.
        /// Named periods are computed from DateTime.Now when called; for example, Yesterday runs
        /// from yesterday's midnight to yesterday's end of day. An unlisted kind throws
        /// NotSupportedException.
        /// </summary>
        public static Option<RangeFilterDTO<string>> GetDateFilter(IFiltersSet filterSet, string propertyName, Func<bool> haveToBound)
        {
            return filterSet.Filters.Find(filter => filter is DateTaskFilter && filter.PropertyName == propertyName)
                                    .Match(
                                        Some: dateFilter =>
                                        {
                                            return (dateFilter as DateTaskFilter).DateFilterKind
                                                                .Match(
                                                                    Some: kind => kind switch
                                                                    {
                                                                        DateFilterType.None => Optional(GetQuickDueDateFilter(haveToBound)),
                                                                        DateFilterType.NoDate => Optional(GetQuickDueDateFilter(haveToBound)),
                                                                        DateFilterType.Range => Optional(GetOptionalDateRangeFilter((dateFilter as DateTaskFilter).From, (dateFilter as DateTaskFilter).To)),
                                                                        DateFilterType.CurrentMonth => Optional(GetDateRangeFilter(DateTime.Now.BeginOfCurrentMonth, DateTime.Now.EndOfCurrentMonth)),
                                                                        DateFilterType.NextMonth => Optional(GetDateRangeFilter(DateTime.Now.BeginOfNextMonth, DateTime.Now.EndOfNextMonth)),
                                                                        DateFilterType.PreviousMonth => Optional(GetDateRangeFilter(DateTime.Now.BeginOfPreviousMonth, DateTime.Now.EndOfPreviousMonth)),
                                                                        DateFilterType.CurrentWeek => Optional(GetDateRangeFilter(DateTime.Now.BeginOfWeek, DateTime.Now.EndOfWeek)),
                                                                        DateFilterType.NextWeek => Optional(GetDateRangeFilter(DateTime.Now.BeginOfNextWeek, DateTime.Now.EndOfNextWeek)),
                                                                        DateFilterType.PreviousWeek => Optional(GetDateRangeFilter(DateTime.Now.BeginOfPreviousWeek, DateTime.Now.EndOfPreviousWeek)),
                                                                        DateFilterType.Yesterday => Optional(GetDateRangeFilter(DateTime.Now.Date.AddDays(-1), DateTime.Now.AddDays(-1).EndOfDay)),
                                                                        DateFilterType.Today => Optional(GetDateRangeFilter(DateTime.Now.Date, DateTime.Now.EndOfDay)),
                                                                        DateFilterType.Tomorrow => Optional(GetDateRangeFilter(DateTime.Now.Date.AddDays(1), DateTime.Now.AddDays(1).EndOfDay)),
                                                                        _ => throw new NotSupportedException($"{kind:F} is not supported")
                                                                    },
                                                                    None: () => Optional(GetQuickDueDateFilter(haveToBound))
                                                                );
                                        },
                                        None: () =>
                                        {
                                            return Optional(GetQuickDueDateFilter(haveToBound));
                                        }
                                    );
        }

        /// <summary>
        /// Same period table as GetDateFilter, but None, NoDate and a missing kind give null
        /// instead of the quick bound, because GetDateTaskPropertyFilterDTO expresses NoDate as an
        /// include list.
        /// </summary>
        public static RangeFilterDTO<string> GetDateTaskFilterRangeDTO(Option<DateFilterType> dateFilterType, Option<DateTime> from, Option<DateTime> to)
        {
            return
                dateFilterType.MatchUnsafe(
                        kind => kind switch
                        {
                            DateFilterType.None => null,
                            DateFilterType.NoDate => null,
                            DateFilterType.Range => GetOptionalDateRangeFilter(from, to),
                            DateFilterType.CurrentMonth => GetDateRangeFilter(DateTime.Now.BeginOfCurrentMonth, DateTime.Now.EndOfCurrentMonth),
                            DateFilterType.NextMonth => GetDateRangeFilter(DateTime.Now.BeginOfNextMonth, DateTime.Now.EndOfNextMonth),
                            DateFilterType.PreviousMonth => GetDateRangeFilter(DateTime.Now.BeginOfPreviousMonth, DateTime.Now.EndOfPreviousMonth),
                            DateFilterType.CurrentWeek => GetDateRangeFilter(DateTime.Now.BeginOfWeek, DateTime.Now.EndOfWeek),
                            DateFilterType.NextWeek => GetDateRangeFilter(DateTime.Now.BeginOfNextWeek, DateTime.Now.EndOfNextWeek),
                            DateFilterType.PreviousWeek => GetDateRangeFilter(DateTime.Now.BeginOfPreviousWeek, DateTime.Now.EndOfPreviousWeek),
                            DateFilterType.Yesterday => GetDateRangeFilter(DateTime.Now.Date.AddDays(-1), DateTime.Now.AddDays(-1).EndOfDay),
                            DateFilterType.Today => GetDateRangeFilter(DateTime.Now.Date, DateTime.Now.EndOfDay),
                            DateFilterType.Tomorrow => GetDateRangeFilter(DateTime.Now.Date.AddDays(1), DateTime.Now.AddDays(1).EndOfDay),
                            _ => throw new NotSupportedException($"{kind:F} is not supported")
                        }
                , () => null);
        }

        /// <summary>
        /// Evaluates haveToBound once. When it returns true, the range has no lower bound and
        /// today's date as its upper bound, so it is open toward the past; otherwise the result is
        /// null.
        /// </summary>
        public static RangeFilterDTO<string> GetQuickDueDateFilter(Func<bool> haveToBound) => haveToBound()
                                                                                                    ? new RangeFilterDTO<string>(null, DateTime.Now.Date.ToString("yyyy-MM-dd"))
                                                                                                    : null;
        /// <summary>
        /// Both ends are reduced to their date in yyyy-MM-dd, so the time carried by end-of-day and
        /// end-of-period values is dropped and the range is expressed in whole days.
        /// </summary>
        public static RangeFilterDTO<string> GetDateRangeFilter(DateTime from, DateTime to) => new(from.ToString("yyyy-MM-dd"), to.ToString("yyyy-MM-dd"));

        /// <summary>
        /// A missing bound becomes null, but unlike the numeric case the range object is always
        /// created, even with both ends null.
        /// </summary>
        public static RangeFilterDTO<string> GetOptionalDateRangeFilter(Option<DateTime> from, Option<DateTime> to) => new(from.MatchUnsafe(c => c.ToString("yyyy-MM-dd"), () => null), to.MatchUnsafe(c => c.ToString("yyyy-MM-dd"), () => null));
    }
}
