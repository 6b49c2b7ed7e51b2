/*
 * Builds the WPF client's Autofac container by registering every service, page, dialog and view
 * model, wiring startup-time singletons and opening the encrypted accounts database.
 * BuildContainer takes objects the application already owns (event bus, dialog service, startup
 * parameters, update-check callback, UI dispatcher), registers them as singletons, then registers
 * everything else around them. Several registrations depend on each other: the main logger pulls
 * in two sinks, one of which reads the user log directory through a flag set when UserService is
 * activated. Task view models are finished in activation handlers that attach their pages and
 * start loading. Build also creates the AutoActivate components, starting an update check in the
 * background.
 */
using Autofac;
using Autofac.Builder;
using Autofac.Core;
using Autofac.Features.AttributeFilters;
using Destructurama;
using LanguageExt;
using Serilog;
using Serilog.Formatting.Display;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using TelvoLia.Common;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.Core.Services;
using TelvoLia.SDK.Core.Services.DeepLinks;
using TelvoLia.SDK.Core.Services.Users;
using TelvoLia.SDK.DAL;
using TelvoLia.SDK.DAL.Extensions;
using TelvoLia.SDK.DAL.FileManager;
using TelvoLia.SDK.DAL.Repositories;
using TelvoLia.SDK.DAL.TemporaryFilemanager;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.DeepLinks;
using TelvoLia.SDK.Interfaces.Services.Interop;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Synchronization.DataFlow;
using TelvoLia.SDK.UI;
using TelvoLia.SDK.UI.Services;
using TelvoLia.SDK.UI.Updater;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Login;
using TelvoLia.SDK.Interfaces.UI.Gallery;
using TelvoLia.SDK.Interfaces.UI.Dashboards;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.UI.ViewModels;
using TelvoLia.SDK.UI.ViewModels.Login;
using TelvoLia.SDK.UI.ViewModels.TaskManagement;
using TelvoLia.SDK.UI.Views.Dialogs;
using TelvoLia.SDK.UI.Views.Pages;
using TelvoLia.SDK.UI.Views.Pages.Login;
using TelvoLia.SDK.UI.Views.Pages.Tasks;
using TelvoLia.SDK.UI.Views.Pages.Settings;
using TelvoLia.SDK.ApiGW;
using TelvoLia.SDK.DTO.Dashboards;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;
using TelvoLia.SDK.UI.ViewModels.Forms;
using TelvoLia.SDK.UI.ViewModels.Tasks;
using TelvoLia.SDK.UI.ViewModels.Tasks.Filters;
using TelvoLia.SDK.UI.ViewModels.Dashboards;
using TelvoLia.SDK.UI.ViewModels.TaskManagement.Filters;
using TelvoLia.SDK.UI.Views.Pages.Dashboards;
using TelvoLia.SDK.UI.Views.Pages.Forms;
using System.Windows;
using TelvoLia.SDK.UI.Voting;
using TelvoLia.SDK.UI.ViewModels.Gallery;
using TelvoLia.SDK.UI.Views.Pages.Camera;
using static LanguageExt.Prelude;

namespace TelvoLia.App.WPF
{
    /// <summary>
    /// Static holder for the container setup; it has no instance state beyond the two message
    /// templates.
    /// </summary>
    public static class AppStartup
    {
        /// <summary>
        /// Doubled braces in the interpolated string become single braces, so
        /// "{{Timestamp:HH:mm:ss}}" reaches Serilog as the placeholder "{Timestamp:HH:mm:ss}". Only
        /// WinApiImports.DeviceId is filled in, once, when the class is initialised. This time-only
        /// variant goes to CrashLogHolderSink.
        /// </summary>
        private static readonly string _messageTemplate =
            $"[{{Timestamp:HH:mm:ss}} {{Level:u3}}] {{Message:lj}}{{Exception}} {{Properties}} device info:{{ \"deviceId\":\"{WinApiImports.DeviceId}\"}} {{NewLine}}";

