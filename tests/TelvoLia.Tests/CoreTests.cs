using System.Data.SQLite;
using System.IO.Pipes;
using System.Reflection;
using System.Text.Json.Nodes;
using Autofac;
using LanguageExt.Common;
using Microsoft.AspNetCore.Builder;
using PortalServer;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using TelvoLia.Common;
using TelvoLia.Common.EventBus;
using TelvoLia.Common.TaskFilters;
using TelvoLia.SDK.ApiGW;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.Core.Services.DeepLinks;
using TelvoLia.SDK.Core.Services.TaskManagement;
using TelvoLia.SDK.Core.Services.Voting;
using TelvoLia.SDK.Core.Services.Users;
using TelvoLia.SDK.DAL;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.DAL.FileManager;
using TelvoLia.SDK.DAL.Repositories;
using TelvoLia.SDK.DAL.TemporaryFilemanager;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Dashboards;
using TelvoLia.SDK.Interfaces.Services.DeepLinks;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.Services.Forms;
using TelvoLia.SDK.Interfaces.Services.Interop;
using TelvoLia.SDK.Interfaces.Services.TaskManagement;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Synchronization;
using TelvoLia.SDK.Synchronization.DataFlow;
using Xunit;
using ILifetimeScope = Autofac.ILifetimeScope;
using AuthError = TelvoLia.SDK.DTO.Auth.AuthError;

namespace TelvoLia.Tests;

/// <summary>
/// 003's services as AppStartup and UserService join them (UserService in the root container, the
/// rest resolved from the user scope it builds), against stubs/PortalServer in process, with
/// DebugMode on and every file in a temp folder.
/// </summary>
[Collection("TELVOLIA_GA4_URL")]
public sealed class CoreTests : IDisposable
{
    private readonly WebApplication _server = PortalServerHost.Start();
    private readonly string _root = Directory.CreateTempSubdirectory("core").FullName;
    private readonly IEventBus _bus = new SimpleEventBus();
    private readonly SQLiteConnection _accountsDb;
    /// <summary>
    /// Bus handlers may publish from background work while a test enumerates the queue, so a
    /// concurrent collection is used.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<object> _events = new();
    /// <summary>
    /// The fake navigation service sets this when UserService hands over the user scope. It stays
    /// null until a sign-in.
    /// </summary>
    private ILifetimeScope _scope;
    private IUserService _users;

    public CoreTests()
    {
        // The GA4 collect call goes to the stand-in, never to an outside host.
        Environment.SetEnvironmentVariable("TELVOLIA_GA4_URL", Url);
        // The accounts connection is shared by every Start, so accounts stored before a simulated
        // restart are still there after it.
        _accountsDb = new SQLiteConnection($"Data Source={Path.Combine(_root, "Accounts.db")}").OpenAndReturn();
        // This manager exists only to create the accounts schema before UserService reads it. The
        // in-memory user connection is thrown away with it.
        new DatabaseManager(_bus, new AccountDbConnection(_accountsDb), new UserDbConnection(new SQLiteConnection("Data Source=:memory:;")),
            new UserStorageRoot(_root), new UserDBLockObject(), null!, Logger.None).UpdateAccountsDbScheme();
        _users = Start();
        // Only these four event types are recorded. Tests read them from _events, often after
        // polling with Eventually.
        _bus.Subscribe<LanguageChanging>(_events.Enqueue).Subscribe<LoginPrefillNeeded>(_events.Enqueue).Subscribe<DeepLinkExecutionNeeded>(_events.Enqueue)
            .Subscribe<DeepLinkValidationFailed>(_events.Enqueue);
    }

    public void Dispose()
    {
        _server.DisposeAsync().AsTask().GetAwaiter().GetResult();
        // This releases pooled SQLite handles that still hold the database files of this test.
        SQLiteConnection.ClearAllPools();
    }

