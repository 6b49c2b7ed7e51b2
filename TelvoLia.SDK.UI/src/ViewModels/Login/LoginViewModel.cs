/*
 * Runs the login screen. The constructor starts a background restore of the saved account, which
 * then either enters the app directly, signs out an expired session, or prefills the form, while a
 * splash screen stays up. Bindable properties read and write one shared LoginContext, which the
 * user, the last saved account, launch options and deep links all fill in. Editing a credential
 * clears the error state and re-arms the login button. Login checks block lists and connectivity,
 * then either signs in with a password or validates the portal and hands off to the SSO page.
 */
using LanguageExt;
using Serilog;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TelvoLia.Common;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DeepLinks;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Auth;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.DeepLinks;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Login;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.Localization;
using Microsoft.Win32;

namespace TelvoLia.SDK.UI.ViewModels.Login
{
    public class LoginViewModel : ContextlessViewModelBase, ILoginViewModel
    {
        /// <summary>
        /// A server and portal pair is blocked only when both the server string and the portal ID
        /// match exactly; this is plain string equality.
        /// </summary>
        private static readonly (string server, long portal)[] _bannedServers =
{
            ("https://tenant1.example", 1030346L),
            ("https://tenant2.example", 1034271L),
            ("https://tenant3.example", 1297303L)
        };

        /// <summary>
        /// Portal IDs here are blocked whatever server they are on.
        /// </summary>
        private static readonly long[] _bannedPortals =
        {
            1259024L, 1259026L, 1297050L, 1297503L, 1297510L,
            1297051L, 1297513L, 1297514L, 1437110L, 41491460L
        };

        private bool _isPasswordShowing;
        private string _errorMessage;
        private readonly Task _accountRestoreTask;
        private bool _animationPassed;
        private bool _databaseUpdateInProgress;
        private readonly IMainNavigationService _mainNavigationService;
        private readonly IDeepLinkService _deepLinkService;
        private readonly IBrandingManager _brandingManager;
        private readonly IUserService _userService;
        private readonly AppStartupParameters _startupParameters;

        /// <summary>
        /// Parsed once per instance; the border brushes fall back to this when their field is not
        /// flagged as an error.
        /// </summary>
        private readonly Brush _defaultBorderBrush = (Brush)new BrushConverter().ConvertFrom("#d2d2d2");
        private bool _infoSectionVisible;
        private bool _loginButtonEnabled;
        private bool _loginInProgress;
        private bool _errorMessageVisible;
        private bool _isPortalIdError;
        private bool _isLoginPasswordError;

        /// <summary>
        /// These expression-bodied lookups query the resource handler on every read instead of
        /// caching the text.
        /// </summary>
        private static string ServerPrefix => AbstractViewModel.ResourceHandler.GetResource<string>("Login.ServerPrefix");

        private static string SSOLoginButtonText => AbstractViewModel.ResourceHandler.GetResource<string>("Login.SSOLoginButtonText");

        private static string DefaultLoginButtonText => AbstractViewModel.ResourceHandler.GetResource<string>("Login.DefaultLoginButtonText");

        private static string OfflineErrorMessage => AbstractViewModel.ResourceHandler.GetResource<string>("Login.OfflineErrorMessage");

        private static string InvalidPortalErrorMessage => AbstractViewModel.ResourceHandler.GetResource<string>("Login.InvalidPortalErrorMessage");

        private static string ChangeServerOfflineErrorMessage => 
            AbstractViewModel.ResourceHandler.GetResource<string>("Login.ChangeServerOfflineErrorMessage");

        /// <summary>
        /// Waits for the last applied branding to load before applying it through the base class.
        /// The restore task calls this from a thread-pool task.
        /// </summary>
        public async Task ApplyBranding()
        {
            await _brandingManager.LoadLastAppliedAsync();
            Branding(_brandingManager);
        }

