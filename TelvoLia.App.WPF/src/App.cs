/*
 * Starts the WPF desktop client. On Startup it may wipe the app data folder, then turns
 * command-line options, merged with stored launch options, into startup parameters. It then either
 * hands a deep link to an already running instance and quits, or builds the Autofac container and
 * shows the main window. Option callbacks write static fields that ProcessAppStartupParameters
 * reads afterwards, so parsing must finish before the parameters are built. Handlers subscribed to
 * the shared event bus close dialogs, track the current user, close the app and switch language,
 * while unhandled exceptions are logged and sent to App Center.
 */
using Autofac;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Threading;
using LanguageExt;
using LanguageExt.Common;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Microsoft.Win32;
using Mono.Options;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.File;
using TelvoLia.Common;
using TelvoLia.Common.EventBus;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.Core.Services.DeepLinks;
using TelvoLia.SDK.DAL;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.UI;
using TelvoLia.SDK.UI.Converters;
using TelvoLia.SDK.UI.Localization;
using TelvoLia.SDK.UI.Services;
using TelvoLia.SDK.Synchronization;
using static LanguageExt.Prelude;

namespace TelvoLia.App.WPF
{
	public partial class App : Application
	{
		/// <summary>
		/// Each prefill value stays None unless its command-line switch was given; a Some overrides
		/// the matching field of the stored launch options.
		/// </summary>
		private static Option<string> _serverName = None;
		private static Option<bool> _IsSSO = None;
		private static Option<long> _portalId = None;
		private static Option<string> _username = None;
		private OptionSet Options { get; set; }
		private static readonly IEventBus _eventBus = new SimpleEventBus();
		private static ICommonDialogService _dialogService;
		/// <summary>
		/// Set from CurrentUserInfoUpdated events and None until the first one arrives, in which
		/// case crash reports carry only the system user name.
		/// </summary>
		private Option<CurrentUserInfo> _currentUserInfo;
		private static LogEventLevel _logLevel;
		private static bool _additionalLogging = false;
		private static bool _logRequestBody;
		private Option<LaunchOptions> _launchOptions;
		/// <summary>
		/// Some only when --deeplink had a non-empty value; it is either forwarded to the running
		/// instance or passed on in the startup parameters.
		/// </summary>
		private static Option<string> _deepLink;
		/// <summary>
		/// Built once during startup; the crash handlers and GetAttachments resolve services from
		/// it, so they rely on it already existing.
		/// </summary>
		private static IContainer Container { get; set; }

