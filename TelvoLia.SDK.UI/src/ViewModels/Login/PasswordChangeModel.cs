/*
 * View model for setting a new password. A change to either password field or to the in-progress
 * flag goes through InvalidateAll, so the derived flags are computed from the current fields
 * rather than stored. The save command sets RequestInProgress and awaits ChangePassword. If the
 * returned option holds an error message, it shows an error dialog. If the option is empty, it
 * shows the success dialog and navigates to the root page, then clears the flag. The cancel
 * command only navigates back.
 */
using LanguageExt;
using Serilog;
using System;
using System.Windows.Input;
using System.Windows.Media;
using TelvoLia.SDK.Core;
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
    public class PasswordChangeModel : ViewModelBase, IPasswordChangeViewModel
    {
        private string? _password;
        private string? _repeatedPassword;
        private bool _requestInProgress;
        private bool _isPasswordShowing;
        private readonly IMainNavigationService _mainNavigationService;

        /// <summary>
        /// Resolved once when the type is first used, not on every access like the resource
        /// properties in the other login models.
        /// </summary>
        private static string SuccessMessage = ResourceHandler.GetResource<string>("PasswordChange.SuccessMessage");

        public PasswordChangeModel(IEventBus eventBus, IUserService userService, IUserContext userContext,
            IMainNavigationService mainNavigationService, IBrandingManager brandingManager, ILogger logger)
            : base(eventBus, userContext, logger)
        {
            _mainNavigationService = mainNavigationService;

            Branding(brandingManager);

            SaveNewPasswordCommand = new RelayCommand<IPasswordChangeViewModel>(async (viewModel) =>
            {
                // This makes SaveNewPasswordCommandAvailable false, so the save cannot be started
                // again while the request is awaited.
                viewModel.RequestInProgress = true;
                // Without a CancellationTokenSource, `default` passes CancellationToken.None, so
                // the call cannot be cancelled.
                var result = await userService.ChangePassword(viewModel.Password,
                    CancellationTokenSource?.Token ?? default);

                // In Match, the first branch runs when the option holds an error text and the
                // second runs when it is empty, which is the success case.
                result.Match(errorMessage => ShowErrorDialog(errorMessage), () =>
                {
                    ShowSuccessDialog(SuccessMessage);
                    _mainNavigationService.NavigateTo<IRootPage>();
                });

                viewModel.RequestInProgress = false;
            }, this, UICommands.PasswordChangeSave);

            CancelCommand = new ActionCommand<IPasswordChangeViewModel>(() =>
                _mainNavigationService.GoBack(), this, UICommands.PasswordChangeCancel);
        }

        protected override ILogger CreateLogger(ILogger parrentLogger) => parrentLogger;

        public string? Password
        {
            get => _password;
            set
            {
                _password = value;
                // InvalidateAll is used because Password feeds three computed properties: save
                // availability, mismatch colour and the show-password toggle.
                InvalidateAll();
            }
        }

        public string? RepeatedPassword
        {
            get => _repeatedPassword;
            set
            {
                _repeatedPassword = value;
                InvalidateAll();
            }
        }

        public bool RequestInProgress
        {
            get => _requestInProgress;
            set
            {
                _requestInProgress = value;
                InvalidateAll();
            }
        }

        /// <summary>
        /// For example, "abc" and "abc" while idle gives true. Two empty fields give false, because
        /// an empty password is rejected even though both fields match.
        /// </summary>
        public bool SaveNewPasswordCommandAvailable =>
            !string.IsNullOrEmpty(Password) && Password == RepeatedPassword && !RequestInProgress;

        /// <summary>
        /// The comparison is ordinal, and two null fields compare equal, so untouched fields show
        /// white rather than red.
        /// </summary>
        public Brush PasswordMatchMessageForeground =>
            Password == RepeatedPassword ? Brushes.White : Brushes.Red;

        /// <summary>
        /// Stays enabled while the password is shown, so the user can still hide it after clearing
        /// the field.
        /// </summary>
        public bool IsShowPasswordEnabled => !string.IsNullOrEmpty(Password) || IsPasswordShowing;

        public bool IsPasswordShowing
        {
            get => _isPasswordShowing;
            set
            {
                _isPasswordShowing = value;
                // Only these two properties depend on the flag, so they are notified directly
                // instead of through InvalidateAll.
                OnPropertyChanged(nameof(IsPasswordShowing));
                OnPropertyChanged(nameof(IsShowPasswordEnabled));
            }
        }

        public ICommand SaveNewPasswordCommand { get; }

        public ICommand CancelCommand { get; }
    }
}