        public LoginViewModel(IEventBus eventBus, 
            IMainNavigationService mainNavigationService,
            IDeepLinkService deepLinkService,
            IBrandingManager brandingManager,
            IUserService userService,
            ILogger logger,
            ILanguagesViewModel languagesViewModel,
            AppStartupParameters startupParameters,
            ILifetimeScope lifetimeScope) 
            : base(eventBus, logger, lifetimeScope)
        {
            // Cancels window close only while SplashVisible is true. Once the restore task
            // finishes or AnimationPassed is set, closing goes through.
            Application.Current.MainWindow.Closing += (_, args) =>
            {
                // Prevent the closing of the application in the splash screen
                if (SplashVisible)
                {
                    args.Cancel = true;
                }
            };
            _mainNavigationService = mainNavigationService;
            _deepLinkService = deepLinkService;
            _brandingManager = brandingManager;
            _userService = userService;
            LanguagesViewModel = languagesViewModel;
            _startupParameters = startupParameters;

            _infoSectionVisible = false;
            _loginButtonEnabled = true;
            _loginInProgress = false;
            _errorMessageVisible = false;
            _isPortalIdError = false;
            _isLoginPasswordError = false;

            GoToServerChangeCommand = new ActionCommand<ILoginViewModel>(GoToServerChange, this, UICommands.LoginGoToServerChange);
            SwithInfoSectionVisibilityCommand = new ActionCommand<ILoginViewModel>(() => InfoSectionVisible = !InfoSectionVisible, this, UICommands.LoginSwithInfoSectionVisibility);
            GoToPasswordReminderCommand = new ActionCommand<ILoginViewModel>(() => _mainNavigationService.NavigateTo<IPasswordRecoveryPage>(), this, UICommands.LoginGoToPasswordReminder);
            LoginCommand = new ActionCommand<ILoginViewModel>(Login, this, UICommands.Login);

            LoginContext = new LoginContext();

            // The GlobalCancellationRequested handler is permanent and removes the prefill and
            // deep-link-failure handlers. After a global cancellation, those events no longer
            // reach this instance. The database update events only toggle the progress flag.
            EventBus.Subscribe<LoginPrefillNeeded>(PrefillLoginParams)
                .Subscribe<DeepLinkValidationFailed>(NotifyDeepLinkValidationFailed)
                .Subscribe<GlobalCancellationRequested>((_) =>
                {
                    EventBus.Unsubscribe<LoginPrefillNeeded>(PrefillLoginParams);
                    EventBus.Unsubscribe<DeepLinkValidationFailed>(NotifyDeepLinkValidationFailed);
                }, SubscriptionLifetime.Permanent)
                .Subscribe<UserDatabaseUpdateStarted>((_) => DatabaseUpdateInProgress = true)
                .Subscribe<UserDatabaseUpdateCompleted>((_) => DatabaseUpdateInProgress = false);

            // Starting false keeps the splash visible until the restore path or a prefill sets it
            // to true.
            AnimationPassed = false;
            // Runs on the thread pool. Each service call takes the token of
            // CancellationTokenSource, or CancellationToken.None when no source has been created
            // yet.
            _accountRestoreTask = Task.Run(async () =>
            {
                var account = await _userService.GetAccount(CancellationTokenSource?.Token ?? CancellationToken.None);
                if (account.LoggedIn)
                {
                    var accountContext = await _userService.UserSignIn(account, CancellationTokenSource?.Token ?? CancellationToken.None);
                    // With no sync settings, or no expiration configured, the timeout is
                    // long.MaxValue, so the elapsed-time test can never be true.
                    var timeout = _userService.SyncSettings
                        .Match(x => x.LoginExpirationTimeout ?? long.MaxValue,
                            () => long.MaxValue);
                    // Compares seconds since the last recorded close with the timeout. Example:
                    // timeout 3600 and a close 2 hours ago gives 7200 > 3600, so the session is
                    // signed out. No recorded close time counts as not timed out.
                    var sessionTimedOut = LoginViewModel.GetLastAppCloseTime()
                        .Match(time => (DateTime.Now - time).TotalSeconds > timeout, () => false);
                    if (sessionTimedOut)
                    {
                        // The account is signed in first and then signed out again when expired.
                        // The form is then prefilled from the same account so the user only needs
                        // to re-enter the password.
                        await _userService.UserSignOut(CancellationTokenSource?.Token ?? CancellationToken.None);
                        PrefillLastLoggedParams(account);
                        await Task.Run(async () => await ApplyBranding());
                        ShowForceLogoutWarningDialog();
                    }
                    else
                    {
                        // Keeps the splash up for about 1.95 s after AnimationStartTime. Example:
                        // 500 ms elapsed gives Task.Delay(1450). If 1950 to 2000 ms have elapsed,
                        // the negative result is clamped to 0. From 2 s on, there is no wait.
                        var remainingTimeFromAnimation = DateTime.Now - AnimationStartTime;
                        if (remainingTimeFromAnimation.TotalSeconds < 2)
                        {
                            int delay = 1950 - (int)remainingTimeFromAnimation.TotalMilliseconds;
                            await Task.Delay(delay > 0 ? delay : 0);
                        }
                        // Navigation is marshalled to the UI thread because this code runs on a
                        // pool thread. AnimationPassed is set only after that, so the splash stays
                        // up until navigation has been queued.
                        UIInvoke(() => _mainNavigationService.NavigateTo<IRootPage>());
                        AnimationPassed = true;
                        EventBus.Publish(new CurrentUserInfoUpdated(new(account.ServerUrl, account.Username, account.PortalId)));
                    }
                }
                else
                {
                    PrefillLastLoggedParams(account);
                    await Task.Run(async () => await ApplyBranding());
                }

                // Runs in every branch that completes, so a pending deep-link sequence overrides
                // whatever was just prefilled. The Initialized notice raised here comes while the
                // task is still running, so the getter may still read false.
                PrefillLoginParams(new LoginPrefillNeeded());
                OnPropertyChanged(nameof(Initialized));
            });
            // Logs a failed restore and raises Initialized again on the UI thread once the task
            // really is complete. On failure, this second notice is what lets SplashVisible turn
            // false.
            _accountRestoreTask.ContinueWith((task) =>
            {
                if (task.IsFaulted)
                {
                    Logger.Error(task.Exception, "Session restore failed");
                }
                UIInvoke(() => OnPropertyChanged(nameof(Initialized)));
            });
        }

