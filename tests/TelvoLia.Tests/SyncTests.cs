/*
 * Runs whole sync passes against an in-process portal server and checks what ends up in the device
 * databases, the file storages and the server's JSON store. xUnit builds a new instance per test,
 * so each test gets its own server, temp folder, SQLite files and signed-in account, and Dispose
 * removes them. Tests arrange data by editing the server store through Held or by inserting rows
 * through the data layer. They then call Sync with a sync type and assert on the returned
 * context's SyncState and on stored rows. A few tests call single pipeline steps such as cleanup,
 * model removal or the download processor directly.
 */
using System.Data.SQLite;
using System.Net;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using PortalServer;
using Serilog.Core;
using TelvoLia.Common;
using TelvoLia.Common.EventBus;
using TelvoLia.SDK.ApiGW;
using TelvoLia.SDK.DAL;
using TelvoLia.SDK.DAL.FileManager;
using TelvoLia.SDK.DAL.Repositories;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Analytics;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Forms;
using TelvoLia.SDK.DTO.Stats;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Analytics;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.Synchronization;
using TelvoLia.SDK.Synchronization.DataFlow;
using Xunit;

namespace TelvoLia.Tests;

/// <summary>
/// SyncService runs over the real sync pipeline, ApiGW, DAL and file storages as UserService joins
/// them, against stubs/PortalServer and a user database in a temp folder. The 003 services it
/// needs (settings, features, analytics, user) are small in-memory ones here.
/// </summary>
public sealed class SyncTests : IDisposable
{
    /// <summary>
    /// Logger.None discards every event, so logging calls cost nothing here.
    /// </summary>
    private static readonly Serilog.ILogger Log = Logger.None;
    /// <summary>
    /// A separate server per test instance, so edits to its store never leak between tests.
    /// </summary>
    private readonly WebApplication _server = PortalServerHost.Start();
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder, which Dispose deletes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("sync").FullName;
    /// <summary>
    /// Held as fields so that Dispose can close them before the folder holding their files is
    /// deleted.
    /// </summary>
    private readonly SQLiteConnection _accounts, _user;
    private readonly SimpleEventBus _bus = new();
    private readonly Account _account;
    private readonly CachedDataLayer _dal;
    private readonly BinaryStorageFileManager _files;
    private readonly StorageManager _storages;
    private readonly DataModelStorageManager _dmStorages;
    private readonly AnswersService _answers;
    /// <summary>
    /// Folder the log uploader reads, which LogsReachServerLogStore fills.
    /// </summary>
    private readonly string _logs;

    public SyncTests()
    {
        // A static handler that every test instance sets again. Keys answers every lookup with the
        // key itself.
        Core.ResourceHandler = new Keys();
        _account = new Account { ServerUrl = PortalServerHost.BaseAddress(_server), PortalId = 1001, Username = "anna.tester" };
        // Constructors cannot await, so sign-in blocks on Result. The token goes on the account,
        // where Api's token delegates and each SyncContext read it.
        var signIn = Api(_account.ServerUrl).SignInAsync(Log, 1001, "anna.tester", "Secret#123", string.Empty, default).Result;
        _account.AccessToken = signIn.Token;
        _accounts = new SQLiteConnection($"Data Source={Path.Combine(_root, "Accounts.db")}").OpenAndReturn();
        _user = new SQLiteConnection($"Data Source={Path.Combine(_root, "User.db")}").OpenAndReturn();
        // The same lock object goes to both the repository factory and DatabaseManager.
        var lockObject = new UserDBLockObject();
        var factory = new EntityRepositoryFactory(lockObject);
        _dmStorages = new DataModelStorageManager(Directory.CreateDirectory(Path.Combine(_root, "data")).FullName, None);
        _dal = new CachedDataLayer(new DatabaseManager(_bus, new AccountDbConnection(_accounts), new UserDbConnection(_user),
            new UserStorageRoot(_root), lockObject, _dmStorages, Log), factory, factory);
        _files = new BinaryStorageFileManager(_root, None, Log, new ProtectData(false));
        _storages = new StorageManager(new FormsStorageRoot(Directory.CreateDirectory(Path.Combine(_root, "forms")).FullName), Log, new ProtectData(false));
        // The answers service built on the data layer's answers repository. Tests and every
        // SyncContext share it.
        _answers = new AnswersService(_dal.ResponsesAnswers);
        _logs = Directory.CreateDirectory(Path.Combine(_root, "logs")).FullName;
    }

