using Dapper;
using Dapper.Contrib.Extensions;
using LanguageExt;
using LiteDB;
using Newtonsoft.Json;
using Serilog;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TelvoLia.Common;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.DAL.FileManager;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.DTO.Stats;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;

namespace TelvoLia.SDK.DAL
{
	public static class DatabaseUpdateActions
	{
		/// <summary>
		/// WorldLayerModel -add accounts table
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="storageRoot"></param>
		/// <param name="logger"></param>
		public static void UpdateAccountsDbToVersion1(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus)
		{
			// This step runs first in the accounts chain. It only creates objects if they are
			// missing, so running it again is harmless.
			if (connection == null)
				throw new System.ArgumentNullException(nameof(connection));

			var sql1 = @"
                create table if not exists accounts (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ServerUrl TEXT,
                    IsSSO INTEGER,
                    PortalId INTEGER,
                    Username TEXT,
                    AccessToken TEXT,
                    RefreshToken TEXT,
                    ExpiresIn INTEGER,
                    IsTemporary INTEGER,
                    LoggedIn INTEGER,
                    LastLoggedIn INTEGER,
                    ContactId INTEGER,
                    Email TEXT,
                    UserId INTEGER,
                    Login TEXT,
                    Language TEXT,
                    CryptoKey TEXT
                    )";

			// The unique index makes the same server, portal and username pair fail to insert a
			// second time, rather than producing duplicate accounts.
			string sql2 = @"create unique index if not exists unique_server_portarl_username on accounts (ServerUrl, PortalId, Username)";

			var result1 = connection.Execute(sql1);
			var result2 = connection.Execute(sql2);
		}

		/// <summary>
		/// Perform conversion from LiteDB database files containing the Data of a single user to single global file storage database.
		/// Migrate global Branding.db too.
		/// </summary>
		/// <param name="storageRoot">Storage to look for storages in</param>
		public static void UpdateAccountsDbToVersion2(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus) => MigrateLiteDBToBinaryStorage(storageRoot + @"\Branding.db", logger, !new FeatureConfig().DevTools);

		public static void UpdateAccountsDbToVersion3(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus)
		{
			// Removes the LiteDB branding file left behind by version 2. A failed delete is only
			// logged, so the update carries on and the file may stay.
			var orphanedFile = $"{storageRoot}\\Branding.db";
			try
			{
				if (File.Exists(orphanedFile))
				{
					File.Delete(orphanedFile);
					logger.Information($"Successfully removed {orphanedFile}");
				}
			}
			catch (System.Exception ex)
			{
				logger.Error($"An exception occured while trying to delete {orphanedFile}: {ex.Message}");
			}
		}

		/// <summary>
		/// Migrates the accounts database to a new key storage scheme.
		/// In version ~4.0.0 and up, the authentication keys are stored in a separate Database from the actual data.
		/// This means that the Encryption key is now logically decoupled from the username and password.
		/// All entries in the Accounts database are updated to get an explicit EncryptionKey. Also, an additional entry is created in the new database
		/// for each account, at its bare minimum containing all account data and the encryption key.
		/// This function can be called regardless of whether an account was downloaded ("Sync'ed") in the past or not. All traces of previous versions
		/// of the Application can therefore be left out by logic in any subsequent versions.
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="storageRoot"></param>
		/// <param name="logger"></param>
		/// <param name="eventBus"></param>
		public static void UpdateAccountsDbToVersion4(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus)
		{
			// A failed key migration is logged and swallowed, so the accounts database is still
			// marked as version 4 even if no account was converted.
			try
			{
				connection.MigrateAccountsDBToNewKeyScheme(logger);
			}
			catch (System.Exception ex)
			{
				logger.Error($"An exception occured while trying to migrate accounts DB to new key scheme: {ex.Message}");
			}
		}

