/*
 * Exercises the data layer against real SQLite files created in a fresh temporary folder for each
 * test instance, as xUnit constructs the class once per test. The constructor opens both
 * connections, binds the formatting functions to each, and hands them to a DatabaseManager that
 * the CachedDataLayer wraps. Tests then go through that layer, the file storage manager and the
 * data-model query processor. SeedModel is the shared setup for the query tests and returns a
 * processor over the seeded layer. Dispose closes both connections before the folder is removed.
 */
using System.Data.SQLite;
using Dapper;
using Serilog.Core;
using TelvoLia.Common.EventBus;
using TelvoLia.SDK.DAL;
using TelvoLia.SDK.DAL.FileManager;
using TelvoLia.SDK.DAL.Repositories;
using TelvoLia.SDK.DAL.SQLBindedFunctions;
using TelvoLia.SDK.DataModels;
using TelvoLia.SDK.DataModels.Builders;
using TelvoLia.SDK.DataModels.Exceptions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.DTO.Entities.Forms;
using Xunit;

namespace TelvoLia.Tests;

/// <summary>
/// The databases are joined as AppStartup (Accounts.db) and UserService (User.db in DebugMode, with
/// the WAFORMAT* functions bound) make them, on unencrypted SQLite files in a temp folder.
/// </summary>
public sealed class DalTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so databases and stored files never carry over
    /// between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("dal").FullName;
    private readonly SQLiteConnection _accounts;
    private readonly SQLiteConnection _user;
    private readonly CachedDataLayer _dal;

    public DalTests()
    {
        _accounts = Open("Accounts.db");
        _user = Open("User.db");
        // The same lock object goes to both the repository factory and the manager.
        var lockObject = new UserDBLockObject();
        var factory = new EntityRepositoryFactory(lockObject);
        // The first test relies on this construction alone having left both databases at their
        // latest schema version.
        var manager = new DatabaseManager(new SimpleEventBus(), new AccountDbConnection(_accounts), new UserDbConnection(_user),
            new UserStorageRoot(_root), lockObject, new DataModelStorageManager(Directory.CreateDirectory(Path.Combine(_root, "data")).FullName, None), Logger.None);
        // The one factory instance is passed for both factory parameters.
        _dal = new CachedDataLayer(manager, factory, factory);
    }

    private SQLiteConnection Open(string name)
    {
        var connection = new SQLiteConnection($"Data Source={Path.Combine(_root, name)}");
        connection.Open();
        // Functions bound with BindFunction are registered on this connection only, which is why
        // both databases are opened through this helper.
        connection.BindFunction(new WaFormatDecimalSQLiteFunction());
        connection.BindFunction(new WaFormatValueSQLiteFunction());
        return connection;
    }

    public void Dispose()
    {
        // The connections are disposed first so the database files are released before
        // DeleteFolder removes them.
        _accounts.Dispose();
        _user.Dispose();
        DeleteFolder(_root);
    }

    // A binary store writes its index in the background, so that write may land while the folder
    // is being removed; the removal is tried again then.
    internal static void DeleteFolder(string path)
    {
        // The loop has no bound of its own; the catch filter ends it. Attempts 1 to 19 sleep 50 ms
        // and retry, and an IOException on attempt 20 propagates, so at most 950 ms is spent
        // waiting.
        for (var attempt = 1; ; attempt++)
        {
            try { Directory.Delete(path, true); return; }
            catch (IOException) when (attempt < 20) { Thread.Sleep(50); }
        }
    }

    [Fact]
    public void NewDatabasesGetEveryTableOfTheSchemaAndTheLatestVersion()
    {
        Assert.Equal(4, _accounts.ExecuteScalar<int>("PRAGMA user_version"));
        Assert.Equal(16, _user.ExecuteScalar<int>("PRAGMA user_version"));
        Assert.Contains("accounts", _accounts.Query<string>("select name from sqlite_master where type = 'table'"));
        var tables = _user.Query<string>("select name from sqlite_master where type = 'table'").ToArray();
        Assert.All(new[] { "settings", "sync_settings", "syncs", "forms", "forms_resources", "forms_responses", "forms_attachments",
            "data_models", "data_models_columns", "shared_resources", "custom_links", "custom_links_translations", "task_definitions",
            "task_definitions_custom_properties", "task_definitions_columns_filters", "tasks", "task_definition_statuses",
            "tasks_property_values", "tasks_filter_sets", "managed_tasks_filter_sets", "responses_answers" }, table => Assert.Contains(table, tables));
        Assert.Contains("MasterOfflineId", _user.Query<string>("select name from pragma_table_info('forms_responses')"));
        Assert.DoesNotContain("INTEGER", _user.Query<string>("select name from pragma_table_info('data_models')"));
    }

    [Fact]
    public async Task EntityInsertedReadUpdatedAndDeletedThroughTheDataLayerComesBackAsStored()
    {
        var form = new Form { FormId = 42, Title = "Inspection", Status = FormStatus.Complete };
        // InsertAsync both returns the new id and writes it back into the entity.
        var id = await _dal.Forms.InsertAsync(form);
        Assert.Equal(id, form.Id);
        // On a fresh table the next insert gets the next consecutive id.
        Assert.Equal(id + 1, await _dal.Forms.InsertAsync(new Form { FormId = 43 }));

        var stored = await _dal.Forms.GetAsync(id);
        Assert.Equal((42L, "Inspection", FormStatus.Complete), (stored.FormId, stored.Title, stored.Status));
        stored.Title = "Audit";
        Assert.True(await _dal.Forms.UpdateAsync(stored));
        Assert.Equal("Audit", (await _dal.Forms.GetAsync(id)).Title);
        Assert.True(await _dal.Forms.DeleteAsync(id));
        Assert.Null(await _dal.Forms.GetAsync(id));
        // The count is 1 because the second form, FormId 43, is still stored.
        Assert.Equal(1, await _dal.Forms.Count());

        // [Computed] CompressedAnswers stays out of the row and is rebuilt from the stored Answers.
        var answersId = await _dal.ResponsesAnswers.InsertAsync(new ResponseAnswers { OfflineId = "o1", CompressedAnswers = "{\"q1\":\"yes\"}" });
        Assert.Equal("{\"q1\":\"yes\"}", (await _dal.ResponsesAnswers.GetAsync(answersId)).CompressedAnswers);

        // The accounts repository as AppStartup builds it, on the accounts database.
        var accounts = new EntityRepository<Account>(_accounts);
        var accountId = await accounts.InsertAsync(new Account { ServerUrl = "http://127.0.0.1", PortalId = 7, Username = "ann" });
        // A row written through a repository built directly on the accounts connection is readable
        // through _dal.Accounts, so both use the same accounts database.
        Assert.Equal("ann", (await _dal.Accounts.GetAsync(accountId)).Username);
    }

    [Fact]
    public async Task FileStoredThroughTheFileManagerReadsBackAndIsGoneAfterDelete()
    {
        var storages = new StorageManager(new FormsStorageRoot(Directory.CreateDirectory(Path.Combine(_root, "storages")).FullName), Logger.None, new ProtectData(false));
        // AddStorage returns an option; IfNone turns a missing storage into a test failure.
        var files = storages.AddStorage("42").IfNone(() => throw new Xunit.Sdk.XunitException("no storage"));
        // The u8 literal yields the UTF-8 bytes of the string.
        var data = "photo bytes"u8.ToArray();

        Assert.True(await files.AddOrUpdateFile("offline_7", "photo.jpg", data, "image/jpeg", default));
        // IfNone([]) turns a missing file into an empty array, so the check fails on Assert.Equal
        // instead of throwing.
        Assert.Equal(data, (await files.GetFileAsByteArray("offline_7", "photo.jpg", default)).IfNone([]));
        Assert.Equal(Some("image/jpeg"), files.GetFileMetadata("offline_7", "photo.jpg"));
        // Exactly one storage key exists after one file was added under offline_7.
        Assert.Equal(new[] { "offline_7" }, files.GetAllStorageKeys());
        // A file renamed to its own name keeps its content.
        Assert.True(await files.RenameFile("offline_7", "photo.jpg", "photo.jpg"));
        Assert.Equal(data, (await files.GetFileAsByteArray("offline_7", "photo.jpg", default)).IfNone([]));

        Assert.True(await files.DeleteFile("offline_7", "photo.jpg"));
        Assert.False(files.FileExists("offline_7", "photo.jpg"));
        // After deletion, a read returns None rather than throwing.
        Assert.True((await files.GetFileAsByteArray("offline_7", "photo.jpg", default)).IsNone);
    }

    /// <summary>
    /// Four columns with ids 5, 7, 9 and 11. Born formats as dd/MM/yyyy, and Amount formats with a
    /// $ prefix, comma thousands and two decimals, so 1234.5 formats as "$1,234.50".
    /// </summary>
    private static readonly DataModelColumn[] Columns =
    [
        new() { ModelId = 3, ViewId = 5, ModelViewVersion = "1", ColumnId = 5, Name = "FirstName", BaseType = BaseType.String },
        new() { ModelId = 3, ViewId = 5, ModelViewVersion = "1", ColumnId = 7, Name = "LastName", BaseType = BaseType.String, IsUnique = true },
        new() { ModelId = 3, ViewId = 5, ModelViewVersion = "1", ColumnId = 9, Name = "Born", BaseType = BaseType.Date, UTFormat = "dd/MM/yyyy" },
        new() { ModelId = 3, ViewId = 5, ModelViewVersion = "1", ColumnId = 11, Name = "Amount", BaseType = BaseType.Decimal,
            UTPrefix = "$", UTThousandDivider = ",", DecimalDivider = ".", UTDecimals = 2 },
    ];

    /// <summary>
    /// Born is stored as DateTime ticks, and a null date stays null. Each field is keyed by its
    /// column id.
    /// </summary>
    private static DataModelRow Row(long id, string first, string last, DateTime? born, decimal amount) => new()
    {
        Id = id,
        Fields = [new DataModelValue<string> { ColumnId = 5, Value = first }, new DataModelValue<string> { ColumnId = 7, Value = last },
            new DataModelValue<long?> { ColumnId = 9, Value = born?.Ticks }, new DataModelValue<decimal?> { ColumnId = 11, Value = amount }]
    };

    /// <summary>
    /// Stores a downloaded model as the sync does: the model, its columns and its rows in dm_3_2_5_1.
    /// </summary>
    private async Task<DataModelQueryProcessor> SeedModel()
    {
        var model = new DataModel { ModelId = 3, ModelVersion = "2", ViewId = 5, ViewVersion = "1" };
        // In a fresh database this model gets id 1, which DataModelRowDeletedByIdIsGone looks it
        // up by.
        await _dal.DataModels.InsertAsync(model);
        await _dal.DataModelsColumns.InsertManyAsync(Columns);
        await _dal.GetDataModelRowsRepository(model, Columns).InsertManyAsync(
        [
            Row(1, "Ann", "Smith", new DateTime(2020, 2, 1), 1234.5m),
            Row(2, "Bob", "O'Brien", new DateTime(1990, 5, 3), 999m),
            Row(3, "Cid", "Obrecht", null, 5000m),
            Row(4, "Dan", "Smithers", new DateTime(2000, 1, 1), 2000m),
        ]);
        return new DataModelQueryProcessor(_dal);
    }

    /// <summary>
    /// Builds a leaf filter on one column, referenced by name or by id as a string, with the params
    /// values collected into a list.
    /// </summary>
    private static QueryFilter Node(string column, Operators op, params string[] value) => new() { Name = column, Operator = op, Value = [.. value] };

    private static Response Result(Either<ErrorResponse, Response> result) =>
        result.Match(Right: response => response, Left: error => throw new Xunit.Sdk.XunitException(error.Message));

    [Fact]
    public async Task FinalSelectAndFiltersQueriesSelectTheMatchingRowsFormattedWithTheirCount()
    {
        var processor = await SeedModel();
        // Trace of the filters: Amount >= $1,000 or Born in {01/02/2020, " x "} keeps Ann
        // (1234.5), Cid (5000) and Dan (2000) and drops Bob (999, born 1990). The complex
        // Not_Contains "DAN" then drops Dan, so matching ignores case. The unparseable " x "
        // raises no error.
        var finalSelect = new DataModelQuery
        {
            ListId = 3, ViewId = 5, IndexStart = 0, IndexEnd = 20, ValuesFormat = "[7], [5] ([11])",
            Filters = new QueryFilter
            {
                Logic = FilterLogic.And,
                Nodes =
                [
                    new QueryFilter { Logic = FilterLogic.Or, Nodes = [Node("11", Operators.After_Or_Equals, "$1,000"), Node("Born", Operators.In, "01/02/2020", " x ")] },
                    new QueryFilter { IsComplex = true, Operator = Operators.Not_Contains, Value = ["DAN"] },
                ]
            }
        };
        var selected = (FinalSelectQueryResponse)Result(await processor.ProcessFinalSelectQuery(finalSelect, null));
        Assert.Equal(2, selected.GlobalCount);
        // Each item holds the row id, the LastName value and the ValuesFormat text. The results
        // come in LastName order: Obrecht before Smith.
        Assert.Equal(new FinalSelectQueryResponseItem[] { new("3", "Obrecht", "Obrecht, Cid ($5,000.00)"), new("1", "Smith", "Smith, Ann ($1,234.50)") }, selected.Items);

        // ColumnId 9 asks for the Born values of matching rows. "o'BR" matches only O'Brien, so
        // the search ignores case and the apostrophe in the value causes no error.
        var filters = new DataModelQuery { ListId = 3, ViewId = 5, IndexStart = 0, IndexEnd = 20, ColumnId = "9", Filters = Node("LastName", Operators.Contains, "o'BR") };
        var values = (FilterQueryResponse)Result(await processor.ProcessFiltersQuery(filters, null));
        Assert.Equal(1, values.GlobalCount);
        // Each item pairs the raw ticks with the text formatted by the column's dd/MM/yyyy format.
        Assert.Equal(new FilterQueryResponseItem(new DateTime(1990, 5, 3).Ticks.ToString(), "03/05/1990"), Assert.Single(values.Items));
    }

    [Fact]
    public async Task MalformedQueriesAreRefusedWithTheirErrors()
    {
        var processor = await SeedModel();
        // After is refused on the string column LastName with a "can't be applied" error rather
        // than an exception.
        var query = new DataModelQuery { ListId = 3, ViewId = 5, IndexEnd = 20, ValuesFormat = "[7]", Filters = Node("LastName", Operators.After, "M") };
        var error = Assert.IsType<ErrorResponse>((await processor.ProcessFinalSelectQuery(query, null)).Match(Right: r => r, Left: e => e));
        Assert.Contains("can't be applied", error.Message);

        // An unknown column name is reported by its name in the error.
        query.Filters = Node("Nickname", Operators.Equals, "x");
        error = Assert.IsType<ErrorResponse>((await processor.ProcessFinalSelectQuery(query, null)).Match(Right: r => r, Left: e => e));
        Assert.Contains("Nickname doesn't exist", error.Message);

        // [99] names no column in Columns, so building the format throws.
        Assert.Throws<ValueFormatException>(() => new SQLiteValuesFormatBuilder().Build("[7] [99]", Columns));
    }

    [Fact]
    public async Task DataModelRowDeletedByIdIsGone()
    {
        await SeedModel();
        var rows = _dal.GetDataModelRowsRepository(await _dal.DataModels.GetAsync(1), Columns);
        // Row 2 is Bob, and three of the four seeded rows remain.
        Assert.True(await rows.DeleteAsync(2));
        Assert.Equal(3, await rows.Count());
        Assert.Null(await rows.GetAsync(2));
    }
}
