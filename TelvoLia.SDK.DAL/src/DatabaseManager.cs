using Dapper;
using LanguageExt;
using Serilog;
using System.Data;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.DAL;

namespace TelvoLia.SDK.DAL;

public class DatabaseManager : IDatabaseManager
{
	/// <summary>
	/// Injected rather than created here, so the locking in this class covers every other holder of
	/// the same instance.
	/// </summary>
	private readonly object _userDbLockObject;
	private readonly IDbConnection _accountsDbConnection;
	private readonly IDbConnection _userDbConnection;
	private readonly IStorageManager<IDbConnection> _dataModelStorageManager;
	private readonly string _userStorageRoot;
	private readonly ILogger _logger;
	private readonly IEventBus _eventBus;

	/// <summary>
	/// Keyed by target version. AddUpdateStage keeps keys contiguous from 1, so the sorted order is
	/// also the order migrations must run in.
	/// </summary>
	private readonly SortedList<int, Action<IDbConnection, string, ILogger, IEventBus>> _accountsDbUpdateStages = [];
	private readonly SortedList<int, Action<IDbConnection, string, ILogger, IEventBus>> _usersDbUpdateStages = [];

	public DatabaseManager(
		IEventBus eventBus,
		AccountDbConnection accountsDbConnection,
		UserDbConnection userDbConnection,
		UserStorageRoot userStorageRoot,
		UserDBLockObject userDbLockObject,
		IStorageManager<IDbConnection> dataModelStorageManager,
		ILogger logger
		)
	{
		_eventBus = eventBus;
		_userDbLockObject = userDbLockObject;
		// Passed to every stage action, for the accounts database as well as the user database.
		_userStorageRoot = userStorageRoot.Value;
		_accountsDbConnection = accountsDbConnection.Value ?? throw new ArgumentNullException(nameof(accountsDbConnection));
		_userDbConnection = userDbConnection.Value ?? throw new ArgumentNullException(nameof(userDbConnection));
		_dataModelStorageManager = dataModelStorageManager;
		_logger = logger;

		InitializeUpdateStages();
	}

	public IStorageManager<IDbConnection> DataModelStorageManager => _dataModelStorageManager;

	public void UpdateAccountsDbScheme()
	{
		UpdateDatabaseScheme(_accountsDbConnection, _accountsDbUpdateStages);
	}

	public void UpdateUserDbScheme()
	{
		// Only user migrations are bracketed by events; if a stage throws, the completed event is
		// not published.
		_eventBus.Publish(new UserDatabaseUpdateStarted());

		UpdateDatabaseScheme(_userDbConnection, _usersDbUpdateStages);

		_eventBus.Publish(new UserDatabaseUpdateCompleted());
	}

	public void CreateDataModelValuesTable(DataModel dataModel, IEnumerable<DataModelColumn> dataModelColumns, string? storageId = null)
	{
		if (dataModel == null)
		{
			throw new ArgumentNullException(nameof(dataModel));
		}

		if (dataModelColumns == null)
		{
			throw new ArgumentNullException(nameof(dataModelColumns));
		}

		// The list always starts with the Id primary key, then one "name type" per column, named
		// by GetColumnNameById with the "c_" prefix. With no columns the table holds only Id.
		var columnDefinitions = string.Join(",", new List<string>() { "Id INTEGER PRIMARY KEY" }
			.Append(dataModelColumns.Map(x => x.ColumnId.GetColumnNameById("c_") + " "
			+ x.BaseType.DatabaseType
			)
			));

		// With "if not exists", calling this again for an existing table leaves it unchanged, even
		// if the columns now differ.
		var createTableExpression = $"create table if not exists {dataModel.GetDatabaseTableName("dm_")} ({columnDefinitions})";

		lock (_userDbLockObject)
		{
			// Resolved inside the lock, so a null or empty storageId uses the main user database
			// and any other value goes through the storage manager.
			var connection = GetUserDbConnection(storageId);
			connection.Execute(createTableExpression);
		}
	}

