/*
 * Gives callers one object through which they reach a repository for each entity type. The
 * constructor checks its three dependencies and then calls Initialize, which upgrades both
 * database schemes and builds the fixed repositories: Account on the accounts connection, and
 * every other type on one shared user connection. Data model rows are handled separately.
 * GetDataModelRowsRepository builds a repository on demand for each storage id and data model
 * signature, creates the matching values table, and keeps the repository in a concurrent
 * dictionary until ClearRepositoryCache empties it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.SharedResources;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces.DAL;

namespace TelvoLia.SDK.DAL
{
    public class CachedDataLayer : IDataLayer
    {
        /// <summary>
        /// Cache of data model row repositories. Each key is the storage id plus an underscore plus
        /// the model signature, or the bare signature when there is no storage id.
        /// </summary>
        private readonly ConcurrentDictionary<string, IEntityRepository<DataModelRow>> _dataModelsToDataModelRowsRepositoriesMappings;
        private readonly IDataModelRowEntityRepositoryFactory _dataModelRowRepositoryFactory;
        private readonly IEntityRepositoryFactory _repositoryFactory;

        /// <summary>
        /// Assigned only in the constructor, before Initialize reads it.
        /// </summary>
        public IDatabaseManager DatabaseManager { get; private set; }

        public CachedDataLayer(IDatabaseManager databaseManager, IEntityRepositoryFactory repositoryFactory, IDataModelRowEntityRepositoryFactory dataModelRowRepositoryFactory)
        {
            DatabaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
            _repositoryFactory = repositoryFactory ?? throw new ArgumentNullException(nameof(repositoryFactory));
            _dataModelRowRepositoryFactory = dataModelRowRepositoryFactory ?? throw new ArgumentNullException(nameof(dataModelRowRepositoryFactory));
            _dataModelsToDataModelRowsRepositoriesMappings = new ConcurrentDictionary<string, IEntityRepository<DataModelRow>>();
            // Runs last because it reads DatabaseManager and _repositoryFactory, which must
            // already be assigned. Any exception from a schema update or from the factory leaves
            // the constructor, so no instance is returned.
            Initialize();
        }

        public IEntityRepository<Account> Accounts { get; private set; }
        public IEntityRepository<Settings> Settings { get; private set; }
        public IEntityRepository<SyncSettings> SyncSettings { get; private set; }
        public IEntityRepository<Sync> Syncs { get; private set; }
        public IEntityRepository<CustomLink> CustomLinks { get; private set; }
        public IEntityRepository<CustomLinkTranslation> CustomLinksTranslations { get; private set; }
        public IEntityRepository<Form> Forms { get; private set; }
        public IEntityRepository<FormResource> FormsResources { get; private set; }
        public IEntityRepository<FormResponse> FormsResponses { get; private set; }
        public IEntityRepository<FormAttachment> FormsAttachments { get; private set; }
        public IEntityRepository<DataModel> DataModels { get; private set; }
        public IEntityRepository<DataModelColumn> DataModelsColumns { get; private set; }
        public IEntityRepository<SharedResource> SharedResources { get; private set; }
        public IEntityRepository<TaskDefinition> TaskDefinitions { get; private set; }
        public IEntityRepository<TaskDefinitionCustomProperty> TaskDefinitionCustomProperties { get; private set; }
        public IEntityRepository<TaskDefinitionFilterColumn> TaskDefinitionFilterColumns { get; private set; }
        public IEntityRepository<MyTask> MyTasks { get; private set; }
        public IEntityRepository<MyTaskStatus> MyTaskStatuses { get; private set; }
        public IEntityRepository<MyTaskPropertyValue> MyTaskPropertyValues { get; private set; }
        public IEntityRepository<TasksFilterSet> MyTasksFilterSets { get; private set; }
        public IEntityRepository<ManagedTasksFilterSet> ManagedTasksFilterSets { get; private set; }
        public IEntityRepository<ResponseAnswers> ResponsesAnswers { get; private set; }

        /// <summary>
        /// The same storageId is passed to the connection lookup, the factory and the table
        /// creation, so the repository and its table share one storage. dataModelColumns are used
        /// only when the repository is first built. A later call with the same key returns the
        /// cached repository, whatever columns it passes.
        /// </summary>
        public IEntityRepository<DataModelRow> GetDataModelRowsRepository(DataModel dataModel, IEnumerable<DataModelColumn> dataModelColumns, string storageId = null)
        {
            if (dataModel == null) throw new ArgumentNullException(nameof(dataModel));            
            if (dataModelColumns == null) throw new ArgumentNullException(nameof(dataModelColumns));            

            // Example: storageId "s1" and signature "abc" give the key "s1_abc". A null or empty
            // storageId gives just "abc", so those two cases share one cache entry.
            string key = (string.IsNullOrEmpty(storageId) ? string.Empty : storageId + "_") + dataModel.Signature;
            if (!_dataModelsToDataModelRowsRepositoriesMappings.TryGetValue(key, out var repository))
            {
                // On a cache miss a connection is fetched for this storage id, instead of the user
                // connection that Initialize holds.
                IDbConnection db = DatabaseManager.GetUserDbConnection(storageId);               
                repository = _dataModelRowRepositoryFactory.GetRepository(db, dataModel, dataModelColumns, storageId);                
                // The repository is cached only after its table is created, so a failed creation
                // is tried again on the next call.
                DatabaseManager.CreateDataModelValuesTable(dataModel, dataModelColumns, storageId);
                _dataModelsToDataModelRowsRepositoriesMappings[key] = repository;
            }
            return repository;
        }

        /// <summary>
        /// Empties only the data model row cache; the repositories built by Initialize stay in
        /// place. After this, the next GetDataModelRowsRepository call for any key builds a new
        /// repository and calls CreateDataModelValuesTable again.
        /// </summary>
        public void ClearRepositoryCache()
        {
            _dataModelsToDataModelRowsRepositoriesMappings.Clear();
        }

        private void Initialize()
        {
            // Both schema updates run before any connection is taken or any repository is built,
            // so the repositories are created against the updated schemes.
            DatabaseManager.UpdateAccountsDbScheme();
            DatabaseManager.UpdateUserDbScheme();

            // Obtained once with no storage id and shared by every repository below except
            // Accounts.
            IDbConnection userDb = DatabaseManager.GetUserDbConnection();

            // Accounts is the only repository on the accounts database. It passes false as the
            // second factory argument, as do FormsResponses, ResponsesAnswers and
            // FormsAttachments. The other calls leave that argument to the factory's default.
            Accounts = _repositoryFactory.GetRepository<Account>(DatabaseManager.GetAccountsDbConnection(), false);
            Settings = _repositoryFactory.GetRepository<Settings>(userDb);
            SyncSettings = _repositoryFactory.GetRepository<SyncSettings>(userDb);
            Syncs = _repositoryFactory.GetRepository<Sync>(userDb);
            CustomLinks = _repositoryFactory.GetRepository<CustomLink>(userDb);
            CustomLinksTranslations = _repositoryFactory.GetRepository<CustomLinkTranslation>(userDb);
            Forms = _repositoryFactory.GetRepository<Form>(userDb);
            FormsResources = _repositoryFactory.GetRepository<FormResource>(userDb);
            FormsResponses = _repositoryFactory.GetRepository<FormResponse>(userDb, false);
            ResponsesAnswers = _repositoryFactory.GetRepository<ResponseAnswers>(userDb, false);
            FormsAttachments = _repositoryFactory.GetRepository<FormAttachment>(userDb, false);            
            DataModels = _repositoryFactory.GetRepository<DataModel>(userDb);
            DataModelsColumns = _repositoryFactory.GetRepository<DataModelColumn>(userDb);
            SharedResources = _repositoryFactory.GetRepository<SharedResource>(userDb);
            TaskDefinitions = _repositoryFactory.GetRepository<TaskDefinition>(userDb);
            TaskDefinitionCustomProperties = _repositoryFactory.GetRepository<TaskDefinitionCustomProperty>(userDb);
            TaskDefinitionFilterColumns = _repositoryFactory.GetRepository<TaskDefinitionFilterColumn>(userDb);
            MyTasks = _repositoryFactory.GetRepository<MyTask>(userDb);
            MyTaskPropertyValues = _repositoryFactory.GetRepository<MyTaskPropertyValue>(userDb);
            MyTaskStatuses = _repositoryFactory.GetRepository<MyTaskStatus>(userDb);
            MyTasksFilterSets = _repositoryFactory.GetRepository<TasksFilterSet>(userDb);
            ManagedTasksFilterSets = _repositoryFactory.GetRepository<ManagedTasksFilterSet>(userDb);
        }
    }
}