		/// <summary>
		/// Create the legacy table structure for anyone updating from DAL v1 to v11 
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="storageRoot"></param>
		/// <param name="logger"></param>
		/// <exception cref="System.ArgumentNullException"></exception>
		public static void UpdateUserDbToVersion1(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus)
		{
			// Every table is created with "if not exists". This step therefore leaves databases
			// that already have these tables unchanged, including their columns.
			if (connection == null)
				throw new System.ArgumentNullException(nameof(connection));

			var sql1 = @"
                create table if not exists settings (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ForceFullSync INTEGER,
                    UploadWhenOnline INTEGER,
                    Autosave INTEGER,
                    AutosaveIsSetByUser INTEGER,
                    LastUpload INTEGER,
                    LastDownload INTEGER,
                    TaskCardViewActive INTEGER,
                    TaskDefinitionFilter INTEGER,
                    TasksSortField INTEGER,
                    TasksSortDirection INTEGER,
                    TasksSortFieldCustomProperty TEXT,
                    Language TEXT
                )";

			var sql2 = @"
                create table if not exists sync_settings (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    AllowPin INTEGER,
                    AutosaveResponses INTEGER,
                    NativeAppColor TEXT,
                    DownloadFiles INTEGER,
                    CleanUpRule INTEGER,
                    UploadedFilesTtlInDays INTEGER,
                    HideCompleted INTEGER,
                    AccountLanguage TEXT,
                    DefaultLanguage TEXT,
                    SupportedLanguages TEXT,
                    FormsTabName TEXT,
                    TasksTabName TEXT,
                    DashboardsTabName TEXT,
                    LogoUrl TEXT,
                    LogoVersion TEXT,
                    LastSynced INTEGER,
                    Login TEXT,
                    ContactId INTEGER,
                    FormsTabVisible INTEGER,
                    TasksTabVisible INTEGER,
                    DashboardsTabVisible INTEGER
                )";

			var sql3 = @"
                create table if not exists syncs (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    LastSynced INTEGER,
                    SyncVersion TEXT,
                    SharedResourcesVersion TEXT,
                    State INTEGER,
                    FullSyncNeeded INTEGER
                )";

			var sql4 = @"
                create table if not exists forms (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    FormId INTEGER,
                    Title TEXT,
                    Version TEXT,
                    StartDate INTEGER,
                    EndDate INTEGER,
                    LastSynced INTEGER,
                    AllowEditResponses INTEGER,
                    AllowCopyResponses INTEGER,
                    AllowDeleteResponses INTEGER,
                    ResponsesCount INTEGER,
                    ResponsesLimit INTEGER,
                    SingleVoting INTEGER,
                    Status INTEGER,
                    TaskDefinitionBound INTEGER,
                    NewVersionAvailable INTEGER
                )";

			var sql5 = @"
                create table if not exists forms_resources (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    FormId INTEGER,
                    FormVersion TEXT,
                    Path TEXT,
                    LocalPath TEXT,
                    MimeType TEXT,
                    Encoding TEXT,
                    LastSynced INTEGER
                )";

			var sql6 = @"
                create table if not exists forms_responses (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    FormId INTEGER,
                    OnlineId INTEGER,
                    OfflineId TEXT,
                    Status INTEGER,
                    RawStatus INTEGER,
                    Label TEXT,
                    CreateDate INTEGER, 
                    UpdateDate INTEGER,
                    Traces TEXT,
                    Answers TEXT,
                    LastSynced INTEGER,
                    Uploaded INTEGER,
                    Changed INTEGER,
                    Deleted INTEGER,
                    Pinned INTEGER,
                    PageIndex INTEGER,
                    AttachmentsUrl TEXT,
                    Url TEXT
                )";

			var sql7 = @"
                create table if not exists forms_attachments (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ResponseOnlineId INTEGER,
                    ResponseOfflineId TEXT,
                    QuestionId INTEGER,
                    AnswerId INTEGER,
                    FileId INTEGER,
                    MarkupId INTEGER,
                    Checksum TEXT,
                    Version TEXT,
                    Name TEXT,
                    FileName TEXT,
                    MarkupUrl TEXT,
                    LocalFileName TEXT,
                    MimeType TEXT,
                    Size INTEGER,
                    LastSynced INTEGER,
                    State INTEGER,
                    Timestamp INTEGER
                )";

			var sql8 = @"
                create table if not exists data_models (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Label TEXT,
                    ModelId INTEGER,
                    ModelVersion TEXT,
                    ModifiedAmount INTEGER,
                    Amount INTEGER,
                    NameFormula TEXT,
                    ViewId INTEGER,
                    ViewVersion TEXT,
                    Snapshot INTEGER,
                    LastSynced INTEGER,
                    Filters TEXT
                )";

			var sql9 = @"
                create table if not exists data_models_columns (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ModelId INTEGER,
                    ViewId INTEGER,
                    ModelViewVersion TEXT,
                    ColumnId INTEGER,
                    Name TEXT,
                    BaseType INTEGER,
                    Nullable INTEGER,
                    PrimaryKey INTEGER,
                    IsUnique INTEGER,
                    DecimalDivider TEXT,
                    UTDecimals INTEGER,
                    UTFormat TEXT,
                    UTMax TEXT,
                    UTMin TEXT,
                    UTName TEXT,
                    UTPattern TEXT,
                    UTPrefix TEXT,
                    UTSuffix TEXT,
                    UTThousandDivider TEXT,
                    UTType INTEGER,
                    UTWidth INTEGER
                )";

			var sql10 = @"
                create table if not exists shared_resources (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Version TEXT,
                    Path TEXT,
                    LocalPath TEXT,
                    MimeType TEXT,
                    Encoding TEXT,
                    LastSynced INTEGER
                )";

			var sql11 = @"
                create table if not exists custom_links (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    LinkId INTEGER,
                    Url TEXT
                )";

			var sql12 = @"
                create table if not exists custom_links_translations (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CustomLinkId INTEGER,
                    Language TEXT,
                    Value TEXT
                )";

			var sql13 = @"
                create table if not exists task_definitions (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ContactManagerModelId INTEGER,
                    ContactManagerViewId INTEGER,
                    FormId INTEGER,
                    TaskDefinitionId INTEGER,
                    RequireDueDate INTEGER,
                    RequireFormSubmissionToCloseTask INTEGER,
                    Assign INTEGER,
                    AssignedViewId INTEGER,
                    EditDueDate INTEGER,
                    ModifyClosedTask INTEGER,
                    Unassign INTEGER,
                    StatusQuestionId INTEGER,
                    Title TEXT,
                    Managed INTEGER
                )";

			var sql14 = @"
                create table if not exists task_definitions_custom_properties (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TaskDefinitionId INTEGER,
                    PropertyId INTEGER,
                    AnswerId INTEGER,
                    QuestionId INTEGER,
                    ValueFormat TEXT,
                    ValueType INTEGER,
                    Title TEXT,
                    Filter INTEGER,
                    Manager INTEGER,
                    MyTasks INTEGER,
                    TaskDetail INTEGER
                )";

			var sql15 = @"
                create table if not exists task_definitions_columns_filters (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TaskDefinitionId INTEGER,
                    ColumnId INTEGER
                )";

			var sql16 = @"
                create table if not exists tasks (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    AssignDate INTEGER,
                    AssigneeId INTEGER,
                    Closed INTEGER,
                    Created INTEGER,
                    CreatedBy TEXT,
                    Description TEXT,
                    DueDate INTEGER,
                    TaskId INTEGER,
                    ResponseId INTEGER,
                    ResponseOfflineId TEXT,
                    StatusId INTEGER,
                    Summary TEXT,
                    TaskDefinitionId INTEGER,
                    Updated INTEGER,
                    Version TEXT,
                    ViewDate INTEGER,
                    IsModified INTEGER,
                    Pinned INTEGER,
                    ChangedFields TEXT,
                    UploadStatus INTEGER
                )";

			var sql17 = @"
                create table if not exists task_definition_statuses (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TaskDefinitionId INTEGER,
                    AnswerId INTEGER,
                    Closed INTEGER,
                    StatusId INTEGER,
                    Title TEXT
                )";

			var sql18 = @"
                create table if not exists tasks_property_values (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TaskId INTEGER,
                    ValueId INTEGER,
                    Value TEXT
                )";

			var sql19 = @"
                create table if not exists tasks_filter_sets (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TaskDefinitionId INTEGER,
                    Title TEXT,
                    FilterSet TEXT
                )";

			// The statements run one by one with no transaction. A failure partway through leaves
			// the earlier tables created.
			var result1 = connection.Execute(sql1);
			var result2 = connection.Execute(sql2);
			var result3 = connection.Execute(sql3);
			var result4 = connection.Execute(sql4);
			var result5 = connection.Execute(sql5);
			var result6 = connection.Execute(sql6);
			var result7 = connection.Execute(sql7);
			var result8 = connection.Execute(sql8);
			var result9 = connection.Execute(sql9);
			var result10 = connection.Execute(sql10);
			var result11 = connection.Execute(sql11);
			var result12 = connection.Execute(sql12);
			var result13 = connection.Execute(sql13);
			var result14 = connection.Execute(sql14);
			var result15 = connection.Execute(sql15);
			var result16 = connection.Execute(sql16);
			var result17 = connection.Execute(sql17);
			var result18 = connection.Execute(sql18);
			var result19 = connection.Execute(sql19);
		}

