/*
 * Backs the main window. Two commands plus the activation and load hooks publish events on the
 * bus, and OnLoaded navigates to the login page only once. Window size and state are written as
 * one JSON line to an isolated storage file for the user and assembly, then read back on restore,
 * where values outside sane ranges are rejected. Storage errors are logged and never thrown, so a
 * failed restore yields None.
 */
using LanguageExt;
using Serilog;
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Input;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Login;
using TelvoLia.SDK.UI.Commands;
using TelvoLia.SDK.DTO;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.ViewModels
{
    public class MainViewModel : AbstractViewModel, IMainViewModel
    {
        private bool _isLoaded;
        private readonly IMainNavigationService _mainNavigationService;

        public MainViewModel(IEventBus eventBus, ILogger logger, IMainNavigationService mainNavigationService) : base(eventBus)
        {
            Logger = logger;
            _mainNavigationService = mainNavigationService;

            SelectAllCommand = new ActionCommand<IMainViewModel>(() =>
            {
                EventBus.Publish(new SelectAllTasksRequested());
            }, Some((IMainViewModel)this), UICommands.TasksSelectAll);

            ClearSelectionCommand = new ActionCommand<IMainViewModel>(() =>
            {
                EventBus.Publish(new ClearTasksSelectionRequested());
            }, Some((IMainViewModel)this), UICommands.ClearSelection);

            EventBus.Subscribe<AppStateChanged>(OnAppStateChanged);
        }

        public ICommand SelectAllCommand { get; }

        public ICommand ClearSelectionCommand { get; }

        private void OnAppStateChanged(AppStateChanged @event)
        {
            Logger.Verbose($"App state changed {@event.PreviousState} => {@event.NewState}");
        }


        /// <summary>
        /// Publishes MainWindowActivated on every activation and keeps no state.
        /// </summary>
        public void OnActivated()
        {
            EventBus.Publish(new MainWindowActivated());
        }

         /// <summary>
         /// FileMode.Create overwrites any earlier file, so only the last saved size and state
         /// remain.
         /// </summary>
         public void SaveWindowPositionAndState(double width, double height, WindowState windowState)
        {
            try
            {
                IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForAssembly();

                using (var stream = new IsolatedStorageFileStream("MainWindowPosition.txt", FileMode.Create, isoStore))
                {
                    using (var stWriter = new StreamWriter(stream))
                    {
                        // A minimized window is saved as Normal so that restoring it does not
                        // reopen the window minimized.
                        var sizeAndState = new WindowSizeAndState 
                            { Width = width, Height = height, State = windowState == WindowState.Minimized ? WindowState.Normal : windowState };
                        var sizeAndStateStr =
                            Newtonsoft.Json.JsonConvert.SerializeObject(sizeAndState);
                        stWriter.WriteLine(sizeAndStateStr);
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Error(exc.Message, exc);
            }
        }


        public Option<(double width, double height, WindowState WindowState)> RestoreWindowPositionAndState()
        {
            try
            {
                IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForAssembly();

                // FileMode.Open throws when nothing has been saved yet, and the catch below turns
                // that into None.
                using (var stream = new IsolatedStorageFileStream("MainWindowPosition.txt", FileMode.Open, isoStore))
                {
                    using (var stRead = new StreamReader(stream))
                    {
                        // Only the first line is read, matching the single line the save method
                        // writes.
                        var sizeAndStateStr = stRead.ReadLine();
                        var sizeAndState = Newtonsoft.Json.JsonConvert.DeserializeObject<WindowSizeAndState>(sizeAndStateStr)!;
                        if (!ValidateWindowProps(sizeAndState))
                        {
                            return None;
                        }
                        return Some((sizeAndState.Width, sizeAndState.Height, sizeAndState.State));
                    }
                }
            }
            catch (Exception exc)
            {
                // A missing, unreadable or malformed file is logged and reported as None instead
                // of failing startup code.
                Logger.Error(exc.Message, exc);
                return None;
            }
        }

        /// <summary>
        /// Accepts a width above 0 up to 19200 inclusive (2.5 × 7680) and a height above 0 but
        /// below 10800 (2.5 × 4320). So 1280 by 10800 is rejected and 19200 by 800 is accepted. The
        /// state check rejects numeric values outside the three WindowState members, which JSON can
        /// carry into the enum.
        /// </summary>
        private static bool ValidateWindowProps(WindowSizeAndState sizeAndState)
        {
            // Assume sane window defaults
            // Width > 0
            if (sizeAndState.Width <= 0)
                return false;
            // Height > 0
            if (sizeAndState.Height <= 0)
                return false;
            // Width <= 2.5 x 8K
            if (sizeAndState.Width > 7680 * 2.5)
                return false;
            // Height < 2.5 x 4K
            if (sizeAndState.Height >= 4320 * 2.5)
                return false;
            // State is not hidden
            if (!sizeAndState.State.In(WindowState.Normal, WindowState.Maximized, WindowState.Minimized))
                return false;
            return true;
        }

        public void OnLoaded()
        {
            // The flag turns repeated Loaded events into no-ops, so navigation and the deep-link
            // event happen once per instance.
            if (_isLoaded) return;
            _isLoaded = true;
            _mainNavigationService.NavigateTo<ILoginPage>();
            EventBus.Publish(new DeepLinkReceiverStateChangeRequested(false));
        }
    }
}