    private string Url => PortalServerHost.BaseAddress(_server);
    private PortalStore Store => PortalServerHost.Store(_server);
    private string Storage => Path.Combine(_root, "storage");
    /// <summary>
    /// This is only valid after a sign-in has set _scope.
    /// </summary>
    private T S<T>() => _scope.Resolve<T>();

    // The root registrations of AppStartup that 003 needs, with Linux stand-ins for the WPF
    // resources, wininet and the navigation service; each call is one program start.
    private IUserService Start()
    {
        // Each new container shares _bus, _accountsDb and the temp folder, so stored state
        // survives the simulated restart.
        var builder = new ContainerBuilder();
        // The handler returns its first argument, so every resource lookup yields its key. That is
        // why refused sign-ins report "BusinessLayer.PortalIsNotAvailableOfflineErrorMessage" as
        // their message.
        var resources = Fake<IResourceHandler>.Of((_, a) => a[0]);
        // The static is set as well as registered, for code that reads the handler outside the
        // container.
        SDK.Synchronization.DataFlow.Core.ResourceHandler = resources;
        builder.RegisterInstance(resources);
        // The device always reports a connection. Every other interop call gets the default value
        // from Fake.Invoke.
        builder.RegisterInstance(Fake<IInteropService>.Of((m, _) => m.Name == "GetInternetConnectionState" ? true : null));
        // This captures the user scope handed over on SetCurrenScope. None becomes null.
        builder.RegisterInstance(Fake<IMainNavigationService>.Of((m, a) => m.Name == "SetCurrenScope" ? _scope = ((Option<ILifetimeScope>)a[0]).IfNoneUnsafe((ILifetimeScope)null) : null));
        builder.RegisterInstance<Serilog.ILogger>(Logger.None);
        builder.RegisterInstance<IEventBus>(_bus);
        builder.RegisterInstance(new ProtectData(false));
        builder.RegisterInstance(new StorageRoot(Storage));
        builder.RegisterInstance(new DeviceIdentifier("test-device"));
        builder.RegisterInstance(new AppStartupParameters(LogEventLevel.Verbose, false, false, None, true));
        builder.RegisterInstance(new AccountDbConnection(_accountsDb));
        builder.RegisterInstance<ITemporaryFileManager>(new BinaryTemporaryFileManager(Path.Combine(_root, "temp"), Logger.None));
        builder.RegisterInstance<IBrandingManager>(new BrandingManager(new BinaryStorageFileManager(_root, "Branding", Logger.None, new ProtectData(false))));
        // The token is read from the account at each request, so a refreshed token is used without
        // rebuilding ApiGW. A missing token is sent as an empty string.
        builder.Register(c => new UserService(_bus, c.Resolve<ILifetimeScope>(), _ => { }, _accountsDb, new EntityRepository<Account>(_accountsDb),
                c.Resolve<IResourceHandler>(), c.Resolve<IInteropService>(), Logger.None,
                (version, url, handler, logBody, account, refresh, loggedOut) => new ApiGW(version, url, handler,
                    new HttpClientFactory(() => "test-device", () => 1200000), logBody, () => 1200000,
                    () => account.Match(a => a.AccessToken ?? string.Empty, () => string.Empty), refresh, loggedOut),
                c.Resolve<AppStartupParameters>()))
            .As<IUserService>().SingleInstance();
        return builder.Build().Resolve<IUserService>();
    }

    private Task<Either<AuthError, (IUserContext context, bool isTemporary)>> SignIn(string user = "anna.tester", string password = "Secret#123", string lang = "en") =>
        _users.UserSignInWithServerAuth(new Account { ServerUrl = Url, PortalId = 1001, Username = user }, password, default, lang);