		/// <summary>
		/// Add the managed tasks filter sets table
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="storageRoot"></param>
		/// <param name="logger"></param>
		/// <param name="eventBus"></param>
		/// <exception cref="System.ArgumentNullException"></exception>
		public static void UpdateUserDbToVersion2(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus)
		{
			if (connection == null)
				throw new System.ArgumentNullException(nameof(connection));

			var sql1 = @"
                create table if not exists managed_tasks_filter_sets (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TaskDefinitionId INTEGER,
                    Title TEXT,
                    FilterSet TEXT
                )";

			var result1 = connection.Execute(sql1);
		}

		/// <summary>
		/// Add Login expiration time configuration setting
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="storageRoot"></param>
		/// <param name="logger"></param>
		/// <param name="eventBus"></param>
		/// <exception cref="System.ArgumentNullException"></exception>
		public static void UpdateUserDbToVersion3(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus)
		{
			if (connection == null)
				throw new System.ArgumentNullException(nameof(connection));

			// These plain "alter table add" statements are not idempotent. Running the same
			// version twice fails with a duplicate-column error, so each step must run exactly
			// once.
			var sql1 = @"alter table sync_settings add LoginExpirationTimeout INTEGER";

			var result1 = connection.Execute(sql1);
		}

		/// <summary>
		/// Add detailed sync result column for full sync result information
		/// </summary>
		public static void UpdateUserDbToVersion4(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus)
		{
			if (connection == null)
				throw new System.ArgumentNullException(nameof(connection));

			var sql = "alter table syncs add SyncDetailResult TEXT";

			connection.Execute(sql);
		}

