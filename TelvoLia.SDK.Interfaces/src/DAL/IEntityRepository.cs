using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO.Entities;

namespace TelvoLia.SDK.Interfaces.DAL
{
    /// <summary>
    /// Asynchronous CRUD repository for entities that are reference types, implement IEntity and
    /// have a parameterless constructor.
    /// </summary>
    public interface IEntityRepository<T> where T : class, IEntity, new()
    {
        /// <summary>
        /// Get a single entity by its key
        /// </summary>
        /// <param name="id">Primary Key</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<T> GetAsync(Int64 id, CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// Returns every entity of this type.
        /// </summary>
        Task<IEnumerable<T>> GetAllAsync(CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Get entities matching a given criteria
        /// </summary>
        /// <param name="predicate"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<IEnumerable<T>> GetManyAsync(Predicate<T> predicate, CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// Get given the plain sql query the tablename and additional where condition.
        /// </summary>
        /// <param name="plainSqlQuery"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<IDataReader> GetManyAsync(String plainSqlQuery, CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// Runs a plain SQL query and maps the results to T, whereas the other overload returns a
        /// raw reader.
        /// </summary>
        Task<IEnumerable<T>> GetManyAsyncTyped(String plainSqlQuery, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Insert (single)
        /// </summary>
        /// <param name="item">lvalue</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<Int64> InsertAsync(T item, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Insert (multiple)
        /// </summary>
        /// <param name="items"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Affected rows</returns>
        Task<Int64> InsertManyAsync(IEnumerable<T> items, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Update (single)
        /// </summary>
        /// <param name="item">rvalue</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<Boolean> UpdateAsync(T item, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Update (multiple)
        /// </summary>
        /// <param name="items"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<int> UpdateManyAsync(IEnumerable<T> items, CancellationToken cancellationToken = default(CancellationToken));

#nullable enable

        /// <summary>
        /// Delete by primary key
        /// </summary>
        /// <param name="id"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<Boolean> DeleteAsync(Int64 id, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Delete (single)
        /// </summary>
        /// <param name="item"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<Boolean> DeleteAsync(T item, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Delete Many from specific collection
        /// </summary>
        /// <param name="items"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<Int32> DeleteManyAsync(IEnumerable<T> items, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Delete multiple
        /// </summary>
        /// <param name="predicate">Function to determine if an entity is to be deleted</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<Int32> DeleteManyAsync(Predicate<T> predicate, CancellationToken cancellationToken = default(CancellationToken));
#nullable disable

        /// <summary>
        /// Delete all Records
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<Boolean> DeleteAllAsync(CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Number of Entities matching given type 
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<Int64> Count(CancellationToken cancellationToken = default(CancellationToken));
    }
}