    /// <summary>
    /// The AuthError text becomes the test failure message.
    /// </summary>
    private static T Ok<T>(Either<AuthError, T> result) => result.Match(r => r, e => throw new Xunit.Sdk.XunitException(e.ToString()));
    private static AuthError Error<T>(Either<AuthError, T> result) => result.Match(_ => throw new Xunit.Sdk.XunitException("signed in"), e => e);
    /// <summary>
    /// A fresh repository reads the rows as stored now, not a cached copy.
    /// </summary>
    private Account[] Accounts() => new EntityRepository<Account>(_accountsDb).GetAllAsync().Result.ToArray();
    /// <summary>
    /// Each signed-in contact gets its own User.db under storage, so the file count equals the
    /// number of user databases.
    /// </summary>
    private string[] UserDatabases() => Directory.GetFiles(Storage, "User.db", SearchOption.AllDirectories);

    // The last GA4 event of that name the stand-in holds; the server may be adding one meanwhile.
    private string Tracked(string name)
    {
        // Enumerating while the server appends throws InvalidOperationException. Returning null
        // lets Eventually poll again.
        try { return Store["analytics"].Select(e => e!.ToJsonString()).LastOrDefault(e => e.Contains(name)); }
        catch (InvalidOperationException) { return null; }
    }

    private static async Task Eventually(Func<bool> done)
    {
        // This polls for at most 100 × 100 ms, about 10 s. On timeout it returns quietly, and the
        // assertion that follows reports the failure.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(100);
    }

    [Fact]
    public async Task PasswordSignInStoresAccountAndUserDatabaseThenStoredSignInAndSignOutFollow()
    {
        // The language given at sign-in must end up in the user settings and be replayed on the
        // next stored sign-in.
        var (_, isTemporary) = Ok(await SignIn(lang: "es"));

        // A password sign-in always asks for a sync, and a non-temporary password logs the account
        // in.
        Assert.True(_users.ForcedSyncAfterLogin && !isTemporary);
        var account = Assert.Single(Accounts());
        Assert.Equal((7001L, 501L, true), (account.ContactId, account.UserId, account.LoggedIn));
        Assert.Equal("anna.tester", J.S(Store.UserOf(account.AccessToken)?["login"]));
        var database = Assert.Single(UserDatabases());
        Assert.Equal("es", (await S<ISettingsService>().GetSettingsAsync()).Language);
        await Eventually(() => Tracked("session_start") != null);
        Assert.Contains("\"os_version\"", Tracked("session_start"));

        // The next start signs the stored account in again, into the same database.
        _users = Start();
        // This is a second program start. The stored account signs in without a password and must
        // reuse the existing User.db.
        await _users.UserSignIn(await _users.GetAccount(default), default);
        Assert.Equal(database, Assert.Single(UserDatabases()));
        // The stored sign-in publishes the saved language, "es", from a background step.
        await Eventually(() => _events.OfType<LanguageChanging>().Any());
        Assert.Equal("es", Assert.Single(_events.OfType<LanguageChanging>()).LangId);

        // Signing out revokes the token on the server and clears LoggedIn and AccessToken locally.
        await _users.UserSignOut(default);
        Assert.Null(Store.UserOf(account.AccessToken));
        Assert.Equal((false, null), (Accounts()[0].LoggedIn, Accounts()[0].AccessToken));
    }

    [Fact]
    public async Task WrongPasswordGivesCredentialsErrorAndPortalNotAvailableOfflineIsRefused()
    {
        Assert.Equal(SDK.DTO.AuthError.LoginPassword, Error(await SignIn(password: "wrong")).Error);

        Store.Db["portal"]!["authPortalSettings"]!["availableOffline"] = false;
        var refused = Error(await SignIn());
        Assert.Equal((SDK.DTO.AuthError.Other, "BusinessLayer.PortalIsNotAvailableOfflineErrorMessage"), (refused.Error, refused.ErrorMessage));
        // Neither a wrong password nor a refused portal leaves an account row behind.
        Assert.Empty(Accounts());
    }