        public DateTime AnimationStartTime { get; set; }

        /// <summary>
        /// Fields are layered in this order: saved account values, with a default server when none
        /// is stored; then each launch option that is present overrides its own field; then any
        /// deep link is handed to the deep-link service. The language changes only when the account
        /// stores one. If it is not in the list, the OS install UI language is used. If that is
        /// missing too, the selection becomes null.
        /// </summary>
        public void PrefillLastLoggedParams(Account account)
        {
            LoginContext.ServerUrl = string.IsNullOrEmpty(account.ServerUrl) ? "https://portal.example" : account.ServerUrl;
            LoginContext.PortalId = account.PortalId;
            LoginContext.IsSSO = account.IsSSO;
            LoginContext.Username = account.Username;
            if (!string.IsNullOrEmpty(account.Language))
            {
                var systemLanguage = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
                LanguagesViewModel.SelectedLanguage = LanguagesViewModel.Languages
                .Find(lang => lang.LangId == account.Language)
                .Match(lang => lang,
                () => LanguagesViewModel.Languages.FirstOrDefault(lang => lang.LangId == systemLanguage));
            }
            _startupParameters.LaunchOptions.IfSome(options =>
            {
                LoginContext.ServerUrl = options.ServerName.Match(url => url, () => LoginContext.ServerUrl);
                LoginContext.PortalId = options.PortalId.Match(id => id, () => LoginContext.PortalId);
                LoginContext.IsSSO = options.IsSSO.Match(id => id, () => LoginContext.IsSSO);
                LoginContext.Username = options.User.Match(url => url, () => LoginContext.Username);
            });
            _startupParameters.DeepLink.IfSome(deepLink => _deepLinkService.ProcessDeepLink(deepLink));
            // Ends the splash and refreshes every binding, since LoginContext was written directly
            // and bypassed the property setters.
            AnimationPassed = true;
            InvalidateAll();
        }

        /// <summary>
        /// Reads a per-user registry value stored as DateTime.ToBinary output. A missing key or
        /// missing value gives None.
        /// </summary>
        private static Option<DateTime> GetLastAppCloseTime()
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\FORM.com", writable: true);
            if (key == null) return Prelude.None;
            var val = key.GetValue("AppCloseTime");
            return val == null ? Prelude.None : DateTime.FromBinary((long)val);
        }

