/*
 * Backs the settings screen by loading the user's stored settings and exposing each option as a
 * bindable property. Each option's setter reads the stored settings, changes one field with a
 * record `with` copy and saves the result, while the view model also tracks app-update status, the
 * language list and sync alert messages. Event-bus subscriptions keep it current: sync state
 * changes and upload-all completion recompute alerts through GetAlertMessages, while successful
 * syncs and uploaded responses or tasks reload Settings. Choosing a language publishes
 * SelectedLanguageChanged, which this same instance handles by asking for confirmation before
 * ChangeLanguageCommand stores the language. Settings is first assigned when LoadContent
 * completes, so the Settings-backed getters need that load to have run.
 */
using LanguageExt;
using NetSparkle.Enums;
using Newtonsoft.Json;
using Serilog;
using System.Reflection;
using System.Windows.Input;
using TelvoLia.Common;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Synchronization;
using TelvoLia.SDK.UI.Collections;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.Localization;

namespace TelvoLia.SDK.UI.ViewModels;

public class SettingsViewModel : ViewModelBase, ISettingsViewModel
{
    #region fields

    /// <summary>
    /// Together with the next two flags, this is set as one tuple by UpdateChecker after each quiet
    /// check, so exactly one of the three is true after a check.
    /// </summary>
    private bool _versionIsUpToDate;
    private bool _updateAvailable;
    private bool _checkForUpdateFailed;
    /// <summary>
    /// Written directly, bypassing the SelectedLanguage setter, wherever no SelectedLanguageChanged
    /// event or confirmation dialog should follow.
    /// </summary>
    private Language? _selectedLanguage;
    /// <summary>
    /// Both alert messages are produced only by GetAlertMessages, and the previous download message
    /// is fed back into it.
    /// </summary>
    private string? _lastUploadAlertMessage;
    private string? _lastDownloadAlertMessage;

    private readonly IBulkActionsProcessor _bulkActionsProcessor;
    private readonly IAppUpdater _appUpdater;
    private readonly IDomainDialogService _domainDialogService;
    private readonly IFeatureService _featureService;
    private readonly ISettingsService _settingsService;
    private readonly ISyncService _syncService;
    private readonly IUserService _userService; 
    
    /// <summary>
    /// Set to true by OnSelectedLanguageChanged just before the dialog, so an accepted language
    /// change also requests a full sync.
    /// </summary>
    private bool _changeLanguageWithSync;
    /// <summary>
    /// Computed once here and fixed afterwards; it disables manual and automatic update checks and
    /// forces UpdateAvailable and CheckForUpdateFailed to read false.
    /// </summary>
    private readonly bool _unsupportedOsVersion;

    #endregion

    #region ctor

