/*
 * Adapts a repository lookup to a LanguageExt Option: a null result from GetAsync becomes None,
 * and any other entity becomes Some, so callers match on presence instead of checking for null.
 */
using LanguageExt;

using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.Interfaces.DAL;

using static LanguageExt.Prelude;

namespace TelvoLia.SDK.DAL.Extensions;

public static class RepositoryExtensions
{
    #region Public Methods

    public static async Task<Option<TEntity>> GetById<TEntity>(this IEntityRepository<TEntity> repository, long id, CancellationToken cancellationToken = default) where TEntity : class, IEntity, new()
    {
        var result = await repository.GetAsync(id, cancellationToken);
        return (result != null) ? Some(result) : None;
    }

    #endregion Public Methods
}