        /// <summary>
        /// True if the exact server and portal pair is listed, or if the portal is listed on its
        /// own.
        /// </summary>
        private static bool IsServerOrPortalBanned(string server, long portalId) =>
            _bannedServers.Any(a => a.server == server && a.portal == portalId) ||
            _bannedPortals.Any(a => a == portalId);

        /// <summary>
        /// Acts only when the deep-link service holds a sequence. It first fetches server auth
        /// settings, then portal settings. Only if both succeed does it overwrite the form with the
        /// link's server and portal, clear the username and set SSO when the server auth type is
        /// SAML. A server failure and a portal failure raise different negative notifications.
        /// </summary>
        private void PrefillLoginParams(LoginPrefillNeeded @event)
        {
            _deepLinkService.DeepLinkSequence.IfSome(async (DeepLinkSequence sequence) =>
            {
                var transactionResult = await _userService.GetServerAuthSettings(sequence.DeepLink.ServerURL, CancellationTokenSource?.Token ?? CancellationToken.None);
                transactionResult.Match(async settings =>
                {
                    var transactionResult = await _userService.GetPortalSettings(sequence.DeepLink.ServerURL, sequence.DeepLink.PortalId, CancellationTokenSource?.Token ?? CancellationToken.None);
                    transactionResult.Match(portalSettings =>
                    {
                        LoginContext.ServerUrl = sequence.DeepLink.ServerURL;
                        LoginContext.PortalId = sequence.DeepLink.PortalId;
                        LoginContext.Username = string.Empty;
                        LoginContext.IsSSO = settings.Type == AuthType.SAML;
                        InvalidateAll();
                    }, error => NegativeNotification(NotificationTypes.DeepLinkPortalNotFound));
                }, error => NegativeNotification(NotificationTypes.DeepLinkServerNotFound));
            });
        }

        /// <summary>
        /// Reuses the parent logger as is, rather than deriving a child logger.
        /// </summary>
        protected override ILogger CreateLogger(ILogger parrentLogger) => parrentLogger;

        public ICommand GoToServerChangeCommand { get; }
        public ICommand SwithInfoSectionVisibilityCommand { get; }
        public ICommand GoToPasswordReminderCommand { get; }
        public ICommand LoginCommand { get; }

        public LoginContext LoginContext { get; }
        public string ErrorMessage { get => _errorMessage; set { _errorMessage = value; OnPropertyChanged(nameof(ErrorMessage)); } }
        /// <summary>
        /// Only the SSO flag decides the button text; the two texts come from resources.
        /// </summary>
        public string LoginButtonText => IsSSO ? SSOLoginButtonText : DefaultLoginButtonText;
        public string ServerUrl { get => LoginContext.ServerUrl; set { LoginContext.ServerUrl = value; OnPropertyChanged(nameof(ServerUrl)); OnPropertyChanged(nameof(LoginButtonEnabled)); } }
        /// <summary>
        /// The getter prepends the resource prefix and a space. The setter stores the raw value
        /// into the same ServerUrl, without that prefix.
        /// </summary>
        public string DisplayServerUrl { get => ServerPrefix + " " + LoginContext.ServerUrl; set { LoginContext.ServerUrl = value; OnPropertyChanged(nameof(DisplayServerUrl)); OnPropertyChanged(nameof(LoginButtonEnabled)); } }
        public bool IsSSO { get => LoginContext.IsSSO; set { LoginContext.IsSSO = value; OnPropertyChanged(nameof(IsSSO)); } }
        /// <summary>
        /// Changing the portal hides any error and re-arms the button. The button still stays
        /// disabled until CanLogin holds, because of the LoginButtonEnabled getter.
        /// </summary>
        public long PortalId 
        { 
            get => LoginContext.PortalId; 
            set 
            { 
                LoginContext.PortalId = value; 
                ErrorMessageVisibility = false;
                LoginButtonEnabled = true;
                OnPropertyChanged(nameof(PortalId));
                OnPropertyChanged(nameof(LoginButtonEnabled));
            } 
        }
        public string Username 
        { 
            get => LoginContext.Username; 
            set 
            { 
                LoginContext.Username = value; 
                ErrorMessageVisibility = false;
                LoginButtonEnabled = true;
                OnPropertyChanged(nameof(Username));
                OnPropertyChanged(nameof(LoginButtonEnabled));
            }
        }
        public string Password
        { 
            get => LoginContext.Password; 
            set
            {
                LoginContext.Password = value;
                ErrorMessageVisibility = false;
                LoginButtonEnabled = true;
                OnPropertyChanged(nameof(Password));
                OnPropertyChanged(nameof(LoginButtonEnabled));
            }
        }

