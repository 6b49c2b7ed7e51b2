/*
 * The main application window, which hosts a navigation frame and a browser control. It hands its
 * closing, activation and load events to an attached view model. It also offers helpers, run on
 * the UI thread, to bring itself to the front and to close every other open window. The
 * constructor publishes the window through the static Instance and starts browser setup.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using MahApps.Metro.Controls;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.UI.Extensions;
using LanguageExt;
using LanguageExt.Common;
using Microsoft.Web.WebView2.Wpf;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : MetroWindow, IMainWindow
{
    /// <summary>
    /// Assigned from outside after construction. The Closing, Activated and Loaded handlers use it
    /// without a null check, so it must be set before any of those events fire.
    /// </summary>
    public IMainViewModel? ViewModel { get; set; }

    /// <summary>
    /// Set in the constructor, so it refers to the most recently constructed MainWindow.
    /// </summary>
    public static MainWindow? Instance { get; private set; }

    public NavigationService NavigationService => RootFrame.NavigationService;

    public MainWindow()
    {
        InitializeComponent();
        Instance = this;
        // The returned task is not awaited, so the constructor returns while browser
        // initialization may still be running.
        PreInitializeWebView();
    }

    public async Task PreInitializeWebView() => await browser.Initialize();

    /// <summary>
    /// RestoreBounds holds the normal-state size, so a maximized or minimized window still saves
    /// its restored width and height along with the current WindowState.
    /// </summary>
    private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        => ViewModel.SaveWindowPositionAndState(RestoreBounds.Width, RestoreBounds.Height, WindowState);

    private void MainWindow_Activated(object sender, EventArgs e) => ViewModel.OnActivated();

    private void MainWindow_Loaded(object sender, RoutedEventArgs e) => ViewModel.OnLoaded();

    public void BringToUserView()
    {
        // Dispatcher.Invoke runs the body synchronously on the UI thread, so callers on any thread
        // can use this, and they block until it completes.
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Restoring first means the window is on screen again, not left minimized, when
            // Activate runs.
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Activate();
        });
    }

    public void CloseAllDialogs()
    {
        // Filter and Iter are LanguageExt's filter and for-each. The comparison is against
        // Application.Current.MainWindow rather than this instance, so that window is the only one
        // kept open.
        Application.Current.Dispatcher.Invoke(()
            => Application.Current.Windows
                              .Cast<Window>()
                              .Filter(a => !ReferenceEquals(a, Application.Current.MainWindow))
                              .Iter(a => a.Close()));
    }
}