    [Fact]
    public async Task TwoUsersOfOnePortalGetTwoDatabases()
    {
        // A second user on the same portal 1001, with contact 7002.
        Store["users"].Add(new JsonObject { ["id"] = 502, ["contactId"] = 7002, ["login"] = "ben.field", ["lang"] = "en", ["_password"] = "Other#456", ["_temporary"] = false });

        Ok(await SignIn());
        await _users.UserSignOut(default);
        Ok(await SignIn("ben.field", "Other#456"));

        // User databases are kept per user, not per portal.
        Assert.Equal(2, UserDatabases().Length);
        Assert.Equal(new[] { 7001L, 7002L }, Accounts().Select(a => a.ContactId).Order());
    }

    [Fact]
    public async Task PasswordReminderReachesServerAndTemporaryPasswordIsChanged()
    {
        Assert.True(await _users.RequestTemporaryPassword(Url, 1001, "anna.tester", default));
        Assert.Equal("anna.tester", J.S(Store["passwordReminders"].Last()!["username"]));

        // The server now reports the password as temporary.
        Store["users"][0]!["_temporary"] = true;
        Assert.True(Ok(await SignIn()).isTemporary);
        // With a temporary password the account is stored but stays logged out until the password
        // is changed.
        Assert.False(Accounts()[0].LoggedIn);

        // None means the change succeeded, and the account then counts as logged in.
        Assert.True((await _users.ChangePassword("New#2025", default)).IsNone);
        Assert.Equal(("New#2025", true), (J.S(Store["users"][0]!["_password"]), Accounts()[0].LoggedIn));
    }

    [Fact]
    public async Task ExpiredTokenIsRefreshedAndStoredWhileDashboardsAreListed()
    {
        Ok(await SignIn());
        var expired = Accounts()[0].AccessToken;
        // This invalidates the stored token on the server.
        PortalServerHost.ExpireTokens(_server);

        // This call meets the expired token and must refresh it on its own.
        var reports = await S<IDashboardsService>().GetDashboards(default).IfFailThrow();

        Assert.Equal(new[] { "Weekly overview", "Site status" }, reports.Items.Select(r => r.Title));
        // The refreshed token is written back to the accounts database, not only held in memory.
        Assert.NotEqual(expired, Accounts()[0].AccessToken);
        Assert.NotNull(Store.UserOf(Accounts()[0].AccessToken));
    }

    // What RootViewModel's Synchronize builds from the user scope and runs.
    private async Task<SyncInfo> Sync()
    {
        var context = new SyncContext(SyncType.Full, SyncTriggeredBy.Default, _bus, S<IApiGW>(), _users.Account.AccessToken, S<ISettingsService>(),
            S<IDataLayer>(), S<IFileManager>(), S<IFeatureService>(), S<IStorageManager<IFileManager>>(), S<IStorageManager<System.Data.IDbConnection>>(),
            new CancellationTokenSource(), S<IAttachmentDownloader>(), S<IUploader<IFormResponseUploadContext, FormResponse>>(),
            S<IUploader<ITaskUploadContext, MyTask>>(), S<IUploader<ILogUploadContext, string>>(), S<LogStorageRoot>().Value, S<IAnswersService>(),
            _users.Account, Logger.None, "test-device");
        // Before the first sync there are no sync settings, so defaults are used.
        context.SetSyncSettings(_users.SyncSettings.Match(a => a, () => new SyncSettings()));
        var info = await S<ISyncService>().Run(context, None, () => Task.CompletedTask, null);
        // This reloads what the sync stored, so later feature and limit reads see it.
        await _users.LoadSyncSettings();
        return info;
    }