        /// <summary>
        /// Same as the crash template except the timestamp also carries the date; it is passed to
        /// SplittedLogSink for the common log.
        /// </summary>
        private static readonly string _mainLogMessageTemplate =
            $"[{{Timestamp:dd-MM-yyyy HH:mm:ss}} {{Level:u3}}] {{Message:lj}}{{Exception}} {{Properties}} device info:{{ \"deviceId\":\"{WinApiImports.DeviceId}\"}} {{NewLine}}";

        /// <summary>
        /// Registration order matters only where a lambda or activation handler resolves something
        /// at build time; otherwise Autofac resolves lazily. The returned container owns every
        /// singleton below, including the open accounts database connection.
        /// </summary>
        public static IContainer BuildContainer(
            IEventBus eventBus,
            ICommonDialogService dialogService,
            AppStartupParameters startupParameters,
            Func<IAppUpdater, Task> tryCheckForAppUpdate,
            Action<Action> uiInvoke)
        {
            var builder = new ContainerBuilder();

            // Reads DevTools from a fresh FeatureConfig rather than the registered one, so safe
            // mode is on exactly when DevTools is false.
            builder.Register(_ =>
            {
                var isSafeMode = new FeatureConfig().DevTools == false;
                return new ProtectData(isSafeMode);
            }).SingleInstance();

            // AutoActivate makes the container construct this singleton during Build rather than
            // on first use.
            builder.RegisterType<FeatureConfig>().As<IFeatureConfig>().SingleInstance().AutoActivate();

            builder.RegisterType<InteropService>().As<IInteropService>().SingleInstance();

            // TypedParameter matches by type, so the AppTemp value goes to the constructor
            // parameter of type string.
            builder.RegisterType<BinaryTemporaryFileManager>().WithParameter(TypedParameter.From(Constants.AppTemp))
                .As<SDK.Interfaces.DAL.ITemporaryFileManager>().SingleInstance();

            // The storage path is plain string concatenation of AppRoot and "\\storage".
            builder.Register(_ => new StorageRoot(Constants.AppRoot + "\\storage")).SingleInstance();

            builder.Register(_ => new DeviceIdentifier(WinApiImports.DeviceId)).SingleInstance();

            builder.Register(_ => new BrandingDatabaseName("Branding.db")).SingleInstance();

            builder.Register(_ => startupParameters).SingleInstance();

            // Because this is AutoActivate and a singleton, the handler runs once, during Build,
            // so the static DataFlow Core.ResourceHandler slot is filled before any other code can
            // resolve from the container.
            builder.RegisterType<ResourceHandler>().As<IResourceHandler>().SingleInstance().AutoActivate()
                .OnActivated(ar =>
                {
                    SDK.Synchronization.DataFlow.Core.ResourceHandler = ar.Instance;
                });

            builder.Register(_ => eventBus).As<IEventBus>().SingleInstance();

            // Exposes the bus's DefaultScope as its own singleton service, resolved from the bus
            // registered just above.
            builder.Register(ar => ar.Resolve<IEventBus>().DefaultScope).SingleInstance();

            // Not AutoActivate: the service reads the main window, so App resolves it once the window exists.
            builder.RegisterType<NotificationService>().As<INotificationService>().SingleInstance();

            builder.Register(_ => dialogService).As<ICommonDialogService>().SingleInstance();

            // A separate logger for the updater, written to its own file and capped at
            // 1,073,741,824 bytes (1024 × 1024 × 1024). It is registered under the key
            // "updaterLogger", so it is a different instance from the main ILogger registered
            // further down.
            builder.Register<ILogger>(context => new LoggerConfiguration()
                .WriteTo.Debug(outputTemplate:
                    "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.File(
                    Constants.AppUpdaterLogFilename,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1073741824,
                    retainedFileCountLimit: 31
                )
                .CreateLogger()
            ).SingleInstance().Keyed<ILogger>("updaterLogger");


            builder.RegisterPD<IHttpClient, HttpClientWithTimeoutHandling>();

            // WithAttributeFiltering lets the updater's constructor pick keyed services such as
            // "updaterLogger" through attribute-based key filters. AutoActivate means the updater
            // is built during Build.
            builder.RegisterType<SparkleAppUpdater>().As<IAppUpdater>().SingleInstance().WithAttributeFiltering()
                .AutoActivate().OnActivated(args =>
                {
                    // Runs the caller's update check on the thread pool and discards the task, so
                    // Build does not wait for it and any exception stays inside that task.
                    _ = Task.Run(() => tryCheckForAppUpdate(args.Instance));
                });

            builder.RegisterType<CrashLogHolderSink>()
                .WithParameter(TypedParameter.From(_messageTemplate)).SingleInstance();

            // The user service itself needs ILogger, so asking for its directory from inside a log
            // write before it exists would build it from the logging path. The
            // UserServiceActivated flag avoids this: until UserService has been activated the
            // factory returns None.
            builder.RegisterFactory<GetUserLogDirectory>(ctx => () =>
                ctx.Resolve<UserServiceActivated>().Activated ? ctx.Resolve<IUserService>().UserLogDirectory : None);

            // The common log sink gets the bus, the user-directory factory, the dated template,
            // the common log file name and the value 10485760.
            builder.Register(ar => new SplittedLogSink(
                ar.Resolve<IEventBus>(),
                ar.Resolve<GetUserLogDirectory>(),
                _mainLogMessageTemplate,
                Constants.CommonLogFileName,
                10485760
            )).SingleInstance();

            // The application logger: attribute-driven destructuring, a minimum level taken from
            // the startup parameters, and three sinks (Debug output, the split log, the crash
            // holder). AutoActivate builds it, and both sinks with it, during Build.
            builder.Register(ar => new LoggerConfiguration()
                .Destructure.UsingAttributes()
                .MinimumLevel.Is(startupParameters.LogEventLevel)
                .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.Sink(ar.Resolve<SplittedLogSink>())
                .WriteTo.Sink(ar.Resolve<CrashLogHolderSink>())
                .CreateLogger()
            ).As<ILogger>().SingleInstance().AutoActivate();

            // Singleton, so the accounts database is opened and its schema updated once, on first
            // resolution.
            builder.Register(ar =>
                GetMainDatabaseConnection(ar.Resolve<ILogger>(), ar.Resolve<IEventBus>())
            ).SingleInstance();

            builder.Register(ar =>
                {
                    // The result of Apply is discarded. The line only forces the accounts
                    // connection, and with it the schema update in GetMainDatabaseConnection, to
                    // exist before the branding file manager is created.
                    ar.Resolve<AccountDbConnection>().Apply(acc => acc);
                    return new BinaryStorageFileManager(Constants.AppRoot, "Branding", ar.Resolve<ILogger>(),
                        ar.Resolve<ProtectData>());
                }
            ).As<IFileManager>().SingleInstance().Keyed<IFileManager>("mainBrandingFilemanager");

            // Picks the keyed branding file manager explicitly rather than whatever plain
            // IFileManager resolves to.
            builder.Register(ar => new BrandingManager(ar.ResolveKeyed<IFileManager>("mainBrandingFilemanager")))
                .As<IBrandingManager>().SingleInstance();

            // The two window callbacks use MainWindow.Instance with ?., so they do nothing while
            // no main window exists.
            builder.Register(ar => new DeepLinkService(
                    ar.Resolve<IEventBus>(),
                    ar.Resolve<ILogger>(),
                    new NamedPipeDeepLinkServerStreamProvider(),
                    () => MainWindow.Instance?.BringToUserView(),
                    () => MainWindow.Instance?.CloseAllDialogs(),
                    false)
            ).As<IDeepLinkService>().SingleInstance();

            // Runs once because the window is a singleton.
            builder.RegisterType<MainWindow>().As<IMainWindow>().AsSelf().SingleInstance().OnActivated(ar =>
            {
                var mainWindow = ar.Instance;

                // The same view model instance becomes both the binding DataContext and the typed
                // ViewModel property.
                mainWindow.DataContext = mainWindow.ViewModel = ar.Context.Resolve<IMainViewModel>();
                // Restoring is optional: when no saved data is returned (None) the window keeps
                // its XAML size and state. When data is returned, the tuple is deconstructed into
                // Width, Height and WindowState.
                mainWindow.ViewModel.RestoreWindowPositionAndState().IfSome(data =>
                {
                    (mainWindow.Width, mainWindow.Height, mainWindow.WindowState) = data;
                });
            });

            // Resolving this builds the MainWindow singleton (and its view model) if it does not
            // exist yet.
            builder.Register(ar => ar.Resolve<IMainWindow>().NavigationService).SingleInstance();

            builder.RegisterType<MainNavigationService>()
                .WithParameter(TypedParameter.From(uiInvoke)).As<IMainNavigationService>()
                .SingleInstance();

            builder.Register(_ => new UserServiceActivated()).SingleInstance();

            // The captured eventBus is the same instance registered as IEventBus above. The
            // repository and the service share the single accounts connection. The ApiGW factory
            // reads the access token on each call: it returns the account's token, or an empty
            // string when there is no account or its token is null.
            builder.Register(_ => new UserService(eventBus, _.Resolve<Autofac.ILifetimeScope>(),
                    ucBuilder => { },
                    _.Resolve<AccountDbConnection>().Value,
                    new EntityRepository<Account>(_.Resolve<AccountDbConnection>().Value),
                    _.Resolve<IResourceHandler>(),
                    _.Resolve<IInteropService>(),
                    _.Resolve<ILogger>(),
                    (apiVersion, serverUrl, handler, isLogBody, account, refreshTokenFunc, onUnsuccessfulTokenRefresh) =>
                        new ApiGW(apiVersion, serverUrl, handler,
                            new HttpClientFactory(
                                () => WinApiImports.DeviceId, () => 1200000),
                            isLogBody, () => 1200000,
                            () => account.Match(ar => ar.AccessToken ?? string.Empty, () => string.Empty),
                            refreshTokenFunc, onUnsuccessfulTokenRefresh),
                    _.Resolve<AppStartupParameters>())
                ).As<IUserService>()
                .OnActivated(ar => ar.Context.Resolve<UserServiceActivated>().Activated = true)
                .SingleInstance();

            // Not a singleton, so every resolution reads the UserContext currently held by the
            // singleton user service.
            builder.Register(ar => ar.Resolve<IUserService>().UserContext).As<IUserContext>();
            builder.Register<TelvoLia.SDK.Interfaces.ILifetimeScope, DefaultLifetimeScope>();

            builder.RegisterSI<IMainViewModel, MainViewModel>();

            builder.RegisterSI<ILanguagesViewModel, LanguagesViewModel>();

            builder.RegisterSI<ILoginViewModel, LoginViewModel>();

            // Built on each resolution, so it snapshots the login view model's current ServerUrl.
            // The callback forwards changes to ChangeServerUrl on that view model.
            builder.Register(ar => ar.Resolve<ILoginViewModel>()
                        .Apply(vm => new ServerChangeParams(vm.ServerUrl, (value, isServerNameScanning) =>
                            vm.ChangeServerUrl(value, isServerNameScanning)))
                ).As<ServerChangeParams>();

            builder.Register(ar => ar.Resolve<ILoginViewModel>()
                .Apply(vm => new PasswordRecoveryParams(vm.LoginContext))).As<PasswordRecoveryParams>();

            builder.Register(_ => _.Resolve<ILoginViewModel>().Apply(vm =>
            {
                // Example: ServerUrl "S" and PortalId 7 give "S/gw/v3/auth/portals/7/saml-login".
                // The account copies the SSO flag, user name, server and portal from the login
                // view model.
                return new SSOLoginParams($"{vm.ServerUrl}/gw/v3/auth/portals/{vm.PortalId}/saml-login", new Account
                    {
                        IsSSO = vm.IsSSO,
                        Username = vm.Username,
                        ServerUrl = vm.ServerUrl,
                        PortalId = vm.PortalId
                    },
                    _.Resolve<AppStartupParameters>().AdditionalSSOLogging);
            })).As<SSOLoginParams>();

            builder.RegisterPD<IServerChangePage, ServerChangePage>();

            builder.RegisterPD<IPasswordRecoveryPage, PasswordRecoveryPage>();

            builder.RegisterPD<ISSOLoginPage, SSOLoginPage>();

            builder.RegisterPD<IPasswordChangePage, PasswordChangePage>();

            builder.RegisterPD<ILoginPage, LoginPage>();

            builder.RegisterPD<IServerChangeViewModel, ServerChangeModel>();

            builder.RegisterPD<ISSOLoginViewModel, SSOLoginViewModel>();

            builder.RegisterPD<IPasswordRecoveryViewModel, PasswordRecoveryModel>();

            builder.RegisterPD<IPasswordChangeViewModel, PasswordChangeModel>();

            // One per lifetime scope. It wraps the frame navigation service exposed by the root
            // page resolved in that scope.
            builder.Register(ar => new RootFrameNavigationService(
                ar.Resolve<IRootPage>().RooFrameNavigationService, ar.Resolve<Autofac.ILifetimeScope>()
            )).As<IRootFrameNavigationService>().InstancePerLifetimeScope();

            builder.RegisterPD<IChangeTaskDueDateViewModel, ChangeTaskDueDateViewModel>();

            builder.RegisterPD<IChangeDueDateDialog, ChangeTaskDueDateDialog>();

            builder.Register<IDomainDialogService, DomainDialogService>();

            builder.RegisterPD<IChangeTaskStatusViewModel, ChangeMyTaskStatusViewModel>();

            builder.RegisterPD<IChangeStatusDialog, ChangeTaskStatusDialog>();

            builder.RegisterPD<ICameraViewModel, CameraViewModel>();

            builder.RegisterPD<IBarcodeCameraDialog, BarCodeCamera>();

            builder.RegisterPD<ICameraDialog, Camera>();

            builder.RegisterPD<IChangeLanguageDialog, ChangeLanguageDialog>();

            builder.RegisterPD<ITaskHistoryItemViewModel, TeamTaskHistoryItemViewModel>();

            builder.RegisterPD<ICopyResponseViewModel, CopyResponseViewModel>();

            builder.RegisterPD<IReassignDialog, ReassignTaskDialog>();

            builder.RegisterPD<ICopyResponseDialog, CopyResponseDialog>();

            // The factories pass their arguments as TypedParameters, so each argument type has to
            // be distinct and has to match a constructor parameter of the resolved class; the two
            // flags of a history item share a type, so they go by name.
            builder.RegisterFactory<TaskHistoryItemFactory>(_ => (model, isCreationItem, newHistoryDesign) =>
                _.Resolve<ITaskHistoryItemViewModel>(TypedParameter.From(model),
                    new NamedParameter("isCreationItem", isCreationItem), new NamedParameter("newHistoryDesign", newHistoryDesign)));

            // Both response factories build the same view model type. This one additionally passes
            // the task DTO and the task.
            builder.RegisterFactory<ExtendedResponseFactory>(_ => (formVm, response, editAllowed, taskDTO, task) =>
                _.Resolve<IResponseViewModel>(TypedParameter.From(formVm), TypedParameter.From(response),
                    TypedParameter.From(editAllowed), TypedParameter.From(taskDTO), TypedParameter.From(task)));

            builder.RegisterFactory<ResponseFactory>(_ => (formVm, response, editAllowed) =>
                _.Resolve<IResponseViewModel>(TypedParameter.From(formVm), TypedParameter.From(response),
                    TypedParameter.From(editAllowed)));

            builder.RegisterFactory<CutomLinkFactory>(scope => ar =>
                scope.Resolve<ICustomLinkViewModel>(TypedParameter.From(ar)));

            builder.RegisterFactory<DashboardFactory>(_ => dashboard => _.Resolve<IDashboardViewModel>(
                TypedParameter.From(dashboard)));

            builder.RegisterFactory<TeamTaskFactory>(_ => (task, tdViewModel) =>
                _.Resolve<ITeamTaskViewModel>(TypedParameter.From(task), TypedParameter.From(tdViewModel)));

            builder.RegisterFactory<MyTaskFactory>(_ => (task, tdViewModel, properties, assignee, response) =>
                _.Resolve<IMyTaskViewModel>(TypedParameter.From(task), TypedParameter.From(tdViewModel),
                    TypedParameter.From(properties), TypedParameter.From(assignee), TypedParameter.From(response)));

            // The assignee view model is resolved first for the same definition. It is then passed
            // with its type set explicitly to IFilterAssigneeViewModel, so it matches a
            // constructor parameter declared with that base interface rather than the derived one.
            builder.RegisterFactory<ReassignMyTaskVMFactory>(_ => (td, assigneeId, summary, action) => _.Resolve<IReassignMyTaskViewModel>(
                TypedParameter.From<IFilterAssigneeViewModel>(_.Resolve<IMyTaskFilterAssigneeViewModel>(TypedParameter
                    .From(td))),
                TypedParameter.From(td),
                TypedParameter.From(assigneeId),
                TypedParameter.From(summary),
                TypedParameter.From(action)
            ));

            builder.RegisterFactory<EditFilterVMFactory>(_ =>
                (tasksVM, filterItemViewModel, savedFilterViewModel, saveFilter, checkForExistance, saveFilterSetAs) =>
                _.Resolve<IEditFilterViewModel>(TypedParameter.From(tasksVM),
                    TypedParameter.From(filterItemViewModel),
                    TypedParameter.From(savedFilterViewModel), TypedParameter.From(saveFilter),
                    TypedParameter.From(checkForExistance), TypedParameter.From(saveFilterSetAs)));

            builder.RegisterFactory<TeamTasksFiltersVMFactory>(_ =>
                (filterSetService, filterSet) => _.Resolve<ITeamTasksFiltersViewModel>(
                    TypedParameter.From(filterSetService),
                    TypedParameter.From(filterSet)));

            builder.RegisterFactory<MyTasksFiltersVMFactory>(_ =>
                (filterSetService, filterSet) => _.Resolve<IMyTasksFiltersViewModel>(
                    TypedParameter.From(filterSetService),
                    TypedParameter.From(filterSet)));

            // The raw assignee and task ids are wrapped in TaskAssigneeId and TaskId before being
            // passed. That keeps every typed parameter a distinct type, and lets the inner
            // assignee view model still receive the plain taskId.
            builder.RegisterFactory<ReassignTeamTaskVMFactory>(_ =>
                (td, assigneeId, taskId) => _.Resolve<IReassignTeamTaskViewModel>(
                    TypedParameter.From<IFilterAssigneeViewModel>(_.Resolve<ITeamTaskFilterAssigneeViewModel>(
                        TypedParameter.From(td), TypedParameter.From(taskId))),
                    TypedParameter.From(td),
                    TypedParameter.From(new TaskAssigneeId(assigneeId)),
                    TypedParameter.From(new TaskId(taskId))));

            builder.RegisterFactory<TaskDefinitionFactory>(_ =>
                (td, statuses, properties, formVM) => _.Resolve<ITaskDefinitionViewModel>(
                        TypedParameter.From(td),
                        TypedParameter.From(statuses),
                        TypedParameter.From(properties),
                        TypedParameter.From(formVM)));

            // Each call resolves the my-tasks view model and returns its current TaskDefinitions.
            builder.RegisterFactory<Func<IEnumerable<ITaskDefinitionViewModel>>>(_ =>
                () => _.Resolve<IMyTasksViewModel>().TaskDefinitions);

            builder.RegisterFactory<FormFactory>(_ => form => _.Resolve<IFormViewModel>(
                TypedParameter.From(form)));

            // Prefers the server's tab name from sync settings, lower-cased; for example "Jobs"
            // becomes "jobs". When settings are None or the name is empty, it falls back to the
            // "Tasks.TabLabel" resource, also lower-cased. Each call resolves the user service,
            // which builds it if it has not been built yet.
            builder.RegisterFactory<GetTasksTabName>(_ => () =>
            {
                var t = _.Resolve<IUserService>().SyncSettings;

                if (!string.IsNullOrEmpty(t.Match(ar => ar.TasksTabName, () => string.Empty)))
                {
                    return _.Resolve<IUserService>().SyncSettings
                        .Match(ar => ar.TasksTabName, () => string.Empty).ToLower();
                }

                return _.Resolve<IResourceHandler>().GetResource<string>("Tasks.TabLabel").ToLower();
            });

            builder.RegisterPD<ITeamTaskViewModel, TeamTaskViewModel>(ar => ar.InitSearchablePropertiesDictionary());
            // TasksViewModel is assigned after construction in the activation handler rather than
            // taken through the constructor.
            builder.RegisterPD<IMyTaskViewModel, MyTaskViewModel>((inst, ctx) =>
                inst.TasksViewModel = ctx.Resolve<IMyTasksViewModel>());
            builder.RegisterPD<ITaskDefinitionViewModel, TaskDefinitionViewModel>();
            builder.Register<ITaskDefinitionsViewModel, TaskDefinitionsViewModel>();

            builder.RegisterPD<ITeamTasksFiltersViewModel, TeamFiltersViewModel>();
            builder.RegisterPD<IMyTasksFiltersViewModel, FiltersViewModel>();

            builder.RegisterPD<IReassignMyTaskViewModel, ReassignMyTaskViewModel>();
            builder.RegisterPD<IReassignTeamTaskViewModel, ReassignTeamTaskViewModel>();

            builder.RegisterPD<ITeamTaskFilterAssigneeViewModel, TeamFilterAssigneeViewModel>();
            builder.RegisterPD<IMyTaskFilterAssigneeViewModel, FilterAssigneeViewModel>();
             

            builder.RegisterPD<IPageSelectionViewModel, PageSelectionViewModel>();

            builder.RegisterPD<IPageSelectionDialog, PageSelectionDialog>();
            builder.RegisterPD<IFilterAssigneeDialog, FilterAssigneeDialog>();
            builder.RegisterPD<IStartFormViewModel, StartFormViewModel>();
            builder.RegisterPD<IStartFormDialog, StartFormDialog>();

            builder.RegisterPD<IEditFilterViewModel, EditFilterViewModel>();
            builder.RegisterPD<IEditFilterDialog, EditFilterDialog>();
            builder.RegisterPD<ISaveFilterDialog, SaveFilterDialog>();
            builder.RegisterPD<IFiltersDialog, FiltersDialog>();

            builder.RegisterPD<ITasksTableViewPage, TasksTableViewPage>();
            builder.RegisterPD<ITasksCardViewPage, TasksCardViewPage>();

            builder.RegisterPD<IResponseViewModel, ResponseViewModel>();
            builder.RegisterPD<IFormViewModel, FormViewModel>();

            builder.RegisterPD<IViewTeamTaskRBRViewModel, ViewTeamTaskRBRViewModel>();
            builder.RegisterPD<IViewTeamTaskRBRPage, ViewManagedTaskRBRPage>();

            builder.RegisterPD<ICustomLinkViewModel, CustomLinkViewModel>();

            builder.RegisterPD<IDashboardViewModel, DashboardViewModel>();
            builder.RegisterPD<IDashboardPage, DashboardPage>();

            builder.RegisterPD<IVotingPage, VotingPage>();

            builder.Register<ISearchService, SearchService>();

            builder.Register<IRootViewModel, RootViewModel>();
            builder.Register<IBulkActionsProcessor, BulkActionsProcessor>();
            // The root page receives its view model through Initialize once activated, not through
            // its constructor.
            builder.Register<IRootPage, RootPage>((inst, ctx) =>
            {
                inst.Initialize(ctx.Resolve<IRootViewModel>());
            });

            builder.Register<IViewModelService, ViewModelService>();

            // The pages need the view model being activated, which only exists here. It is passed
            // with its type set to ITasksViewModel so it matches the pages' constructor parameter.
            // Styles and the current page are set only after both pages are assigned.
            builder.Register<ITeamTasksViewModel, TeamTasksViewModel>((inst, ctx) =>
            {
                inst.CardViewPage = ctx.Resolve<ITasksCardViewPage>(TypedParameter.From<ITasksViewModel>(inst));
                inst.TableViewPage = ctx.Resolve<ITasksTableViewPage>(TypedParameter.From<ITasksViewModel>(inst));

                inst.UpdateStyles();
                inst.SetCurrentPage();
            });

            // Same page wiring as the team tasks view model, then an "All Tasks" definition with
            // id -1, empty statuses and properties, and a null form view model is selected as the
            // filter. Only after that are definitions loaded, then content with no extra arguments
            // (None, None).
            builder.Register<IMyTasksViewModel, MyTasksViewModel>(async (inst, ctx) =>
            {
                inst.CardViewPage =
                    ctx.Resolve<ITasksCardViewPage>(TypedParameter.From<ITasksViewModel>(inst));
                inst.TableViewPage =
                    ctx.Resolve<ITasksTableViewPage>(TypedParameter.From<ITasksViewModel>(inst));

                inst.UpdateStyles();
                inst.SetCurrentPage();

                //Generating AllTasks item
                inst.AllTasksTD = inst.GetTaskDefinitionViewModel(
                    new TaskDefinition
                    {
                        Title = inst.GetAllTasksTDLabel(),
                        TaskDefinitionId = -1
                    },
                    System.Array.Empty<MyTaskStatus>(),
                    System.Array.Empty<TaskDefinitionCustomProperty>(), inst, null!);

                inst.SetTaskDefinitionFilterViewModel(inst.AllTasksTD);

                await inst.StartLoadTaskDefinitions();
                await inst.LoadContentAsync(None, None);
            });

            builder.Register<ITasksPage, TasksPage>();

            builder.Register<IBlankPage, BlankPage>();

            builder.Register<ISettingsPage, SettingsPage>();
            builder.Register<ISettingsViewModel, SettingsViewModel>();

            builder.Register<ICustomLinksViewModel, CustomLinksViewModel>();

            builder.Register<IDashboardsPage, DashboardsPage>();
            builder.Register<IDashboardsViewModel, DashboardsViewModel>();

            builder.Register<IFormsPage, FormsPage>();
            builder.Register<IFormsViewModel, FormsViewModel>();

            builder.RegisterPD<IGetMoreViewModel, GetMoreViewModel>();

            builder.RegisterFactory<GetMoreViewModelFactory>(_ => (getCount) =>
                _.Resolve<IGetMoreViewModel>(TypedParameter.From(getCount)));

            // Build constructs the four AutoActivate registrations (feature config, resource
            // handler, updater, main logger), which also starts the background update check.
            return builder.Build();
        }

