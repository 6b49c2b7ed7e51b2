/*
 * Hands create, read, update and delete calls for filter sets straight to the injected repository
 * of the given entity type, returning the repository's tasks as they are.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services.Tasks;

namespace TelvoLia.SDK.Core.Services.Tasks;

public class FilterSetService<TEntity> : IFilterSetService<TEntity> where TEntity : class, IEntity, IFilterSet, new()
{
    private readonly IEntityRepository<TEntity> _repository;

    public FilterSetService(IEntityRepository<TEntity> repository)
    {
        _repository = repository;
    }

    public Task DeleteFilterSet(long id)
    {
        return _repository.DeleteAsync(id);
    }

    public Task<IEnumerable<TEntity>> GetAllFilterSets(CancellationToken cancellationToken)
    {
        return _repository.GetAllAsync(cancellationToken);
    }

    public async Task<bool> IsFilterSetExists(long taskDefinitionId, string title)
    {
        // Fetches the sets that have this task definition id and an equal title, then reports
        // whether at least one exists. It performs no other check.
        return (await _repository.GetManyAsync(set => set.TaskDefinitionId == taskDefinitionId && set.Title == title)).Any();
    }

    public Task SaveNewFilterSet(TEntity filterSet)
    {
        return _repository.InsertAsync(filterSet);
    }

    public Task UpdateFilterSet(TEntity filterSet)
    {
        return _repository.UpdateAsync(filterSet);
    }
}
