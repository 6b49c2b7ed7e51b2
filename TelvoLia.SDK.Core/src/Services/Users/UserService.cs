/*
 * Runs one user's session: it authenticates against an API gateway, stores accounts in a
 * repository, and builds a per-user Autofac child scope with its own folders, SQLite database,
 * services and uploaders. The sign-in methods assign Account first, then CreateUserContextAndScope
 * sets UserContext and _currentScope, and only after that do settings, sync settings and sync
 * state load from that user's data layer, so members that resolve from _currentScope need a
 * signed-in user. Token refreshes are serialized by a semaphore and throttled to one per 15
 * seconds. Sign-out clears the session state and disposes the scope, while a background loop polls
 * internet connectivity for the service's lifetime.
 */
using Autofac;
using LanguageExt;
using Newtonsoft.Json;
using Serilog;
using System.Data;
using System.Data.SQLite;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using TelvoLia.Common;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.ApiGW;
using TelvoLia.SDK.DAL;
using TelvoLia.SDK.DAL.FileManager;
using TelvoLia.SDK.DAL.SQLBindedFunctions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Analytics;
using TelvoLia.SDK.DTO.Auth;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Settings;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Analytics;
using TelvoLia.SDK.Interfaces.Services.Dashboards;
using TelvoLia.SDK.Interfaces.Services.Forms;
using TelvoLia.SDK.Interfaces.Services.TaskManagement;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Synchronization;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.Synchronization.DataFlow;
using TelvoLia.SDK.Interfaces.UI;
using System.Diagnostics;
using Microsoft.Win32;
using TelvoLia.SDK.DataModels;
using TelvoLia.SDK.Interfaces.Services.DataModels;
using TelvoLia.SDK.Core.Services.DataModels;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Core.Services.Forms;
using TelvoLia.SDK.Core.Services.TaskManagement;
using TelvoLia.SDK.Core.Services;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Core.Services.Dashboards;
using TelvoLia.SDK.Core.Services.Tasks;
using TelvoLia.SDK.DeepLinks;
using TelvoLia.SDK.Core.Services.Sync;
using TelvoLia.SDK.Interfaces.Services.Interop;
using TelvoLia.SDK.Core.Services.Voting;
using TelvoLia.SDK.Interfaces.Services.Sync;
using static LanguageExt.Prelude;
using AuthError = TelvoLia.SDK.DTO.Auth.AuthError;
using ILifetimeScope = Autofac.ILifetimeScope;

namespace TelvoLia.SDK.Core.Services.Users;

using Sync = TelvoLia.SDK.DTO.Entities.Sync;

public class UserService : IUserService
{
    /// <summary>
    /// Passed as the first argument to the gateway factory each time CreateApiGW builds a gateway.
    /// </summary>
    public const string ApiGWVersion = "3";
    /// <summary>
    /// Returned by UserSignInWithServerAuth for 401 and 422 responses and for any exception that is
    /// not a gateway or HTTP error.
    /// </summary>
    private const string LoginIncorrectErrorMessage = "Login or Password is incorrect";
    private const string NetworkErrorMessage = "Failed to connect";
    private readonly IEventBus _eventBus;
    private readonly ILifetimeScope _lifetimeScope;
    private readonly Action<ContainerBuilder> _configureUserContextContainer;
    private readonly IDbConnection _accountsDbConnection;
    private readonly IEntityRepository<Account> _repository;
    private readonly IResourceHandler _resourceHandler;
    private readonly IInteropService _interopService;
    private readonly ILogger _logger;
    /// <summary>
    /// Gateway factory taking version, server URL, handler, request-body logging flag, optional
    /// account, token-refresh callback and unauthorized callback, in the order CreateApiGW supplies
    /// them.
    /// </summary>
    private readonly Func<string, string, HttpClientHandler, bool, Option<Account>, Func<Task<string>>, Action, IApiGW> _apiGwFactory;
    /// <summary>
    /// One slot, so only one TryRefreshToken call at a time can reach the network and rewrite the
    /// tokens.
    /// </summary>
    private readonly SemaphoreSlim _tokenRefreshSemaphore = new(1, 1);
    /// <summary>
    /// Starts at MinValue so the first refresh is never cut short by the 15-second window.
    /// </summary>
    private DateTime _lastTokenRefreshTime = DateTime.MinValue;
    private readonly AppStartupParameters _startupParameters;
    /// <summary>
    /// Backing field for UserContext; the setter compares against it so change events fire only on
    /// a real change.
    /// </summary>
    private IUserContext? userContext;
    /// <summary>
    /// Child scope of the signed-in user, null while nobody is signed in; members that dereference
    /// it with ! assume a sign-in has happened.
    /// </summary>
    private ILifetimeScope? _currentScope;
    /// <summary>
    /// Set while the user scope is built and reset to None on sign-out.
    /// </summary>
    private Option<string> _userLogDirectory = Option<string>.None;