	public void DropDataModelValuesTable(DataModel dataModel, string? storageId = null)
	{
		if (dataModel == null)
		{
			throw new ArgumentNullException(nameof(dataModel));
		}

		lock (_userDbLockObject)
		{
			var connection = GetUserDbConnection(storageId);
			// If the drop fails, it is rolled back and the exception is swallowed, so callers get
			// no error.
			using (var transaction = connection.BeginTransaction())
			{
				try
				{
					transaction.Connection.Execute("drop table if exists " + dataModel.GetDatabaseTableName("dm_"), null, transaction);
					transaction.Commit();
				}
				catch (Exception)
				{
					transaction.Rollback();
				}
			}
		}
	}

	public IDbConnection GetAccountsDbConnection()
	{
		return _accountsDbConnection;
	}

	public IDbConnection GetUserDbConnection(string? storageId = null)
	{
		if (string.IsNullOrEmpty(storageId))
		{
			return _userDbConnection;
		}

		// The storage manager gets the id wrapped in Some; if it yields None, this returns
		// default, which is null.
		return _dataModelStorageManager.AddStorage(new Some<string>(storageId)).Match((conn) => conn,
			() => default);
	}

	private void UpdateDatabaseScheme(IDbConnection connection, SortedList<int, Action<IDbConnection, string, ILogger, IEventBus>> updateStages)
	{
		if (connection == null)
		{
			throw new ArgumentNullException(nameof(connection));
		}

		if (updateStages == null)
		{
			throw new ArgumentNullException(nameof(updateStages));
		}

		// SQLite reports 0 for a database whose version was never set, so every stage runs on a
		// new file.
		var dbCurrentVersion = GetDatabaseVersion(connection);

		// Example: at version 3 with user stages 1–16, keys 1–3 are skipped and 4–16 run in order.
		// At version 16 or higher nothing runs. TakeWhile(_ => true) passes every remaining stage
		// through.
		var stages = updateStages
			.SkipWhile(pair => dbCurrentVersion >= pair.Key)
			.TakeWhile(_ => true)
			.Select(pair => new { Version = pair.Key, UpdateAction = pair.Value });

		foreach (var stage in stages)
		{
			var startTime = DateTime.Now;

			// The same "USER DB" wording is logged for both databases.
			_logger.Verbose($"STARTED USER DB UPDATE TO VERSION {stage.Version}");

			stage.UpdateAction(connection, _userStorageRoot, _logger, _eventBus);

			// The version is written after each stage rather than once at the end. If a later
			// stage throws, the database keeps the last finished version and the next run restarts
			// at the failed stage.
			UpdateDatabaseVersion(connection, stage.Version);

			var newDate = DateTime.Now;

			_logger.Verbose($"FINISHED USER DB UPDATE TO VERSION {stage.Version} TIME ELAPSED: {newDate - startTime}");
		}
	}

	private static void UpdateDatabaseVersion(IDbConnection connection, int newVersion)
	{
		if (connection == null)
		{
			throw new ArgumentNullException(nameof(connection));
		}

		// Rejects 0 and negatives, since version 0 means no stage has run yet.
		if (newVersion <= 0)
		{
			throw new ArgumentException(nameof(connection) + " should be 1 or greater");
		}

		using (var transaction = connection.BeginTransaction())
		{
			connection.Execute($"PRAGMA user_version = {newVersion}");
			transaction.Commit();
		}
	}

	private static int GetDatabaseVersion(IDbConnection connection)
	{
		if (connection == null)
		{
			throw new ArgumentNullException(nameof(connection));
		}

		return connection.ExecuteScalar<int>("PRAGMA user_version");
	}