    public SettingsViewModel(
        IEventBus eventBus, 
        IUserContext userContext,
        IUserService userService,
        IFeatureService featureService,
        ISettingsService settingsService,
        ISyncService syncService, 
        ILogger logger,
        IBulkActionsProcessor bulkActionsProcessor,
        IAppUpdater appUpdater,
        IDomainDialogService domainDialogService
        ) : base(eventBus, 
            userContext,
            logger
            )
    {
        // Created before the background load starts, because UpdateLanguageList fills this
        // collection.
        Languages = new ThreadSafeObservableCollection<Language>();
        _langListIsUpdating = false;
        _userService = userService;
        _bulkActionsProcessor = bulkActionsProcessor;
        _appUpdater = appUpdater;
        _domainDialogService = domainDialogService;

        _unsupportedOsVersion = Environment.OSVersion.Version.Major < Constants.OLDEST_SUPPORTED_OS_MAJOR_VERSION;

        _featureService = featureService;
        _settingsService = settingsService;
        _syncService = syncService;
        
        // The language list is built only after LoadContent has set Settings.
        _ = LoadContentAndLanguageListAsync();

        HelpCommand = new HelpCommand<ISettingsViewModel>(this);
        // On an unsupported OS version the command does nothing.
        UpdateCommand = new ActionCommand<ISettingsViewModel>(() =>
        {
            if (_unsupportedOsVersion) return;
            _appUpdater.CheckForNewVersion();
        }, this, UICommands.AppUpdateFromSettings);

        // LanguageChanging is published before the save, then only Language is changed on a
        // freshly read copy of the stored settings.
        ChangeLanguageCommand = new ActionCommand<ISettingsViewModel>(async () =>
        {
            EventBus.Publish(new LanguageChanging(SelectedLanguage.LangId));
            var settings = await _settingsService.GetSettingsAsync();
            await _settingsService.UpdateSettings(settings with { Language = SelectedLanguage.LangId});
            if (ChangeLanguageWithSync)
            {
                EventBus.Publish(new SyncRequested(SyncType.Full, SyncTriggeredBy.LangChange));
            }
        }, this, UICommands.ChangeLanguage);

        // Requests a full sync tagged as a reload-all, without touching any stored setting.
        ForceFullSyncAsSingleActionCommand = new ActionCommand<ISettingsViewModel>(() =>
        {
            EventBus.Publish(new SyncRequested(SyncType.Full, SyncTriggeredBy.ReloadAll));
        }, this, UICommands.StartForcedSyncAsSingleOption);

        SubscribeEvents();

        // On an unsupported OS the Windows setting is never queried and automatic checks stay off.
        var autoUpdate = _unsupportedOsVersion ? false : WinApiImports.AutomaticallyCheckForAppUpdates();

        if (autoUpdate)
        {
            // Not awaited; the checker keeps polling in the background until the cancellation
            // token fires.
            Task.Run(UpdateChecker);
        }

        // Sync is an option value: when a sync record exists and its state is past None and
        // Started, alerts are derived from it, and when there is none both alerts are cleared.
        _userService.Sync.Match(sync =>
        {
            if (sync.State != SyncState.None && 
                sync.State != SyncState.Started)
            {
                var (uploadMessage, downloadMessage) = GetAlertMessages(sync.State, false, sync.SyncDetailResult, LastDownloadAlertMessage, Logger);
                LastUploadAlertMessage = uploadMessage;
                LastDownloadAlertMessage = downloadMessage;
            }
        },
        () =>
        {
            LastUploadAlertMessage = null;
            LastDownloadAlertMessage = null;
        });
    }

    #endregion

    #region public members

    public ICommand HelpCommand { get; }
    public ICommand UpdateCommand { get; }

    public UserSettings Settings { get; private set; }
    public string AppVersion => $"{Assembly.GetEntryAssembly()!.GetName().Version?.ToString(3)}";
    public bool ForceFullSync
    {
        get { return Settings.ForceFullSync; }
        // The save is not awaited, so the change notification may go out before Settings holds the
        // new value.
        set
        {
            OnSettingsPropertyChanged(settings => settings with { ForceFullSync = value });
            OnPropertyChanged(nameof(ForceFullSync));
        }
    }
    public bool UploadWhenOnline
    {
        get { return Settings.UploadWhenOnline; }
        set
        {
            OnSettingsPropertyChanged(settings => settings with { UploadWhenOnline = value });
            OnPropertyChanged(nameof(UploadWhenOnline));
        }
    }
    /// <summary>
    /// Unlike the other options, this setter also records that the user chose the value.
    /// </summary>
    public bool Autosave
    {
        get { return Settings.Autosave; }
        set
        {
            // Marks autosave as user-chosen in a separate read-modify-write, which is not awaited
            // and runs after the save of the new value completes.
            OnSettingsPropertyChanged(settings => settings with { Autosave = value })
                .ContinueWith(_ => UpdateAutosaveIsSetByUser());
            OnPropertyChanged(nameof(Autosave));
        }
    }

