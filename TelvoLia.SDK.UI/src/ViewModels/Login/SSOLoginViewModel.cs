/*
 * View model for an SSO sign-in page. It shows a spinner until the first frame has loaded. It
 * subscribes to two event-bus events. SSOLoginFrameLoaded runs ProcessToken, which puts the token
 * on the account, refreshes the username, signs in with SAML and then navigates to the root page.
 * A failed sign-in publishes SSOLoginErrorDialogRequested. Its handler shows a warning dialog with
 * the username and a callback that runs GoBackCommand.
 */
using LanguageExt;
using Serilog;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using static TelvoLia.SDK.DTO.Constants;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Login;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.UI.Localization;

namespace TelvoLia.SDK.UI.ViewModels.Login
{
    public class SSOLoginViewModel : ContextlessViewModelBase, ISSOLoginViewModel
    {
        private bool _firstFrameLoaded;
        private bool _spinnerVisible;
        private Uri? _ssoLoginUrl;
        private readonly DTO.Entities.Account? _account;
        private readonly IMainNavigationService _mainNavigationService;
        private readonly IUserService _userService;

        public SSOLoginViewModel(IEventBus eventBus, IMainNavigationService mainNavigationService,
            IUserService userService, ILogger logger, SSOLoginParams parameters, ILifetimeScope lifetimeScope)
            : base(eventBus, logger, lifetimeScope)
        {
            _mainNavigationService = mainNavigationService;
            _userService = userService;

            _account = parameters.Account;
            AdditionalLoggingRequiered = parameters.AdditionalLoggingRequired;
            // Uri(string) throws for a null, relative or malformed URL, so construction fails for
            // such parameters.
            SSOLoginUrl = new Uri(parameters.SSOLoginUrl);

            GoBackCommand = new ActionCommand<ISSOLoginViewModel>(() =>
                _mainNavigationService.GoBack(), this, UICommands.SSOLoginGoBack);

            // _firstFrameLoaded is already false, so this does not touch the spinner. The spinner
            // is then turned on explicitly.
            FirstFrameLoaded = false;
            SpinnerVisible = true;

            // The second Subscribe is chained on the result of the first. The warning's callback
            // executes GoBackCommand with this instance.
            EventBus.Subscribe<SSOLoginFrameLoaded>(ProcessToken).Subscribe<SSOLoginErrorDialogRequested>(@event =>
                ShowWarningDialog(string.Format(GetResource("Login.SSOLoginErrorDialogMessage"), @event.Username),
                    GetResource("Login.SSOLoginErrorDialogTitle"), () => GoBackCommand.Execute(this)));
        }

        public bool SpinnerVisible
        {
            get => _spinnerVisible;
            set
            {
                _spinnerVisible = value;
                OnPropertyChanged(nameof(SpinnerVisible));
            }
        }

        public ICommand GoBackCommand { get; }

        public Uri? SSOLoginUrl
        {
            get => _ssoLoginUrl;
            set
            {
                _ssoLoginUrl = value;
                OnPropertyChanged(nameof(SSOLoginUrl));
            }
        }

        public bool FirstFrameLoaded
        {
            get => _firstFrameLoaded;
            set
            {
                // Only a false-to-true change hides the spinner. Setting true twice hides it once,
                // and setting false never shows it again. ProcessToken turns it back on
                // separately.
                if (!FirstFrameLoaded && value)
                {
                    SpinnerVisible = false;
                }

                _firstFrameLoaded = value;
                OnPropertyChanged(nameof(FirstFrameLoaded));
            }
        }

        public bool AdditionalLoggingRequiered { get; }

        public bool DevToolsVisible => FeatureConfig.DevTools;

        /// <summary>
        /// Also assigns Logger, which ProcessToken uses when the sign-in throws.
        /// </summary>
        protected override ILogger CreateLogger(ILogger parentLogger) => Logger = parentLogger;

        private async Task ProcessToken(SSOLoginFrameLoaded @event)
        {
            // Shown again while the token is exchanged. On success the spinner stays on and the
            // page navigates away.
            SpinnerVisible = true;

            // The token must be set first, because both service calls below receive this same
            // account object.
            _account.AccessToken = @event.Token;
            
            // The username changes only when the lookup returns a value. Otherwise the parameter's
            // username stays and is what the error dialog shows.
            await _userService.GetUserLogin(_account).IfSomeAsync(login => _account.Username = login);
            try
            {
                // Any exception from the sign-in counts as failure.
                var userContext = await _userService.UserSignInWithSAML(_account, new(), Localization.Localization.UILanguage);
            }
            catch (Exception ex)
            {
                // A failed sign-in shows the error dialog, which leads back, instead of the root page.
                Logger.Error(ex, "SAML sign-in failed");
                EventBus.Publish(new SSOLoginErrorDialogRequested(_account.Username));
                return;
            }

            // Reached only when the sign-in did not throw. Navigation goes through UIInvoke.
            UIInvoke(() => _mainNavigationService.NavigateTo<IRootPage>());
        }
    }
}