    public void Dispose()
    {
        // Order matters: the server stops first, then storages and connections close, and
        // ClearAllPools releases any pooled SQLite handles so DeleteFolder can remove the database
        // files.
        _server.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _dmStorages.CloseAllStorages();
        _accounts.Dispose();
        _user.Dispose();
        SQLiteConnection.ClearAllPools();
        DalTests.DeleteFolder(_root);
    }

    /// <summary>
    /// The token delegates read _account when called, not when built, so the token stored after
    /// sign-in is the one sent. The null-conditional yields an empty string while there is no
    /// account.
    /// </summary>
    private ApiGW Api(string serverUrl) => new("3", serverUrl, new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip },
        new HttpClientFactory(() => "test-device", () => 1200000), false, () => 1200000, () => _account?.AccessToken ?? string.Empty,
        () => Task.FromResult(_account.AccessToken), () => { });

    /// <summary>
    /// Returns the server's live JSON nodes. Tests edit them in place to change what the next
    /// request is served, and read them to see what was uploaded.
    /// </summary>
    private JsonArray Held(string collection) => PortalServerHost.Store(_server)[collection];

    // What RootViewModel builds and SyncService runs, with the uploaders UserService registers.
    private async Task<ISyncContext> Sync(SyncType type, string serverUrl = null, ISettingsService settings = null)
    {
        // serverUrl lets a test point one run at a different server while keeping the same account
        // and databases.
        var api = Api(serverUrl ?? _account.ServerUrl);
        // Each uploader gets a match lambda that identifies one item: a response by OfflineId, a
        // task by Id, a log by file name. Each run gets its own CancellationTokenSource.
        var context = new SyncContext(type, SyncTriggeredBy.Default, _bus, api, _account.AccessToken, settings ?? new Settings(), _dal, _files, new Features(),
            _storages, _dmStorages, new CancellationTokenSource(), new AttachmentDownloader(_bus, api, _files, _dal, Log, () => new AccessToken(_account.AccessToken)),
            new Uploader<IFormResponseUploadContext, FormResponse>("Response uploader", (c, e) => c.Response.OfflineId == e.OfflineId,
                c => Core.UploadSingleResponse(c, Log, c.OnUploadProgressChanged), Log),
            new Uploader<ITaskUploadContext, MyTask>("Task uploader", (c, e) => c.Task.Id == e.Id, c => Core.UploadSingleTask(c, Log), Log),
            new Uploader<ILogUploadContext, string>("Log uploader", (c, e) => c.Filename == e,
                c => api.UploadLogAsync(Log, "test-device", Path.GetFileName(c.Filename), c.Data, "application/zip", c.CancellationTokenSource.Token), Log),
            _logs, _answers, _account, Log, "test-device");
        // A DispatchProxy that stands in for IUserService and answers only the Account getter.
        var user = DispatchProxy.Create<IUserService, User>();
        ((User)(object)user).Account = _account;
        // WaitAsync caps the run at two minutes, so a stalled sync fails with TimeoutException
        // instead of hanging the run. The context is returned so callers can read its SyncState.
        await new SyncService(new Analytics(), user).Run(context, None, () => Task.CompletedTask, null).WaitAsync(TimeSpan.FromMinutes(2));
        return context;
    }

    private async Task<string> AddCompletedResponseWithAttachment()
    {
        var offlineId = Guid.NewGuid().ToString();
        var now = DateTimeOffset.UtcNow.Ticks;
        // A completed response with OnlineId -1. The upload test expects the server's id to
        // replace it.
        await _dal.FormsResponses.InsertAsync(new FormResponse { FormId = 102, OfflineId = offlineId, OnlineId = -1, Status = ResponseStatus.COMPLETED, Label = "New", CreateDate = now, UpdateDate = now });
        // A single answer of "5", which the server-side check later looks for in the uploaded
        // results.
        await _answers.SetResponseAnswers(offlineId, JsonConvert.SerializeObject(new[] { new ResultDTO("21", "Rating", "5") }));
        // Stores bytes 1, 2, 3 under the response's offline id with the name that LocalFileName
        // below points to, so the upload reads these bytes.
        await _files.AddOrUpdateFile(offlineId, "photo-local", [1, 2, 3], string.Empty, default);
        // OnlyClient marks the attachment as present on the device alone.
        await _dal.FormsAttachments.InsertAsync(new FormAttachment { ResponseOfflineId = offlineId, QuestionId = 22, AnswerId = 1, Name = "photo.jpg",
            FileName = "photo.jpg", LocalFileName = "photo-local", MimeType = "image/jpeg", State = AttachmentState.OnlyClient });
        return offlineId;
    }

    private static async Task Eventually(Func<Task<bool>> done)
    {
        // Calls done before each wait, for at most 100 checks 100 ms apart, about ten seconds. If
        // done never becomes true it returns quietly and the asserts that follow fail.
        for (var i = 0; i < 100 && !await done(); i++) await Task.Delay(100);
    }

    private async Task<long[]> RowIds(long modelId, string storageId = null)
    {
        // Single throws unless exactly one model with this id is stored.
        var model = (await _dal.DataModels.GetManyAsync(m => m.ModelId == modelId)).Single();
        var columns = await _dal.DataModelsColumns.GetManyAsync(c => c.ModelId == modelId);
        // Without a storageId, model 10 at version "2" reads storage "10_2". Ids are sorted so
        // comparisons ignore row order.
        return (await _dal.GetDataModelRowsRepository(model, columns, storageId ?? $"{model.ModelId}_{model.ModelVersion}").GetAllAsync()).Select(r => r.Id).Order().ToArray();
    }

    [Fact]
    public async Task FullSyncStoresWhatTheServerHoldsAndSucceeds()
    {
        // A response still in progress gets its answers and files on the device.
        var response = Held("responses")[0]!;
        // Marks the first server response as in progress before the full sync, so that sync must
        // download its answers and attachment.
        response["status"] = "IN_PROGRESS";

        var context = await Sync(SyncType.Full);

        Assert.Equal(SyncState.Succeeded, context.SyncState);
        var settings = (await _dal.SyncSettings.GetAllAsync()).Single();
        // Compares login, cleanup rule and custom link count in one tuple.
        Assert.Equal(("anna.tester", CleanupRules.DELETE_AFTER_DAYS, 2), (settings.Login, settings.CleanUpRule, (await _dal.CustomLinks.GetAllAsync()).Count()));
        var forms = await _dal.Forms.GetAllAsync();
        // Order sorts the tuples by form id first, so the result does not depend on storage order.
        Assert.Equal(new[] { (101L, "3", FormStatus.Complete), (102L, "1", FormStatus.Complete) }, forms.Select(f => (f.FormId, f.Version, f.Status)).Order());
        var resource = (await _dal.FormsResources.GetAllAsync()).Single(r => r.FormId == 101);
        // The resource storage key joins form id and version. Match yields false when no storage
        // exists.
        Assert.True(_storages.GetStorage("101_3").Match(s => s.FileExists("101_3", resource.LocalPath), () => false));

        // J.S reads the offline id as a string from the server response.
        var offlineId = J.S(response["offlineId"]);
        // The stored response keeps the server's id 9001.
        Assert.Equal(9001, (await _dal.FormsResponses.GetManyAsync(r => r.OfflineId == offlineId)).Single().OnlineId);
        Assert.Contains("Meter photo", (await _answers.GetResponseAnswers(offlineId)).IfNone(""));
        var attachment = (await _dal.FormsAttachments.GetManyAsync(a => a.ResponseOfflineId == offlineId)).Single();
        // After download the attachment is marked as held on both sides, and its file exists
        // locally.
        Assert.Equal(AttachmentState.BothServerAndClient, attachment.State);
        Assert.True(_files.FileExists(offlineId, attachment.LocalFileName));

        Assert.Equal(new long[] { 201, 202 }, (await _dal.TaskDefinitions.GetAllAsync()).Select(t => t.TaskDefinitionId).Order());
        Assert.Equal(5, (await _dal.MyTaskStatuses.GetAllAsync()).Count());
        Assert.Equal(new long[] { 4001, 4002, 4003, 4004 }, (await _dal.MyTasks.GetAllAsync()).Select(t => t.TaskId).Order());
        // Model 10's three server rows land in its default row storage.
        Assert.Equal(new long[] { 1, 2, 3 }, await RowIds(10));
    }

    [Fact]
    public async Task FormWithNothingToDownloadIsCompleteAfterSync()
    {
        // Empties the resources of the second server form, which the assert treats as form 102.
        Held("forms")[1]!["resources"] = new JsonArray();

        await Sync(SyncType.Full);

        Assert.Equal(FormStatus.Complete, (await _dal.Forms.GetManyAsync(f => f.FormId == 102)).Single().Status);
    }

    [Fact]
    public async Task HidingCompletedResponsesSparesPinnedAndNotUploadedOnes()
    {
        async Task<string> Add(bool uploaded, bool pinned)
        {
            var offlineId = Guid.NewGuid().ToString();
            await _dal.FormsResponses.InsertAsync(new FormResponse { FormId = 102, OfflineId = offlineId, Status = ResponseStatus.COMPLETED, Uploaded = uploaded, Pinned = pinned });
            return offlineId;
        }
        // The three Add calls are awaited left to right, inserting one response each.
        var (done, pinned, notUploaded) = (await Add(true, false), await Add(true, true), await Add(false, false));

        // Called directly with no sync run. Only the uploaded, unpinned response may go.
        await DataCleaning.RemoveCompletedResponsesAndAttachments(_dal.FormsResponses, _dal.FormsAttachments, _dal.MyTasks, _dal.MyTaskStatuses, _files);

        var left = (await _dal.FormsResponses.GetAllAsync()).Select(r => r.OfflineId).ToArray();
        Assert.DoesNotContain(done, left);
        Assert.Contains(pinned, left);
        Assert.Contains(notUploaded, left);
    }

    [Fact]
    public async Task CleanupDropsExpiredCacheFilesAndKeepsTheRest()
    {
        // Stored as WebViewResourceHandler stores a page's file: camel-cased metadata, times in Unix ms.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var camelCase = new JsonSerializerSettings { ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver() };
        // Files are stored under key "fcstorage", and GetAllFilesForKey lists them as "fcstorage_"
        // plus the name.
        Task Cache(string name, long ttl, long lastAccessed) => _files.AddOrUpdateFile("fcstorage", name, [1],
            JsonConvert.SerializeObject(new TelvoLia.SDK.DTO.Voting.OfflineFile($"http://fcstorage/{name}", ttl, lastAccessed, lastAccessed, FileStorageContext.USER), camelCase), default);
        // Accessed 60000 ms ago with a ttl of 1000, so it expired long ago. "fresh" has a ttl of
        // 60000 and was just accessed. "lasting" is old but has ttl 0, which the assert expects to
        // be kept.
        await Cache("expired", 1000, now - 60000);
        await Cache("fresh", 60000, now);
        await Cache("lasting", 0, now - 60000);

        await Sync(SyncType.Full);

        Assert.Equal(["fcstorage_fresh", "fcstorage_lasting"], _files.GetAllFilesForKey("fcstorage").Order());
    }

    [Fact]
    public async Task FailedStoreOfAPortionEndsTheDownloadWithItsError()
    {
        var portions = 0;
        // The first lambda numbers portions 1, 2 and so on, the store lambda throws, and the third
        // lambda is true for portion 2. The storing error must end GetResults rather than leave it
        // waiting.
        var processor = new DownloadProcessor<int, int>(() => Task.FromResult(++portions), _ => throw new IOException("disk full"), p => p == 2, () => Task.FromResult(portions));

        // The ten-second WaitAsync turns a hang into a TimeoutException, which would not match
        // IOException.
        await Assert.ThrowsAsync<IOException>(() => processor.GetResults().WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task IncrementalSyncBringsChangedFormAndDeletedRow()
    {
        // A full sync first gives the incremental run stored forms and rows to change.
        await Sync(SyncType.Full);
        var form = Held("forms")[0]!;
        (form["version"], form["title"]) = ("4", "Site inspection v4");
        var model = Held("models")[0]!;
        var row = model["rows"]!.AsArray()[1]!;
        // Row 2 leaves the row list and is listed among deletions with modified 9, so only the
        // incremental delta removes it locally.
        model["rows"]!.AsArray().Remove(row);
        model["deleted"]!.AsArray().Add(new JsonObject { ["id"] = J.L(row["id"]), ["modified"] = 9 });

        var context = await Sync(SyncType.Incremental);

        Assert.Equal(SyncState.Succeeded, context.SyncState);
        // The old version is dropped by the handler of the new one's completion, which runs on.
        await Eventually(async () => (await _dal.Forms.GetManyAsync(f => f.FormId == 101)).Count() == 1);
        var stored = (await _dal.Forms.GetManyAsync(f => f.FormId == 101)).Single();
        Assert.Equal(("4", "Site inspection v4", FormStatus.Complete), (stored.Version, stored.Title, stored.Status));
        // Row 2 is gone from the model's default storage.
        Assert.Equal(new long[] { 1, 3 }, await RowIds(10));
        // The new version's own copy of the model holds its rows, not only the change.
        Assert.Equal(new long[] { 1, 3 }, await RowIds(10, "101_4"));
    }

    [Fact]
    public async Task LocalResponseWithAttachmentReachesServerOnceAndKeepsItsOnlineId()
    {
        // A full sync first stores form 102, which the local response refers to.
        await Sync(SyncType.Full);
        var offlineId = await AddCompletedResponseWithAttachment();

        await Sync(SyncType.UploadOnly);

        // Single fails unless exactly one server response carries the local offline id, which also
        // guards against a duplicate upload.
        var onServer = Held("responses").Single(r => J.S(r!["offlineId"]) == offlineId)!;
        var local = (await _dal.FormsResponses.GetManyAsync(r => r.OfflineId == offlineId)).Single();
        // The device copy takes the server's id and is marked as uploaded.
        Assert.Equal((J.L(onServer["id"]), true), (local.OnlineId, local.Uploaded));
        Assert.Equal("5", J.S(onServer["_results"]![0]!["value"]));
        // J.Find looks up the blob by the id in the response's single file entry. Its base64 must
        // match the bytes the helper stored.
        Assert.Equal("AQID", J.S(J.Find(Held("blobs"), J.L(Assert.Single(onServer["_files"]!.AsArray())!["_blob"]))!["base64"]));

        // Changed on the portal since: a second upload would write the device's answers back.
        onServer["_results"] = new JsonArray();
        // A second upload-only run after the server's results were cleared.
        await Sync(SyncType.UploadOnly);
        // The results stay empty, so the already uploaded response was not sent again.
        Assert.Empty(onServer["_results"]!.AsArray());
    }

    [Fact]
    public async Task ChangedTaskStatusReachesServer()
    {
        await Sync(SyncType.Full);
        var task = (await _dal.MyTasks.GetManyAsync(t => t.TaskId == 4001)).Single();
        (task.StatusId, task.IsModified, task.ChangedFields) = (2, true, nameof(MyTask.StatusId));
        await _dal.MyTasks.UpdateAsync(task);

        await Sync(SyncType.UploadOnly);

        // The server's task 4001 now holds status 2.
        Assert.Equal(2, J.L(J.Find(Held("tasks"), 4001)!["statusId"]));
        // The modified flag is cleared once the upload succeeds.
        Assert.False((await _dal.MyTasks.GetManyAsync(t => t.TaskId == 4001)).Single().IsModified);
        // The upload-only run goes on with the stored sync record.
        Assert.Single(await _dal.Syncs.GetAllAsync());
    }

    [Fact]
    public void TaskCreatedWithoutDueDateIsSentWithoutOne()
    {
        // A task with DueDate 0 and an empty response is turned into a create DTO.
        var dto = DTOTransformations.TaskToTaskCreateDTO(new MyTask { DueDate = 0 }, new TaskDefinition(),
            new ClientResponseDTO([], null, "o", [], ResponseStatus.COMPLETED, "", ""), LanguageExt.Prelude.Some(TimeSpan.FromHours(2)));
        // A zero due date must become a null DueDate, not a date.
        Assert.Null(dto.DueDate);
    }

    [Fact]
    public async Task DeleteAfterUploadLeavesTheUploadedAttachmentOnlyOnServer()
    {
        // Changes the portal's cleanup rule before the full sync, so the device receives
        // DELETE_AFTER_UPLOAD.
        PortalServerHost.Store(_server).Db["portal"]!["settings"]!["gc"]!["cleanUpRule"] = "DELETE_AFTER_UPLOAD";
        await Sync(SyncType.Full);
        var offlineId = await AddCompletedResponseWithAttachment();

        await Sync(SyncType.UploadOnly);
        // Time for any late write of the rows read before the cleanup to land.
        await Task.Delay(500);

        // After upload and cleanup the attachment is marked as held only on the server.
        Assert.Equal(AttachmentState.OnlyServer, (await _dal.FormsAttachments.GetManyAsync(a => a.ResponseOfflineId == offlineId)).Single().State);
    }

    [Fact]
    public async Task FailedMainLoadEndsFailedAndKeepsTheStoredSyncVersion()
    {
        await Sync(SyncType.Full);
        // The sync version stored by the first successful run.
        var before = (await _dal.Syncs.GetAllAsync()).Single().SyncVersion;
        PortalServerHost.Store(_server).Db["portal"]!["settings"]!["sync"]!["version"] = "8";
        // The server announces version "8" but serves a task definition whose statuses is a
        // string, so the main load fails.
        Held("taskDefinitions")[0]!["statuses"] = "not-an-array";

        var context = await Sync(SyncType.Full);

        Assert.Equal(SyncState.Failed, context.SyncState);
        // The failed run leaves the stored sync version unchanged.
        Assert.Equal(before, (await _dal.Syncs.GetAllAsync()).Single().SyncVersion);
    }

    [Fact]
    public async Task UnusedModelGoesWithoutTheColumnsOfAModelOfTheSameVersion()
    {
        // An upload-only run used only to get a context; the fields the removal reads are
        // overwritten below.
        var context = await Sync(SyncType.UploadOnly);
        // Model 10 at version "2" with one column, and model 30 with none.
        await _dal.DataModels.InsertAsync(new TelvoLia.SDK.DTO.Entities.DataModels.DataModel { ModelId = 10, ViewId = 0, ModelVersion = "2" });
        await _dal.DataModelsColumns.InsertAsync(new TelvoLia.SDK.DTO.Entities.DataModels.DataModelColumn { ModelId = 10, ViewId = 0, ModelViewVersion = "2", ColumnId = 1, Name = "Site" });
        await _dal.DataModels.InsertAsync(new TelvoLia.SDK.DTO.Entities.DataModels.DataModel { ModelId = 30, ViewId = 0, ModelVersion = "2" });
        // The server's model list holds 10 at version "2" and 20, but not 30.
        context.AllDataModels = Some<IEnumerable<TelvoLia.SDK.DTO.DataModels.ModifiedModelDTO>>(new[] {
            new TelvoLia.SDK.DTO.DataModels.ModifiedModelDTO(10, null, "2", null, "Sites", 3, null, 0, "{1}", 1),
            new TelvoLia.SDK.DTO.DataModels.ModifiedModelDTO(20, null, "1", null, "Contacts", 3, null, 0, "{21}", 1) });
        // No contact managers, so only the model list decides which models are used.
        context.AllContactManagers = None;

        await DataModels.RemoveUnusedModels(context, Log);

        // Model 30 is not listed and is removed, while model 10's columns stay.
        Assert.Empty(await _dal.DataModels.GetManyAsync(m => m.ModelId == 30));
        Assert.NotEmpty(await _dal.DataModelsColumns.GetManyAsync(c => c.ModelId == 10));
    }

    [Fact]
    public async Task LogsReachServerLogStore()
    {
        // The newest user log is the one being written, so only the older one is sent.
        File.WriteAllText(Path.Combine(_logs, "638000000000000000.log"), "older");
        // The larger name is the newer log.
        File.WriteAllText(Path.Combine(_logs, "638000000000000001.log"), "current");

        await Sync(SyncType.UploadOnly);

        // The log may reach the server after Run returns, hence the polling.
        await Eventually(() => Task.FromResult(Held("logs").Count > 0));
        // Only the older log is uploaded, under its own file name.
        Assert.Equal("638000000000000000.log", J.S(Assert.Single(Held("logs"))!["name"]));
    }

    [Fact]
    public async Task SyncWhoseSettingsCannotBeReadEndsFailed()
    {
        // Unreadable makes the settings read fault, and the run must end Failed.
        var context = await Sync(SyncType.Full, settings: new Settings { Unreadable = true });

        Assert.Equal(SyncState.Failed, context.SyncState);
    }

    [Fact]
    public async Task SyncAgainstServerAnsweringErrorsEndsFailed()
    {
        // Port 0 lets the OS choose a free port. Every request gets status 500 with an error body.
        var failing = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        failing.Run(c => { c.Response.StatusCode = 500; return c.Response.WriteAsync("{\"statusCode\":500,\"status\":\"ERROR\",\"message\":\"down\"}"); });
        await failing.StartAsync();

        // BaseAddress gives this server's address, so only this run uses the failing server.
        var context = await Sync(SyncType.Full, PortalServerHost.BaseAddress(failing));

        Assert.Equal(SyncState.Failed, context.SyncState);
        await failing.DisposeAsync();
    }

    private sealed class Keys : IResourceHandler
    {
        /// <summary>
        /// The cast succeeds only when T is string or object. Any other T throws
        /// InvalidCastException.
        /// </summary>
        public T GetResource<T>(string resourceKey) => (T)(object)resourceKey;
    }

    private sealed class Settings : ISettingsService
    {
        private UserSettings _settings = new(false, true, false, false, 0, 0, false, 0, TasksSortFields.DueDate, TasksSortDirection.Ascending, "", "en", null, 0, 0, null, []);
        public bool Unreadable;
        /// <summary>
        /// Only the asynchronous read faults when Unreadable is set; GetSettings still returns the
        /// stored value.
        /// </summary>
        public Task<UserSettings> GetSettingsAsync() => Unreadable ? Task.FromException<UserSettings>(new IOException("locked")) : Task.FromResult(_settings);
        public UserSettings GetSettings() => _settings;
        /// <summary>
        /// Keeps the new settings, so later reads return them.
        /// </summary>
        public Task UpdateSettings(UserSettings userSettings) => Task.FromResult(_settings = userSettings);
        public Task<Option<UsageHistoryItem[]>> GetUsageHistory() => Task.FromResult(Option<UsageHistoryItem[]>.None);
        public Task UpdateUsageHistory(UsageHistoryItem usageHistory) => Task.CompletedTask;
    }

    private sealed class Features : IFeatureService
    {
        public Task UpdateFeatureSettings(CancellationToken cancellationToken) => Task.CompletedTask;
        /// <summary>
        /// Every feature is reported as unavailable, and no download limit is enabled.
        /// </summary>
        public bool IsFeatureAvaiable(AppFeatures feature) => false;
        public IEnumerable<(AppFeatures feature, bool enabled)> GetFeatures() => [];
        public (int limit, bool enabled) GetItemDownloadLimitations() => (0, false);
    }

    private sealed class Analytics : IAnalyticsService
    {
        /// <summary>
        /// Every tracking call does nothing, and OnEventTracked is never raised.
        /// </summary>
        public void TrackSyncEvent(SyncInfo syncInfo) { }
        public void TrackExportToPDF(EventStatus eventStatus, TimeSpan duration) { }
        public void TrackSessionStart(string osVersion, string appVersion, string device_name) { }
        public void TrackBulkActionsNewFeatureNotification() { }
        public void TrackBulkActionsPanelOpened(BulkActionSource source) { }
        public void TrackBulkActionExecuted(BulkActionSource source, BulkActionType actionType) { }
        public event Action<GA4Event> OnEventTracked;
    }

    public class User : DispatchProxy
    {
        public Account Account;
        /// <summary>
        /// Answers the Account getter with the assigned account and every other member with null.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args) => targetMethod.Name == "get_Account" ? Account : null;
    }
}