    public bool UpdateAvailable
    {
        // Masked on an unsupported OS even if the checker stored true.
        get => !_unsupportedOsVersion && _updateAvailable; 
        set
        {
            _updateAvailable = value;
            OnPropertyChanged(nameof(UpdateAvailable));
        }
    }
    
    public bool VersionIsUpToDate
    {
        get => _versionIsUpToDate;
        set
        {
            _versionIsUpToDate = value;
            OnPropertyChanged(nameof(VersionIsUpToDate));
        }
    }

    public bool CheckForUpdateFailed
    {
        get => !_unsupportedOsVersion && _checkForUpdateFailed;
        set
        {
            _checkForUpdateFailed = value;
            OnPropertyChanged(nameof(CheckForUpdateFailed));
        }
    }
    
    public ThreadSafeObservableCollection<Language> Languages { get; }
    
    public Language? SelectedLanguage
    {
        get => _selectedLanguage;
        // The event is raised only for a non-null value whose LangId differs from the previous
        // one: reselecting the same LangId or setting null publishes nothing.
        set
        {
            var previousValue = _selectedLanguage;
            _selectedLanguage = value;
            OnPropertyChanged(nameof(SelectedLanguage));

            if (_selectedLanguage != null && previousValue?.LangId != _selectedLanguage?.LangId)
            {
                EventBus.Publish(new SelectedLanguageChanged(_selectedLanguage, previousValue));
            }
        }
    }

    /// <summary>
    /// The language's string form is placed between two localized labels.
    /// </summary>
    public string ChangeLanguageText => $"{ResourceHandler.GetResource<string>("Settings.ChangeLanguageTextLabel1")} {SelectedLanguage}{ResourceHandler.GetResource<string>("Settings.ChangeLanguageTextLabel2")}";
    public ICommand ChangeLanguageCommand { get; }
    
    public bool IsMultilingualAvailable => _syncService.IsSyncInProgress == false;
    
    public string? LastUploadAlertMessage
    {
        get => _lastUploadAlertMessage;
        private set
        {
            _lastUploadAlertMessage = value;
            OnPropertyChanged(nameof(LastUploadAlertMessage));
        }
    }

    public string? LastDownloadAlertMessage
    {
        get => _lastDownloadAlertMessage;
        private set
        {
            _lastDownloadAlertMessage = value;
            OnPropertyChanged(nameof(LastDownloadAlertMessage));
        }
    }

    public long ExportToPDFManualDelay
    {
        get => Settings.ExportToPDFDelay;
        // The value is clamped before storing, so the getter can return something other than what
        // was set.
        set
        {
            OnSettingsPropertyChanged(settings => 
                settings with { ExportToPDFDelay = GetCheckedExportToPDFManualDelay(value) });
            OnPropertyChanged(nameof(ExportToPDFManualDelay));
        }
    }
    /// <summary>
    /// A value below the minimum constant becomes that minimum, one above the maximum becomes the
    /// maximum, and anything in between is kept unchanged.
    /// </summary>
    public static long GetCheckedExportToPDFManualDelay(long value) 
        =>
            value switch
            {
                < Constants.EXPORT_TO_PDF_DELAY_MIN_VALUE => Constants.EXPORT_TO_PDF_DELAY_MIN_VALUE,
                > Constants.EXPORT_TO_PDF_DELAY_MAX_VALUE => Constants.EXPORT_TO_PDF_DELAY_MAX_VALUE,
                _ => value
            };
    
    public bool ExportToPDFFeatureEnabled => _featureService.IsFeatureAvaiable(AppFeatures.ExportToPDF_Windows);
    public bool UnsupportedOsVersion => _unsupportedOsVersion;

    public ICommand ForceFullSyncAsSingleActionCommand { get; }
    /// <summary>
    /// Enabled only while neither a sync nor a bulk action is running; both services are queried on
    /// every read.
    /// </summary>
    public bool ForceFullSyncAsSingleActionEnabled => 
        _syncService.IsSyncInProgress == false && _bulkActionsProcessor.ActionsInProgress == false;

