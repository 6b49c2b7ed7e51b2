/*
 * Serves entities of one table through Dapper.Contrib on a single connection and keeps an
 * in-memory cache of them by Id. Each operation holds the lock object it was given, which the
 * factory shares between repositories, so database work through those repositories runs one call
 * at a time. Writes run in a ReadCommitted transaction, commit, and only then change the cache.
 * Predicate queries, predicate deletes and Count work on the whole table, read once by GetAllAsync
 * and served from the cache afterwards. All work completes synchronously and the methods return
 * finished tasks.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Reflection;
using Dapper.Contrib.Extensions;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.Interfaces.DAL;

namespace TelvoLia.SDK.DAL.Repositories;

public class CachedEntityRepository<T> : EntityRepositoryBase, IEntityRepository<T>
    where T : class, IEntity, new()
{
    /// <summary>
    /// Holds the very instances callers pass to writes and receive from reads, so changing a
    /// returned entity changes the cached one.
    /// </summary>
    private readonly ConcurrentDictionary<long, T> _cache = new();
    /// <summary>
    /// Set once the whole table has been read; DeleteAllAsync leaves it set, which still matches
    /// because it empties both table and cache.
    /// </summary>
    private bool _allLoaded;

    public CachedEntityRepository(IDbConnection connection, object lockObject) :
        base(connection, lockObject)
    {
        // Without Dapper's Table attribute on T, TableName keeps whatever the base constructor
        // set.
        var tableAttribute = typeof(T).GetCustomAttribute<TableAttribute>();
        if (tableAttribute is not null)
        {
            TableName = tableAttribute.Name;
        }
    }

    public Task<T?> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            // A hit skips the database, so rows changed through another connection to the same
            // file are not seen here.
            if (_cache.ContainsKey(id))
            {
                return Task.FromResult(_cache[id])!;
            }
            
            var result = Connection.Get<T>(id);
            // A missing row is not cached, so asking for an absent id queries the database every
            // time.
            if (result is not null)
            {
                _cache[result.Id] = result;
                return Task.FromResult(result)!;
            }

            return Task.FromResult<T?>(null);
        }
    }

    public Task<IEnumerable<T>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            // The full table is read until it has been loaded once in full; after that only the
            // cached entities are returned.
            if (!_allLoaded)
            {
                var result = Connection.GetAll<T>();
                result.Iter(x =>
                {
                    // Cancelling here leaves the cache partly filled, and the next call reads the
                    // table again.
                    cancellationToken.ThrowIfCancellationRequested();
                    _cache[x.Id] = x;
                });
                _allLoaded = true;
                return Task.FromResult(result);
            }

            // Returns a copy of the cached values, so later cache changes don't alter the caller's
            // sequence.
            return Task.FromResult((_cache.Values.ToArray()).AsEnumerable());
        }
    }

    /// <summary>
    /// The filter runs lazily as the caller enumerates, so the per-item cancellation check throws
    /// during enumeration, not at the await.
    /// </summary>
    public async Task<IEnumerable<T>> GetManyAsync(Predicate<T> predicate,
        CancellationToken cancellationToken = default) =>
        (await GetAllAsync(cancellationToken)).Where(item =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return predicate(item);
        });

    public Task<IDataReader> GetManyAsync(string plainSqlQuery, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    private IDbTransaction GetTransaction() => Connection.BeginTransaction(IsolationLevel.ReadCommitted);

    public Task<long> InsertAsync(T item, CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            using var transaction = GetTransaction();
            var result = Connection.Insert(item, transaction);
            // Cancellation is checked after the insert, and the rollback undoes the new row before
            // the exception is thrown.
            if(cancellationToken.IsCancellationRequested)
            {
                transaction.Rollback();
                cancellationToken.ThrowIfCancellationRequested();
            }
            transaction.Commit();
            // The generated key is set on the item only after commit, and that same instance is
            // cached.
            item.Id = result;
            _cache[result] = item;
            return Task.FromResult(result);
        }
    }

    public Task<long> InsertManyAsync(IEnumerable<T> items, CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            using var transaction = GetTransaction();

            // Inserted items are cached only after the commit, so a cancellation that rolls back
            // leaves them out of the cache.
            var inserted = new List<T>();
            // All items share one transaction, so a cancellation or a failed insert leaves none of
            // them stored.
            items.Iter(item =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    transaction.Rollback();
                    cancellationToken.ThrowIfCancellationRequested();
                }

                var id = Connection.Insert(item, transaction);
                item.Id = id;
                inserted.Add(item);
            });

            transaction.Commit();
            foreach (var item in inserted)
            {
                _cache[item.Id] = item;
            }
        }

        // Returns the input count, e.g. 3 items give 3, which equals the number inserted when no
        // exception was thrown.
        return Task.FromResult((long)items.Count());
    }

    public Task<bool> UpdateAsync(T item, CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            using var transaction = GetTransaction();
            if(cancellationToken.IsCancellationRequested)
            {
                transaction.Rollback();
                cancellationToken.ThrowIfCancellationRequested();
            }
            var result = Connection.Update(item, transaction);
            transaction.Commit();
            // Update returns false when no row matched the key, and the cache is then left as it
            // was.
            if (result)
            {
                _cache[item.Id] = item;
            }

            return Task.FromResult(result);
        }
    }
    
    public async Task<int> UpdateManyAsync(IEnumerable<T> items, CancellationToken cancellationToken = default)
    {
        // Each item is updated in its own transaction, one after another under the lock, so an
        // exception midway leaves earlier updates committed; e.g. 3 items with 2 matching rows
        // return 2.
        var results = await Task.WhenAll(
            items.Select(item =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                return UpdateAsync(item, cancellationToken);
            })
        );

        return results.Count(result => result);
    }

    public Task<bool> DeleteAsync(long id, CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            using var transaction = GetTransaction();
            if(cancellationToken.IsCancellationRequested)
            {
                transaction.Rollback();
                cancellationToken.ThrowIfCancellationRequested();
            }
            // A new T carrying only the id is enough, since Dapper.Contrib deletes by key.
            var result = Connection.Delete(new T{Id=id}, transaction);
            transaction.Commit();
            // The id leaves the cache whether or not a row was deleted.
            _cache.TryRemove(id, out _);
            return Task.FromResult(result);
        }
    }

    public Task<bool> DeleteAsync(T item, CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            using var transaction = GetTransaction();
            if(cancellationToken.IsCancellationRequested)
            {
                transaction.Rollback();
                cancellationToken.ThrowIfCancellationRequested();
            }
            var result = Connection.Delete(item, transaction);
            transaction.Commit();
            _cache.TryRemove(item.Id, out _);
            return Task.FromResult(result);
        }
    }

    public async Task<int> DeleteManyAsync(IEnumerable<T> items, CancellationToken cancellationToken = default)
    {
        // As in UpdateManyAsync, each delete has its own transaction, and only deletes that
        // removed a row are counted.
        var results = await Task.WhenAll(
            items.Select(item =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                return DeleteAsync(item, cancellationToken);
            })
        );

        return results.Count(result => result);
    }

    public Task<bool> DeleteAllAsync(CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            using var transaction = GetTransaction();
            if(cancellationToken.IsCancellationRequested)
            {
                transaction.Rollback();
                cancellationToken.ThrowIfCancellationRequested();
            }
            // The async bulk delete is waited on through WaitFor while the lock is held; its
            // result is ignored and true is returned.
            var result = this.WaitFor(Connection.DeleteAllAsync<T>(transaction));
            transaction.Commit();
            _cache.Clear();
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// GetAllAsync returns an already finished task, so reading Result does not block.
    /// </summary>
    public Task<long> Count(CancellationToken cancellationToken = default)
    {
        // Loads the full table into the cache if needed and returns the number of entities.
        return Task.FromResult(GetAllAsync(cancellationToken).Result.LongCount());
    }

    public async Task<int> DeleteManyAsync(Predicate<T> predicate, CancellationToken cancellationToken = default)
    {
        // Matches the full table, loaded once into the cache; the count
        // returned is the number matched, not the number deleted.
        var items = (await GetManyAsync(item => predicate(item), cancellationToken)).ToArray();
        // Items are deleted one transaction each, so an exception partway leaves earlier deletes
        // in place.
        await DeleteManyAsync(items, cancellationToken);
        return items.Length;
    }

    /// <summary>
    /// Both plain SQL overloads throw, since results here come only through the cache.
    /// </summary>
    public Task<IEnumerable<T>> GetManyAsyncTyped(string plainSqlQuery, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();
}
