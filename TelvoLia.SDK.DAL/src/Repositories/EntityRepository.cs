/*
 * Maps entities of type T to a database table through Dapper and Dapper.Contrib. Each database
 * call runs synchronously inside a lock on the shared lock object and returns an already finished
 * task. Writes, Count and the raw reader query run in a ReadCommitted transaction that is
 * committed at the end. Cancellation is checked after the database work and, when requested, rolls
 * the transaction back before throwing, so a cancelled write leaves no change. The table name
 * comes from T's Table attribute and is substituted into raw queries by the base class.
 */
namespace TelvoLia.SDK.DAL.Repositories;

using System.Data;
using System.Reflection;
using Dapper;
using Dapper.Contrib.Extensions;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.Interfaces.DAL;

public class EntityRepository<T> : EntityRepositoryBase, IEntityRepository<T>
    where T : class, IEntity, new()
{
    /// <summary>
    /// Without a Table attribute, TableName stays null.
    /// </summary>
    public EntityRepository(IDbConnection connection, object lockObject) : base(connection, lockObject)
    {
        var tableAttribute = typeof(T).GetCustomAttribute<TableAttribute>();
        if(tableAttribute != null)
        {
            TableName = tableAttribute.Name;
        }
    }

    /// <summary>
    /// The lock is a new object, so this repository shares no lock with any other instance.
    /// </summary>
    public EntityRepository(IDbConnection connection) : this(connection, new AccountDBLockObject())
    {
    }

    public Task<T> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        // The work runs synchronously before the task is returned, so the token is never checked
        // and no transaction is taken; the shared lock keeps it out of pending writes.
        lock (_lockObject)
        {
            return Task.FromResult(Connection.Get<T>(id));
        }
    }

    public Task<IEnumerable<T>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            return Task.FromResult(Connection.GetAll<T>());
        }
    }

    /// <summary>
    /// Loads every row, then filters in memory lazily. The token and predicate are checked per item
    /// only as the caller enumerates the result, so cancellation can throw during that enumeration
    /// rather than here.
    /// </summary>
    public async Task<IEnumerable<T>> GetManyAsync(Predicate<T> predicate, CancellationToken cancellationToken = default)
    {
        return (await GetAllAsync(cancellationToken)).Where(item =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return predicate(item);
        });
    }

    public Task<IEnumerable<T>> GetManyAsyncTyped(string plainSqlQuery, CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            return Task.FromResult(Connection.Query<T>(plainSqlQuery));
        }
    }

    /// <summary>
    /// Marked async but awaits nothing, so it runs to completion under the lock before returning. A
    /// cancel requested before execution rolls back and throws instead of returning a reader.
    /// </summary>
    public async Task<IDataReader> GetManyAsync(string plainSqlQuery, CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            using var transaction = GetTransaction();
            var command = Connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandType = CommandType.Text;
            command.CommandText = plainSqlQuery;

            if (cancellationToken.IsCancellationRequested)
            {
                transaction.Rollback();
                cancellationToken.ThrowIfCancellationRequested();
            }

            return command.ExecuteReader();
        }
    }

    /// <summary>
    /// The cancel check comes after the insert but before commit, so a cancel undoes the insert.
    /// </summary>
    public Task<long> InsertAsync(T item, CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            using var transaction = GetTransaction();
            var result = Connection.Insert(item, transaction);
            if (cancellationToken.IsCancellationRequested)
            {
                transaction.Rollback();
                cancellationToken.ThrowIfCancellationRequested();
            }
            transaction.Commit();
            return Task.FromResult(result);
        }
    }

    private IDbTransaction GetTransaction() => Connection.BeginTransaction(IsolationLevel.ReadCommitted);

    /// <summary>
    /// count counts the items passed to Insert. A cancel rolls back every insert of the batch, and
    /// empty input commits an empty transaction and returns 0.
    /// </summary>
    public Task<long> InsertManyAsync(IEnumerable<T> items, CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            var count = 0L;
            using var transaction = GetTransaction();
            foreach (var item in items)
            {
                Connection.Insert(item, transaction);
                count++;

                if (cancellationToken.IsCancellationRequested)
                {
                    transaction.Rollback();
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            transaction.Commit();
            return Task.FromResult(count);
        }
    }

    public Task<bool> UpdateAsync(T item, CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            using var transaction = GetTransaction();
            var result = Connection.Update(item, transaction);
            if (cancellationToken.IsCancellationRequested)
            {
                transaction.Rollback();
                cancellationToken.ThrowIfCancellationRequested();
            }
            transaction.Commit();
            return Task.FromResult(result);
        }
    }

    /// <summary>
    /// Counts only the updates Dapper reported as applied, so rows that were not found lower the
    /// total.
    /// </summary>
    public Task<int> UpdateManyAsync(IEnumerable<T> items, CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            var result = 0;
            using var transaction = GetTransaction();
            foreach (var item in items)
            {
                result += Connection.Update(item, transaction) ? 1 : 0;

                if (cancellationToken.IsCancellationRequested)
                {
                    transaction.Rollback();
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            transaction.Commit();
            return Task.FromResult(result);
        }
    }

    /// <summary>
    /// WaitFor takes the same lock again, which Monitor allows for the same thread, and blocks
    /// until the async delete finishes, so the result is ready before commit.
    /// </summary>
    public async Task<bool> DeleteAsync(long id, CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            using var transaction = GetTransaction();
            // Dapper has an internal cache for keys by type:
            // It caches the key (assumption, that there is only one key in a type),
            // no matter what the results are. That is why this function needs the whole item,
            // because if it only gets an ID, it will not find the corresponding captured key name.
            var result = WaitFor(Connection.DeleteAsync(new T
            {
                Id = id
            }, transaction));

            if (cancellationToken.IsCancellationRequested)
            {
                transaction.Rollback();
                cancellationToken.ThrowIfCancellationRequested();
            }

            transaction.Commit();
            return result;
        }
    }

    public Task<bool> DeleteAsync(T item, CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            using var transaction = GetTransaction();
            var result = Connection.Delete(item, transaction);

            if (cancellationToken.IsCancellationRequested)
            {
                transaction.Rollback();
                cancellationToken.ThrowIfCancellationRequested();
            }

            transaction.Commit();
            return Task.FromResult(result);
        }
    }

    /// <summary>
    /// Each DeleteAsync runs synchronously in its own transaction as Select is enumerated, so
    /// Task.WhenAll only gathers results. A cancel partway leaves the earlier deletions committed;
    /// the return is how many deletions Dapper reported true.
    /// </summary>
    public async Task<int> DeleteManyAsync(IEnumerable<T> items, CancellationToken cancellationToken = default)
    {
        var results = await Task.WhenAll(items.Select(item => DeleteAsync(item, cancellationToken)));
        return results.Count(result => result);
    }

    /// <summary>
    /// Returns true once committed; the result of DeleteAll is not checked.
    /// </summary>
    public Task<bool> DeleteAllAsync(CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            using var transaction = GetTransaction();
            Connection.DeleteAll<T>(transaction);

            if (cancellationToken.IsCancellationRequested)
            {
                transaction.Rollback();
                cancellationToken.ThrowIfCancellationRequested();
            }

            transaction.Commit();
            return Task.FromResult(true);
        }
    }

    public Task<long> Count(CancellationToken cancellationToken = default)
    {
        lock (_lockObject)
        {
            using var transaction = GetTransaction();
            // %%table%% becomes TableName before the query runs.
            var result = Connection.ExecuteScalar<long>(SubstituteQueryTablename("select count(*) from %%table%%"), null, transaction);

            if (cancellationToken.IsCancellationRequested)
            {
                transaction.Rollback();
                cancellationToken.ThrowIfCancellationRequested();
            }

            transaction.Commit();
            return Task.FromResult(result);
        }
    }

    /// <summary>
    /// Returns the number of matched items, not the number deleted: if three match and Dapper
    /// deletes two, it still returns 3.
    /// </summary>
    public async Task<int> DeleteManyAsync(Predicate<T> predicate, CancellationToken cancellationToken = default)
    {
        var items = (await GetManyAsync(item => predicate(item), cancellationToken)).ToArray();
        await DeleteManyAsync(items, cancellationToken);
        return items.Length;
    }
}
