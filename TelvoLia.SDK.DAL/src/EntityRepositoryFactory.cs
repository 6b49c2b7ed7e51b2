/*
 * Builds repositories over a given connection and decides which object each one locks on. Entity
 * repositories, cached or not, share the one UserDBLockObject. Data model row repositories get one
 * lock object per storage id, created on first request and kept for the factory's lifetime.
 */
using System.Collections.Concurrent;
using System.Data;
using TelvoLia.SDK.DAL.Repositories;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.Interfaces.DAL;

namespace TelvoLia.SDK.DAL;

public class EntityRepositoryFactory : IEntityRepositoryFactory, IDataModelRowEntityRepositoryFactory
{
    private readonly object _userDbLockObject;
    private readonly ConcurrentDictionary<string, object> _dataModelDBLockObjects; 

    public EntityRepositoryFactory(UserDBLockObject userDbLockObject)
    {
        _userDbLockObject = userDbLockObject;
        _dataModelDBLockObjects = new ConcurrentDictionary<string, object>();
    }

    public IEntityRepository<T> GetRepository<T>(IDbConnection connection, bool cached = false) where T : class, IEntity, new()
    {
        if (cached)
        {
            return new CachedEntityRepository<T>(connection, _userDbLockObject);
        }
        return new EntityRepository<T>(connection, _userDbLockObject);
    }

    /// <summary>
    /// A null or empty storageId falls back to the shared lock; a storageId such as "s1" requested
    /// twice yields the same object both times.
    /// </summary>
    public IEntityRepository<DataModelRow> GetRepository(IDbConnection connection, DataModel dataModel, IEnumerable<DataModelColumn> dataModelColumns, string storageId) =>
        new DataModelRowsRepository(connection, dataModel, dataModelColumns, GetDataModelDBLockObject(storageId, string.IsNullOrEmpty(storageId)));

    private object GetDataModelDBLockObject(string storageId, bool useSignleLockObject = true) =>
        useSignleLockObject ? _userDbLockObject : _dataModelDBLockObjects.GetOrAdd(storageId, x => new object());
}