    public UserService(IEventBus eventBus, ILifetimeScope lifetimeScope, Action<ContainerBuilder> configureUserContextContainer, IDbConnection accountsDbConnection, IEntityRepository<Account> repository, IResourceHandler resourceHandler, IInteropService interopService, ILogger logger, Func<string, string, HttpClientHandler, bool, Option<Account>, Func<Task<string>>, Action, IApiGW> apiGwFactory, AppStartupParameters startupParameters)
    {
        _eventBus = eventBus;
        _lifetimeScope = lifetimeScope;
        _configureUserContextContainer = configureUserContextContainer;
        _accountsDbConnection = accountsDbConnection;
        _repository = repository;
        _resourceHandler = resourceHandler;
        _interopService = interopService;
        _logger = logger;
        _apiGwFactory = apiGwFactory;
        _startupParameters = startupParameters;

        // Started without awaiting, so the constructor returns at once while the polling loop
        // keeps running.
        _ = StartInternetConnectionMonitor(logger);
        // After tab metadata loads, sync settings are reloaded so the logo and custom tab names
        // reflect them; this handler resolves from _currentScope without a null check.
        _eventBus.Subscribe<TabsMetadataLoaded>(async _ =>
        {
            await LoadSyncSettings();
            var brandingManager = _currentScope!.Resolve<IUserBrandingManager>();
            await SyncSettings.IfSomeAsync(async settings =>
            {
                await brandingManager.DownloadAndUpdateAsync(settings.LogoUrl);
                _eventBus.Publish(new TabsCustomNameUpdated(settings.TasksTabName, settings.FormsTabName, settings.DashboardsTabName));
            });
        }).Subscribe<SyncStateChanged>(_ =>
        {
            // Sync state can change with no user signed in; the data-model cache only exists
            // inside a user scope.
            if (_currentScope is null)
            {
                return;
            }

            _currentScope.Resolve<IResourceCache<DMCachedResult>>().Clear();
        });
    }

    public IUserContext? UserContext
    {
        get => userContext;
        set
        {
            // Setting null on sign-out also publishes UserContextChanged, carrying the Account
            // that was signed in.
            if (value != userContext)
            {
                userContext = value;
                _eventBus.Publish(new UserContextChanged(Account));
            }
        }
    }

    /// <summary>
    /// Set by the SAML and server-auth sign-ins, not by UserSignIn.
    /// </summary>
    public bool ForcedSyncAfterLogin { get; set; }

    public Option<string> UserLogDirectory => _userLogDirectory;
    /// <summary>
    /// Filled by LoadSync; after that call it is always Some.
    /// </summary>
    public Option<Sync> Sync { get; private set; }

    /// <summary>
    /// Stays null until a sign-in method assigns it.
    /// </summary>
    public Account Account { get; private set; } = null!;

    public Option<SyncSettings> SyncSettings { get; private set; }

    public Task UpdateAccount(Account account, CancellationToken cancellationToken)
    {
        return _repository.UpdateAsync(account, cancellationToken);
    }

    /// <summary>
    /// Matches on server URL, portal and contact id; if several rows match, the first is returned.
    /// </summary>
    public async Task<Option<Account>> GetUserByServerAndPortal(string username, string serverUrl, long portalId, long contactId)
    {
        return (await _repository.GetManyAsync(c => c.ServerUrl == serverUrl && c.PortalId == portalId && c.ContactId == contactId)).HeadOrNone();
    }

    /// <summary>
    /// Failures are returned as Left with the exception message and stack trace rather than thrown;
    /// request bodies are never logged here.
    /// </summary>
    public async Task<Either<string, PortalAuthSettingsDTO>> GetPortalSettings(string serverUrl, long portalId, CancellationToken cancellationToken)
    {
        try
        {
            var clientHandler = new HttpClientHandler();
            return await CreateApiGW(serverUrl, clientHandler, false, Option<Account>.None).GetPortalAuthSettingsAsync(_logger, portalId, string.Empty, cancellationToken);
        }
        catch (Exception ex)
        {
            return ex.Message + " " + ex.StackTrace;
        }
    }

    /// <summary>
    /// Like GetPortalSettings, but body logging follows the startup parameters.
    /// </summary>
    public async Task<Either<string, AuthSettingsDTO>> GetServerAuthSettings(string serverUrl, CancellationToken cancellationToken)
    {
        try
        {
            var clientHandler = new HttpClientHandler();
            return await CreateApiGW(serverUrl, clientHandler, _startupParameters.LogRequestBody, Option<Account>.None).GetAuthSettingsAsync(_logger, string.Empty, cancellationToken);
        }
        catch (Exception ex)
        {
            return ex.Message + " " + ex.StackTrace;
        }
    }

    /// <summary>
    /// Validity is judged only by whether the call throws; the returned settings are discarded.
    /// </summary>
    public async Task<bool> CheckPortalValidAsync(string serverUrl, long portalId)
    {
        var clientHandler = new HttpClientHandler();
        var apiGw = CreateApiGW(serverUrl, clientHandler, _startupParameters.LogRequestBody, Option<Account>.None);

        try
        {
            await apiGw.GetPortalAuthSettingsAsync(_logger, portalId, string.Empty, CancellationToken.None);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error($"An exception occured during portal validation check: {ex.Message}");
            return false;
        }
    }

    public async Task<Account> GetAccount(CancellationToken cancellationToken)
    {
        // Prefers the account marked LoggedIn, then the most recently logged-in one, and finally a
        // new empty Account, so a value is always returned.
        return await (await GetLoggedInUser(cancellationToken)).IfNoneAsync(async () => (await GetLastLoggedUser(cancellationToken)).IfNone(() => new Account()));
    }

    private async Task<Option<Account>> GetLoggedInUser(CancellationToken cancellationToken)
    {
        // If more than one account is marked LoggedIn, the first one returned by the repository
        // wins.
        return (await _repository.GetManyAsync(c => c.LoggedIn, cancellationToken)).HeadOrNone();
    }

    private async Task<Option<Account>> GetLastLoggedUser(CancellationToken cancellationToken)
    {
        var allUsers = await _repository.GetAllAsync(cancellationToken);
        // Max is recomputed for each element; with LastLoggedIn values 5, 9, 9 the first account
        // with 9 is returned. On an empty table the predicate never runs, so the result is None.
        return allUsers.Filter(c => c.LastLoggedIn == allUsers.Max(u => u.LastLoggedIn)).HeadOrNone();
    }