    [Fact]
    public async Task SyncIsTrackedAndSettingsCustomLinksAndFeaturesFollowTheUserDatabase()
    {
        Ok(await SignIn());
        Assert.Equal(SyncState.Succeeded, (await Sync()).SyncState);
        await Eventually(() => Tracked("sync_complete") != null);
        var tracked = Tracked("sync_complete");
        Assert.Contains("\"type\":\"full\"", tracked);
        Assert.Contains("\"results\":\"success\"", tracked);

        var links = S<ICustomLinksService>();
        // The English titles come from custom_links, and each link is a (url, title) pair.
        Assert.Equal(new[] { ("https://help.example.test/desk", "Help desk"), ("https://help.example.test/safety", "Safety rules") }, await links.GetCustomLinks());
        var settings = S<ISettingsService>();
        await settings.UpdateSettings(await settings.GetSettingsAsync() with { Language = "es" });
        // Settings are stored as JSON in the UserSettings column of the single settings row.
        Assert.Contains("\"Language\":\"es\"", (await S<IDataLayer>().Settings.GetAllAsync()).Single().UserSettings);
        // In Spanish the first link has a translation. The second link has none and gives a null
        // title.
        Assert.Equal(new[] { "Ayuda", null }, (await links.GetCustomLinks()).Select(l => l.Title));

        // The feature exists only on the server until UpdateFeatureSettings fetches it.
        Store["features"].Add(new JsonObject { ["name"] = "win_100items_to_sync_opx603", ["enabled"] = true });
        var features = S<IFeatureService>();
        await features.UpdateFeatureSettings(default);
        // The enabled feature turns the item download limit on at 100.
        Assert.Equal((100, true), features.GetItemDownloadLimitations());
        Assert.Contains(AppFeatures.win_100items_to_sync_opx603, Newtonsoft.Json.JsonConvert.DeserializeObject<AppFeatures[]>((await S<IDataLayer>().SyncSettings.GetAllAsync()).Single().Features));
    }

    [Fact]
    public async Task FormsAndResponsesAreListedPinnedCopiedAndDeleted()
    {
        Ok(await SignIn());
        await Sync();
        // The inspection form belongs to a task definition, so only the other form is listed.
        Assert.Equal(new[] { "Customer feedback" }, (await S<IFormsService>().GetForms(default)).Select(f => f.Title));

        var responses = S<IResponsesService>();
        // Form 101 has exactly one synced response.
        var response = Assert.Single(await responses.GetResponses(101, default));
        await responses.PinResponse(response, default);
        Assert.True((await responses.GetResponse(response.OfflineId)).Map(r => r.Pinned).IfNone(false));
        Assert.Contains("Meter photo", (await S<IAnswersService>().GetResponseAnswers(response.OfflineId)).IfNone(""));
        var attachment = Assert.Single(await responses.GetAttachments(response, default));
        // Attachments are downloaded in the background after listing.
        await Eventually(() => S<IFileManager>().FileExists(response.OfflineId, attachment.LocalFileName));

        var copied = new TaskCompletionSource<FormResponse>();
        // Any error callback fails the test, and the result callback completes copied with the new
        // response.
        Assert.True(await responses.CopyResponse(response, e => Task.FromException(new Xunit.Sdk.XunitException(e)), r => Task.FromResult(copied.TrySetResult(r)), _ => true, new CancellationTokenSource()));
        var copy = await copied.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The copy holds its own attachment file under its own OfflineId.
        Assert.True(S<IFileManager>().FileExists(copy.OfflineId, Assert.Single(await responses.GetAttachments(copy, default)).LocalFileName));
        await responses.DeleteResponse(copy, default);
        Assert.True((await responses.GetResponse(copy.OfflineId)).IsNone);

        await responses.DeleteResponse(response, default);
        // Deleting a synced response finishes in the background, and it also removes response 9001
        // on the server.
        await Eventually(() => responses.GetResponse(response.OfflineId).Result.IsNone);
        Assert.DoesNotContain(Store["responses"], r => J.L(r!["id"]) == 9001);
    }

