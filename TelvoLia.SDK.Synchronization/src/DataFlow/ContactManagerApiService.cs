/*
 * Adapts the generic data-model API contract to the gateway's contact-manager endpoints. The
 * modified-models call builds its request from the fixed model list given at construction and
 * reuses only the snapshots the client already holds. The other calls forward model or view ids,
 * snapshot and paging values to the matching gateway method. The authToken and timeout arguments
 * are never passed on, and neither are existingIds or filters.
 */
using Serilog;
using System;
using System.Collections.Generic;
using LanguageExt;
using System.Linq;
using TelvoLia.SDK.Interfaces.ApiGW;
using System.Threading;
using System.Threading.Tasks;
using LanguageExt.Common;
using Newtonsoft.Json.Linq;

using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Settings;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Interfaces.Synchronization;

namespace TelvoLia.SDK.Synchronization.DataFlow;

public class ContactManagerApiService(IApiGW api, ModelDTO[] modelsToRequest) : IDataModelApiService
{
    private readonly IApiGW _api = api;
    private readonly ModelDTO[] _modelsToRequest = modelsToRequest;

    public Task<ModifiedModelsDTO?> GetModifiedModelsAsync(
        ILogger logger,
        ClientModelsDTO requestDto,
        string authToken,
        CancellationToken cancellationToken,
        int timeout = 1200000
    )
    {
        var originalItems = requestDto.Items;
        // Builds one entry per configured model, not per client item, so client items for models
        // outside _modelsToRequest are dropped. Each entry takes the snapshot of the client item
        // with the same ModelId and ViewId, or 0 when there is none. For example, a configured
        // model 5 with view 7 and a client item (5, 7, snapshot 42) is sent with 42, while a
        // configured model the client lacks is sent with 0.
        var p = new ClientModelsDTO(
            _modelsToRequest.Map(_ => new ClientModelDTO(
                    _.ModelId,
                    _.ViewId,
                    originalItems
                        .Find(item => _.ModelId == item.ModelId && _.ViewId.Equals(item.ViewId))
                        .Match(
                            item => item.Snapshot,
                            () => 0L
                        ),
                    null
                )
            )
            .ToArray()
            );

        return _api.GetModifiedContactManagersAsync(logger, p, cancellationToken);
    }

    public Task<DataModelColumnsDTO?> GetModelColumnsAsync(
        ILogger logger,
        long modelId,
        string authToken,
        CancellationToken cancellationToken,
        int timeout = 1200000
    ) =>
        _api.GetContactManagerColumnsAsync(logger, modelId, cancellationToken);

    public Task<DataModelColumnsDTO?> GetViewColumnsAsync(
        ILogger logger,
        long viewId,
        string authToken,
        CancellationToken cancellationToken,
        int timeout = 1200000
    ) =>
        _api.GetContactManagerViewColumnsAsync(logger, viewId, cancellationToken);

    /// <summary>
    /// Only modelId and snapshot reach the gateway, so existingIds has no effect on the result.
    /// </summary>
    public Task<DataModelDeletedRowsDTO?> GetModelDeletedValuesAsync(
        ILogger logger,
        long[] existingIds,
        long modelId,
        long snapshot,
        string authToken,
        CancellationToken cancellationToken,
        int timeout = 1200000
    ) =>
        _api.GetContactManagerDeletedValuesAsync(logger, modelId, snapshot, cancellationToken);

    /// <summary>
    /// As with models, existingIds is not sent, so the gateway call depends only on viewId and
    /// snapshot.
    /// </summary>
    public Task<DataModelDeletedRowsDTO?> GetViewDeletedValuesAsync(
        ILogger logger,
        long[] existingIds,
        long viewId,
        long snapshot,
        string authToken,
        CancellationToken cancellationToken,
        int timeout = 1200000
    ) =>
        _api.GetContactManagerViewDeletedValuesAsync(logger, viewId, snapshot, cancellationToken);

    /// <summary>
    /// Returns a TryAsync, so a failure reaches the caller as a failed result rather than a thrown
    /// exception. The filters argument is not sent; only snapshot, limit and sinceId page the rows.
    /// </summary>
    public TryAsync<DataModelRowsDTO?> GetModelValuesAsync(
        ILogger logger,
        long modelId,
        ContactDataModelFiltersDTO? filters,
        long snapshot,
        int limit,
        long sinceId,
        string authToken,
        CancellationToken cancellationToken,
        int timeout = 1200000
    ) =>
        _api.GetContactManagerValuesAsync(logger, modelId, snapshot, limit, sinceId, cancellationToken);

    public TryAsync<DataModelRowsDTO?> GetViewValuesAsync(
        ILogger logger,
        long viewId,
        ContactDataModelFiltersDTO? filters,
        long snapshot,
        int limit,
        long sinceId,
        string authToken,
        CancellationToken cancellationToken,
        int timeout = 1200000
    ) =>
        _api.GetContactManagerViewValuesAsync(logger, viewId, snapshot, limit, sinceId, cancellationToken);

    /// <summary>
    /// Reads the contact-manager list the sync context already holds and makes no gateway call.
    /// </summary>
    public Option<IEnumerable<ModifiedModelDTO>> GetModels(ISyncContext context) => context.AllContactManagers;
}