        /// <summary>
        /// True once the restore task has finished for any reason, including a fault.
        /// </summary>
        public bool Initialized => _accountRestoreTask.IsCompleted;
        /// <summary>
        /// The splash shows only while the animation has not passed and the restore has not
        /// completed; either one hides it.
        /// </summary>
        public bool SplashVisible => !AnimationPassed && !Initialized;
        public bool DatabaseUpdateInProgress { get => _databaseUpdateInProgress; set { _databaseUpdateInProgress = value; OnPropertyChanged(nameof(DatabaseUpdateInProgress)); } }
        public bool AnimationPassed { get => _animationPassed; set { _animationPassed = value; OnPropertyChanged(nameof(AnimationPassed)); OnPropertyChanged(nameof(SplashVisible)); } }
        public bool InfoSectionVisible { get => _infoSectionVisible; set { _infoSectionVisible = value; OnPropertyChanged(nameof(InfoSectionVisible)); } }
        public Brush ErrorMessageForeground => ErrorMessageVisibility ? Brushes.Red : Brushes.White;
        /// <summary>
        /// Red only while an error is shown and the last sign-in failure blamed the credentials.
        /// Otherwise the default gray is used.
        /// </summary>
        public Brush LoginPasswordBorderBrush => ErrorMessageVisibility && IsLoginPasswordError ? Brushes.Red : _defaultBorderBrush;
        public Brush PortalBorderBrush => ErrorMessageVisibility && IsPortalIdError ? Brushes.Red : _defaultBorderBrush;

        /// <summary>
        /// InvalidateAll refreshes every binding, so the dependent brushes and colors pick up the
        /// new error state.
        /// </summary>
        public bool ErrorMessageVisibility 
        {
            get => _errorMessageVisible; 
            set 
            {
                _errorMessageVisible = value;
                InvalidateAll();
            } 
        }

        public bool IsPortalIdError
        {
            get => _isPortalIdError;
            set
            {
                _isPortalIdError = value;
                InvalidateAll();
            }
        }

        public bool IsLoginPasswordError
        {
            get => _isLoginPasswordError;
            set
            {
                _isLoginPasswordError = value;
                InvalidateAll();
            }
        }

        /// <summary>
        /// The toggle stays usable while the password is being shown even after the box is emptied,
        /// so the user can still switch it back.
        /// </summary>
        public bool IsShowPasswordEnabled => !string.IsNullOrEmpty(Password) || IsPasswordShowing;

        public bool IsPasswordShowing { get => _isPasswordShowing; set 
            {
                _isPasswordShowing = value;
                OnPropertyChanged(nameof(IsPasswordShowing));
                OnPropertyChanged(nameof(IsShowPasswordEnabled));
            } 
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||. A server and a positive portal are always required,
        /// plus either a username and password or SSO. Example: SSO on with an empty username still
        /// passes once the server and portal are set.
        /// </summary>
        public bool CanLogin => !string.IsNullOrEmpty(ServerUrl) && PortalId > 0 && (!string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password) || IsSSO);

        public bool LoginButtonEnabled 
        { 
            // Both the manual flag and CanLogin must hold. Setting the flag to true cannot enable
            // the button for an incomplete form.
            get => _loginButtonEnabled && CanLogin; 
            set
            {
                _loginButtonEnabled = value;
                OnPropertyChanged(nameof(LoginButtonEnabled));
                InvalidateAll();
            }
        }

        public bool LoginInProgress { get => _loginInProgress; set { _loginInProgress = value; OnPropertyChanged(nameof(LoginInProgress)); } }

        public ILanguagesViewModel LanguagesViewModel { get; }