    public bool ChangeLanguageWithSync
    {
        get => _changeLanguageWithSync;
        set
        {
            _changeLanguageWithSync = value;
            OnPropertyChanged(nameof(ChangeLanguageWithSync));
        }
    }

    #endregion

    #region public methods

    /// <summary>
    /// Replaces Settings with the stored copy and then calls InvalidateAll; every Settings-backed
    /// getter reads from this new object.
    /// </summary>
    public async Task LoadContent()
    {
        Settings = await _settingsService.GetSettingsAsync();
        InvalidateAll();
    }

    /// <summary>
    /// SyncStateChanged is subscribed twice: once for alerts on every state, and once, filtered to
    /// Succeeded, to reload settings; the reload tasks returned by the lambdas are not awaited.
    /// </summary>
    public void SubscribeEvents() 
        => 
            EventBus
                .Subscribe<SyncStateChanged>(OnSyncStageChanged, SubscriptionLifetime.Scoped, UserContext)
                .Subscribe<UploadAllCompleted>(OnUploadAllCompleted, SubscriptionLifetime.Scoped, UserContext)
                .Subscribe<SelectedLanguageChanged>(OnSelectedLanguageChanged, SubscriptionLifetime.Scoped, UserContext)
                .Subscribe<SyncStateChanged>((@event) => LoadContent(), @event => @event.State == SyncState.Succeeded, SubscriptionLifetime.Scoped, UserContext)
                .Subscribe<ResponseUploaded>((@event) => LoadContent(), SubscriptionLifetime.Scoped, UserContext)
                .Subscribe<TaskUploaded>((@event) => LoadContent(), SubscriptionLifetime.Scoped, UserContext);

    /// <summary>
    /// The dialog is skipped while the list is being rebuilt and on the first selection, where
    /// there is no previous value. If the dialog is declined, the previous language is restored
    /// through the field, so no new change event is raised; if it is accepted, ChangeLanguageCommand
    /// switches, stores and (with ChangeLanguageWithSync) syncs.
    /// </summary>
    private void OnSelectedLanguageChanged(SelectedLanguageChanged @event)
    {
        // The same handler also sees the events this instance publishes from the SelectedLanguage
        // setter.
        if (!_langListIsUpdating && @event.PreviousValue != null)
        {
            UIInvoke(() =>
            {
                // Set before the dialog, so declining still leaves the flag true.
                ChangeLanguageWithSync = true;

                if (!_domainDialogService.ShowChangeLanguageDialog())
                {
                    // Restoring through the field avoids publishing another
                    // SelectedLanguageChanged and reopening the dialog.
                    _selectedLanguage = @event.PreviousValue;
                    OnPropertyChanged(nameof(SelectedLanguage));
                }
                else
                {
                    ChangeLanguageCommand.Execute(null);
                }
            });
        }
    }
    
    /// <summary>
    /// The state comes from the event, but the upload and download counts come from the user
    /// service's current sync record; with no record the alerts keep their values, while
    /// InvalidateAll still runs.
    /// </summary>
    private void OnSyncStageChanged(SyncStateChanged @event)
    {
        _userService.Sync.IfSome(sync =>
        {
            var (uploadMessage, downloadMessage) = GetAlertMessages(@event.State, false, sync.SyncDetailResult, LastDownloadAlertMessage, Logger);

            LastUploadAlertMessage = uploadMessage;
            LastDownloadAlertMessage = downloadMessage;
        });

        InvalidateAll();
    }

    /// <summary>
    /// Passing true as the upload-all flag makes a successful upload-all keep the current download
    /// alert instead of clearing it.
    /// </summary>
    private void OnUploadAllCompleted(UploadAllCompleted @event)
        => 
            _userService.Sync.IfSome(sync =>
            {
                var (uploadMessage, downloadMessage) = GetAlertMessages(@event.State, true, sync.SyncDetailResult, LastDownloadAlertMessage, Logger);

                LastUploadAlertMessage = uploadMessage;
                LastDownloadAlertMessage = downloadMessage;
            });

