/*
 * Declares the local data-access contracts. A data layer hands out one typed repository per entity
 * kind. A database manager owns schema updates, connections and per-model value tables. Factories
 * build repositories over a given IDbConnection. Data-model rows differ from every other entity
 * because their shape comes from a model's columns. So their repositories and tables are requested
 * with the DataModel, its DataModelColumn list and an optional storage id, not exposed as fixed
 * properties.
 */
using 
    TelvoLia.SDK.DTO.Entities;
using 
    TelvoLia.SDK.DTO.Entities.Forms;
using 
    TelvoLia.SDK.DTO.Entities.DataModels;

using 
    TelvoLia.SDK.DTO.Entities.SharedResources;
using System;
using System.Collections.Generic;
using System.Data;
using TelvoLia.SDK.DTO.Entities.Tasks;

namespace TelvoLia.SDK.Interfaces.DAL
{
    public interface IDataLayer
    {
        IDatabaseManager DatabaseManager { get; }
        IEntityRepository<Account> Accounts { get; }
        IEntityRepository<SyncSettings> SyncSettings { get; }
        IEntityRepository<Settings> Settings { get; }
        IEntityRepository<Sync> Syncs { get; }

        IEntityRepository<CustomLink> CustomLinks { get; }
        IEntityRepository<CustomLinkTranslation> CustomLinksTranslations { get; }

        IEntityRepository<Form> Forms { get; }
        IEntityRepository<FormResource> FormsResources { get; }

        IEntityRepository<FormResponse> FormsResponses { get; }
        IEntityRepository<ResponseAnswers> ResponsesAnswers { get; }
        IEntityRepository<FormAttachment> FormsAttachments { get; }

        IEntityRepository<DataModel> DataModels { get; }
        IEntityRepository<DataModelColumn> DataModelsColumns { get; }
        /// <summary>
        /// Rows are the only entity reached through a method: the caller must pass the model and
        /// its columns so the repository fits that model's table, and storageId defaults to null.
        /// </summary>
        IEntityRepository<DataModelRow> GetDataModelRowsRepository(DataModel dataModel,
            IEnumerable<DataModelColumn> dataModelColumns, String storageId = null);

        IEntityRepository<SharedResource> SharedResources { get; }
        IEntityRepository<TaskDefinition> TaskDefinitions { get; }
        IEntityRepository<TaskDefinitionCustomProperty> TaskDefinitionCustomProperties { get; }
        IEntityRepository<TaskDefinitionFilterColumn> TaskDefinitionFilterColumns { get; }
        IEntityRepository<MyTask> MyTasks { get; }
        IEntityRepository<MyTaskStatus> MyTaskStatuses { get; }
        IEntityRepository<MyTaskPropertyValue> MyTaskPropertyValues { get; }
        IEntityRepository<TasksFilterSet> MyTasksFilterSets { get; }
        IEntityRepository<ManagedTasksFilterSet> ManagedTasksFilterSets { get; }

        void ClearRepositoryCache();
    }

    public interface IDataModelRowEntityRepositoryFactory
    {
        IEntityRepository<DataModelRow> GetRepository(IDbConnection connection, DataModel dataModel, IEnumerable<DataModelColumn> dataModelColumns, string storageId);
    }

    public interface IDatabaseManager
    {
        void UpdateAccountsDbScheme();
        void UpdateUserDbScheme();

        /// <summary>
        ///     Provides access to the data model storage instances
        /// </summary>
        IStorageManager<IDbConnection> DataModelStorageManager { get; }

        /// <summary>
        /// Takes the same model, columns and optional storageId as GetDataModelRowsRepository, so
        /// the table and its repository can be requested with matching arguments.
        /// </summary>
        void CreateDataModelValuesTable(DataModel dataModel, IEnumerable<DataModelColumn> dataModelColumns,
            String storageId = null);

        void DropDataModelValuesTable(DataModel dataModel, String storageId = null);
        IDbConnection GetAccountsDbConnection();
        /// <summary>
        /// Accounts and user data sit behind separate connection getters, and only the user
        /// connection takes a storage id.
        /// </summary>
        IDbConnection GetUserDbConnection(string storageId = null);
    }


    public interface IEntityRepositoryFactory
    {
        /// <summary>
        /// The constraint matches the one on IEntityRepository&lt;T&gt;, so any type accepted here
        /// can be returned as a repository.
        /// </summary>
        IEntityRepository<T> GetRepository<T>(IDbConnection connection, bool cached = false)
            where T : class, IEntity, new();
    }
}