    public async Task<Option<string>> GetUserLogin(Account account)
    {
        // Built from the account, so it carries the account's tokens and the refresh callback.
        var apiGw = CreateApiGW(account);
        var userDto = await apiGw.GetUserInfoAsync(_logger, new CancellationTokenSource().Token);
        // A null Login becomes None.
        return Optional(userDto.Login);
    }

    /// <summary>
    /// Returns null when the server gives no contact id; callers turn that into 0.
    /// </summary>
    private async Task<long?> GetContactId(Account account)
    {
        var apiGw = CreateApiGW(account);
        var userDto = await apiGw.GetUserInfoAsync(_logger, new CancellationTokenSource().Token);
        return userDto.ContactId;
    }
    /// <summary>
    /// Works without a signed-in user; the gateway is built from the server URL alone.
    /// </summary>
    public async Task<bool> RequestTemporaryPassword(string serverUrl, long portalId, string username, CancellationToken cancellationToken)
    {
        var handler = new HttpClientHandler();
        var apiGw = CreateApiGW(serverUrl, handler, _startupParameters.LogRequestBody, Option<Account>.None);
        try
        {
            var response = await apiGw.RemindPasswordAsync(_logger, portalId, username, cancellationToken);
            // The refresh callback returns an empty string and the unauthorized callback does
            // nothing, so any unsuccessful status simply throws and the method returns false.
            await response.ThrowIfStatusCodeIsUnsuccessfull(new HttpClientWithTimeoutHandling(handler), () => Task.FromResult(string.Empty), () => { }, null);

            return true;
        }
        catch (Exception ex)
        {
            _logger.Error($"An exception occured during execution of password reminder logic: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Saves new password.
    /// </summary>
    /// <param name="newPassword">New password text.</param>
    /// <returns>Returns None if successful Some string with error message if fails.</returns>
    public async Task<Option<string>> ChangePassword(string newPassword, CancellationToken cancellationToken)
    {
        try
        {
            // Uses the signed-in user's gateway, so ChangePassword needs an active scope.
            var apiGw = GetApiGW();
            var response = await apiGw.UpdatePasswordAsync(_logger, newPassword, cancellationToken);
            // TryRefreshToken is supplied so an expired access token can be renewed while the
            // status is checked.
            await response.ThrowIfStatusCodeIsUnsuccessfull(new HttpClientWithTimeoutHandling(), TryRefreshToken, () => { }, null);

            // Server sign-in leaves LoggedIn false when the password is temporary; a successful
            // change completes the login and persists it.
            Account.LoggedIn = true;
            await UpdateAccount(Account, cancellationToken);
            return Option<string>.None;
        }
        catch (ApiGWServerException gwEx)
        {
            _logger.Error($"An Api-GW exception occured when saving new password: {gwEx.Message} {gwEx.StackTrace}");

            // Combines the top-level message with the detail messages and turns literal \r and \n
            // sequences into real line breaks, so "Too short\nAdd digits" becomes two lines.
            var messages = new[] { gwEx.ServerResponse.Message }.Concat(gwEx.ServerResponse.Error?.Messages ?? System.Array.Empty<string>())
                                                                .Map(message => message.Replace("\\r", "\r").Replace("\\n", "\n")).ToArray();

            // Lines are joined with CRLF and returned as Some, which signals failure.
            return string.Join("\r\n", messages);
        }
        catch (Exception ex)
        {
            _logger.Error($"An exception occured when saving new password: {ex.Message} {ex.StackTrace}");
            return ex.Message;
        }
    }

    private IApiGW GetApiGW()
    {
        return _currentScope!.Resolve<IApiGW>();
    }

    /// <summary>
    /// Refreshes the access token with the stored refresh token, updates Account, persists it and
    /// returns the new token; the gateway uses it as its refresh callback.
    /// </summary>
    private async Task<string> TryRefreshToken()
    {
        try
        {
            _logger.Information("Token refresh request");
            await _tokenRefreshSemaphore.WaitAsync();

            // Throttles concurrent refreshes: if one caller refreshed at 10:00:00 and a second
            // gets the semaphore at 10:00:02, 2 < 15, so the second gets the stored token without
            // a network call.
            if ((DateTime.Now - _lastTokenRefreshTime).TotalSeconds < 15)
            {
                _logger.Information("Token already refreshed");
                return Account.AccessToken;
            }

            var tokenSource = new CancellationTokenSource();
            // Goes through the current scope's gateway and Account, whichever gateway triggered
            // the refresh.
            var result = await GetApiGW().RefreshTokenAsync(_logger, Account.PortalId, Account.RefreshToken, tokenSource.Token);
            Account.AccessToken = result.Token;
            Account.RefreshToken = result.RefreshToken;

            // The timestamp is set only after the account is saved, so if the save throws, the
            // next call refreshes again.
            await UpdateAccount(Account, new CancellationToken());
            _lastTokenRefreshTime = DateTime.Now;
            _logger.Information("Token refreshed successfully");
            return result.Token;
        }
        catch (Exception ex)
        {
            _logger.Verbose($"TOKEN REFRESH ERROR: {ex.Message}");
            // Rethrown so the gateway sees the failure; it is logged only at Verbose level.
            throw;
        }
        finally
        {
            // Released on every path, including the early return and rethrow, so later refreshes
            // are not blocked.
            _tokenRefreshSemaphore.Release();
        }
    }

    /// <summary>
    /// Resumes a session from a stored account without calling the auth endpoints; the stored
    /// tokens are reused, and no forced sync or login analytics are triggered.
    /// </summary>
    public async Task<IUserContext> UserSignIn(Account account, CancellationToken cancellationToken)
    {
        Account = account;
        (UserContext, _currentScope) = await CreateUserContextAndScope(account, CreateApiGW(account));

        // None leaves the user's language setting unchanged.
        await LoadAllSettings(Option<string>.None);

        var userSettings = await _currentScope.Resolve<ISettingsService>().GetSettingsAsync();
        // Announces the language stored in the user's settings so the UI can switch to it.
        _eventBus.Publish(new LanguageChanging(userSettings.Language));

        // Loads sync settings and sync state again and stamps LastLoggedIn before tab names are
        // published.
        await LoadSettingsAndUpdateAccount(cancellationToken);
        SyncSettings.IfSome(settings =>
        _eventBus.Publish(new TabsCustomNameUpdated(settings.TasksTabName, settings.FormsTabName, settings.DashboardsTabName)));

        return UserContext;
    }

    private async Task LoadSettingsAndUpdateAccount(CancellationToken cancellationToken)
    {
        await LoadSyncSettings();
        await LoadSync();

        // Stored as UTC ticks; GetLastLoggedUser compares these numbers to pick the most recent
        // account.
        Account.LastLoggedIn = DateTime.UtcNow.Ticks;
        await UpdateAccount(Account, cancellationToken);
    }

    /// <summary>
    /// The account arrives with tokens already set; the contact id is fetched first because the
    /// user's folder name is derived from it.
    /// </summary>
    public async Task<IUserContext> UserSignInWithSAML(Account account, CancellationToken cancellationToken, string lang)
    {
        account.ContactId = await GetContactId(account) ?? 0;
        Account = account;
        (UserContext, _currentScope) = await CreateUserContextAndScope(account, CreateApiGW(account));

        await LoadAllSettings(lang);

        account.LoggedIn = true;
        account.LastLoggedIn = DateTime.UtcNow.Ticks;
        // Falls back to 0 when the user-info response is null.
        account.UserId = (await GetApiGW().GetUserInfoAsync(_logger, cancellationToken))?.Id ?? 0;

        // Inserts the account or updates the existing row, then LoadSettingsAndUpdateAccount saves
        // it again with the refreshed timestamp.
        await AddOrUpdateAccount(_repository, account, cancellationToken);

        await LoadSettingsAndUpdateAccount(cancellationToken);
        SyncSettings.IfSome(settings =>
        _eventBus.Publish(new TabsCustomNameUpdated(settings.TasksTabName, settings.FormsTabName, settings.DashboardsTabName)));

        ForcedSyncAfterLogin = true;
        TrackLoginEvents();

        return UserContext;
    }

    public async Task<Either<AuthError, (IUserContext, bool)>> UserSignInWithServerAuth(Account account, string password, CancellationToken cancellationToken, string lang)
    {
        try
        {
            var clientHandler = new HttpClientHandler();
#pragma warning disable SYSLIB0014
            clientHandler.AutomaticDecompression = DecompressionMethods.GZip;
#pragma warning restore SYSLIB0014
            var apiGW = CreateApiGW(account);

            // Offline availability is checked before credentials are sent; a portal that is not
            // available offline is refused with a localized message.
            var authSettings = await apiGW.GetPortalAuthSettingsAsync(_logger, account.PortalId, string.Empty, cancellationToken);

            if (!authSettings.AvailableOffline)
            {
                return new AuthError(DTO.AuthError.Other, _resourceHandler.GetResource<string>("BusinessLayer.PortalIsNotAvailableOfflineErrorMessage"));
            }

            var result = await apiGW.SignInAsync(_logger, account.PortalId, account.Username, password, string.Empty, cancellationToken);
            account.AccessToken = result.Token;
            account.RefreshToken = result.RefreshToken;
            // The user's folder and database are named after the contact id, so it is fetched
            // before the scope is built.
            account.ContactId = await GetContactId(account) ?? 0;

            Account = account;
            (UserContext, _currentScope) = await CreateUserContextAndScope(account, apiGW);

            await LoadAllSettings(lang);

            // A missing Temporary flag counts as no password change needed.
            var passwordChangedRequired = result.Temporary is { } val ? val : false;
            // ExpiresIn becomes 0 when absent and is cast to int.
            account.ExpiresIn = (int)(result.ExpiresIn ?? 0);
            // With a temporary password the account stays logged out, so GetLoggedInUser will not
            // pick it until ChangePassword succeeds.
            account.LoggedIn = !passwordChangedRequired;
            account.LastLoggedIn = DateTime.UtcNow.Ticks;
            account.UserId = result.UserId ?? 0;
            await AddOrUpdateAccount(_repository, account, cancellationToken);

            ForcedSyncAfterLogin = true;
            TrackLoginEvents();

            // The flag tells the caller whether to ask for a new password.
            return (UserContext, passwordChangedRequired);
        }
        catch (ApiGWServerException serverException)
        {
            var statusCode = serverException.ServerResponse.StatusCode;
            _logger.Fatal($"An error occured during user sign-in: {serverException.ServerResponse.StatusCode} - {statusCode} - {serverException.ServerResponse.Message}");
            // Both 401 and 422 are reported with the generic credentials message; other statuses
            // use the exception's own message.
            var errorMessage = statusCode is 401 or 422 ? LoginIncorrectErrorMessage : serverException.Message;
            return new AuthError(GetAuthError(serverException), errorMessage);
        }
        catch (HttpRequestException httpEx)
        {
            _logger.Fatal($"An exception occured during user sign-in: {httpEx.Message} - {httpEx.StackTrace}");
            // Transport failures are reported as network errors with error kind Other.
            return new AuthError(DTO.AuthError.Other, NetworkErrorMessage);
        }
        catch (Exception ex)
        {
            _logger.Fatal($"An exception occured during user sign-in: {ex.Message} - {ex.StackTrace}");
            // Any other exception is reported as a login/password error.
            return new AuthError(DTO.AuthError.LoginPassword, LoginIncorrectErrorMessage);
        }
    }

    /// <summary>
    /// Re-fetches the contact id, and for an account with Id 0 reuses the Id of an existing row
    /// with the same server, portal and contact, so signing in again does not insert a duplicate.
    /// Callers have already set Account to this same object.
    /// </summary>
    private async Task AddOrUpdateAccount(IEntityRepository<Account> repository, Account account, CancellationToken cancellationToken)
    {
        account.ContactId = await GetContactId(account) ?? 0;
        if (account.Id == 0)
        {
            await (await GetUserByServerAndPortal(account.Username, account.ServerUrl, account.PortalId, account.ContactId)).Match(async user =>
            {
                Account.Id = user.Id;
                await UpdateAccount(Account, cancellationToken);
            }, async () =>
            {
                await repository.InsertAsync(Account, cancellationToken);
            });
        }
        else
        {
            await UpdateAccount(Account, cancellationToken);
        }
    }

    private async Task<(IUserContext, ILifetimeScope)> CreateUserContextAndScope(Account account, IApiGW apiGW)
    {
        // Autofac runs this builder action while creating the scope, so the folders and the
        // database file are created before the method continues.
        var newScope = _lifetimeScope.BeginLifetimeScope(builder =>
        {
            var rootPath = _lifetimeScope.Resolve<StorageRoot>().Value;
            var usernameStorageRoot = Path.Combine(rootPath, CalculateUsernameDirectoryName(account));
            var contactStorageRoot = Path.Combine(rootPath, CalculateContactDirectoryName(account));

            // A folder named by the username hash is used if it exists; otherwise the contact-id
            // hash folder is used and created.
            var userStorageRoot = Directory.Exists(usernameStorageRoot)
                                        ? usernameStorageRoot
                                        : contactStorageRoot;
            Directory.CreateDirectory(userStorageRoot);
            // Called here so an empty account.CryptoKey is filled and User.db exists before
            // registrations that read the key.
            GetUserDBConnection(account, userStorageRoot);

            Directory.CreateDirectory(Path.Combine(userStorageRoot, "logs"));
            var dataStorageRoot = Path.Combine(userStorageRoot, "data");
            Directory.CreateDirectory(dataStorageRoot);
            var storageRoot = Path.Combine(userStorageRoot, "storages");
            Directory.CreateDirectory(storageRoot);
            var logsStorageRoot = Path.Combine(userStorageRoot, "logs");
            Directory.CreateDirectory(logsStorageRoot);

            builder.Register(_ => account).InstancePerLifetimeScope();
            // A factory rather than a value, so each call sees the access token as it stands after
            // any refresh.
            builder.Register<Func<AccessToken>>(_ => () => new(account.AccessToken));
            // Reads SyncSettings when called, not at registration, and returns a default instance
            // while none are loaded.
            builder.Register<Func<SyncSettings>>(_ => () => SyncSettings.Match(settings => settings, () => new SyncSettings()));
            // The contact id here comes from sync settings, 0 when none are loaded, not from
            // Account.ContactId.
            builder.Register<Func<ContactId>>(_ => () => new ContactId(SyncSettings.Match(settings => settings.ContactId, () => 0L)));
            builder.Register(_ => apiGW).InstancePerLifetimeScope();

            builder.Register<IResourceCache<DMCachedResult>, Common.ResourceCache.ResourceCache<DMCachedResult>>();

            builder.RegisterType<UserDBLockObject>().InstancePerLifetimeScope();
            builder.Register(_ => new UserStorageRoot(userStorageRoot)).InstancePerLifetimeScope();
            builder.Register(_ => new FormsStorageRoot(storageRoot)).InstancePerLifetimeScope();
            builder.Register(_ => new DMStorageRoot(dataStorageRoot)).InstancePerLifetimeScope();
            builder.Register(_ => new Server(account.ServerUrl)).InstancePerLifetimeScope();
            builder.Register(_ => new LogStorageRoot(logsStorageRoot)).InstancePerLifetimeScope();

            _userLogDirectory = logsStorageRoot;
            // Reads the Account property each time the factory runs.
            builder.RegisterFactory<UserInfoGetter>(_ => { return () => new UserInfo(Account.ContactId.ToString(), Account.PortalId.ToString()); });
            builder.Register<ISyncService, Synchronization.SyncService>()
                .Register<IAnalyticsService, AnalyticsService>()
                .Register<IDashboardsService, DashboardsService>()
                .Register<ITasksManagementService, TasksManagementService>()
                .Register<IBrandingFileManager, BrandingBinaryStorageFileManager>();
            builder.RegisterType<UserBrandingManager>().InstancePerLifetimeScope()
                .WithParameter(TypedParameter.From<Func<string>>(() => SyncSettings.Match(c => c.NativeAppColor ?? "#1b7899", () => "#1b7899"))).As<IUserBrandingManager>();

            // Each user scope opens its own connection to that user's User.db.
            builder.Register(_ => GetUserDBConnection(account, userStorageRoot)).InstancePerLifetimeScope();
            builder.Register(c =>
            {
                // In debug mode GetUserDBConnection leaves an empty key as is, so a null CryptoKey
                // reaches here as null.
                return new DataModelStorageManager(c.Resolve<DMStorageRoot>().Value, account.CryptoKey?.Decrypt());
            }).InstancePerLifetimeScope().As<IStorageManager<IDbConnection>>();
            builder.RegisterType<EntityRepositoryFactory>().AsImplementedInterfaces().InstancePerLifetimeScope();
            builder.Register<IDatabaseManager, DatabaseManager>()
                .Register<IDataLayer, CachedDataLayer>()
                .Register<IDataModelsService, DataModelsService>()
                .Register<IStorageManager<IFileManager>, StorageManager>()
                .Register<IFeatureService, FeatureService>()
                .Register<ITasksService, TasksService>()
                .Register<IAssigneeFiltersService, AssigneeFiltersService>();
            // Repositories are taken as properties of the resolved IDataLayer, so they come from
            // the same data layer the scope uses.
            builder.RegisterResolving<IEntityRepository<CustomLinkTranslation>>(_ => _.Resolve<IDataLayer>().CustomLinksTranslations);
            builder.RegisterResolving<IEntityRepository<CustomLink>>(_ => _.Resolve<IDataLayer>().CustomLinks);
            builder.RegisterResolving<IEntityRepository<FormResource>>(_ => _.Resolve<IDataLayer>().FormsResources);
            builder.RegisterResolving<IEntityRepository<Form>>(_ => _.Resolve<IDataLayer>().Forms);
            builder.RegisterResolving<IEntityRepository<ResponseAnswers>>(_ => _.Resolve<IDataLayer>().ResponsesAnswers);
            builder.RegisterResolving<IEntityRepository<Settings>>(_ => _.Resolve<IDataLayer>().Settings);
            builder.RegisterResolving<IEntityRepository<TasksFilterSet>>(_ => _.Resolve<IDataLayer>().MyTasksFilterSets);
            builder.RegisterResolving<IEntityRepository<ManagedTasksFilterSet>>(_ => _.Resolve<IDataLayer>().ManagedTasksFilterSets);
            builder.Register(c =>
            {
                _ = c.Resolve<IDataLayer>() is { } u ? u : null;
                return new BinaryStorageFileManager(c.Resolve<UserStorageRoot>().Value, Option<string>.None, c.Resolve<ILogger>(), c.Resolve<ProtectData>());
            }).InstancePerLifetimeScope().As<IFileManager>();

            builder.Register<ISettingsService, SettingsService>()
            .Register<ITaskService, TaskService>().Register<IFilterSetService<TasksFilterSet>, FilterSetService<TasksFilterSet>>()
            .Register<IFilterSetService<ManagedTasksFilterSet>, FilterSetService<ManagedTasksFilterSet>>()
            .Register<IResponsesService, ResponsesService>()
            .Register<IFormsService, FormsService>()
            .Register<IWebViewResourceHandler, Voting.WebViewResourceHandler>()
            .Register<ICustomLinksService, CustomLinksService>().Register<ITaskManagementService, TaskManagementService>()
            .Register<IAnswersService, Synchronization.AnswersService>()
            .Register<IUploadService, UploadService>()
            .Register<IAttachmentDownloader, Synchronization.DataFlow.AttachmentDownloader>();

            // Log uploads are identified by file name and sent as zip data through the current
            // scope's gateway, tagged with the device identifier from the root scope.
            builder.Register(_ => new Uploader<ILogUploadContext, string>(
                    "Log uploader",
                    (context, entity) => context.Filename == entity,
                    context => _currentScope!.Resolve<IApiGW>().UploadLogAsync(_logger, _lifetimeScope.Resolve<DeviceIdentifier>().Value, Path.GetFileName(context.Filename), context.Data, "application/zip", ((IUploadContext<string>)context).CancellationTokenSource.Token),
                    _logger))
                .As<IUploader<ILogUploadContext, string>>().InstancePerLifetimeScope();

            // Responses are matched by OfflineId; start and progress are published on the root
            // event bus, and progress is also passed on to the upload context.
            builder.Register(_ => new Uploader<IFormResponseUploadContext, FormResponse>(
                    "Response uploader",
                    (context, entity) => context.Response.OfflineId == entity.OfflineId,
                    context =>
                    {
                        _lifetimeScope.Resolve<IEventBus>().Publish(new ResponseUploadStarted(context.Response.OfflineId));
                        return Synchronization.DataFlow.Core.UploadSingleResponse(context, _logger, progress =>
                        {
                            _lifetimeScope.Resolve<IEventBus>().Publish(new ResponseUploadProgressChanged(context.Response.OfflineId, progress));
                            context.OnUploadProgressChanged(progress);
                        });
                    },
                    _logger))
                .As<IUploader<IFormResponseUploadContext, FormResponse>>().InstancePerLifetimeScope();

            // Task uploads are matched by task Id.
            builder.Register(_ => new Uploader<ITaskUploadContext, MyTask>(
                    "Task uploader",
                    (context, entity) => context.Task.Id == entity.Id,
                    context => Synchronization.DataFlow.Core.UploadSingleTask(context, _logger),
                    _logger))
                .As<IUploader<ITaskUploadContext, MyTask>>().InstancePerLifetimeScope();

            builder.Register<IUserContext, UserContext>();
            // Runs after the built-in registrations; in Autofac the last registration of a service
            // becomes its default, so callers can replace any of them.
            _configureUserContextContainer(builder);
        });

        // Navigation is pointed at the new scope before the user context is resolved from it.
        _lifetimeScope.Resolve<IMainNavigationService>().SetCurrenScope(Some(newScope));
        var userContext = newScope.Resolve<IUserContext>();
        await _lifetimeScope.Resolve<ITemporaryFileManager>().Clean();

        // The event bus is given the new user context.
        _eventBus.BeginLifetimeScope(userContext);
        await newScope.Resolve<ISettingsService>().GetSettingsAsync();
        return (userContext, newScope);
    }

    private UserDbConnection GetUserDBConnection(Account account, string userDirectory)
    {
        // The key is only generated outside debug mode and only when the account has none; a key
        // saved in the accounts database for the same server, portal and username is reused.
        if (string.IsNullOrEmpty(account.CryptoKey) && !_startupParameters.DebugMode)
        {
            var cryptoKey = DatabaseManager.GetCryptoKeyByAccountIfExist(_accountsDbConnection, account.ServerUrl, account.PortalId, account.Username);
            // A new key is 32 hex characters, stored encrypted on the account.
            account.CryptoKey = cryptoKey ?? GenerateCryptoKey().Encrypt();
        }

        var dbPath = Path.Combine(userDirectory, "User.db");

        // Creates an empty database file on first use for this folder.
        if (!File.Exists(dbPath))
        {
            SQLiteConnection.CreateFile(dbPath);
        }

        // Debug mode opens the database without a password; otherwise the decrypted key is the
        // password.
        var userDbConnection = new SQLiteConnection(_startupParameters.DebugMode ? $@"Data Source={dbPath}" : $@"Data Source={dbPath};Password={account.CryptoKey!.Decrypt()}");
        userDbConnection.Open();
        // Custom SQL functions are bound to each connection after it is opened.
        userDbConnection.BindFunction(new WaFormatDecimalSQLiteFunction());
        userDbConnection.BindFunction(new WaFormatValueSQLiteFunction());
        return new UserDbConnection(userDbConnection);
    }

    /// <summary>
    /// Drops the hyphens, so "1b4e28ba-2fa1-11d2-883f-0016d3cca427" becomes
    /// "1b4e28ba2fa111d2883f0016d3cca427".
    /// </summary>
    private static string GenerateCryptoKey() => Guid.NewGuid().ToString().Replace("-", string.Empty);

    private void TrackLoginEvents()
    {
        _currentScope!.Resolve<IAnalyticsService>().TrackSessionStart(Environment.OSVersion.ToString(), Assembly.GetEntryAssembly()!.GetName().Version!.ToString(3),
            WinApiImports.GetDeviceModel());
    }

    /// <summary>
    /// Does nothing when no user context exists or the access token is empty.
    /// </summary>
    public async Task UserSignOut(CancellationToken cancellationToken)
    {
        if (UserContext is null || string.IsNullOrEmpty(Account.AccessToken))
        {
            return;
        }

        try
        {
            await GetApiGW().SignOutAsync(_logger, cancellationToken);
        }
        catch (Exception ex)
        {
            // A failed server sign-out is only logged; the local sign-out in the finally block
            // still runs.
            _logger.Error($"An exception occured during logout: {ex.Message} - {ex.StackTrace}");
        }

        finally
        {
            // The language is read while the scope still exists, so it can be saved on the
            // account.
            var settings = await _currentScope!.Resolve<ISettingsService>().GetSettingsAsync();
            await TurnAccountIntoLoggedOutState(Account, settings.Language, cancellationToken);

            // Publishes UserContextChanged before the scope is torn down.
            UserContext = null;
            _lifetimeScope.Resolve<IMainNavigationService>().SetCurrenScope(Option<ILifetimeScope>.None);
            var oldScope = _currentScope;
            // The field is cleared before Dispose, so handlers and the connection monitor that
            // check _currentScope see no user while the scope is disposed.
            _currentScope = null;
            _userLogDirectory = Option<string>.None;
            oldScope!.Dispose();
        }
    }
    /// <summary>
    /// Clears the access token and LoggedIn flag and saves the language; the refresh token is left
    /// as is.
    /// </summary>
    public async Task TurnAccountIntoLoggedOutState(Account account, string lang, CancellationToken cancellationToken)
    {
        account.AccessToken = null;
        account.LoggedIn = false;
        account.Language = lang;

        await UpdateAccount(Account, cancellationToken);
    }

    /// <summary>
    /// Requires a signed-in scope; uploaders are cancelled only when they hold work, and a running
    /// sync is cancelled by publishing an event rather than by a direct call.
    /// </summary>
    public void CancelAllCommunications()
    {
        var fromUploader = _currentScope!.Resolve<IUploader<IFormResponseUploadContext, FormResponse>>();
        if (fromUploader is { Count: > 0 })
        {
            fromUploader.CancelAll();
        }

        var taskUploader = _currentScope!.Resolve<IUploader<ITaskUploadContext, MyTask>>();
        if (taskUploader is { Count: > 0 })
        {
            taskUploader.CancelAll();
        }

        var attachmentDownloader = _currentScope.Resolve<IAttachmentDownloader>();
        if (attachmentDownloader is { } && attachmentDownloader.GetAllRunningAndQueuedTasks().Any())
        {
            attachmentDownloader.CancelAll();
        }

        var syncService = _currentScope.Resolve<ISyncService>();
        if (syncService is { IsSyncInProgress: true })
        {
            _eventBus.Publish(new SyncCancellationRequested());
        }

        var logUploader = _currentScope.Resolve<IUploader<ILogUploadContext, string>>();
        if (logUploader is { Count: > 0 } && logUploader is not null)
        {
            logUploader.CancelAll();
        }
    }

    public async Task LoadSync()
    {
        var syncList = await _currentScope!.Resolve<IDataLayer>().Syncs.GetAllAsync();
        var syncOption = syncList.HeadOrNone();
        // With no stored row, a new Sync in state None with FullSyncNeeded is used, so the first
        // sync is a full one.
        Sync = syncOption.Match(sync => sync, () => new Sync { State = SyncState.None, FullSyncNeeded = true });
    }

    public async Task LoadSyncSettings()
    {
        var syncSettingsList = await _currentScope!.Resolve<IDataLayer>().SyncSettings.GetAllAsync();
        var syncSettingsOption = syncSettingsList.HeadOrNone();
        // SyncSettings becomes None when the table is empty.
        SyncSettings = syncSettingsOption.Match(settings => Some(settings), () => Option<SyncSettings>.None);
        syncSettingsOption = SyncSettings;
        _ = syncSettingsOption.IfSome(settings =>
                {
                    // A force-logout interval is published only when the settings define one.
                    if (settings.LoginExpirationTimeout is not null)
                    {
                        _eventBus.Publish(new ForceLogoutIntervalUpdated(settings.LoginExpirationTimeout.Value));
                    }
                });
    }

    private IApiGW CreateApiGW(string serverUrl, HttpClientHandler clientHandler, bool isLogBody, Option<Account> account)
    {
        // Every gateway receives TryRefreshToken for expired tokens and a callback that publishes
        // LogoutByUnauthorizedRequested.
        return _apiGwFactory.Invoke(ApiGWVersion, serverUrl, clientHandler, isLogBody, account, () => TryRefreshToken(), () => _eventBus.Publish(new LogoutByUnauthorizedRequested()));
    }

    private IApiGW CreateApiGW(Account account)
    {
        // Account gateways get gzip decompression and log request bodies according to the startup
        // parameters.
        return CreateApiGW(account.ServerUrl, new HttpClientHandler
        {
#pragma warning disable SYSLIB0014
            AutomaticDecompression = DecompressionMethods.GZip
#pragma warning restore SYSLIB0014
        }, _startupParameters.LogRequestBody, account);
    }

    private async Task LoadAllSettings(Option<string> lang)
    {
        // Language is applied first; branding loads last, after SyncSettings is set, since the
        // branding manager's colour function reads it.
        await LoadSettings(lang);
        await LoadSyncSettings();
        await LoadSync();
        await _currentScope!.Resolve<IUserBrandingManager>().LoadAsync();
    }

    private async Task LoadSettings(Option<string> lang)
    {
        // None leaves settings untouched; Some stores a copy with only Language replaced.
        await lang.IfSomeAsync(async langToSet =>
        {
            var settingsService = _currentScope!.Resolve<ISettingsService>();
            UserSettings settings = await settingsService.GetSettingsAsync();
            await settingsService.UpdateSettings(settings with { Language = langToSet });
        });
    }

    private async Task StartInternetConnectionMonitor(ILogger logger)
    {
        var connected = _interopService.GetInternetConnectionState();

        // Polls every 3 seconds for as long as the process runs; nothing ends the loop.
        while (true)
        {
            await Task.Delay(3000);
            var newConnected = _interopService.GetInternetConnectionState();

            // Attachment downloads are cancelled on every poll while offline, not only when the
            // state changes.
            if (!newConnected)
            {
                _currentScope?.Resolve<IAttachmentDownloader>()?.CancelAll();
            }

            // Only a change is published and logged: for readings on, off, off, on, two events
            // fire, and downloads are cancelled twice.
            if (connected == newConnected)
            {
                continue;
            }

            connected = newConnected;
            _eventBus.Publish(new InternetConnectionStateChanged(newConnected));
            logger.Information($"Internet connection state changed: {(connected ? "on" : "off")}");
        }
    }

    private static DTO.AuthError GetAuthError(ApiGWServerException ex)
    {
        // 401 and 422 map to LoginPassword; every other status, 404 included, maps to Other.
        return ex.ServerResponse.StatusCode switch
        {
            401 => DTO.AuthError.LoginPassword,
            422 => DTO.AuthError.LoginPassword,
            404 => DTO.AuthError.Other,
            _ => DTO.AuthError.Other
        };
    }

    public Task RefreshTabsAvailabilityInSyncSettings()
    {
        // Does nothing when no sync settings are loaded.
        return SyncSettings.IfSomeAsync(async settings =>
        {
            var dal = _currentScope!.Resolve<IDataLayer>();
            if (dal is null) { return; }

            var tdCount = await dal.TaskDefinitions.Count();
            var flCount = (await dal.Forms.GetManyAsync(form => !form.TaskDefinitionBound)).Count();
            // The forms tab is shown when at least one form is not bound to a task definition, and
            // the tasks tab when at least one task definition exists.
            settings.FormsTabVisible = flCount > 0;
            settings.TasksTabVisible = tdCount > 0;

            await dal.SyncSettings.UpdateAsync(settings);
        });
    }

    internal static string CalculateUsernameDirectoryName(Account account)
    {
        // Hashes the UTF-8 bytes of "server_portal_username"; for server "srv", portal 7 and user
        // "ann" the input is "srv_7_ann".
        return Encoding.UTF8.GetBytes($"{account.ServerUrl}_{account.PortalId}_{account.Username}").SHA1Hash;
    }

    internal static string CalculateContactDirectoryName(Account account)
    {
        // Same scheme keyed on the contact id, so the folder name does not depend on the username.
        return Encoding.UTF8.GetBytes($"{account.ServerUrl}_{account.PortalId}_{account.ContactId}").SHA1Hash;
    }
}