		/// <summary>
		/// Add if the task definition should create a task
		/// </summary>
		public static void UpdateUserDbToVersion5(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus)
		{
			if (connection == null)
				throw new System.ArgumentNullException(nameof(connection));

			var sql = "alter table task_definitions add CreateTask INTEGER";

			connection.Execute(sql);
		}

		/// <summary>
		/// Add task summary/description texts and active for days to db
		/// </summary>
		public static void UpdateUserDbToVersion6(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus)
		{
			if (connection == null)
				throw new System.ArgumentNullException(nameof(connection));

			var sql = "alter table task_definition_statuses add IsDefault INTEGER";

			connection.Execute(sql);

			var sql2 = "alter table task_definitions add DefaultTaskSummary TEXT";
			connection.Execute(sql2);

			var sql3 = "alter table task_definitions add DefaultTaskDescription TEXT";
			connection.Execute(sql3);

			var sql4 = "alter table task_definitions add ActiveForDays INTEGER";
			connection.Execute(sql4);

			var sql5 = "alter table sync_settings add UserId INTEGER";
			connection.Execute(sql5);

			var sql6 = "alter table sync_settings add TimeZoneId TEXT";
			connection.Execute(sql6);

			var sql7 = "alter table tasks add Creator INTEGER";
			connection.Execute(sql7);

			var sql8 = "alter table tasks add DescriptionExpression TEXT";
			connection.Execute(sql8);

			var sql9 = "alter table tasks add SummaryExpression TEXT";
			connection.Execute(sql9);
		}

		/// <summary>
		/// Set upload state correctly for response changes
		/// </summary>
		public static void UpdateUserDbToVersion7(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus)
		{
			if (connection == null)
				throw new System.ArgumentNullException(nameof(connection));
			var responses = connection.GetAll<FormResponse>();
			// Dapper.Contrib writes every mapped property back, so re-saving each unchanged
			// response makes the entity's own logic store its current values. All responses are
			// updated in a single transaction, so either all of them change or none do.
			var transaction = connection.BeginTransaction();
			try
			{
				foreach (var response in responses)
				{
					connection.Update(response, transaction);
				}
				transaction.Commit();
			}
			finally
			{
				transaction?.Dispose();
			}
		}