        private void GoToServerChange()
        {
            // The server change page is not opened while offline; an error dialog is shown
            // instead.
            if (!WinApiImports.IsInternetConnectionAvaliable())
            {
                ShowErrorDialog(ChangeServerOfflineErrorMessage);
                return;
            }
            _mainNavigationService.NavigateTo<IServerChangePage>();
        }

        /// <summary>
        /// Trailing slashes are trimmed before storing. The portal is reset to 0, which makes
        /// CanLogin false until a portal for the new server is entered.
        /// </summary>
        public void ChangeServerUrl(string serverUrl, bool isSSO)
        {
            ServerUrl = serverUrl.TrimEnd('/');
            IsSSO = isSSO;
            PortalId = 0;
            Username = string.Empty;
        }

        /// <summary>
        /// async void command handler. LoginInProgress blocks a second click while an attempt is
        /// running. Each attempt creates a new CancellationTokenSource, and the other service calls
        /// in this class read the same one.
        /// </summary>
        private async void Login()
        {
            if (LoginInProgress)
            {
                return;
            }
            CancellationTokenSource = new CancellationTokenSource();
            // The block-list check runs before the error reset and the connectivity check, so a
            // blocked portal only gets the warning dialog.
            if (IsServerOrPortalBanned(ServerUrl, PortalId))
            {
                ShowWarningDialog("The app version is not certified for the portal you are trying to log in to. " +
                    "Please use  Android or iOS app or the classic version of the Windows app",
                    "Unsupported app", null, Application.Current.MainWindow);
                return;
            }

            ErrorMessageVisibility = false;
            ErrorMessage = string.Empty;
            if (!WinApiImports.IsInternetConnectionAvaliable())
            {
                ShowErrorDialog(OfflineErrorMessage);
                return;
            }
            // From here until the end of the attempt, the button is disabled and the in-progress
            // flag blocks re-entry.
            LoginInProgress = true;
            LoginButtonEnabled = false;

            // Snapshot of the form taken before any await. The final user info event uses these
            // values even if the fields change during sign-in.
            var account = new Account
            {
                ServerUrl = ServerUrl,
                IsSSO = IsSSO,
                PortalId = PortalId,
                Username = Username
            };
            if (!IsSSO)
            {
                // The UI language is passed with the credentials. The result is matched with two
                // async lambdas, and both are awaited through Match.
                var transactionResult = await _userService.UserSignInWithServerAuth(account, Password, CancellationTokenSource?.Token ?? CancellationToken.None, Localization.Localization.UILanguage);
                await transactionResult.Match(async result =>
                {
                    // A temporary password leads to the password change page, after branding is
                    // loaded. Otherwise the app goes to the root page.
                    if (result.isTemporary)
                    {
                        await _brandingManager.LoadLastAppliedAsync();
                        _mainNavigationService.NavigateTo<IPasswordChangePage>();
                    }
                    else
                    {
                        _mainNavigationService.NavigateTo<IRootPage>();
                    }
                }, async result =>
                {
                    // Shows the service's message and marks the portal or login/password field
                    // red, according to the error kind. The button is re-armed after the Match
                    // regardless.
                    ErrorMessageVisibility = true;
                    LoginButtonEnabled = false;
                    LoginInProgress = false;
                    ErrorMessage = result.ErrorMessage;
                    IsPortalIdError = result.Error == TelvoLia.SDK.DTO.AuthError.PortalId;
                    IsLoginPasswordError = result.Error == TelvoLia.SDK.DTO.AuthError.LoginPassword;
                });
            }
            else
            {
                // The SSO path only checks that the portal is valid. No sign-in happens here; it
                // navigates to the SSO page or shows the invalid-portal error.
                var valid = await _userService.CheckPortalValidAsync(ServerUrl, PortalId);
                if (valid)
                {
                    _mainNavigationService.NavigateTo<ISSOLoginPage>();
                }
                else
                {
                    ShowErrorDialog(InvalidPortalErrorMessage);
                }
            }
            // Runs for every attempt that got past the block-list and connectivity checks,
            // whatever the outcome. The user info event is published even after a failed sign-in.
            LoginButtonEnabled = true;
            LoginInProgress = false;
            EventBus.Publish(new CurrentUserInfoUpdated(new(account.ServerUrl, account.Username, account.PortalId)));
        }
    }
}