        /// <summary>
        /// Makes sure AppRoot exists, creates an empty Accounts.db file if missing, and opens it.
        /// It then runs the accounts schema update before returning the open connection.
        /// </summary>
        private static AccountDbConnection GetMainDatabaseConnection(ILogger logger, IEventBus eventBus)
        {
            if (!Directory.Exists(Constants.AppRoot))
            {
                Directory.CreateDirectory(Constants.AppRoot);
            }

            // A fresh FeatureConfig again, independent of the container's instance.
            var isDevTools = new FeatureConfig().DevTools;
            var filePath = Constants.AppRoot + "Accounts.db";
            if (!File.Exists(filePath))
            {
                SQLiteConnection.CreateFile(filePath);
            }

            // With DevTools on, the connection string carries no password. Otherwise the password
            // comes from GetConnectionKey, chosen by whether the accounts database is reported as
            // migrated.
            var con = new SQLiteConnection(
                $"Data Source={filePath};{(isDevTools ? string.Empty : "Password=" + IDbConnectionExtensions.GetConnectionKey(IDbConnectionExtensions.IsAccountsDBMigrated()))}");
            con.Open();

            var dbCon = new AccountDbConnection(con);

            // The DatabaseManager is created only to call UpdateAccountsDbScheme. Its user
            // connection is an in-memory SQLite database, and null! is passed for one argument.
            new DatabaseManager(eventBus, dbCon,
                    new UserDbConnection(new SQLiteConnection("Data Source=:memory:;")),
                    new UserStorageRoot(Constants.AppRoot), new UserDBLockObject(), null!, logger)
                .UpdateAccountsDbScheme();

            return dbCon;
        }
    }
}
