/*
 * View model for changing the server URL. The URL is accepted only after the user service returns
 * the server's auth settings. A URL counts as valid when it is a well-formed absolute URI. Done is
 * enabled while the URL is valid and no check is pending, meaning ServerCheckCancellationSource is
 * null. The change command creates a token source, which disables Done, and runs the lookup on the
 * thread pool. Success passes the URL and a SAML flag to the callback from the parameters, then
 * navigates back. A failure not caused by cancellation clears the source, logs and shows an error.
 * Cancel cancels a pending check and goes back.
 */
using LanguageExt;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO;
using static TelvoLia.SDK.DTO.Constants;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.UI.Login;
using TelvoLia.SDK.UI.Commands;

namespace TelvoLia.SDK.UI.ViewModels.Login
{
    public class ServerChangeModel : ContextlessViewModelBase, IServerChangeViewModel
    {
        private string? _serverUrl;
        private readonly IMainNavigationService _mainNavigationService;
        private readonly IUserService _userService;

        private static string? ErrorMessage => ResourceHandler.GetResource<string>("ServerChange.ErrorMessage");

        public ServerChangeModel(IEventBus eventBus, IMainNavigationService mainNavigationService, IUserService userService,
            ILogger logger, ServerChangeParams parameters, ILifetimeScope lifetimeScope)
            : base(eventBus, logger, lifetimeScope)
        {
            _mainNavigationService = mainNavigationService;
            _userService = userService;

            ServerChangeCommand = new RelayCommand<IServerChangeViewModel>(
                TryChangeServer(parameters.ChangeServerUrl), this, UICommands.ServerChange);

            CancelServerChangeCommand = new RelayCommand<IServerChangeViewModel>(
                CancelServerChange(), this, UICommands.CancelServerChange);

            ServerUrl = parameters.ServerUrl;
        }

        protected override ILogger CreateLogger(ILogger parrentLogger) => parrentLogger;

        public string? ServerUrl
        {
            get => _serverUrl;
            set
            {
                _serverUrl = value;
                OnPropertyChanged(nameof(ServerUrl));
                OnPropertyChanged(nameof(ShowIncorrectServerUrlMessage));
                OnPropertyChanged(nameof(IsServerUrlValid));
                // Three derived properties are computed from ServerUrl, so all are re-notified
                // with it.
                OnPropertyChanged(nameof(DoneButtonEnabled));
            }
        }

        public bool ShowIncorrectServerUrlMessage => !string.IsNullOrEmpty(ServerUrl) && !IsServerUrlValid;

        public bool IsServerUrlValid => Uri.IsWellFormedUriString(ServerUrl, UriKind.Absolute);
        /// <summary>
        /// A non-null source means a check is running, so Done stays disabled until the check
        /// fails.
        /// </summary>
        public bool DoneButtonEnabled => IsServerUrlValid && ServerCheckCancellationSource == null;

        public ICommand ServerChangeCommand { get; }

        public ICommand CancelServerChangeCommand { get; }

        /// <summary>
        /// Shared by both commands. The change command sets it, cancel calls Cancel on it, and only
        /// a non-cancelled failure resets it to null.
        /// </summary>
        public CancellationTokenSource? ServerCheckCancellationSource {  get; set; }

        private Action<IServerChangeViewModel> CancelServerChange() => (viewModel) =>
        {
            if (viewModel is not null)
            {
                // With no pending check this is a no-op, and the command just navigates back.
                viewModel.ServerCheckCancellationSource?.Cancel();
                _mainNavigationService.GoBack();
            }
        };

        private Action<IServerChangeViewModel> TryChangeServer(Action<string, bool> changeServerUrl) => (viewModel) =>
        {
            if (viewModel is not null)
            {
                viewModel.ServerCheckCancellationSource = new CancellationTokenSource();
                // The source is an auto-property with no notification, so DoneButtonEnabled is
                // raised here by hand.
                viewModel.OnPropertyChanged(nameof(DoneButtonEnabled));

                // The discarded Task.Run lets the command return at once. The first Match branch
                // receives the auth settings, and the second receives the failure value `a`.
                _ = Task.Run(async () => (await _userService.GetServerAuthSettings(viewModel.ServerUrl,
                    viewModel.ServerCheckCancellationSource.Token)).Match(_ =>
                    ContextlessViewModelBase.UIInvokeS(() =>
                    {
                        // The flag is true only when the server reports AuthType.SAML. The
                        // callback and navigation run through UIInvokeS.
                        changeServerUrl?.Invoke(viewModel.ServerUrl, _.Type == AuthType.SAML);
                        _mainNavigationService.GoBack();
                    }), a =>
                    {
                        // A failure after Cancel is ignored, since the cancel command has already
                        // navigated back.
                        if (!viewModel.ServerCheckCancellationSource.IsCancellationRequested)
                        {
                            viewModel.ServerCheckCancellationSource = null;
                            viewModel.OnPropertyChanged(nameof(DoneButtonEnabled));
                            // ErrorMessage is looked up again here, once for the log and once for
                            // the dialog.
                            Logger.Error($"{ErrorMessage}: {a}");
                            viewModel.ShowErrorDialog(ErrorMessage);
                        }
                    }));
            }
        };
    }
}
