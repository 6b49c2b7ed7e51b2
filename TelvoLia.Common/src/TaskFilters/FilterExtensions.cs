/*
 * Provides two helpers over task filters. One adds or updates a filter in a list when a condition
 * holds. The other chooses which task definition ids to request, narrowed by the selections in a
 * task-definition filter.
 */
using System.Collections.Generic;
using System.Linq;
using TelvoLia.SDK.Interfaces.UI;
using static LanguageExt.Prelude;
using System;
using LanguageExt;
using TelvoLia.SDK.DTO.Tasks;

namespace TelvoLia.Common.TaskFilters;

public static class FilterExtensions
{
    /// <summary>
    /// Does nothing when condition returns false. Otherwise the first filter matching finder goes
    /// to updateExisting, cast to T, so a match that is not a T arrives as null. addNew runs only
    /// when nothing matches.
    /// </summary>
    public static Unit AddOrUpdateFilter<T>(
        this IEnumerable<IAbstractTaskFilter> filters, 
        Func<bool> condition,
        Func<IAbstractTaskFilter, bool> finder,
        Action addNew,
        Action<T> updateExisting) where T : AbstractTaskFilter
    {
        if (!condition())
        {
            return Unit.Default;
        }
        
        return filters
            .Find(finder)
            .Match
            (
                k => updateExisting(k as T),
                addNew
            );
    }
    
    #region TASK DEFINITION

    /// <summary>
    /// A given id wins outright and tdIds is ignored. Otherwise tdIds keep their order and stay
    /// only if the filter allows them. Example: tdIds [1,2,3] with selected TaskIds 2 and 5 gives
    /// [2].
    /// </summary>
    public static long[] GetTdIdsToRequest(this Option<long> taskDefinitionId, long[] tdIds, IFiltersSet filterSet, bool tdFilteringEnabled)
    {
        return taskDefinitionId.Match
        (
            tdId => [tdId],
            () => tdIds
                .Filter(tdId => GetTdIdFilter(tdIds, filterSet, tdFilteringEnabled).Contains(tdId))
                .ToArray()
        );
    }
    
    /// <summary>
    /// Returns all of tdIds, so nothing is narrowed, when filtering is disabled, when no
    /// task-definition filter exists, or when none of its values is selected.
    /// </summary>
    private static IEnumerable<long> GetTdIdFilter(long[] tdIds, IFiltersSet filterSet, bool tdFilteringEnabled)
    {
        var tdFilter = filterSet.Filters
            .Find(filter => filter is GeneralTaskFilter<TaskDefinitionDTO> & tdFilteringEnabled);
                        
        return tdFilter.Match
        (
            filter =>
            {
                var generalTaskFilter = filter as GeneralTaskFilter<TaskDefinitionDTO>;
                        
                if (generalTaskFilter!.Values.Any(_ => _.IsSelected))
                {
                    return generalTaskFilter.Values
                        .Filter(value => value.IsSelected)
                        .Map(value => value.TaskId);
                }
                        
                return tdIds;
            },
            () => tdIds
        );
    }
    
    #endregion
}
