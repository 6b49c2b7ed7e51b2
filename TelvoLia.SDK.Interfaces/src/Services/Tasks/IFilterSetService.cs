/*
 * Stores filter sets of any type that implements IFilterSet. It checks whether a title exists
 * within a task definition, lists all sets, deletes by id, and saves new or updated sets.
 */
namespace TelvoLia.SDK.Interfaces.Services.Tasks;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO.Entities.Tasks;

public interface IFilterSetService<TEntity>
    where TEntity : IFilterSet
{
    Task<bool> IsFilterSetExists(long taskDefinitionId, string title);

    Task<IEnumerable<TEntity>> GetAllFilterSets(CancellationToken cancellationToken);

    Task DeleteFilterSet(long id);

    Task SaveNewFilterSet(TEntity filterSet);

    Task UpdateFilterSet(TEntity filterSet);
}
