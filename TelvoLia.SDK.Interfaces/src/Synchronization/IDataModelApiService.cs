/*
 * Declares the server calls used to sync data models and views: changed models, column lists,
 * deleted row ids and row values. Each async call takes a logger, an auth token, a
 * CancellationToken and an optional timeout that defaults to 1200000. Model and view variants
 * mirror each other and differ only in the id they take. Row values are read in pages, driven by
 * snapshot, limit and sinceId. Those two calls return a LanguageExt TryAsync, which runs only when
 * invoked and carries a failure as a value. GetModels is the only synchronous member, and it reads
 * from an ISyncContext.
 */
using LanguageExt;
using Serilog;
using TelvoLia.SDK.DTO.DataModels;

namespace TelvoLia.SDK.Interfaces.Synchronization
{
    public interface IDataModelApiService
    {
        Option<IEnumerable<ModifiedModelDTO>> GetModels(ISyncContext context);

        Task<ModifiedModelsDTO> GetModifiedModelsAsync(
            ILogger logger,
            ClientModelsDTO requestDto,
            string authToken,
            CancellationToken cancellationToken,
            int timeout = 1200000);

        Task<DataModelColumnsDTO> GetModelColumnsAsync(
            ILogger logger,
            long modelId,
            string authToken,
            CancellationToken cancellationToken,
            int timeout = 1200000);

        Task<DataModelColumnsDTO> GetViewColumnsAsync(
            ILogger logger,
            long viewId,
            string authToken,
            CancellationToken cancellationToken,
            int timeout = 1200000);

        /// <summary>
        /// The client's current row ids travel as an array together with the snapshot value.
        /// </summary>
        Task<DataModelDeletedRowsDTO> GetModelDeletedValuesAsync(
            ILogger logger,
            long[] existingIds,
            long modelId,
            long snapshot,
            string authToken,
            CancellationToken cancellationToken,
            int timeout = 1200000);

        Task<DataModelDeletedRowsDTO> GetViewDeletedValuesAsync(
            ILogger logger,
            long[] existingIds,
            long viewId,
            long snapshot,
            string authToken,
            CancellationToken cancellationToken,
            int timeout = 1200000);

        /// <summary>
        /// Filters is nullable, so a model can be read without filters.
        /// </summary>
        TryAsync<DataModelRowsDTO> GetModelValuesAsync(
            ILogger logger,
            long modelId,
            ContactDataModelFiltersDTO? filters,
            long snapshot,
            int limit,
            long sinceId,
            string authToken,
            CancellationToken cancellationToken,
            int timeout = 1200000);

        TryAsync<DataModelRowsDTO> GetViewValuesAsync(
            ILogger logger,
            long viewId,
            ContactDataModelFiltersDTO? filters,
            long snapshot,
            int limit,
            long sinceId,
            string authToken,
            CancellationToken cancellationToken,
            int timeout = 1200000);
    }
}