		/// <summary>
		/// Add features column to the sync settings.
		/// </summary>
		public static void UpdateUserDbToVersion8(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus)
		{
			if (connection == null)
				throw new System.ArgumentNullException(nameof(connection));

			var sql1 = "alter table sync_settings add features TEXT";
			connection.Execute(sql1);
		}

		/// <summary>
		/// Save offline response answers to another table.
		/// </summary>
		public static void UpdateUserDbToVersion9(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus)
		{
			if (connection == null)
				throw new System.ArgumentNullException(nameof(connection));

			var createResponseAnswersTable = @"
                create table if not exists responses_answers (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    OfflineId TEXT,
                    Answers TEXT
                )";
			connection.Execute(createResponseAnswersTable);

			// Load responses, save answers to its own table, and update the response answers to null afterwards
			var responses = connection.GetAll<FormResponse>();
			// The answers are copied to local variables before Update, so the insert below gets
			// the value that was read, whatever Update does to the entity. Each responses_answers
			// row is keyed by OfflineId, so responses without an offline id end up with a null
			// key.
			IDbTransaction tran = connection.BeginTransaction();
			try
			{
				foreach (var response in responses)
				{
					string answers = response.Answers;

					// First update the response so the answers are automatically loaded while it is still available
					connection.Update(response, tran);

					// Now add the answers to another table
					connection.Insert(new ResponseAnswers
					{
						OfflineId = response.OfflineId,
						Answers = answers
					}, tran);
				}
				tran.Commit();
			}
			finally
			{
				tran?.Dispose();
			}
		}

		/// <summary>
		/// Add user settings to the database as JSON to group the configuration.
		/// - convert existing config to the user settings json
		/// - columns to be removed: ForceFullSync, Language, UploadWhenOnline, Autosave, AutosaveIsSetByUser, LastUpload, LastDownload,
		/// TaskCardViewActive, TaskDefinitionFilter, TasksSortField, TasksSortDirection, TasksSortFieldCustomProperty
		/// </summary>
		public static void UpdateUserDbToVersion10(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus)
		{
			if (connection == null)
				throw new System.ArgumentNullException(nameof(connection));

			var sql = "alter table settings add UserSettings TEXT";
			connection.Execute(sql);

			// Convert the current settings to JSON to user settings
			var settings = connection.GetAll<Settings>().HeadOrNone();

			settings.IfSome(settings =>
			{
				// The old columns are kept as they are and only copied into JSON. The values after
				// Language are fixed starting values for settings that had no column before.
				settings.UserSettings = JsonConvert.SerializeObject(new UserSettings(
					settings.ForceFullSync,
					settings.UploadWhenOnline,
					settings.Autosave,
					settings.AutosaveIsSetByUser,
					settings.LastUpload,
					settings.LastDownload,
					settings.TaskCardViewActive,
					settings.TaskDefinitionFilter,
					settings.TasksSortField,
					settings.TasksSortDirection,
					settings.TasksSortFieldCustomProperty,
					settings.Language,
					null,
					2,
					0,
					new Dictionary<long, long>(),
					new UsageHistoryItem[0]));

				// The update is committed on its own transaction. Disposing without a commit rolls
				// it back, so a failed Update leaves UserSettings empty.
				using (IDbTransaction transaction = connection.BeginTransaction())
				{
					connection.Update(settings, transaction);
					transaction.Commit();
				}
			});
		}

		/// <summary>
		/// Save upload status to each response
		/// </summary>
		public static void UpdateUserDbToVersion11(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus)
		{
			if (connection == null)
				throw new System.ArgumentNullException(nameof(connection));

			var sql1 = "alter table forms_responses add UploadStatus INTEGER";
			connection.Execute(sql1);

			// Load responses and set their upload status
			var responses = connection.GetAll<FormResponse>();
			IDbTransaction tran = connection.BeginTransaction();
			try
			{
				foreach (var response in responses)
				{
					// The new status is derived from the old Uploaded flag alone. Any response
					// that was not uploaded becomes No.
					response.UploadStatus = response.Uploaded ? UploadStatus.Yes : UploadStatus.No;
					connection.Update(response, tran);
				}
				tran.Commit();
			}
			finally
			{
				tran?.Dispose();
			}
		}

