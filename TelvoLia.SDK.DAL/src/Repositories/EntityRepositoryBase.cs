/*
 * Holds the connection, the table name and the lock object shared by repository operations. It
 * also supplies helpers for %%table%% substitution and for blocking on a task under that lock.
 */
namespace TelvoLia.SDK.DAL.Repositories;

using System.Data;

public class EntityRepositoryBase
{
    protected readonly object _lockObject;
    protected const string TableNameSubstitutionLabel = "%%table%%";

    public EntityRepositoryBase(IDbConnection connection, object lockObject)
    {
        _lockObject = lockObject;
        Connection = connection;
    }

    public string TableName { get; protected set; }
    protected IDbConnection Connection { get; private set; }

    protected string SubstituteQueryTablename(string plainSqlQuery)
    {
        return plainSqlQuery.Replace(TableNameSubstitutionLabel, TableName);
    }

    /// <summary>
    /// The lock is re-entered by the current thread, and Wait blocks until the task completes.
    /// </summary>
    protected T WaitFor<T>(Task<T> task)
    {
        lock (_lockObject)
        {
            task.Wait();
            return task.Result;
        }
    }
}