    [Fact]
    public async Task MyTaskChangesAreStoredAndUploadedAndFilterSetsKept()
    {
        Ok(await SignIn());
        await Sync();
        var tasks = S<ITasksService>();
        var service = S<ITaskService>();
        var task = (await tasks.GetTask(4001, default)).IfNone(() => throw new Xunit.Sdk.XunitException("no task"));
        var inProgress = (await tasks.GetTaskDefinitionStatuses(201, default)).Single(s => s.Title == "In progress");

        // The last argument false is passed as-is to both changes. Both are stored locally and not
        // yet uploaded, so UploadStatus stays No.
        Assert.True(await service.ChangeTaskStatus(task, inProgress, false));
        Assert.True(await service.ChangeTaskDueDate(task, new DateTime(2025, 3, 1, 12, 0, 0), false, default));
        var stored = (await tasks.GetTask(4001, default)).IfNone(task);
        // The due date is stored as ticks of the local DateTime given.
        Assert.Equal((inProgress.StatusId, new DateTime(2025, 3, 1, 12, 0, 0).Ticks, UploadStatus.No), (stored.StatusId, stored.DueDate, stored.UploadStatus));
        Assert.True(await service.UploadTask(task, _ => { }, (_, _) => { }, new CancellationTokenSource()));
        var held = J.Find(Store["tasks"], 4001)!;
        // The server holds the date as text. Only its first 10 characters, "2025-03-01", are
        // compared.
        Assert.Equal((inProgress.StatusId, "2025-03-01"), (J.L(held["statusId"]), J.S(held["dueDate"])?[..10]));

        Assert.True(await service.ReassingTask(task, 7002, false, new CancellationTokenSource()));
        Assert.Equal(7002, J.L(J.Find(Store["tasks"], 4001)!["assigneeId"]));
        Assert.True(await service.UnassingTask(task, false, default));
        Assert.Null(J.L(J.Find(Store["tasks"], 4001)!["assigneeId"]));
        // An unassigned task is stored locally with AssigneeId -1.
        Assert.Equal(-1, (await tasks.GetTask(4001, default)).Map(t => t.AssigneeId).IfNone(0));

        // Assignees of the definition's contact manager, narrowed by its Region filter column.
        var definition = (await tasks.GetTaskDefinition(201, default)).IfNone(() => throw new Xunit.Sdk.XunitException("no definition"));
        var filters = S<IAssigneeFiltersService>();
        var columns = await filters.GetColumns(definition.ContactManagerModelId, definition.ContactManagerViewId);
        var region = Assert.Single(await filters.GetFilterColumns(columns, 201));
        var regions = await filters.GetValues([], region, 201, definition.ContactManagerModelId, definition.ContactManagerViewId);
        Assert.Equal(new[] { "North", "South" }, regions.Select(v => v.FormattedValue).Order());
        var north = new[] { new AssigneeAppliedFilters(regions.First(v => v.Value == "North"), region.ColumnId.GetColumnNameById("c_")) };
        // Only one assignee has Region North.
        Assert.Equal(1, await filters.GetFilteredAssigneeCount(north, 201, definition.ContactManagerModelId, definition.ContactManagerViewId));

        var sets = S<IFilterSetService<TasksFilterSet>>();
        await sets.SaveNewFilterSet(new TasksFilterSet { TaskDefinitionId = 201, Title = "Urgent" });
        Assert.True(await sets.IsFilterSetExists(201, "Urgent"));
        // Filter set titles are matched case-sensitively, so "urgent" does not find "Urgent".
        Assert.False(await sets.IsFilterSetExists(201, "urgent"));
    }