		public App()
		{
			Startup += async (_, args) =>
			{
				// Erasing only when no other instance is running keeps a live process from losing
				// its data, and the flag is cleared after the delete so the erase happens once.
				if (!WinApiImports.ProcessAlreadyRunning() && WinApiImports.NeedToEraseUserData())
				{
					EraseUserData();
					WinApiImports.ClearUserDataEraseFlag();
				}
				
				// Created before option parsing because error and help dialogs are requested
				// through the event bus it listens on.
				_dialogService = new CommonDialogService(_eventBus, new ResourceHandler(), Current.Dispatcher.Invoke);
				try
				{					
					// A None from parsing, when arguments were unrecognized, means the lambda
					// never runs and nothing is built; the error dialog's OK shuts the app down.
					await ProcessAppStartupParameters(args)
						.IfSomeAsync(async parameters =>
						{
							// A second instance forwards its deep link to the primary over a named
							// pipe and exits before it builds the container or resolves a main window.
							if (WinApiImports.ProcessAlreadyRunning())
							{
								// send data to primary, exiting
								await _deepLink
									.IfSomeAsync(async deepLink => await PassDeepLinkToAlreadyRunningProcess(deepLink));

								Current.Shutdown();
								return;
							}

							// The languages are the App's resource entries, named by their cultures.
							SDK.UI.Localization.Localization.Languages = global::TelvoLia.App.WPF.Properties.Resources.ResourceManager
								.GetResourceSet(CultureInfo.InvariantCulture, true, true).Cast<DictionaryEntry>()
								.Map(entry => CultureInfo.GetCultureInfo((string)entry.Key))
								.Map(culture => new Language(culture.Name, culture.NativeName, culture.EnglishName, culture.Name == "en", culture.TextInfo.IsRightToLeft))
								.ToList();
							// Needs the parsed parameters and the languages set above;
							// TryCheckForAppUpdate is passed in as the update callback.
							Container = AppStartup.BuildContainer(_eventBus, _dialogService, parameters, TryCheckForAppUpdate, Current.Dispatcher.Invoke);
							
							var _crashTrackingInitTask = InitializeAppCenter();
							Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
							
							_eventBus.Subscribe<ForcedDialogsCloseRequested>(CloseForcedDialogs)
								.Subscribe<CurrentUserInfoUpdated>(CurrentUserInfoUpdated)
								.Subscribe<AppCloseRequested>(AppCloseRequested);
							
							// Remove default shortcut Alt+Left and Alt+Right for back and forward browsing
							NavigationCommands.BrowseBack.InputGestures.Clear();
							NavigationCommands.BrowseForward.InputGestures.Clear();

							_logLevel = LogEventLevel.Fatal;

							_eventBus.Subscribe<LanguageChanging>(SwitchLanguage)
								.Subscribe<TabsCustomNameUpdated>(ConverterLogic.OnTabsCustomNameUpdated);

							// Resolved from the container so it gets its dependencies, and
							// assigned to MainWindow so CloseForcedDialogs and AppCloseRequested
							// can reach it.
							MainWindow = Container.Resolve<MainWindow>();
							// The notification service reads the main window, so it is created once the window exists.
							Container.Resolve<INotificationService>();

							// Queued on the dispatcher to run after the current work rather than
							// shown inline.
							_ = Dispatcher.InvokeAsync(ShowMainWindow);
						});
				}
				catch (OptionException e)
				{
					// Handle option exception for wrong/unrecognized arguments
					ShowErrorDialog($"An error occured: {e.Message} Try `{Process.GetCurrentProcess().ProcessName}.exe --help' for more information.",
						() => Current.Shutdown());
				}
			};
			// On each exit the close time is stored as ticks in a QWord registry value.
			Exit += (sender, args) =>
			{
				using var key = OpenCreateKey();
				key.SetValue("AppCloseTime", DateTime.Now.Ticks, RegistryValueKind.QWord);
			};
		}

		/// <summary>
		/// Checks only when automatic checks are enabled and the OS major version is at least the
		/// oldest supported one; any exception from the check is swallowed and never reaches the
		/// caller.
		/// </summary>
		private async static Task TryCheckForAppUpdate(IAppUpdater updater)
		{
			try
			{
				if (WinApiImports.AutomaticallyCheckForAppUpdates() && Environment.OSVersion.Version.Major >= Constants.OLDEST_SUPPORTED_OS_MAJOR_VERSION)
				{
					await updater.CheckForNewVersion();
				}
			}
			catch
			{
				
			}
		}

		/// <summary>
		/// Deletes the whole app root folder recursively and does nothing when the folder does not
		/// exist.
		/// </summary>
		private void EraseUserData()
		{
			if (Directory.Exists(Constants.AppRoot))
			{
				Directory.Delete(Constants.AppRoot, true);
			}
		}

		/// <summary>
		/// Parse runs the option callbacks that fill the static fields, and the result is merged
		/// with stored launch options. For example, stored options with a server plus --user=bob
		/// give the stored server with User set to bob. Returns None after showing a dialog when
		/// any argument is unrecognized.
		/// </summary>
		private Option<AppStartupParameters> ProcessAppStartupParameters(StartupEventArgs args)
		{
			Options = CreateOptions();
			_launchOptions = WinApiImports.GetLaunchOptions();

			_launchOptions.IfSome(_ => { WinApiImports.CleanLaunchOptions(); });

			List<string> unrecognizedOptions = Options.Parse(args.Args);

			if (unrecognizedOptions.Any())
			{
				ShowUnrecognizedCommandLineArgsDialog(unrecognizedOptions);
				return None;
			}

			// Only when at least one prefill switch was given; otherwise the stored options pass
			// through unchanged, or stay None.
			if (_serverName.IsSome || _IsSSO.IsSome || _portalId.IsSome || _username.IsSome)
			{
				_launchOptions.Match(
					options =>
					{
						_serverName.IfSome(val => { options.ServerName = val; });
						_IsSSO.IfSome(val => { options.IsSSO = val; });
						_portalId.IfSome(val => { options.PortalId = val; });
						_username.IfSome(val => { options.User = val; });
					},
					() =>
					{
						// With no stored options, new ones are built from the switches, and fields
						// whose switch was absent stay None.
						_launchOptions = new LaunchOptions()
						{
							ServerName = _serverName,
							IsSSO = _IsSSO,
							PortalId = _portalId,
							User = _username
						};
					});
			}

			// The fields are read here, after Parse has already run their callbacks.
			return new AppStartupParameters(_logLevel, _additionalLogging, _logRequestBody, _launchOptions,
				new FeatureConfig().DevTools) {DeepLink = _deepLink};
		}