	/// <summary>
	/// Versions must be registered consecutively from 1, or AddUpdateStage throws while the object
	/// is being constructed.
	/// </summary>
	private void InitializeUpdateStages()
	{
		AddUpdateStage(_accountsDbUpdateStages, 1, DatabaseUpdateActions.UpdateAccountsDbToVersion1);
		AddUpdateStage(_accountsDbUpdateStages, 2, DatabaseUpdateActions.UpdateAccountsDbToVersion2);
		AddUpdateStage(_accountsDbUpdateStages, 3, DatabaseUpdateActions.UpdateAccountsDbToVersion3);
		AddUpdateStage(_accountsDbUpdateStages, 4, DatabaseUpdateActions.UpdateAccountsDbToVersion4);

		AddUpdateStage(_usersDbUpdateStages, 1, DatabaseUpdateActions.UpdateUserDbToVersion1);
		AddUpdateStage(_usersDbUpdateStages, 2, DatabaseUpdateActions.UpdateUserDbToVersion2);
		AddUpdateStage(_usersDbUpdateStages, 3, DatabaseUpdateActions.UpdateUserDbToVersion3);
		AddUpdateStage(_usersDbUpdateStages, 4, DatabaseUpdateActions.UpdateUserDbToVersion4);
		AddUpdateStage(_usersDbUpdateStages, 5, DatabaseUpdateActions.UpdateUserDbToVersion5);
		AddUpdateStage(_usersDbUpdateStages, 6, DatabaseUpdateActions.UpdateUserDbToVersion6);
		AddUpdateStage(_usersDbUpdateStages, 7, DatabaseUpdateActions.UpdateUserDbToVersion7);
		AddUpdateStage(_usersDbUpdateStages, 8, DatabaseUpdateActions.UpdateUserDbToVersion8);
		AddUpdateStage(_usersDbUpdateStages, 9, DatabaseUpdateActions.UpdateUserDbToVersion9);
		AddUpdateStage(_usersDbUpdateStages, 10, DatabaseUpdateActions.UpdateUserDbToVersion10);
		AddUpdateStage(_usersDbUpdateStages, 11, DatabaseUpdateActions.UpdateUserDbToVersion11);
		AddUpdateStage(_usersDbUpdateStages, 12, DatabaseUpdateActions.UpdateUserDbToVersion12);
		AddUpdateStage(_usersDbUpdateStages, 13, DatabaseUpdateActions.UpdateUserDbToVersion13);
		AddUpdateStage(_usersDbUpdateStages, 14, DatabaseUpdateActions.UpdateUserDbToVersion14);
		AddUpdateStage(_usersDbUpdateStages, 15, DatabaseUpdateActions.UpdateUserDbToVersion15);
		AddUpdateStage(_usersDbUpdateStages, 16, DatabaseUpdateActions.UpdateUserDbToVersion16);
	}

	private static void AddUpdateStage(
		SortedList<int, Action<IDbConnection, string, ILogger, IEventBus>> stages,
		int version,
		Action<IDbConnection, string, ILogger, IEventBus> updateAction)
	{
		if (stages == null)
		{
			throw new ArgumentNullException(nameof(stages));
		}

		if (updateAction == null)
		{
			throw new ArgumentNullException(nameof(updateAction));
		}

		if (version < 1)
		{
			throw new ArgumentException($"{nameof(version)} must be 1 or greater");
		}

		// Example: with keys 1, 2 and 3 registered, adding 5 or a second 3 throws "Expected
		// version is 4". Only 4 is accepted.
		if (stages.Count == 0)
		{
			if (version != 1)
			{
				throw new ArgumentException($"version of the first stage must be equal to 1");
			}

			stages.Add(version, updateAction);
		}
		else
		{
			var expected = stages.Keys.Last() + 1;

			if (version != expected)
			{
				throw new ArgumentException($"Expected {nameof(version)} is {expected}");
			}

			stages.Add(version, updateAction);
		}
	}

	/// <summary>
	/// Uses parameters instead of string concatenation. Returns the first matching row's CryptoKey,
	/// or null when no account matches.
	/// </summary>
	public static string? GetCryptoKeyByAccountIfExist(IDbConnection accountsDbConnection, string serverUrl, long portalId, string username)
	{
		var query = "select CryptoKey from accounts where ServerUrl=@ServerUrl and PortalId=@PortalId and Username=@Username";
		var args = new { ServerUrl = serverUrl, PortalId = portalId, Username = username };

		return accountsDbConnection.QueryFirstOrDefault<string>(query, args);
	}
}