    [Fact]
    public async Task TeamTasksAreListedAndAssignedReassignedDatedUnassignedOnTheServer()
    {
        Ok(await SignIn());
        await Sync();
        var management = S<ITasksManagementService>();
        // The first load, with the filter set TeamTasksViewModel makes, for all tasks and then one definition.
        var filterSet = new FilterSet { Filters = [] };
        // None requests every definition, here 201 and 202.
        var tdIds = FilterExtensions.GetTdIdsToRequest(None, [201, 202], filterSet, true);
        var rules = await management.GetTaskDefinitionsMetadata(tdIds, false, default);
        var statuses = new[] { new TaskStatusDTO(1, "Open", null, false, true), new TaskStatusDTO(2, "In progress", null, false, false), new TaskStatusDTO(3, "Done", null, true, false) };
        var search = management.GetTaskSearchDTO(7001, tdIds, rules, statuses, filterSet, TasksSortFields.DueDate, TasksSortDirection.Ascending, 0, string.Empty, 50, 0);
        var page = await management.GetTasksPortion(search, None, rules, statuses, None, false, default);
        // Sorted by due date ascending across both definitions.
        Assert.Equal(new long[] { 4002, 4004, 4001, 4003 }, page.Tasks.Select(t => t.Id));
        // With Open set and definition 201 only, the open tasks 4002 and 4001 remain.
        filterSet.Open = true;
        search = management.GetTaskSearchDTO(7001, FilterExtensions.GetTdIdsToRequest(201, [201, 202], filterSet, true), rules, statuses, filterSet, TasksSortFields.DueDate, TasksSortDirection.Ascending, 0, string.Empty, 50, 0);
        Assert.Equal(new long[] { 4002, 4001 }, (await management.GetTasksPortion(search, 201, rules, statuses, None, false, default)).Tasks.Select(t => t.Id));

        var service = S<ITaskManagementService>();
        // Task 4002, the first by due date.
        var task = page.Tasks[0];
        Assert.True(await service.AssignTaskToMe(task, false, default));
        Assert.Equal(7001, J.L(J.Find(Store["tasks"], 4002)!["assigneeId"]));
        Assert.True(await service.ReassignTask(task, 7002, false, default));
        Assert.Equal(7002, J.L(J.Find(Store["tasks"], 4002)!["assigneeId"]));
        Assert.True(await service.ChangeTaskDueDate(task, new DateTimeOffset(2025, 4, 2, 10, 0, 0, TimeSpan.Zero), false, default));
        Assert.StartsWith("2025-04-02", J.S(J.Find(Store["tasks"], 4002)!["dueDate"]));
        Assert.True(await service.UnassignTask(task, false, default));
        Assert.Null(J.L(J.Find(Store["tasks"], 4002)!["assigneeId"]));
        // The assign, reassign, date and unassign calls above leave history entries on the server.
        Assert.NotEmpty(await service.GetTaskHistory(task, default));
    }

    [Fact]
    public void FormFilesGetTheAccessTokenOnlyFromTheServersOwnHost()
    {
        const string server = "https://portal.example";
        // The token goes only to URLs whose host is the server's own host. A server URL inside the
        // query string, or a host that merely starts with the server's host, gets none.
        Assert.Equal("token", VotingUtils.GetAuthToken(server + "/app/public/download/file/1", server, () => "token"));
        Assert.Null(VotingUtils.GetAuthToken("https://other.example/app/public/download/file/1?from=" + server, server, () => "token"));
        Assert.Null(VotingUtils.GetAuthToken("https://portal.example.other.example/app/public/download/file/1", server, () => "token"));
    }