		/// <summary>
		/// Prototypes ending in = take a value, and typed callbacks let Mono.Options convert the
		/// text to LogEventLevel, AuthType or long. A value that cannot be converted raises the
		/// OptionException caught in Startup.
		/// </summary>
		private OptionSet CreateOptions()
		{
			// For logBody, v is non-null when the flag is present, so request-body logging needs
			// both the flag and DevTools.
			var options = new OptionSet
			{
				{ "loglevel=", "Verbose, Debug, Information, Warning, Error, Fatal",
					(LogEventLevel v) => _logLevel = v
				},
				{ "logBody", "Log request and response body",
					v => _logRequestBody = new FeatureConfig().DevTools & v != null
				},
				{ "help", "Show this message and exit",
					v =>
					{
						using var _ = new StringWriter();
						var stringBuilder = new StringBuilder();
						// Builds the help text with one line per option, skipping the option with
						// this prototype, and shows it in a dialog whose OK shuts the app down.
						foreach (var s in Options.Filter(p => p.Prototype != "8BE01671F72B0219F929E4B0192089FA"))
						{
							stringBuilder.Append($"--{s.Prototype} {s.Description}{Environment.NewLine}");
						}

						ShowErrorDialog(stringBuilder.ToString(), () => Current.Shutdown());
					}
				},
				{ "51bb5dd4d64854c56707ac9b46bcc676527f714151cbee0abaac1b1dda7356e5", string.Empty,
					v => _additionalLogging = true},
				{ "deeplink=", "Open deep link", v => _deepLink = v.IsNullOrEmpty() ? None : v },
				
				{"auth_type=", "Prefill server auth type" , (AuthType v) => _IsSSO = v == AuthType.SAML},
				{"server=", "Prefill server url", v => _serverName = v},
				{"portalid=", "Prefill portal Id", (long v) => _portalId = v},
				{"user=", "Prefill username", v => _username = v},
			};
			return options;
		}

		/// <summary>
		/// Both handlers are attached before App Center starts and resolve the logger from
		/// Container. The method does no asynchronous work and returns an already completed task.
		/// </summary>
		private Task InitializeAppCenter()
		{
			AppDomain.CurrentDomain.UnhandledException += (_, args) =>
			{
				var e = args.ExceptionObject as Exception;
				Container.Resolve<ILogger>().Fatal(e, string.Empty);
				Crashes.TrackError(e, GetProperties(), GetAttachments());
			};
			Application.Current.DispatcherUnhandledException += (_, args) =>
			{
				Container.Resolve<ILogger>().Fatal(args.Exception, string.Empty);
				Crashes.TrackError(args.Exception, GetProperties(), GetAttachments());
			};

			AppCenter.Start("APP_CENTER_SECRET", typeof(Analytics), typeof(Crashes));
			Crashes.FailedToSendErrorReport += (_, args) =>
			{
				Console.WriteLine(args.Exception.ToString());
			};
			
			return Task.CompletedTask;
		}

		private async Task PassDeepLinkToAlreadyRunningProcess(string deepLink)
		{
			// Connects to the named pipe of the primary instance; a connection failure is written
			// to the Windows event log instead of being thrown.
			var streamOrException = await new NamedPipeDeepLinkClientStreamProvider().ProvideConnectedClientStream();
			streamOrException.Match(
				stream =>
				{
					// Closing the writer flushes the single line before the stream is released.
					using var writer = new StreamWriter(stream);
					writer.WriteLine(deepLink);
					writer.Close();
					return 0;
				},
				exception =>
				{
					EventLog.WriteEntry("FORM OpX offline client", $"An exception occured during deep-link execution: {exception.Message}");
					return 0;
				});
		}