    /// <summary>
    /// Removes only the three method handlers; the lambda subscriptions that reload settings are
    /// not covered here.
    /// </summary>
    public void UnsubscribeEvents()
    {
        EventBus.Unsubscribe<SyncStateChanged>(OnSyncStageChanged);
        EventBus.Unsubscribe<UploadAllCompleted>(OnUploadAllCompleted);
        EventBus.Unsubscribe<SelectedLanguageChanged>(OnSelectedLanguageChanged);
    }
    #endregion

    #region private methods

    /// <summary>
    /// Reads the stored settings, applies the change, assigns Settings and then saves it, so
    /// Settings already holds the new value while the save is pending.
    /// </summary>
    private async Task OnSettingsPropertyChanged(Func<UserSettings, UserSettings> getUpdatedSettings)
    {
        var settings = await _settingsService.GetSettingsAsync();

        Settings = getUpdatedSettings(settings);
        await _settingsService.UpdateSettings(Settings);
    }

    private bool _langListIsUpdating;
    /// <summary>
    /// SupportedLanguages is a comma-separated list: "en,,de" yields "en" and "de", and missing
    /// sync settings or a null list yield no languages.
    /// </summary>
    public void UpdateLanguageList()
    {
        _langListIsUpdating = true;
        var langIds = _userService.SyncSettings.Match(a => a.SupportedLanguages?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? [], () => []);

        UIInvoke(() =>
        {
            Languages.Clear();
            // Languages keep the order of the localization catalog, not the order given in
            // SupportedLanguages.
            Languages.AddRange(
                Localization.Localization.Languages.Filter(lang => langIds.Any(a => lang.LangId == a)));
        });

        // The match against Settings.Language goes through the field, so no change event is
        // raised; with no match the selection becomes null.
        _selectedLanguage = Languages.FirstOrDefault(lang => lang.LangId == Settings.Language);
        OnPropertyChanged(nameof(SelectedLanguage));
        _langListIsUpdating = false;
    }

    /// <summary>
    /// Settings must be loaded before the language list, because the selection is matched against
    /// Settings.Language.
    /// </summary>
    private async Task LoadContentAndLanguageListAsync()
    {
        await LoadContent();
        UpdateLanguageList();
    }

    /// <summary>
    /// A second read-modify-write, so it picks up the Autosave value saved just before it.
    /// </summary>
    private async Task UpdateAutosaveIsSetByUser()
    {
        var userSettings = await _settingsService.GetSettingsAsync();
        await _settingsService.UpdateSettings(userSettings with { AutosaveIsSetByUser = true });
    }

    private async Task UpdateChecker()
    {
        try
        {
            // Each pass runs a quiet check, maps its status to the three flags, then waits 5 × 60
            // × 1000 = 300000 ms, or five minutes.
            while (true)
            {
                var res = await _appUpdater.CheckForNewVersionQuietly();

                (VersionIsUpToDate, UpdateAvailable, CheckForUpdateFailed) = res.Status switch
                {
                    UpdateStatus.UpdateAvailable => (false, true, false),
                    UpdateStatus.UpdateNotAvailable => (true, false, false),
                    UpdateStatus.CouldNotDetermine => (false, false, true),
                    _ => (true, false, false),
                };

                // Without a CancellationTokenSource the default token never cancels, so the loop
                // only ends when the view model's token is cancelled.
                await Task.Delay(5 * 60 * 1000, CancellationTokenSource?.Token ?? default);
            }
        }
        catch (OperationCanceledException)
        {

        }
    }

