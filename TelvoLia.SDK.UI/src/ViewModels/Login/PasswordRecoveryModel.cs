/*
 * View model that requests a temporary password for a server URL, portal id and username. These
 * fields start from the LoginContext passed in the parameters. Each of their setters, and
 * RequestInProgress, re-notifies SendTemporaryPasswordCommandEnabled. The send command hides the
 * error, marks the request in progress and awaits the user service. On success it shows a dialog,
 * writes the edited values back into that same LoginContext and navigates back. On failure it
 * shows the inline error. Cancel navigates back without touching the LoginContext.
 */
using LanguageExt;
using MahApps.Metro.Controls;
using Serilog;
using System;
using System.Net.Http;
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

namespace TelvoLia.SDK.UI.ViewModels.Login
{
    public class PasswordRecoveryModel : ContextlessViewModelBase, IPasswordRecoveryViewModel
    {
        private string? _serverUrl;
        private long _portalId;
        private string? _login;
        private bool _requestInProgress;
        private bool _errorMessageVisibility;
        private readonly IMainNavigationService _mainNavigationService;
        private readonly IUserService _userService;

        /// <summary>
        /// Expression-bodied, so the resource is looked up again on each access.
        /// </summary>
        private static string? SuccessMessage => ResourceHandler.GetResource<string>("PasswordRecovery.SuccessMessage");

        public static string? ErrorMessage => ResourceHandler.GetResource<string>("PasswordRecovery.ErrorMessage");

        public PasswordRecoveryModel(IEventBus eventBus, IMainNavigationService mainNavigationService,
            IBrandingManager brandingManager, IUserService userService, PasswordRecoveryParams parameters,
            ILogger logger, ILifetimeScope lifetimeScope) : base(eventBus, logger, lifetimeScope)
        {
            _mainNavigationService = mainNavigationService;
            _userService = userService;

            // RequestTemporaryPassword() is called once here, and the command keeps the returned
            // delegate.
            SendTemporaryPasswordCommand = new RelayCommand<IPasswordRecoveryViewModel>(
                RequestTemporaryPassword(), this, UICommands.SendTemporaryPassword);

            CancelCommand = new ActionCommand<IPasswordRecoveryViewModel>(() =>
            {
                _mainNavigationService.GoBack();
            }, this, UICommands.TemporaryPasswordCancel);

            // LoginContext is a class, because its properties are assigned through a get-only
            // property. Writes to it on success are therefore seen by whoever passed the
            // parameters in.
            LoginContext = parameters.LoginContext;
            ServerUrl = parameters.LoginContext.ServerUrl;
            PortalId = parameters.LoginContext.PortalId;
            Username = parameters.LoginContext.Username;
            // The error starts hidden and is shown only after a request returns false.
            ErrorMessageVisibility = false;

            Branding(brandingManager);
        }

        protected override ILogger CreateLogger(ILogger parrentLogger) => parrentLogger;

        public LoginContext LoginContext { get; }

        public string? ServerUrl
        {
            get => _serverUrl;
            set
            {
                _serverUrl = value;
                OnPropertyChanged(nameof(ServerUrl));
                OnPropertyChanged(nameof(SendTemporaryPasswordCommandEnabled));
            }
        }

        public long PortalId
        {
            get => _portalId;
            set
            {
                _portalId = value;
                OnPropertyChanged(nameof(PortalId));
                OnPropertyChanged(nameof(SendTemporaryPasswordCommandEnabled));
            }
        }

        public string? Username
        {
            get => _login;
            set
            {
                _login = value;
                OnPropertyChanged(nameof(Username));
                OnPropertyChanged(nameof(SendTemporaryPasswordCommandEnabled));
            }
        }

        public bool RequestInProgress
        {
            get => _requestInProgress;
            set
            {
                _requestInProgress = value;
                OnPropertyChanged(nameof(RequestInProgress));
                OnPropertyChanged(nameof(SendTemporaryPasswordCommandEnabled));
            }
        }

        public bool ErrorMessageVisibility
        {
            get => _errorMessageVisibility;
            set
            {
                _errorMessageVisibility = value;
                OnPropertyChanged(nameof(ErrorMessageVisibility));
            }
        }

        public bool SendTemporaryPasswordCommandEnabled =>
            !string.IsNullOrEmpty(ServerUrl) && !string.IsNullOrEmpty(this.Username) && PortalId > 0 && !RequestInProgress;

        public ICommand SendTemporaryPasswordCommand { get; }

        public ICommand CancelCommand { get; }

        /// <summary>
        /// The async lambda becomes an Action, which makes it async void. Execute therefore returns
        /// at the first await, and the rest runs as a continuation.
        /// </summary>
        private Action<IPasswordRecoveryViewModel> RequestTemporaryPassword() => async (viewModel) =>
        {
            // A null command parameter makes the command do nothing.
            if (viewModel is not null)
            {
                this.ErrorMessageVisibility = false;
                this.RequestInProgress = true;

                // The request values are read from the command parameter, while the flags, and the
                // values written back later, come from this instance.
                var success = await _userService.RequestTemporaryPassword(viewModel.ServerUrl,
                    viewModel.PortalId, viewModel.Username, CancellationTokenSource?.Token ?? default);

                if (success)
                {
                    ShowSuccessDialog(SuccessMessage);

                    // The LoginContext is written only after success, so a failed attempt leaves
                    // it unchanged.
                    LoginContext.ServerUrl = this.ServerUrl;
                    LoginContext.PortalId = this.PortalId;
                    LoginContext.Username = this.Username;

                    _mainNavigationService.GoBack();
                }
                else
                {
                    // Awaited through UIInvokeAsync so the error is set before the in-progress
                    // flag is cleared below.
                    await UIInvokeAsync(() => this.ErrorMessageVisibility = true);
                }

                // Runs after both branches and re-enables the send command.
                this.RequestInProgress = false;
            }
        };
    }
}
