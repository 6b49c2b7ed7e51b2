/*
 * Builds the delegates and helpers that synchronize data models and their rows from the server
 * into local storage. The delegate types chain: GetMetadata yields a ModifiedModelsDTO,
 * TransformDTOsToDataModelEntities turns it into DataModel entities,
 * GetAndTransformColumnsMetadata pairs each model with its columns, and SaveModelMetadata stores
 * both and returns a DataModelSyncContext. That context goes to GetAndSaveModelValues,
 * GetAndSaveModelValuesIncrementally or NoNeedToSyncDataModel, and each of these publishes events,
 * posts the shared ISyncContext to the result buffer and completes it. UpdateDataModel later
 * writes a model's rows into a given storage, and RemoveUnusedModels deletes stored models the
 * server no longer lists. Most failures are reported through context.FailSync and cancellations
 * through CancelSync for the DataModels stage, then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using LanguageExt;
using Newtonsoft.Json;
using Serilog;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Synchronization;

namespace TelvoLia.SDK.Synchronization.DataFlow;

public static class DataModels
{
	/// <summary>
	/// Page size for row requests, 5000 rows. A page that comes back with at least this many rows
	/// is taken as full, and another page is requested.
	/// </summary>
	private const int DefaultDataModelGetValuesLimit = 5 * 1000;

	/// <summary>
	/// Uses the models that apiService.GetModels already holds for the context when it yields some.
	/// Otherwise it asks the server for modified models and sends the client's stored models, built
	/// by CreateClientModelsDTO, so the server can compare them.
	/// </summary>
	public static Func<ISyncContext, Task<ModifiedModelsDTO>> GetMetadata(ILogger logger,
		string stageName,
		IDataModelApiService apiService,
		ExecutionDataflowBlockOptions blockOptions) => async context =>
	{
		var most = apiService.GetModels(context);
		var dtos = await most.Match(
			models => Task.FromResult(new ModifiedModelsDTO(models.ToArray())),
			async () => await apiService.GetModifiedModelsAsync(logger,
				await CreateClientModelsDTO(logger, context, stageName),
				context.AuthToken,
				blockOptions.CancellationToken));
		return dtos;
	};

	/// <summary>
	/// Maps each ModifiedModelDTO to a DataModel entity. The Select is lazy, so a conversion error
	/// inside DTOToDataModel is raised where the sequence is enumerated, not inside this try block.
	/// </summary>
	public static Func<ModifiedModelsDTO, IEnumerable<DataModel>> TransformDTOsToDataModelEntities(
		ILogger logger,
		ISyncContext context,
		string stageName,
		BufferBlock<ISyncContext> resultBufferBlock)
		=> dtos =>
		{
			try
			{
				// With no models there is nothing to load, so the context is posted to the result
				// buffer and the buffer is completed here. The empty sequence is still returned.
				if (dtos.Items.Length == 0)
				{
					DataflowBlock.Post(resultBufferBlock, context);
					resultBufferBlock.Complete();
				}

				logger.Information("DTOToDataModel started");

				var dataModels = dtos.Items
					.Select(dto => DTOTransformations.DTOToDataModel(dto));

				logger.Information($"{nameof(DTOTransformations.DTOToDataModel)} " +
				                   $"of {dtos.Items.Length} models successfully finished");
				return dataModels;
			}
			catch (OperationCanceledException)
			{
				context.CancelSync(SyncStagesInternal.DataModels);
				throw;
			}
			catch (Exception exc)
			{
				logger.Error(exc, $"{nameof(DTOTransformations.DTOToDataModel)}: An exception occured");
				context.FailSync(SyncStagesInternal.DataModels, exc);
				throw;
			}
		};

	/// <summary>
	/// In an incremental sync, a model whose ModelId, ViewId and both versions already match a
	/// stored record reuses the stored columns. Otherwise its columns are fetched from the server,
	/// the view endpoint when ViewId &gt; 0 and the model endpoint otherwise.
	/// </summary>
	public static Func<DataModel, Task<(DataModel, IEnumerable<DataModelColumn>)>>
		GetAndTransformColumnsMetadata(ILogger parrentLogger,
			ISyncContext context,
			string stageName,
			IDataModelApiService apiService,
			ExecutionDataflowBlockOptions blockOptions) =>
		async model =>
		{
			try
			{
				var logger = parrentLogger
					.ForContext("ModelId", model.ModelId)
					.ForContext("ViewId", model.ViewId);

				if (context.SyncType == SyncType.Incremental)
				{
					var dmFromDB = (await context.DAL.DataModels.GetManyAsync(dm =>
							dm.ModelId == model.ModelId
							&& dm.ViewId == model.ViewId
							&& dm.ModelVersion == model.ModelVersion
							&& dm.ViewVersion == model.ViewVersion))
						.FirstOrDefault();

					if (dmFromDB is not null)
					{
						// A stored column matches when its ModelViewVersion equals either the
						// model version or the view version of the incoming model.
						var columnsFromDB = await context.DAL.DataModelsColumns.GetManyAsync(column =>
							column.ModelId == model.ModelId
							&& column.ViewId == model.ViewId
							&& (column.ModelViewVersion == model.ModelVersion
							    || column.ModelViewVersion == model.ViewVersion));
						return (model, columnsFromDB);
					}
				}

				var getColumnsTask = model.ViewId > 0
					? apiService.GetViewColumnsAsync(logger,
						model.ViewId,
						context.AuthToken,
						blockOptions.CancellationToken,
						20 * 60 * 1000)
					: apiService.GetModelColumnsAsync(logger,
						model.ModelId,
						context.AuthToken,
						blockOptions.CancellationToken,
						20 * 60 * 1000);

				// TryToCallAsync wraps the API call. Its result's Items are the column DTOs.
				var columns = (await context.TryToCallAsync(logger, getColumnsTask))
					.Items;

				// ToList forces every column conversion to run inside this try block, so a failing
				// column is logged with its Id and fails the stage before the tuple is returned.
				return (model
					, columns
						.Select(columnDto =>
						{
							try
							{
								return DTOTransformations.DTOToDataModelColumn(model, columnDto);
							}
							catch (OperationCanceledException)
							{
								context.CancelSync(SyncStagesInternal.DataModels);
								throw;
							}
							catch (Exception exc)
							{
								logger.Error(exc, nameof(DTOTransformations.DTOToDataModelColumn)
								                  + $" column {columnDto.Id}: "
								                  + $"an exception occured");
								context.FailSync(SyncStagesInternal.DataModels, exc);
								throw;
							}
						})
						.ToList());
			}
			catch (OperationCanceledException)
			{
				context.CancelSync(SyncStagesInternal.DataModels);
				throw;
			}
			catch (Exception exc)
			{
				context.FailSync(SyncStagesInternal.DataModels, exc);
				throw;
			}
		};

	/// <summary>
	/// Saves a model and its columns and decides how its rows will be synced. The stored record and
	/// the server's filters decide the sync type and the starting snapshot. The stored columns for
	/// the old version are deleted, the new columns are inserted and get their database Ids, and
	/// everything is packed into a DataModelSyncContext.
	/// </summary>
	public static Func<
		(DataModel Model, IEnumerable<DataModelColumn> Columns),
		Task<DataModelSyncContext>> SaveModelMetadata(
		ILogger logger,
		ISyncContext context,
		string stageName,
		IDataModelApiService apiService) =>
		async metadata =>
		{
			try
			{
				var (model, columns) = metadata;
				// Filters arrive as a JSON string on the model and are deserialized into
				// ContactDataModelFiltersDTO for the comparison and for the later row requests.
				var filters = JsonConvert.DeserializeObject<ContactDataModelFiltersDTO>(metadata.Model.Filters);

				var modelFromDb = await GetModelFromDb(logger, context, model);
				var (modelSyncType, snapshot, mayBeCopiedFromStorage) =
					await GetModelSyncTypeAndSnapshot(logger, context, modelFromDb, model, filters);
				var columnsFromDb = await GetModelViewColumnsFromDb(logger, context, stageName, model, modelFromDb);
				// Old columns are removed before the inserts, so the new column set replaces the
				// old one and is not merged with it.
				_ = await context.TryToCallAsync(logger, context.DAL.DataModelsColumns.DeleteManyAsync(columnsFromDb));

				// Each insert is awaited in turn, so it is finished when the result is built, and
				// its failure reaches the catch blocks below.
				foreach (var column in columns)
				{
					column.Id = await context.DAL.DataModelsColumns.InsertAsync(column);
				}

				var result = new DataModelSyncContext
				{
					ModelSyncType = modelSyncType,
					MayBeCopiedFromStorage = mayBeCopiedFromStorage,
					Filters = filters,
					Model = metadata.Model,
					Columns = metadata.Columns,
					ColumnMapping = new Map<string, long>(columns.Map(column => (column.ColumnId.GetColumnNameById("c_"), column.ColumnId))),
					ApiService = apiService,
					Snapshot = snapshot,
					IsSyncNeeded = modelSyncType is not DataModelSyncType.Incremental
						|| snapshot != metadata.Model.Snapshot,

					ColumnTypes = new SortedDictionary<long, BaseType>(
						metadata.Columns.ToDictionary(e => e.ColumnId, e => e.BaseType))
				};

				return result;
			}
			catch (OperationCanceledException)
			{
				context.CancelSync(SyncStagesInternal.DataModels);
				throw;
			}
			catch (AggregateException agrEx)
			{
				logger.Fatal(agrEx, "SaveModelMetadataBlock");
				context.FailSync(SyncStagesInternal.DataModels, agrEx);
				throw;
			}
			catch (Exception exc)
			{
				logger.Error(exc, "SaveModelMetadataBlock: an exception occured");
				context.FailSync(SyncStagesInternal.DataModels, exc);
				throw;
			}
		};

	/// <summary>
	/// Two null filters count as equal, and one null filter counts as different. Otherwise
	/// ContactFieldsFilteredBy is compared by its ToString text, and the active portal Ids are
	/// compared as sets. Example: active portals [3, 1] and [1, 3, 3] are equal.
	/// </summary>
	private static bool CheckDMFilterEquality(ContactDataModelFiltersDTO left,
		ContactDataModelFiltersDTO right)
	{
		if (left == null)
			return right == null;
		if (right == null)
			return false;

		if (left.ContactFieldsFilteredBy?.ToString() != right.ContactFieldsFilteredBy?.ToString())
			return false;

		var lPortals = new Set<long>(GetPortalIds(left));
		var rPortals = new Set<long>(GetPortalIds(right));
		return lPortals.Equals(rPortals);
	}

	/// <summary>
	/// Full load of one model. Pages are fetched one by one, and each row is buffered as JSON in a
	/// FileTempStorage. The rows are converted only after the download ends, then the model load is
	/// completed. Any other sync type is rejected.
	/// </summary>
	public static Func<DataModelSyncContext, Task<ISyncContext>> GetAndSaveModelValues(
		ILogger logger,
		ISyncContext context,
		string stageName,
		IDataModelApiService apiService,
		BufferBlock<ISyncContext> resultsBufferBlock,
		DataflowLinkOptions linkOptions,
		ExecutionDataflowBlockOptions blockOptions) =>
		async metadata =>
		{
			try
			{
				if (metadata.ModelSyncType != DataModelSyncType.Full)
				{
					throw new InvalidOperationException("This block is valid only for DataModelSyncType.Full");
				}

				logger.Information($"Performing full sync for data model id: {metadata.Model.ModelId};" +
				                   $" view id: {metadata.Model.ViewId}");

				long total = 0;
				long sinceId = 0;
				int limit = DefaultDataModelGetValuesLimit;

				var tempStorage = new FileTempStorage();
				// The delegates, in order, fetch a page, store its rows, decide whether to stop,
				// and build the final result. sinceId and limit are captured variables, so a value
				// changed in the stop check is used by the next fetch.
				var downloadProcessor = new DownloadProcessor<DataModelRowDTO[], DataModelRow[]>(
					async () => await RetreiveDataModelRowsPortion(logger, context, metadata,
						apiService, sinceId, limit, metadata.Snapshot, blockOptions.CancellationToken),
					async rows =>
					{
						foreach (var row in rows)
						{
							await tempStorage.Put(JsonConvert.SerializeObject(row));
						}
					},
					rows =>
					{
						// Returns false, which asks for another page, only for a non-empty, full
						// page while total is below Model.Amount, and moves sinceId to that page's
						// last row Id. Example: 5000 rows ending at Id 9876 set sinceId to 9876. A
						// page of 1200 rows returns true.
						if (rows.Length > 0 && total < metadata.Model.Amount)
						{
							if (rows.Length >= limit)
							{
								sinceId = rows[rows.Length - 1].Id!.Value;
								return false;
							}
						}

						return true;
					},
					async () =>
					{
						// Reads all buffered rows back and converts each one with the column
						// mapping and types built in SaveModelMetadata.
						var storedRows = await tempStorage.GetAll();
						return storedRows.Map(row =>
								DTOTransformations.DTOToDataModelRow(
									row,
									metadata.ColumnMapping,
									metadata.ColumnTypes))
							.ToArray();
					});

				metadata.Rows = await downloadProcessor.GetResults();

				return await CompleteModelLoad(context, metadata, resultsBufferBlock);
			}
			catch (OperationCanceledException)
			{
				context.CancelSync(SyncStagesInternal.DataModels);
				throw;
			}
			catch (Exception exc)
			{
				logger.Fatal(exc.Message);
				context.FailSync(SyncStagesInternal.DataModels, exc);
				throw;
			}
		};

	/// <summary>
	/// Incremental load of one model. It reads the Ids of the locally stored rows, asks the server
	/// which of them were deleted since the snapshot, pages through the changed rows, converts
	/// them, and completes the model load.
	/// </summary>
	public static Func<DataModelSyncContext, Task<ISyncContext>> GetAndSaveModelValuesIncrementally(
		ILogger logger,
		ISyncContext context,
		string stageName,
		IDataModelApiService apiService,
		BufferBlock<ISyncContext> resultsBufferBlock,
		DataflowLinkOptions linkOptions,
		ExecutionDataflowBlockOptions blockOptions) =>
		async metadata =>
		{
			try
			{
				logger.Information($"Performing incremental sync for data model id: {metadata.Model.ModelId};" +
				                   $" view id: {metadata.Model.ViewId}");

				// The server is asked which of the rows held in the main storage it deleted, then
				// for the rows changed since the stored snapshot, page by page as in the full load.
				var repository = context.DAL.GetDataModelRowsRepository(metadata.Model, metadata.Columns, context.GetDMStorageId(metadata.Model));
				metadata.ExistingRowIds = (await repository.GetAllAsync(blockOptions.CancellationToken)).Map(row => row.Id).ToArray();
				metadata.DeletedRows = await GetRowsDeletedOnServer(logger, context, apiService, metadata, blockOptions.CancellationToken);

				var rows = new List<DataModelRowDTO>();
				DataModelRowDTO[] portion;
				long sinceId = 0;
				// Paging continues while a page is full. Example: 12,000 changed rows come as
				// pages of 5000, 5000 and 2000, and the short page ends the loop. With exactly
				// 10,000 rows, a third page comes back empty, sinceId stays as it was, and the
				// loop ends.
				do
				{
					portion = await RetreiveDataModelRowsPortion(logger, context, metadata,
						apiService, sinceId, DefaultDataModelGetValuesLimit, metadata.Snapshot, blockOptions.CancellationToken);
					rows.AddRange(portion);
					sinceId = portion.Length > 0 ? portion[^1].Id!.Value : sinceId;
				}
				while (portion.Length >= DefaultDataModelGetValuesLimit);

				metadata.Rows = rows.Map(row =>
						DTOTransformations.DTOToDataModelRow(
							row,
							metadata.ColumnMapping,
							metadata.ColumnTypes))
					.ToArray();

				return await CompleteModelLoad(context, metadata, resultsBufferBlock);
			}
			catch (OperationCanceledException)
			{
				context.CancelSync(SyncStagesInternal.DataModels);
				throw;
			}
			catch (Exception exc)
			{
				logger.Fatal(exc.Message);
				context.FailSync(SyncStagesInternal.DataModels, exc);
				throw;
			}
		};

	/// <summary>
	/// The loaded model is recorded, its events are published and awaited in this order, and only
	/// then is the result posted and the buffer completed. Completing the buffer ends the result
	/// stream after this one model.
	/// </summary>
	private static async Task<ISyncContext> CompleteModelLoad(ISyncContext context, DataModelSyncContext metadata,
		BufferBlock<ISyncContext> resultsBufferBlock)
	{
		context.LoadedDataModels.Add(metadata);

		await context.EventBus.PublishAndWait(metadata);
		await context.EventBus.PublishAndWait(new DataModelLoaded(metadata.Model.ModelId, metadata.Model.ViewId));
		await context.EventBus.PublishAndWait(new DataModelLoadCompleted(metadata.Model.ModelId, metadata.Model.ViewId));

		DataflowBlock.Post(resultsBufferBlock, context);
		resultsBufferBlock.Complete();
		return context;
	}

	/// <summary>
	/// Used when a model needs no row sync. The row, deletion and existing-Id collections are set
	/// to empty so handlers see an empty change set. The same three events are published as in
	/// CompleteModelLoad, but the model is not added to LoadedDataModels.
	/// </summary>
	public static Func<DataModelSyncContext, Task<ISyncContext>> NoNeedToSyncDataModel(
		ILogger logger,
		ISyncContext context,
		BufferBlock<ISyncContext> resultsBufferBlock) => async metadata =>
	{
		logger.Information($"No need to sync model {metadata.Model}");
		metadata.Rows = [];
		metadata.DeletedRows = new DataModelDeletedRowsDTO([]);
		metadata.ExistingRowIds = [];

		await context.EventBus.PublishAndWait(metadata);

		await context.EventBus.PublishAndWait(new DataModelLoaded(metadata.Model.ModelId, metadata.Model.ViewId));

		await context.EventBus.PublishAndWait(new DataModelLoadCompleted(metadata.Model.ModelId, metadata.Model.ViewId));

		DataflowBlock.Post(resultsBufferBlock, context);
		resultsBufferBlock.Complete();
		return context;
	};

	/// <summary>
	/// Server models are the contact managers and data models that are present, taken from Somes
	/// and flattened. A stored model is removed when no server model has the same ModelId and the
	/// same ViewId, where a missing server ViewId counts as 0.
	/// </summary>
	public static async Task RemoveUnusedModels(ISyncContext context, ILogger logger)
	{
		var modelsFromServer = new[]
		{
			context.AllContactManagers,
			context.AllDataModels
			}
			.Somes()
			.Bind(e => e);
		var modelsFromDb = await context.DAL.DataModels.GetAllAsync();
		logger.Information($"Fetched {modelsFromDb.Count()} models");
		var modelsToremove = modelsFromDb.Where(_ =>
			!modelsFromServer.Any(model => model.ModelId == _.ModelId 
			                               && model.ViewId.GetValueOrDefault() == _.ViewId));
		logger.Information($"Found {modelsToremove.Count()} unused models to remove");
		// Removals are awaited one after another, so this method returns after they finish.
		foreach (var modelToRemove in modelsToremove)
		{
			await RemoveUnusedModel(logger, context, modelToRemove);
		}
	}

	/// <summary>
	/// Splits the incoming rows by Id against ExistingRowIds. Rows with unknown Ids are inserted
	/// and the rest are updated. Example: existing [1, 2, 3] and incoming [2, 5] insert row 5 and
	/// update row 2. ToDictionary throws if two incoming rows share an Id.
	/// </summary>
	internal static async Task IncrementalDataModelUpdate(IEntityRepository<DataModelRow> repository,
		ILogger logger,
		ISyncContext context,
		IDataModelSyncContext metadata,
		DataModelRow[] rows)
	{
		var rowIds = rows.ToDictionary(e => e.Id);
		var rowIdsToUpdateFromDb = metadata.ExistingRowIds.Filter(e => rowIds.ContainsKey(e))
			.ToDictionary(e => e);
		var rowsToInsert = rows.AsParallel()
			.Where(e => !rowIdsToUpdateFromDb.ContainsKey(e.Id))
			.ToList();
		var rowsToUpdate = rows.AsParallel()
			.Where(e => !rowsToInsert.Contains(e));

		_ = await context.TryToCallAsync(logger, repository.InsertManyAsync(
			rowsToInsert,
			context.CancellationTokenSource.Token));
		_ = await context.TryToCallAsync(logger, repository.UpdateManyAsync(rowsToUpdate,
			context.CancellationTokenSource.Token));
	}

	private static async Task<DataModel> GetModelFromDb(ILogger logger, ISyncContext context, DataModel model)
	{
		return (await context.TryToCallAsync(logger,
				context.DAL.DataModels.GetManyAsync(e =>
					e.ModelId == model.ModelId && e.ViewId == model.ViewId)))
			.FirstOrDefault();
	}

	/// <summary>
	/// Starts from the context's sync type. A model with no stored record is forced to Full and
	/// inserted, and its new Id is set on the model. A stored model stays incremental only when the
	/// sync is not Full, both versions match and the filters are equal. In that case the stored
	/// snapshot is kept, and in every other case the snapshot stays 0.
	/// </summary>
	public static async Task<(DataModelSyncType modelSyncType, long snapshot, bool mayBeCopiedFromStorage)>
		GetModelSyncTypeAndSnapshot(
			ILogger logger,
			ISyncContext context,
			DataModel modelFromDb,
			DataModel model,
			ContactDataModelFiltersDTO filters)
	{
		var modelSyncType = context.SyncType == SyncType.Incremental
			? DataModelSyncType.Incremental
			: DataModelSyncType.Full;

		long snapshot = 0;
		if (modelFromDb is null)
		{
			modelSyncType = DataModelSyncType.Full;
			model.Id = await context.TryToCallAsync(logger, context.DAL.DataModels.InsertAsync(model));
		}
		else
		{
			var filtersFromDB = JsonConvert.DeserializeObject<ContactDataModelFiltersDTO>(modelFromDb.Filters);
			if (!(context.SyncType != SyncType.Full
			      && modelFromDb.ModelVersion == model.ModelVersion
			      && modelFromDb.ViewVersion == model.ViewVersion)
			    || !CheckDMFilterEquality(filters, filtersFromDB))
			{
				modelSyncType = DataModelSyncType.Full;
			}
			else
			{
				snapshot = modelFromDb.Snapshot;
			}

			// The stored record's Id is copied first so that UpdateAsync overwrites that record
			// with the server's values.
			model.Id = modelFromDb.Id;
			_ = await context.TryToCallAsync(logger, context.DAL.DataModels.UpdateAsync(model));
		}

		// Copying from storage is allowed only for an incremental model that is either listed in
		// ForcedSyncModels or has an unchanged snapshot. Example: incremental, stored snapshot 42,
		// server snapshot 42 gives true.
		var mayBeCopiedFromStorage = modelSyncType == DataModelSyncType.Incremental
		                             && (context.ForcedSyncModels
			                             .Any(forcedSyncModel =>
				                             forcedSyncModel.ModelId == model.ModelId
				                             && forcedSyncModel.ViewId.GetValueOrDefault() == model.ViewId)
		                                 || snapshot == model.Snapshot);
		return (modelSyncType, snapshot, mayBeCopiedFromStorage);
	}

	/// <summary>
	/// Deletes the model's columns, drops its values table, then deletes the model record, in that
	/// order.
	/// </summary>
	private static async Task RemoveUnusedModel(ILogger logger,
		ISyncContext context, DataModel modelToRemove)
	{
		// Columns are selected by ModelId, ViewId and version, either the view version or the
		// model version depending on ViewId.
		var modelViewVersion = modelToRemove.ViewId > 0
			? modelToRemove.ViewVersion
			: modelToRemove.ModelVersion;

		var columnsToRemove = await context.TryToCallAsync(logger,
			context.DAL.DataModelsColumns.GetManyAsync(e =>
				e.ModelId == modelToRemove.ModelId
				&& e.ViewId == modelToRemove.ViewId
				&& e.ModelViewVersion == modelViewVersion));
		_ = await context.TryToCallAsync(logger,
			context.DAL.DataModelsColumns.DeleteManyAsync(columnsToRemove));

		context.DAL.DatabaseManager.DropDataModelValuesTable(modelToRemove);
		await context.DAL.DataModels.DeleteAsync(modelToRemove);
		logger.Information($"Removed unused model {modelToRemove.ModelId} view {modelToRemove.ViewId}");
	}

	/// <summary>
	/// Sending an empty client model list asks the server for its models without any local state to
	/// compare.
	/// </summary>
	internal static async Task<IEnumerable<ModifiedModelDTO>> GetModelsFromServer(ILogger logger,
		ISyncContext context,
		string stageName,
		IDataModelApiService apiService,
		ExecutionDataflowBlockOptions blockOptions)
	{
		var emptyClientModels = new ClientModelsDTO([]);
		var modelsDTO = await context.TryToCallAsync(logger,
			apiService.GetModifiedModelsAsync(logger,
				emptyClientModels,
				context.AuthToken,
				blockOptions.CancellationToken));
		return modelsDTO.Items;
	}

	/// <summary>
	/// Returns the stored columns of the stored model's version, which is the view version when
	/// ViewId &gt; 0 and the model version otherwise. With no stored model the result is empty.
	/// </summary>
	private static async Task<IEnumerable<DataModelColumn>> GetModelViewColumnsFromDb(
		ILogger logger,
		ISyncContext context,
		string stageName,
		DataModel model,
		DataModel modelFromDb)
	{
		if (modelFromDb is not null)
		{
			var modelViewVersion = modelFromDb.ViewId > 0
				? modelFromDb.ViewVersion
				: modelFromDb.ModelVersion;
			var modelViewId = modelFromDb.ViewId > 0
				? modelFromDb.ViewId
				: modelFromDb.ModelId;
			return await context.TryToCallAsync(logger,
				context.DAL.DataModelsColumns.GetManyAsync(e => e.ModelId == modelFromDb.ModelId
				                                             && e.ViewId == modelFromDb.ViewId
				                                             && (e.ModelViewVersion == modelViewVersion)));
		}

		return [];
	}

	/// <summary>
	/// Deletes each row Id the server reported as deleted. Only deletes that return true are
	/// counted, and the log message depends on that count.
	/// </summary>
	internal static async Task RemoveDeletedDataModelRows(ILogger logger,
		IDataModelSyncContext metadata,
		IEntityRepository<DataModelRow> repository)
	{
		int deletedRowsCount = 0;
		foreach (var deletedRowId in metadata.DeletedRows.Items)
		{
			var result = await repository.DeleteAsync(deletedRowId);
			deletedRowsCount += result ? 1 : 0;
		}

		if (deletedRowsCount > 0)
		{
			logger.Information($"Removed {deletedRowsCount} for model {metadata.Model.ModelId}" +
			                   $" view {metadata.Model.ViewId}");
		}
		else
		{
			logger.Information($"No rows to remove for model {metadata.Model.ModelId} " +
			                   $"view {metadata.Model.ViewId}");
		}
	}

	/// <summary>
	/// Picks the view or model endpoint by ViewId. It sends the locally known row Ids and the
	/// snapshot so the server can report which of them are gone.
	/// </summary>
	private static async Task<DataModelDeletedRowsDTO> GetRowsDeletedOnServer(ILogger logger,
		ISyncContext context,
		IDataModelApiService apiService,
		DataModelSyncContext metadata,
		CancellationToken cancellationToken)
	{
		return metadata.Model.ViewId > 0
			? await apiService.GetViewDeletedValuesAsync(logger,
				metadata.ExistingRowIds,
				metadata.Model.ViewId,
				metadata.Snapshot,
				context.AuthToken,
				cancellationToken)
			: await apiService.GetModelDeletedValuesAsync(logger,
				metadata.ExistingRowIds,
				metadata.Model.ModelId,
				metadata.Snapshot,
				context.AuthToken,
				cancellationToken);
	}

	/// <summary>
	/// Fetches one page of up to limit rows after sinceId from the view or model endpoint, using
	/// the model's filters and the snapshot. IfFailThrow turns a failed call into an exception,
	/// which the calling delegate's catch blocks handle.
	/// </summary>
	private static async Task<DataModelRowDTO[]> RetreiveDataModelRowsPortion(
		ILogger logger,
		ISyncContext context,
		DataModelSyncContext metadata,
		IDataModelApiService apiService,
		long sinceId,
		int limit,
		long snapshot,
		CancellationToken cancellationToken)
	{
		DataModelRowDTO[] rows = [];
		if (metadata.Model.ViewId > 0)
		{
			var dto = await apiService.GetViewValuesAsync(logger,
					metadata.Model.ViewId,
					metadata.Filters,
					snapshot,
					limit,
					sinceId,
					context.AuthToken,
					cancellationToken)
				.IfFailThrow();
			rows = dto.Items;
		}
		else
		{
			var dto = await apiService.GetModelValuesAsync(logger,
					metadata.Model.ModelId,
					metadata.Filters,
					snapshot,
					limit,
					sinceId,
					context.AuthToken,
					cancellationToken)
				.IfFailThrow();
			rows = dto.Items;
		}

		return rows;
	}

	/// <summary>
	/// A full sync sends no client models. Otherwise every stored model is sent with its snapshot
	/// and deserialized filters, and ViewId 0 is sent as null.
	/// </summary>
	private static async Task<ClientModelsDTO> CreateClientModelsDTO(
		ILogger logger,
		ISyncContext context,
		string stageName)
	{
		if (context is null)
		{
			throw new ArgumentNullException(nameof(context));
		}

		if (stageName is null)
		{
			throw new ArgumentNullException(nameof(stageName));
		}

		ClientModelDTO[] items;
		if (context.SyncType == SyncType.Full)
		{
			items = [];
		}
		else
		{
			var existingModelsfromDb = await context.TryToCallAsync(logger,
				context.DAL.DataModels.GetAllAsync());
			items = existingModelsfromDb
				.Select(e =>
				{
					var filters = JsonConvert.DeserializeObject<ContactDataModelFiltersDTO>(e.Filters);
					return new ClientModelDTO(e.ModelId,
						e.ViewId != 0 ? e.ViewId : null,
						e.Snapshot,
						filters);
				})
				.ToArray();
		}

		return new ClientModelsDTO(items);
	}

	/// <summary>
	/// Writes one model's rows into the repository for storageId. Rows may be copied first from the
	/// storage named by GetDMStorageId. A full sync then replaces all rows. An incremental sync
	/// applies the deletions and upserts, except when rows were copied and the main storage is
	/// already marked updated. Passing mainStorage marks the model as updated for later calls.
	/// </summary>
	public static async Task UpdateDataModel(ISyncContext syncContext,
		ILogger logger,
		string storageId,
		IDataModelSyncContext dataModel,
		bool copyFromStorage,
		bool mainStorage)
	{
		try
		{
			var repository = syncContext.DAL.GetDataModelRowsRepository(dataModel.Model, dataModel.Columns, storageId);

			if (copyFromStorage)
			{
				var rowsToCopy = await GetRowsForCopy(syncContext, dataModel);
				await CopyRows(syncContext, repository, rowsToCopy);
			}

			if (dataModel.ModelSyncType == DataModelSyncType.Full)
			{
				// Delete all, then insert, so the storage holds exactly the downloaded rows
				// afterwards.
				await repository.DeleteAllAsync(syncContext.CancellationTokenSource.Token);
				await repository.InsertManyAsync(dataModel.Rows, syncContext.CancellationTokenSource.Token);
			}
			else
			{
				if (!copyFromStorage || !dataModel.MainStorageUpdated)
				{
					await RemoveDeletedDataModelRows(logger, dataModel, repository);
					await IncrementalDataModelUpdate(repository, logger, syncContext, dataModel, dataModel.Rows);
				}
			}

			if (mainStorage)
			{
				dataModel.MainStorageUpdated = true;
			}
		}
		catch (OperationCanceledException)
		{
			syncContext.CancelSync(SyncStagesInternal.DataModels);
			throw;
		}
		catch (Exception exc)
		{
			logger.Fatal(exc.Message);
			syncContext.FailSync(SyncStagesInternal.DataModels, exc);
			throw;
		}
	}

	private static async Task CopyRows(ISyncContext context, IEntityRepository<DataModelRow> repository,
		IEnumerable<DataModelRow> rowsToCopy)
	{
		await repository.InsertManyAsync(rowsToCopy, context.CancellationTokenSource.Token);
	}

	private static async Task<IEnumerable<DataModelRow>> GetRowsForCopy(ISyncContext context,
		IDataModelSyncContext modelSyncContext)
	{
		var repository = context.DAL.GetDataModelRowsRepository(
			modelSyncContext.Model,
			modelSyncContext.Columns,
			context.GetDMStorageId(modelSyncContext.Model));
		return await repository.GetAllAsync();
	}

	/// <summary>
	/// Gives the Ids of the active portal filters, where a null Active counts as inactive. Null
	/// filters or a null filter list give an empty sequence.
	/// </summary>
	internal static IEnumerable<long> GetPortalIds(ContactDataModelFiltersDTO filters)
		=> filters?.PortalDataModelFilters?.Filter(e => e.Active.GetValueOrDefault())
			.Map(e => e.Id!.Value) ?? [];
}