    /// <summary>
    /// Adds nothing to the base handling.
    /// </summary>
    protected override void OnGlobalCancellationRequested(GlobalCancellationRequested @event)
    {
        base.OnGlobalCancellationRequested(@event);
    }

    /// <summary>
    /// Reuses the given logger as is.
    /// </summary>
    protected override ILogger CreateLogger(ILogger parrentLogger) => parrentLogger;

    #endregion

    #region private static methods
    /// <summary>
    /// Null or empty JSON yields null without parsing; malformed JSON is logged and also yields
    /// null.
    /// </summary>
    public static SyncDetailsResult? DeserializeSyncDetailsResult(string? json, ILogger logger)
    {
        SyncDetailsResult? syncDetailResult = null;
        try
        {
            if (!string.IsNullOrEmpty(json))
            {
                syncDetailResult = JsonConvert.DeserializeObject<SyncDetailsResult>(json);
            }
        }
        catch (Exception e)
        {
            logger.Error(e, "Cannot deserialize SyncDetailResult");
        }

        return syncDetailResult;
    }
    /// <summary>
    /// Succeeded clears both alerts, except that an upload-all keeps the last download alert. For
    /// Canceled or Failed without details, only the download alert is set; with details where all
    /// items were uploaded (5 of 5), likewise only the download alert is set. Where items are left
    /// over (3 of 5), the upload alert is set too, and the download alert is the previous one for
    /// upload-all or the recommendation text otherwise. Any other state clears both.
    /// </summary>
    public static (string? UploadMessage, string? DownloadMessage) GetAlertMessages(
        SyncState state, 
        bool uploadAll, 
        string? syncDetailResult,
        string? lastDownloadAlertMessage,
        ILogger logger)
    {
        // Unreadable JSON therefore takes the branches that have no details.
        var syncDetailsResult = DeserializeSyncDetailsResult(syncDetailResult, logger);
        return
            (state, uploadAll, syncDetailsResult) switch
            {
                (SyncState.Succeeded, true, _) => (null, lastDownloadAlertMessage),
                (SyncState.Succeeded, false, _) => (null, null),
                (SyncState.Canceled, _, null) => (null, ResourceHandler.GetResource<string>("Settings.CancelledSyncRecommendedMessage")),
                (SyncState.Canceled, true, { } result) => result.ItemsToUpload == result.ItemsUploaded 
                    ? (null, ResourceHandler.GetResource<string>("Settings.CancelledSyncRecommendedMessage")) 
                    : (ResourceHandler.GetResource<string>("Settings.CancelledSyncRecommendedMessage"), lastDownloadAlertMessage),
                (SyncState.Canceled, false, { } result) => result.ItemsToUpload == result.ItemsUploaded 
                    ? (null, ResourceHandler.GetResource<string>("Settings.CancelledSyncRecommendedMessage")) 
                    : (ResourceHandler.GetResource<string>("Settings.CancelledSyncRecommendedMessage"), ResourceHandler.GetResource<string>("Settings.CancelledSyncRecommendedMessage")),
                (SyncState.Failed, _, null) => (null, ResourceHandler.GetResource<string>("Settings.FailedSyncRecommendedMessage")),
                (SyncState.Failed, true, { } result) => result.ItemsToUpload == result.ItemsUploaded 
                    ? (null, ResourceHandler.GetResource<string>("Settings.FailedSyncRecommendedMessage")) 
                    : (ResourceHandler.GetResource<string>("Settings.FailedSyncRecommendedMessage"), lastDownloadAlertMessage),
                (SyncState.Failed, false, { } result) => result.ItemsToUpload == result.ItemsUploaded 
                    ? (null, ResourceHandler.GetResource<string>("Settings.FailedSyncRecommendedMessage")) 
                    : (ResourceHandler.GetResource<string>("Settings.FailedSyncRecommendedMessage"), ResourceHandler.GetResource<string>("Settings.FailedSyncRecommendedMessage")),
                _ => (null, null),
            };
    }

    #endregion
}