		/// <summary>
		/// Set AllowUploadSingleResponse to true for all existing sites
		/// </summary>
		public static void UpdateUserDbToVersion12(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus)
		{
			if (connection == null)
				throw new System.ArgumentNullException(nameof(connection));

			var sql1 = "alter table sync_settings add AllowUploadSingleResponse INTEGER";
			connection.Execute(sql1);

			// Load sync settings, and set AllowUploadSingleResponse to true
			var syncSettings = connection.GetAll<SyncSettings>();
			IDbTransaction tran = connection.BeginTransaction();
			try
			{
				// Every sync settings row gets the flag, so existing sites keep single-response
				// upload. New rows depend on the entity's default.
				foreach (var setting in syncSettings)
				{
					setting.AllowUploadSingleResponse = true;
					connection.Update(setting, tran);
				}
				tran.Commit();
			}
			finally
			{
				tran?.Dispose();
			}
		}

		/// <summary>
		/// Convert branding.db and storage.db to single databases using efficient page based KeyStorage.
		/// </summary>
		public static void UpdateUserDbToVersion13(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus)
		{
			// Counts every file under the storage root, including the LiteDB files that are about
			// to be converted, because the conversion writes a second copy of their contents
			// beside them before the old files are removed in version 14.
			var spaceNeeded = DirectorySize(new DirectoryInfo(storageRoot));
			var currentDrive = new DriveInfo(Path.GetPathRoot(storageRoot));
			// Requires 20% headroom over the current storage size. For example, a 500 MB storage
			// root needs more than 600 MB free on its drive before the migration is allowed to
			// start.
			if (currentDrive.AvailableFreeSpace < spaceNeeded * 1.2)
			{
				// The learn-more action opens the help page and then raises the same dialog again,
				// so the user always ends up back at the choice between reading more and closing
				// the application.
				void LearnMore()
				{
					"https://help.vendor.example/hc/latest/windows-4-0-0-replacing-litedb-with-custom-key-sto".StartProcessUsingShellExecute();
					ShowDialog();
				}

				// The dialog is raised through the event bus rather than shown here, so this
				// method does not wait for the user to answer. The only way out it offers is to
				// shut down the application.
				void ShowDialog()
				{
					var noSpaceEvent = new CustomDialogRequested(
						"CustomDialog.NoFreeSpaceDialogTitle",
						"CustomDialog.NoFreeSpaceDialogMessage",
						"CustomDialog.LearnMoreButtonLabel",
						"CustomDialog.CloseApplicationButtonLabel",
						LearnMore,
						() =>
						{
							Application.Current?.Shutdown();
						});

					eventBus.Publish(noSpaceEvent);
				}

				// The loop blocks this update thread for good, so the migration never runs and no
				// later update step is ever reached on a drive that is too full. The process only
				// ends when the close button calls Application.Current.Shutdown.
				ShowDialog();
				while (true)
				{
					Thread.Sleep(100);
				}
			}

			// The conversion writes each file next to its LiteDB source and leaves the source in
			// place. The LiteDB files are only deleted by version 14, so that step must stay after
			// this one.
			var databases = GetLiteDBDatabases(storageRoot);
			var featureConfig = new FeatureConfig();
			// Converts each database on its own. An exception in one file stops the loop and
			// leaves the files after it unconverted.
			foreach (var db in databases)
			{
				MigrateLiteDBToBinaryStorage(db, logger, !featureConfig.DevTools);
			}
		}

		/// <summary>
		/// Attempts to find all LiteDB database and delete them.
		/// Database files should not be locked when this is called, since this will be performed in the End
		/// phase of the update cycle.
		/// </summary>
		/// <param name="storageRoot">Root of the user's storage</param>
		/// <param name="logger">Serilog logger</param>
		public static void UpdateUserDbToVersion14(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus)
		{
			// This step deletes the same LiteDB paths that version 13 converted, so it assumes
			// version 13 has already finished. Each failed delete is logged and skipped, and the
			// remaining files are still tried.
			var databases = GetLiteDBDatabases(storageRoot);
			foreach (var database in databases)
			{
				try
				{
					if (File.Exists(database))
					{
						File.Delete(database);
						logger.Information($"Successfully removed {database}");
					}
				}
				catch (System.Exception ex)
				{
					logger.Error($"An exception occured while trying to delete {database}: {ex.Message}");
				}
			}
		}