    [Fact]
    public async Task DeepLinkHandedOverThePipeIsParsedAndPublishedAsItsExecutionEvent()
    {
        // NamedPipeDeepLinkServerStreamProvider sets Windows access rules; here a plain pipe stands in.
        var service = new DeepLinkService(_bus, Logger.None, Fake<IDeepLinkServerStreamProvider>.Of((_, _) => Accept()), null, null, true);
        _bus.Publish(new DeepLinkReceiverStateChangeRequested(false));
        // The client connects to the pipe that Accept below opens, so both must use the name
        // FORM.DEEPLINK.
        var sent = await new NamedPipeDeepLinkClientStreamProvider().ProvideConnectedClientStream();
        // Disposing the writer flushes the link and closes the stream.
        sent.IfSucc(stream => { using var writer = new StreamWriter(stream); writer.WriteLine("launch.primary.example://server/app.vendor.example/portal/123/forms"); });

        // The link's portal is not signed in yet, so the service asks for login prefill and keeps
        // a sequence ending in Forms.
        await Eventually(() => _events.OfType<LoginPrefillNeeded>().Any());
        Assert.Single(_events.OfType<LoginPrefillNeeded>());
        Assert.Equal(AppState.Forms, service.DeepLinkSequence.Map(s => s.Sequence.Last()).IfNone(AppState.Login));

        // Once the link's portal is signed in, a link is executed; a broken link is refused.
        await _bus.PublishAndWait(new UserContextChanged(new Account { ServerUrl = "https://app.vendor.example", PortalId = 123 }));
        // The first link matches the signed-in portal and is executed. The second cannot be parsed
        // and is refused.
        service.ProcessDeepLink("launch.primary.example://server/app.vendor.example/portal/123/tasks/5");
        service.ProcessDeepLink("launch.primary.example://nowhere");
        await Eventually(() => _events.OfType<DeepLinkValidationFailed>().Any());
        Assert.Single(_events.OfType<DeepLinkExecutionNeeded>());
        // The pending sequence is cleared once a link has run.
        Assert.True(service.DeepLinkSequence.IsNone);

        static async Task<Result<Stream>> Accept()
        {
            // PipeOptions.Asynchronous lets WaitForConnectionAsync wait without blocking a thread.
            var pipe = new NamedPipeServerStream("FORM.DEEPLINK", PipeDirection.InOut, 10, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            return pipe;
        }
    }

    [Fact]
    public async Task LogGoesToCommonFileUntilUserDirectoryThenToSplitUserFilesAndCrashHolder()
    {
        Option<string> userDirectory = None;
        var crash = new CrashLogHolderSink("{Message}");
        // The last argument, 20, is the size limit in bytes that splits user log files.
        using var sink = new SplittedLogSink(_bus, () => userDirectory, "{Message}{NewLine}", Path.Combine(_root, "common.log"), 20);
        var log = new LoggerConfiguration().WriteTo.Sink(sink).WriteTo.Sink(crash).CreateLogger();

        // There is no user directory yet, so this line goes to common.log.
        log.Information("before sign-in");
        userDirectory = Directory.CreateDirectory(Path.Combine(_root, "logs")).FullName;
        log.Information("first user line");
        log.Information("second user line");
        // "first user line" plus a newline is 16 or 17 bytes, under 20, so the second line joined
        // the same file. That file is now past 20, so this line starts a new one.
        log.Information("third: past 20 bytes");
        // The reset starts a third file. It is handled asynchronously, hence the wait below.
        _bus.Publish(new AppLogPortionResetRequested());
        await Eventually(() => Directory.GetFiles(Path.Combine(_root, "logs")).Length == 3);
        log.Information("after reset");

        Assert.Equal("before sign-in", File.ReadAllText(Path.Combine(_root, "common.log")).Trim());
        var files = Directory.GetFiles(Path.Combine(_root, "logs")).Order().Select(f => File.ReadAllText(f).Trim().ReplaceLineEndings("|")).ToArray();
        Assert.Equal(new[] { "first user line|second user line", "third: past 20 bytes", "after reset" }, files);
        // The crash holder keeps all five messages, whatever file they went to.
        Assert.Equal(5, crash.GetLastLog().Trim().Split(Environment.NewLine).Length);
    }

    /// <summary>
    /// This is a stub of interface T that answers every call through one delegate. DispatchProxy
    /// requires T to be an interface and this class to be non-sealed with a parameterless
    /// constructor.
    /// </summary>
    public class Fake<T> : DispatchProxy
    {
        private Func<MethodInfo, object[], object> _answer;

        public static T Of(Func<MethodInfo, object[], object> answer)
        {
            var fake = Create<T, Fake<T>>();
            ((Fake<T>)(object)fake)._answer = answer;
            return fake;
        }

        /// <summary>
        /// A null answer becomes the default for value types, such as false or 0, and null
        /// otherwise. Task-returning methods therefore get null unless the delegate answers them.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args) =>
            _answer(method, args) ?? (method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null);
    }
}
