/*
 * Wraps a WPF WebView2 control so callers can drive a page and plug in their own handlers for its
 * browser events. RegisterDependencies exposes a host object to page script, stores each callback
 * as an Option and attaches private handlers to the control's core, the main window and the
 * application. Each private handler forwards its event to the stored callback only while that
 * Option holds a value. UnregisterDependencies clears the callbacks, which turns the handlers into
 * no-ops without detaching them. Dispose detaches the handlers and removes the host object, then
 * after a delay disposes the control on the UI thread through uiInvoke.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using TelvoLia.Common.MimeTypes;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.Views.Dialogs;
using LanguageExt;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Serilog;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Voting;

/// <summary>
/// Primary constructor parameters are copied into fields below; uiInvoke is only used by Dispose to
/// run the control's disposal on whatever thread that delegate targets.
/// </summary>
public class WebEngine(
    IEventBus eventBus,
    WebView2 webView,
    ILogger logger,
    Action<Action> uiInvoke) : IWebEngine
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Roslynator", "RCS1213:Remove unused member declaration", Justification = "<Pending>")]
    private readonly IEventBus eventBus = eventBus;
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Roslynator", "RCS1213:Remove unused member declaration", Justification = "<Pending>")]
    private WebView2 webView = webView;
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Roslynator", "RCS1213:Remove unused member declaration", Justification = "<Pending>")]
    private readonly ILogger logger = logger;
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Roslynator", "RCS1213:Remove unused member declaration", Justification = "<Pending>")]
    private readonly Action<Action> uiInvoke = uiInvoke;
    /// <summary>
    /// Guards Dispose so that a second call does nothing.
    /// </summary>
    private bool _disposed;
    // Saved callbacks for proper unsubscription in Dispose
    private Option<Action<string>> _onNewWindowRequested = None;
    /// <summary>
    /// None means the matching private handler does nothing; each Option also tells Dispose which
    /// subscription to detach.
    /// </summary>
    private Option<Func<bool>> _onDownloadStarting = None;
    private Option<Func<string, bool>> _onNavigationStarting = None;
    private Option<Action> _onAlertScriptDialogOpening = None;
    private Option<Action> _onNavigationCompleted = None;
    private Option<Func<IWebViewRequest, Task<Option<IDownloadResult>>>> _onWebResourceRequested = None;
    private Option<Action<CancelEventArgs>> _onMainWindowClosing = None;
    private Option<Action> _onAppExit = None;
    /// <summary>
    /// Keeps a reference to the object handed to page script until Dispose removes it from the
    /// script side.
    /// </summary>
    private object? _hostObject = null;

    /// <summary>
    /// Setting Source on a WebView2 control starts a navigation to that address.
    /// </summary>
    public Uri? Uri
    {
        get => webView.Source;
        set => webView.Source = value;
    }

    public Task Initialize() => webView.Initialize();
    public Task<Option<string>> EvaluateScriptAsync(string jsCode) => webView.SafeEvaluateScriptAsync(jsCode);
    public Task<bool> ExecuteScriptAsync(string jsCode) => webView.SafeExecuteScriptAsync(jsCode);

    /// <summary>
    /// Needs webView.CoreWebView2 to exist already, since every subscription and
    /// AddHostObjectToScript go through it. Each call adds another subscription to every event, and
    /// Dispose removes one.
    /// </summary>
    public void RegisterDependencies(
        object hostObject,
        Action<string> onNewWindowRequested,
        Func<bool> onDownloadStarting,
        Func<string, bool> onNavigationStarting,
        Action onAlertScriptDialogOpening,
        Action onNavigationCompleted,
        Func<IWebViewRequest, Task<Option<IDownloadResult>>> onWebResourceRequested,
        Action<CancelEventArgs> onMainWindowClosing,
        Action onAppExit)
    {
        _hostObject = hostObject;
        // Page script reaches this object under the literal name given here, through the WebView2
        // host-objects API; Dispose removes it under the same name.
        webView.CoreWebView2.AddHostObjectToScript("_waSurvey", _hostObject); // this is single communiation opening for a host object

        // Subscribe to all events
        _onNewWindowRequested = onNewWindowRequested;
        // The control's event is only hooked when a callback is present.
        _onNewWindowRequested.IfSome(_ => webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested);

        _onDownloadStarting = onDownloadStarting;
        _onDownloadStarting.IfSome(_ => webView.CoreWebView2.DownloadStarting += OnDownloadStarting);

        _onNavigationStarting = onNavigationStarting;
        _onNavigationStarting.IfSome(_ => webView.CoreWebView2.NavigationStarting += OnNavigationStarting);

        _onAlertScriptDialogOpening = onAlertScriptDialogOpening;
        _onAlertScriptDialogOpening.IfSome(_ => webView.CoreWebView2.ScriptDialogOpening += OnScriptDialogOpening);

        _onNavigationCompleted = onNavigationCompleted;
        _onNavigationCompleted.IfSome(_ => webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted);

        // Hooked with no callback and no condition, so the context menu is always trimmed.
        webView.CoreWebView2.ContextMenuRequested += OnContextMenuRequested;

        _onWebResourceRequested = onWebResourceRequested;
        // WebView2 raises this event only for requests matching a filter registered with
        // AddWebResourceRequestedFilter; no filter is added in this class.
        _onWebResourceRequested.IfSome(_ => webView.CoreWebView2.WebResourceRequested += OnWebResourceRequested);

        _onMainWindowClosing = onMainWindowClosing;
        // Window closing and application exit are process-wide events, so their handlers keep this
        // instance reachable until Dispose detaches them.
        MainWindow.Instance.Closing += OnMainWindowClosing;

        _onAppExit = onAppExit;
        Application.Current.Exit += OnApplicationExit;
    }

    private void OnApplicationExit(object? sender, ExitEventArgs e) => _onAppExit.IfSome(action => action());
    /// <summary>
    /// The callback receives the CancelEventArgs itself, so it can set Cancel to keep the window
    /// open.
    /// </summary>
    private void OnMainWindowClosing(object? sender, CancelEventArgs e) => _onMainWindowClosing.IfSome(action => action(e));

    public void OpenDevTool()
    {
        webView.CoreWebView2.OpenDevToolsWindow();
    }

    public void Reload() => webView.Reload();

    public void Dispose()
    {
        if (!_disposed)
        {
            // Set before anything can throw, so a failed unsubscription still marks the instance
            // as disposed.
            _disposed = true;

            // Any exception here is only logged, and the delayed control disposal below is
            // scheduled regardless.
            try
            {
                // Unsubscribe event handlers using saved options
                _onNewWindowRequested.IfSome(_ => webView.CoreWebView2.NewWindowRequested -= OnNewWindowRequested);
                _onDownloadStarting.IfSome(_ => webView.CoreWebView2.DownloadStarting -= OnDownloadStarting);
                _onNavigationStarting.IfSome(_ => webView.CoreWebView2.NavigationStarting -= OnNavigationStarting);
                _onAlertScriptDialogOpening.IfSome(_ => webView.CoreWebView2.ScriptDialogOpening -= OnScriptDialogOpening);
                _onAlertScriptDialogOpening.IfSome(_ => webView.CoreWebView2.ScriptDialogOpening -= OnScriptDialogOpening);
                _onNavigationCompleted.IfSome(_ => webView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted);
                _onWebResourceRequested.IfSome(_ => webView.CoreWebView2.WebResourceRequested -= OnWebResourceRequested);
                _onMainWindowClosing.IfSome(_ => MainWindow.Instance.Closing -= OnMainWindowClosing);
                _onAppExit.IfSome(_ => Application.Current.Exit -= OnApplicationExit);
                webView.CoreWebView2.ContextMenuRequested -= OnContextMenuRequested;
                // After this, page script can no longer call into the host object.
                webView.CoreWebView2.RemoveHostObjectFromScript("_waSurvey");
            }
            catch (Exception ex)
            {
                logger.Error("An exception occured during webview disposal: " + ex.Message);
            }

            // UI Thread call doesn't support async call, so that it needs to dispatcher wrapper and it's generate lots of additional code navigate to isolate scope.
            Task.Run(async () =>
            {
                await Task.Delay(10000); // we need to give the browser reasonable time to stop the navigation
                // The control is disposed through uiInvoke because WPF controls belong to the
                // thread that created them; Dispose itself returns at once, before this runs.
                uiInvoke(() =>
                {
                    try
                    {
                        (webView as IDisposable)?.Dispose();
                        // Any member used after this point meets a null webView and throws.
                        webView = null!;
                    }
                    // reason for this try/ catch block is discussed here
                    // https://github.com/MicrosoftEdge/WebView2Feedback/issues/1668
                    // source: http://stackoverflow.com/a/19235794
                    catch (System.OperationCanceledException) { /* Ignore it */ }
                    catch (Exception ex) { logger.Error("An exception occured during webView disposal: " + ex.Message); }
                });
            });
        }
    }

    /// <summary>
    /// The deferral is held while the callback runs and completes when the lambda ends. Handled =
    /// true without setting NewWindow stops WebView2 from opening its own popup, so the callback
    /// decides what happens to the address.
    /// </summary>
    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs args)
        => _onNewWindowRequested.IfSome(action =>
        {
            using var _ = args.GetDeferral();
            action(args.Uri);
            args.Handled = true;
        });

    /// <summary>
    /// The callback's result becomes Handled; true suppresses the browser's default download UI,
    /// and the download itself is not cancelled here.
    /// </summary>
    private void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs args)
        => _onDownloadStarting.IfSome(function => args.Handled = function());

    /// <summary>
    /// A true result from the callback cancels navigation to that URI; false lets it proceed.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
        _onNavigationStarting.IfSome(function =>
        {
            if (function(args.Uri))
            {
                args.Cancel = true;
            }
        });
    } 

    private void OnScriptDialogOpening(object? sender, CoreWebView2ScriptDialogOpeningEventArgs args)
    {
        _onAlertScriptDialogOpening.IfSome(action =>
        {
            // For alerts and confirms, the deferral keeps the page's script dialog pending until
            // the host dialog closes; the OK and cancel callbacks complete it later, from the event
            // bus dialog. Other kinds are not shown, and their deferral completes at once.
            var deferral = args.GetDeferral();
            switch (args.Kind)
            {
                case CoreWebView2ScriptDialogKind.Alert:
                    // The callback runs only for alerts, just before the warning dialog is
                    // published.
                    action();
                    ShowWarningDialog(args.Message, args.DefaultText, () =>
                    {
                        args.Accept();
                        deferral.Complete();
                    });
                    break;
                case CoreWebView2ScriptDialogKind.Confirm:
                    // Cancel completes the deferral without Accept, so the page's confirm()
                    // returns false.
                    ShowOkCancelDialog(args.Message, args.DefaultText, () =>
                    {
                        args.Accept();
                        deferral.Complete();
                    }, () => deferral.Complete());
                    break;
                default:
                    // Prompt and beforeunload dialogs are completed without Accept, which the page
                    // treats as dismissed.
                    deferral.Complete();
                    break;
            }
        }); 
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        => _onNavigationCompleted.IfSome(action => action());

    /// <summary>
    /// The extension method on the menu item list decides which entries are removed before the menu
    /// shows.
    /// </summary>
    private void OnContextMenuRequested(object? sender, CoreWebView2ContextMenuRequestedEventArgs args)
        => args.MenuItems.RemoveUnnecessaryContextMenuItems();

    /// <summary>
    /// The deferral keeps the request pending across the await. Response must be assigned before
    /// the using block disposes it, because disposal completes the deferral and releases the
    /// request.
    /// </summary>
    private async void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        await _onWebResourceRequested.IfSomeAsync(async function =>
        {
            using var deferral = args.GetDeferral();
            var downloadResult = await function(args.Request.ToWebViewRequest());
            // Some builds a response from the download result, and None answers with a 404.
            downloadResult
                .Match(
                    result =>
                    {
                        try
                        {
                            var response = GetResponseByDownloadResult(result);
                            var uri = new Uri(args.Request.Uri);
                            // The extension is taken from the path only, so "/app/main.js?v=1"
                            // gives ".js".
                            var extension = System.IO.Path.GetExtension(uri.LocalPath);

                            // A MIME type carried by the result wins; otherwise it is guessed from
                            // the extension, and if the guess is empty no Content-Type header is
                            // added.
                            if (string.IsNullOrEmpty(result.MimeType))
                            {
                                // attempt to guess from file extension
                                var calculatedType = MimeTypeMap.GetMimeType(extension);
                                if (!string.IsNullOrEmpty(calculatedType))
                                {
                                    response.AddHeader("Content-Type", calculatedType);
                                }
                            }
                            else
                            {
                                response.AddHeader("Content-Type", result.MimeType);
                            }

                            // If anything above throws, Response stays unset and WebView2
                            // continues the request with its default handling.
                            args.Response = response;
                        }
                        catch (Exception e)
                        {
                            logger.Error("An exception occured during creating web resource response: " + e.Message + ".");
                        }
                    }, () =>
                    {
                        args.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not found", null);
                    });
        });
    }

    private CoreWebView2WebResourceResponse GetResponseByDownloadResult(IDownloadResult result)
    {
        // The reason phrase is the HttpStatusCode enum name, so 200 gives "OK" and 404 gives
        // "NotFound", while a code with no enum member such as 299 gives "299". CORS headers for
        // one fixed origin are added to every response.
        return webView.CreateWebResponse(result.Data, result.StatusCode, ((System.Net.HttpStatusCode)result.StatusCode).ToString())
            .AddHeader("Access-Control-Allow-Origin", "http://survey-host.example")
             .AddHeader("Access-Control-Allow-Credentials", "true")
             .AddHeader("Access-Control-Allow-Methods", "*")
             .AddHeader("Access-Control-Allow-Headers", "*")
             .AddHeader("Origin", "http://survey-host.example");
    }

    /// <summary>
    /// Published on the event bus for whichever subscriber shows the dialog; the okAction and
    /// cancelAction callbacks run later, when the user answers.
    /// </summary>
    private void ShowOkCancelDialog(string message, string title, Action okAction, Action? cancelAction = null) => eventBus.Publish(new OkCancelDialogRequested(message, title ?? CustomDialog.WarningTitle, okAction, cancelAction));
    private void ShowWarningDialog(string message, string? title = null, Action? okAction = null) => eventBus.Publish(new WarningDialogRequested(message, title ?? CustomDialog.WarningTitle, okAction));

    /// <summary>
    /// Handlers stay attached but find None and do nothing. _onAppExit and the host object are left
    /// as they are.
    /// </summary>
    public void UnregisterDependencies()
    {
        _onAlertScriptDialogOpening = None;
        _onDownloadStarting = None;
        _onMainWindowClosing = None;
        _onNavigationCompleted = None;
        _onNavigationStarting = None;
        _onNewWindowRequested = None;
        _onWebResourceRequested = None;
    }
}
