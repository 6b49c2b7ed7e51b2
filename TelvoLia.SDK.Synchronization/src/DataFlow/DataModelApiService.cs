/*
 * Serves data-model synchronization requests over an API gateway. Column queries and row-value
 * queries go straight to the gateway. The list of modified models has any excluded model/view
 * pairs removed. Deleted rows are found by comparing the ids held locally with the ids the server
 * still returns for a model or view.
 */
using LanguageExt;
using Serilog;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.Synchronization;

namespace TelvoLia.SDK.Synchronization.DataFlow;

public class DataModelApiService : IDataModelApiService
{
	private readonly IApiGW _api;

	/// <summary>
	/// Entries are matched on ModelId plus ViewId; a null ViewId counts as the default value of its
	/// type on both sides of the comparison.
	/// </summary>
	private readonly ModelDTO[] _modelsToExclude;

	public DataModelApiService(IApiGW api, ModelDTO[] modelsToExclude)
	{
		_api = api;
		_modelsToExclude = modelsToExclude;
	}

	public async Task<ModifiedModelsDTO> GetModifiedModelsAsync(
		ILogger logger,
		ClientModelsDTO requestDto,
		string authToken,
		CancellationToken cancellationToken,
		int timeout = 1200000)
	{
		ModifiedModelsDTO dto = await _api.GetModifiedModelsAsync(logger, requestDto, cancellationToken);
		// An item is dropped when any excluded entry has the same ModelId and the same ViewId once
		// GetValueOrDefault is applied; all other items keep their order.
		return new ModifiedModelsDTO(((IEnumerable<ModifiedModelDTO>)dto.Items)
			.Filter((ModifiedModelDTO _) => !_modelsToExclude.Any((ModelDTO model) => model.ModelId == _.ModelId && model.ViewId.GetValueOrDefault() == _.ViewId.GetValueOrDefault()))
			.ToArray());
	}

	public Task<DataModelColumnsDTO> GetModelColumnsAsync(
		ILogger logger,
		long modelId,
		string authToken,
		CancellationToken cancellationToken,
		int timeout = 1200000)
	{
		return _api.GetModelColumnsAsync(logger, modelId, cancellationToken);
	}

	public Task<DataModelColumnsDTO> GetViewColumnsAsync(
		ILogger logger,
		long viewId,
		string authToken,
		CancellationToken cancellationToken,
		int timeout = 1200000)
	{
		return _api.GetViewColumnsAsync(logger, viewId, cancellationToken);
	}

	public async Task<DataModelDeletedRowsDTO> GetModelDeletedValuesAsync(
		ILogger logger,
		long[] existingIds,
		long modelId,
		long snapshot,
		string authToken,
		CancellationToken cancellationToken,
		int timeout = 1200000)
	{
		// IfFailThrow turns a failed gateway call into an exception. Except also removes
		// duplicates, so existing [1,2,3,3] with server ids [2] yields [1,3].
		long[] idsFromServer = (await _api.GetModelFilteredRowIdsAsync(logger, modelId, cancellationToken).IfFailThrow()).Items;
		return new DataModelDeletedRowsDTO(existingIds.Except(idsFromServer).ToArray());
	}

	public async Task<DataModelDeletedRowsDTO> GetViewDeletedValuesAsync(
		ILogger logger,
		long[] existingIds,
		long viewId,
		long snapshot,
		string authToken,
		CancellationToken cancellationToken,
		int timeout = 1200000)
	{
		long[] idsFromServer = (await _api.GetViewFilteredRowIdsAsync(logger, viewId, cancellationToken).IfFailThrow()).Items;
		return new DataModelDeletedRowsDTO(existingIds.Except(idsFromServer).ToArray());
	}

	public LanguageExt.TryAsync<DataModelRowsDTO> GetModelValuesAsync(
		ILogger logger,
		long modelId,
		ContactDataModelFiltersDTO filters,
		long snapshot,
		int limit,
		long sinceId,
		string authToken,
		CancellationToken cancellationToken,
		int timeout = 1200000)
	{
		// A null filters argument becomes an empty filter set. The third criteria argument is
		// always zero, so only limit and sinceId control which rows come back.
		return _api.GetFilteredModelValuesAsync(logger, new DataModelCriteriaDTO(filters ?? new ContactDataModelFiltersDTO(null, Array.Empty<PortalDataModelFilterDTO>()), limit, 0L, sinceId, snapshot), modelId, cancellationToken);
	}

	public LanguageExt.TryAsync<DataModelRowsDTO> GetViewValuesAsync(
		ILogger logger,
		long viewId,
		ContactDataModelFiltersDTO filters,
		long snapshot,
		int limit,
		long sinceId,
		string authToken,
		CancellationToken cancellationToken,
		int timeout = 1200000)
	{
		return _api.GetFilteredViewValuesAsync(logger, new DataModelCriteriaDTO(filters ?? new ContactDataModelFiltersDTO(null, Array.Empty<PortalDataModelFilterDTO>()), limit, 0L, sinceId, snapshot), viewId, cancellationToken);
	}

	public LanguageExt.Option<IEnumerable<ModifiedModelDTO>> GetModels(ISyncContext context)
	{
		// Hands back the context's model list unchanged, including when it is None.
		return context.AllDataModels;
	}
}