		/// <summary>
		/// Add visibility start and end dates to forms
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="storageRoot"></param>
		/// <param name="logger"></param>
		/// <param name="eventBus"></param>
		/// <exception cref="System.ArgumentNullException"></exception>
		public static void UpdateUserDbToVersion15(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus)
		{
			if (connection == null)
				throw new System.ArgumentNullException(nameof(connection));

			var sql1 = "alter table forms add VisibilityStartDate INTEGER";
			connection.Execute(sql1);

			var sql2 = "alter table forms add VisibilityEndDate INTEGER";
			connection.Execute(sql2);
		}

		/// <summary>
		/// Add master offline id to responses
		/// </summary>
		public static void UpdateUserDbToVersion16(IDbConnection connection, string storageRoot, ILogger logger, IEventBus eventBus)
		{
			if (connection == null)
				throw new System.ArgumentNullException(nameof(connection));

			var sql1 = "alter table forms_responses add MasterOfflineId TEXT";
			connection.Execute(sql1);
		}

		/// <summary>
		/// Return list of LiteDB database paths
		/// </summary>
		private static IEnumerable<string> GetLiteDBDatabases(string storageRoot)
		{
			// Paths are joined with a backslash, so this only forms valid paths on Windows.
			var storagesFolderPath = storageRoot + @"\storages";
			var brandingDbPath = storageRoot + @"\storage.db";

			// return storage.db, if folder storages does not exist so no database migration happened of user's storage
			return !Directory.Exists(storagesFolderPath)
				? new[] { brandingDbPath }
				: Directory.EnumerateFiles(storagesFolderPath, "*.db")
					.Append(brandingDbPath);
		}

		/// <summary>
		/// Calculate size of specified directory from length of contained files 
		/// </summary>
		private static long DirectorySize(DirectoryInfo directoryInfo)
		{
			// Walks the tree recursively and adds up file lengths only. An unreadable subfolder
			// throws and aborts the update step that called it.
			long size = 0;
			foreach (FileInfo fi in directoryInfo.GetFiles())
			{
				size += fi.Length;
			}

			foreach (DirectoryInfo di in directoryInfo.GetDirectories())
			{
				size += DirectorySize(di);
			}

			return size;
		}

		/// <summary>
		/// Perform an in place conversion of LiteDB databases to page based Key Storage.
		/// </summary>
		private static void MigrateLiteDBToBinaryStorage(string path, ILogger logger, bool encrypt)
		{
			// A missing file counts as already migrated. This lets the same path be passed on
			// every run without checking it first.
			if (!File.Exists(path))
			{
				// Nothing to do
				return;
			}

			var liteDB = new LiteDatabase(new ConnectionString(path));
			var files = liteDB.FileStorage.FindAll();

			// The new storage takes the database file name without its extension, in the same
			// folder. For example, C:\root\storage.db becomes C:\root\storage.
			var storageName = Path.GetFileNameWithoutExtension(path);
			var binaryStorage = new BinaryStorage(Path.GetDirectoryName(path) + @"\" + storageName, logger, encrypt, true);

			// Each stored file is read fully into memory and written under its LiteDB file id, so
			// the ids stay the same in the new storage.
			foreach (var key in files)
			{
				using var stream = new MemoryStream();
				liteDB.FileStorage.Download(key.Id, stream);
				// Put is asynchronous, but it is run synchronously here because the update actions
				// themselves are synchronous.
				System.Func<Task<bool>> put = async () => await binaryStorage.Put(key.Id, stream.ToArray(), string.Empty);
				put.RunSync();
			}

			// The index is written only once, after every file has been put. If the loop throws,
			// the flush never happens.
			System.Func<Task> flush = async () => await binaryStorage.FlushIndex();
			flush.RunSync();

			// Both stores are released only on the success path. An exception in the loop above
			// skips these calls.
			liteDB.Dispose();
			binaryStorage.Dispose();
		}
	}
}