		private void ShowUnrecognizedCommandLineArgsDialog(IEnumerable<string> unrecognizedArgs)
		{
			var stringBuilder = new StringBuilder();
			// Adds the plural suffix only for more than one argument, so two arguments give
			// "parameters:" followed by each argument on its own line.
			stringBuilder.AppendLine($"Unrecognized command line parameter{(unrecognizedArgs.Count() > 1 ? "s" : string.Empty)}:");
			stringBuilder.Append(string.Join(Environment.NewLine, unrecognizedArgs.Map(a => a)));
			
			ShowErrorDialog(stringBuilder.ToString(), () => Current.Shutdown());
		}

		private void ShowErrorDialog(string message, Action okAction)
		{
			_eventBus.Publish(new ErrorDialogRequested(message, okAction));
		}

		/// <summary>
		/// Restores a minimized main window, then closes every other open window on the UI thread.
		/// </summary>
		private void CloseForcedDialogs(ForcedDialogsCloseRequested @event)
		{
			Dispatcher.Invoke(() =>
			{
				if (MainWindow.WindowState == WindowState.Minimized)
					MainWindow.WindowState = WindowState.Normal;

				// Filters by exact type, so only windows whose type is exactly MainWindow stay
				// open.
				Windows.Cast<Window>()
					.Filter(window =>
					{
						return window.GetType() != typeof(MainWindow);
					})
					.Iter(window =>
					{
						Dispatcher.Invoke(() => window.Close());
					});
			});
		}

		private void CurrentUserInfoUpdated(CurrentUserInfoUpdated @event)
		{
			_currentUserInfo = @event.UserInfo;
		}

		private void AppCloseRequested(AppCloseRequested @event)
		{
			// Dispatcher.Invoke lets this handler close the main window from any thread.
			Dispatcher.Invoke(() => { Current.MainWindow.Close(); });
		}

		private async Task HandleDeepLink(string deepLink)
		{
			await PassDeepLinkToAlreadyRunningProcess(deepLink);
		}

		/// <summary>
		/// Sets the UI language, reloads localized resources into the merged dictionaries, then
		/// publishes LanguageChanged so listeners react after the switch.
		/// </summary>
		private void SwitchLanguage(LanguageChanging language)
		{
			var uiCulture = language.LangId;
			SDK.UI.Localization.Localization.UILanguage = uiCulture;
			SDK.UI.Localization.Localization.SwitchLanguage(uiCulture, Resources.MergedDictionaries, global::TelvoLia.App.WPF.Properties.Resources.ResourceManager);
			_eventBus.Publish(new LanguageChanged(uiCulture));
		}

		/// <summary>
		/// Opens the settings key writable and creates it when absent; the caller disposes the
		/// returned key.
		/// </summary>
		internal static RegistryKey OpenCreateKey()
		{
			var key = Registry.CurrentUser.OpenSubKey("Software\\FORM.com", true);
			if (key == null)
			{
				return Registry.CurrentUser.CreateSubKey("Software\\FORM.com", true);
			}

			return key;
		}

		/// <summary>
		/// With a known user the crash properties add server URL, portal id and portal username;
		/// otherwise only the system user name is sent.
		/// </summary>
		private IDictionary<string, string> GetProperties()
		{
			return _currentUserInfo.Match(userInfo => new Dictionary<string, string>()
				{
					{"SystemUsername", Environment.UserName},
					{"ServerUrl", userInfo.ServerUrl},
					{"PortalId", userInfo.PortalId.ToString()},
					{"PortalUsername", userInfo.Username}
				},
				() => new Dictionary<string, string>()
				{
					{"SystemUsername", Environment.UserName}
				});
		}

		/// <summary>
		/// Attaches the last log text held by the sink as crash.log.
		/// </summary>
		private ErrorAttachmentLog[] GetAttachments()
		{
			var logHolderSink = Container.Resolve<CrashLogHolderSink>();
			return new[]
			{
				ErrorAttachmentLog.AttachmentWithText(logHolderSink.GetLastLog(), "crash.log")
			};
		}

		private void ShowMainWindow()
		{
			MainWindow.Show();
		}
		
	}
}
