/*
 * Renders selected pages of a form response one at a time in a hidden WebView2 window and merges
 * each page's print output into a single PDF that is saved to disk. The public ExportToPdf builds
 * an offscreen WpfWebView in view mode. After it initializes, each successful navigation runs one
 * pass: wait for the page's attachments, optionally wait for the page script's prepareForExport
 * callback (released through ReadyForExport), wait a configured delay, print with Print, then
 * redirect to the next page or save through the private overload. Destroy tears down the window,
 * view and document on completion, cancellation or failure. The in-progress flag and the
 * page-prepared semaphore are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LanguageExt;
using LanguageExt.UnitsOfMeasure;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Serilog;
using TelvoLia.Common;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Analytics;
using TelvoLia.SDK.Interfaces.Services.DataModels;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.Services.Forms;
using TelvoLia.SDK.Interfaces.Services.Interop;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.UI.Extensions;
using TelvoLia.SDK.UI.Views.Dialogs;
using TelvoLia.SDK.UI.Voting;
using static LanguageExt.Prelude;
using WebEngine = TelvoLia.SDK.UI.Voting.WebEngine;

namespace TelvoLia.SDK.UI.Services;

/// <summary>
/// Holds only injected services; all per-export state lives in locals captured by the closures that
/// ExportToPdf registers.
/// </summary>
public class ExportService : IExportService
{
    private readonly IEventBus _eventBus;
    private readonly DTO.Entities.Account _account;
    private readonly IMainNavigationService _navigationService;
    private readonly IAnalyticsService _analyticsService;
    private readonly IFeatureService _featureService;
    private readonly IInteropService _interopService;
    private readonly ISettingsService _settingsService;
    private readonly IAttachmentDownloader _attachmentDownloader;
    private readonly IViewModelService _viewModelService;
    private readonly IWebViewResourceHandler _webViewResourceHandler;
    private readonly IResourceCache<DTO.DataModels.DMCachedResult> _dmCache;
    private readonly ITasksService _tasksService;
    private readonly IFormsService _formsService;
    private readonly ITemporaryFileManager _temporaryFileManager;
    private readonly IFileManager _fileManager;
    private readonly IDomainDialogService _domainDialogService;
    private readonly IDataModelsService _dataModelsService;

    /// <summary>
    /// Most of these services are handed unchanged to each offscreen WpfWebView; settings, forms
    /// and feature services are also used directly during export.
    /// </summary>
    public ExportService(IEventBus eventBus,
                         DTO.Entities.Account account,
                         IMainNavigationService navigationService,
                         IAnalyticsService analyticsService,
                         IFeatureService featureService,
                         IInteropService interopService,
                         ISettingsService settingsService,
                         IAttachmentDownloader attachmentDownloader,
                         IViewModelService viewModelService,
                         IWebViewResourceHandler webViewResourceHandler,
                         IResourceCache<DTO.DataModels.DMCachedResult> dmCache,
                         ITasksService tasksService,
                         IFormsService formsService,
                         ITemporaryFileManager temporaryFileManager,
                         IFileManager fileManager,
                         IDomainDialogService domainDialogService,
                         IDataModelsService dataModelsService)
    {
        _eventBus = eventBus;
        _account = account;
        _navigationService = navigationService;
        _analyticsService = analyticsService;
        _featureService = featureService;
        _interopService = interopService;
        _settingsService = settingsService;
        _attachmentDownloader = attachmentDownloader;
        _viewModelService = viewModelService;
        _webViewResourceHandler = webViewResourceHandler;
        _dmCache = dmCache;
        _tasksService = tasksService;
        _formsService = formsService;
        _temporaryFileManager = temporaryFileManager;
        _fileManager = fileManager;
        _domainDialogService = domainDialogService;
        _dataModelsService = dataModelsService;
    }

    /// <summary>
    /// Static, so it is shared by all instances; set true when an export starts and cleared on
    /// save, cancellation or failure.
    /// </summary>
    private static bool _inProgress;
    /// <summary>
    /// Static and replaced for every page that has a prepareForExport function; ReadyForExport
    /// releases whichever instance was created last.
    /// </summary>
    private static SemaphoreSlim? _pagePreparedSemaphore;

    /// <summary>
    /// Reads the static flag, so any ExportService instance reports an export that another instance
    /// started.
    /// </summary>
    public bool InProgress
    {
        get => _inProgress;
        private set => _inProgress = value;
    }

    /// <summary>
    ///     Export selected pages to PDF.
    /// </summary>
    /// <param name="processCompleted">Returns path to exported PDF document.</param>
    /// <exception cref="ArgumentNullException"></exception>
    public async Task ExportToPdf(IEnumerable<int> selectedPages,
                                  IWebView rootView,
                                  IResponseViewModel responseViewModel,
                                  IAnswersService answersService,
                                  ITaskService taskService,
                                  IResponsesService responsesService,
                                  ResponseFactory responseFactory,
                                  Action<Either<Exception, string>>? processCompleted,
                                  CancellationTokenSource ctx,
                                  bool debugMode)
    {
        if (rootView == null)
        {
            throw new ArgumentNullException(nameof(rootView));
        }

        if (responseViewModel == null)
        {
            throw new ArgumentNullException(nameof(responseViewModel));
        }

        if (ctx == null)
        {
            throw new ArgumentNullException(nameof(ctx));
        }

        // Receives the pages from every Print call; Destroy disposes it.
        var pdf = new PdfSharp.Pdf.PdfDocument();
        WpfWebView? offScreenWpfWebView = null;

        // The enumerator lives across navigation events: the first MoveNext positions it on the
        // first selected page, and the handler advances it after each printed page.
        var enumerator = selectedPages.GetEnumerator();
        enumerator.MoveNext();
        var currentPage = enumerator.Current;

        var settings = await _settingsService.GetSettingsAsync();
        // ExportToPDFDelay is in seconds; for example, 2 gives a two-second pause after each page
        // is prepared and before it is printed.
        var pageLoadDelay = TimeSpan.FromSeconds(settings.ExportToPDFDelay);

        // Used only to open DevTools once, on the first page, in debug mode.
        var firstPage = true;
        InProgress = true;
        rootView.InvalidateAll();

        var offScreenWindow = new ExportWindow();
        // In debug mode the window is visible at 800x600 near the top-left corner, and closing it
        // by hand tears the export down. The private overload also skips Destroy in this mode, so
        // the window stays open after saving.
        if (debugMode)
        {
            offScreenWindow.Width = 800;
            offScreenWindow.Height = 600;
            offScreenWindow.ShowInTaskbar = true;
            offScreenWindow.Top = 10;
            offScreenWindow.Left = 10;

            offScreenWindow.Closed += (_, _) => Destroy(offScreenWindow, offScreenWpfWebView, pdf);
        }

        WebView2? offScreenBrowser = null;

        // The window must be shown on the UI thread, and the browser control is read in the same
        // UI call.
        rootView.UIInvoke(() =>
        {
            offScreenWindow.Show();
            offScreenBrowser = offScreenWindow.browser;
        });

        // Saved answers for this response; an empty string is passed to the view when there are
        // none.
        Option<string> answers =
            await answersService.GetResponseAnswers(responseViewModel.Model.OfflineId);

        // Gives the offscreen browser the root view's event bus, logger and UI dispatcher.
        var jsEngine = new WebEngine(rootView.EventBus, offScreenBrowser, rootView.Logger,
                                     rootView.UIInvoke);

        offScreenWpfWebView = new WpfWebView(
            eventBus: _eventBus,
            logger: rootView.Logger,
            account: _account,
            navigationService: _navigationService,
            analyticsService: _analyticsService,
            featureService: _featureService,
            interopService: _interopService,
            settingsService: _settingsService,
            attachmentDownloader: _attachmentDownloader,
            viewModelService: _viewModelService,
            domainDialogService: _domainDialogService,
            webEngine: jsEngine,
            temporaryFileManager: _temporaryFileManager,
            fileManager: _fileManager,
            webViewResourceHandler: _webViewResourceHandler,
            formResponseViewModel: responseViewModel,
            taskService: taskService,
            tasksService: _tasksService,
            formsService: _formsService,
            responsesService: responsesService,
            answersService: answersService,
            responseFactory: responseFactory,
            dmCache: _dmCache,
            dataModelsService: _dataModelsService,
            initParams: new VotingInitParams(
                VotingMode.View,
                answers.Match(a => a, () => string.Empty),
                string.Empty,
                false,
                null,
                true,
                /*When view is initialized, assign it to the offscreenWindow.WpfWebView property*/
                Some<Action>(() =>
                {
                    // Runs once the offscreen view has initialized; the window binds to the view
                    // through DataContext.
                    offScreenWindow.WpfWebView = offScreenWpfWebView;
                    offScreenWindow.DataContext = offScreenWpfWebView;

                    // Registered only after the view exists, so Destroy receives a non-null view.
                    // This registration clears the flag and tears down but does not call
                    // processCompleted.
                    ctx.Token.Register(() =>
                    {
                        InProgress = false;
                        Destroy(offScreenWindow, offScreenWpfWebView, pdf);
                    });

                    // Each successful navigation of the offscreen browser prints one page; failed
                    // navigations are ignored.
                    offScreenBrowser.CoreWebView2.NavigationCompleted += async (e, a) =>
                    {
                        if (!a.IsSuccess)
                        {
                            return;
                        }

                        // Checked before any work so that a cancelled export prints nothing more
                        // and reports OperationCanceledException.
                        if (ctx.IsCancellationRequested)
                        {
                            InProgress = false;
                            Destroy(offScreenWindow, offScreenWpfWebView, pdf);
                            processCompleted?.Invoke(new OperationCanceledException());
                            return;
                        }

                        try
                        {
                            if (debugMode && firstPage)
                            {
                                offScreenBrowser.CoreWebView2.OpenDevToolsWindow();
                                firstPage = false;
                            }

                            // Attachments of the current page only; the list is refilled for every
                            // page.
                            var attachments = await GetAttachments(rootView, responseViewModel, currentPage);

                            offScreenWpfWebView.AttachmentsInCurrentPage.Clear();
                            attachments.Iter(a => offScreenWpfWebView.AttachmentsInCurrentPage.Add(a));

                            // A fresh zero-count semaphore is awaited only when the page has
                            // attachments, so the pass waits until it is released on the view.
                            if (offScreenWpfWebView.AttachmentsInCurrentPage.Any())
                            {
                                offScreenWpfWebView.AllAttachmentLoadedSemaphore = new SemaphoreSlim(0);
                                await offScreenWpfWebView.AllAttachmentLoadedSemaphore.WaitAsync();
                            }

                            /*If function prepareForExport exists, call it after page load
                             * and wait until it finishes preparation.*/
                            Option<string> checkPrepareFuncExistance =
                                await offScreenBrowser.SafeEvaluateScriptAsync(
                                    "checkFunctionExistance(ksAPI.prepareForExport)");
                            // The script result arrives as a string; only a value that
                            // bool.TryParse reads as true starts the preparation.
                            await checkPrepareFuncExistance.IfSomeAsync(async a =>
                            {
                                var prepareFuncExists = bool.TryParse(a, out bool b);
                                if (prepareFuncExists && b)
                                {
                                    // The semaphore is created before the script call, so a
                                    // ReadyForExport release that arrives during the call is
                                    // counted rather than lost.
                                    _pagePreparedSemaphore = new SemaphoreSlim(0);
                                    await offScreenBrowser.SafeEvaluateScriptAsync("ksAPI.prepareForExport(() => {window._waSurvey.prepareForExportToPdfCallback()}, 1)");
                                    await _pagePreparedSemaphore.WaitAsync();
                                }
                            });

                            // Delay to load question preview images.
                            await Task.Delay(pageLoadDelay);

                            // Print to pdf.
                            var printResult = await Print(offScreenBrowser, pdf, responseViewModel.Logger);
                            // Print returns false on any failure, and the whole export then stops
                            // with a generic exception.
                            if (!printResult)
                            {
                                InProgress = false;
                                Destroy(offScreenWindow, offScreenWpfWebView, pdf);
                                processCompleted?.Invoke(
                                    new Exception(
                                        "PrintToPdf executed with unknown error."));
                                return;
                            }

                            // For example, with selected pages 0, 2 and 5: page 0 prints on the
                            // first navigation, a redirect to 2 triggers the next pass, then 5,
                            // and then MoveNext returns false and the file is saved.
                            if (enumerator.MoveNext())
                            {
                                // Go to next page using successive redirect.
                                currentPage = enumerator.Current;
                                // If the page URL is found among the form resources, the view
                                // redirects to it, which fires NavigationCompleted again. If not,
                                // the export finishes with the pages printed so far.
                                var formResources = await _formsService.GetFormResources(responseViewModel.FormViewModel.Model.FormId, ctx.Token);
                                var pageUrl = responseViewModel.FormViewModel.GetPageUrl(currentPage, rootView.Query, false);
                                var pageResource = formResources.Find(a => a.Path == pageUrl);
                                pageResource.Match(
                                    a =>
                                    {
                                        offScreenWpfWebView.Redirect(currentPage);
                                    },
                                    async () =>
                                    {
                                        await ExportToPdf(rootView, responseViewModel, processCompleted, pdf, offScreenWpfWebView, offScreenWindow, debugMode);
                                    });
                            }
                            else
                            {
                                // The last selected page has been printed, so the document is
                                // saved.
                                await ExportToPdf(rootView, responseViewModel, processCompleted, pdf, offScreenWpfWebView, offScreenWindow, debugMode);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            InProgress = false;
                            Destroy(offScreenWindow, offScreenWpfWebView, pdf);
                            processCompleted?.Invoke(new OperationCanceledException());
                            return;
                        }
                        catch (Exception exception)
                        {
                            // Any other failure is logged and passed to the caller, which ends the
                            // export.
                            responseViewModel.Logger.Error(exception, "Cannot export to PDF.");
                            InProgress = false;
                            Destroy(offScreenWindow, offScreenWpfWebView, pdf);
                            processCompleted?.Invoke(exception);
                        }
                    };
                }),
                true,
                selectedPages.HeadOrNone(), null));
    }

    /// <summary>
    /// Saves the merged document and reports its path through processCompleted, or reports the
    /// exception if saving fails. It tears down the offscreen objects unless in debug mode, where
    /// closing the window does that.
    /// </summary>
    private async Task ExportToPdf(IWebView rootView, IResponseViewModel responseViewModel, Action<Either<Exception, string>>? processCompleted, PdfSharp.Pdf.PdfDocument pdf, WpfWebView offScreenWpfWebView, ExportWindow offScreenWindow, bool debugMode)
    {
        string? filename;
        try
        {
            // Cleared before saving, so the flag is false even when the save fails.
            InProgress = false;

            if (_featureService.IsFeatureAvaiable(AppFeatures.customize_rbr_file_name_opx677))
            {
                // A name from the root view gets ".pdf" appended, so "Report" becomes
                // "Report.pdf"; without one, the default name is used.
                filename = await rootView.GetExportToPdfFilename()
                                         .Match(filename => filename + ".pdf",
                                                GetDefaultFilename);
            }
            else
            {
                filename = GetDefaultFilename();
            }

            pdf.Save(filename);
            processCompleted?.Invoke(filename);

            // For example, FormId 42 gives "42.pdf" in the Downloads folder, which is then passed
            // through NextAvailableFileName.
            string GetDefaultFilename() =>
                Path.Combine(WinApiImports.GetDownloadsPath(),
                             responseViewModel.FormViewModel.Model.FormId +
                             ".pdf")
                    .NextAvailableFileName();
        }
        catch (Exception e)
        {
            // Only the message is logged here; the full exception goes to the caller.
            rootView.Logger.Error("An exception occured during export to PDF: " +
                                  e.Message);

            processCompleted?.Invoke(e);
        }
        finally
        {
            if (!debugMode)
            {
                Destroy(offScreenWindow, offScreenWpfWebView, pdf);
            }
        }
    }

    /// <summary>
    /// Called when the page script signals that preparation is done; it ends the wait in the
    /// navigation handler and does nothing if no semaphore has been created yet.
    /// </summary>
    public void ReadyForExport()
    {
        _pagePreparedSemaphore?.Release();
    }

    /// <summary>
    ///     Get attachments on the page(inclusive questions attachments).
    /// </summary>
    private static async Task<IList<FormAttachment>> GetAttachments(IWebView rootView,
                                                                    IResponseViewModel
                                                                        responseViewModel,
                                                                    int pageIndex)
    {
        // Keeps attachments whose question appears on the given page and that are not deleted on
        // either the server or the client.
        var questionsIds = await rootView.GetQuestionsIds(pageIndex);

        return responseViewModel.Attachments
            .Filter(a => questionsIds.Contains(a.QuestionId) &&
                         a.State != AttachmentState.Deleted &&
                         a.State != AttachmentState.DeletedOnClient)
            .ToList();
    }

    /// <summary>
    /// Unsubscribes the view's events, closes the window on the UI thread and disposes the PDF
    /// document.
    /// </summary>
    private static void Destroy(Window offScreenWindow, WpfWebView webView, PdfDocument pdfDoc)
    {
        webView.UnsubscribeEvents();
        webView.UIInvoke(() => offScreenWindow.Close());
        pdfDoc.Dispose();
    }

    /// <summary>
    ///     Print current page of CoreWebView to PDF and add it to pdf document.
    /// </summary>
    private static async Task<bool> Print(WebView2 browser, PdfDocument pdf, ILogger logger)
    {
        try
        {
            // GetTempFileName creates an empty file that PrintToPdfAsync then writes into.
            var tmpFileName = Path.GetTempFileName();
            var printSettings = browser.CoreWebView2.Environment.CreatePrintSettings();
            // Backgrounds on and all margins zero, so each page prints edge to edge with its
            // colours.
            printSettings.ShouldPrintBackgrounds = true;
            printSettings.MarginBottom = 0;
            printSettings.MarginLeft = 0;
            printSettings.MarginRight = 0;
            printSettings.MarginTop = 0;
            var printResult = await browser.CoreWebView2.PrintToPdfAsync(tmpFileName, printSettings);
            if (!printResult)
            {
                return false;
            }

            // PdfSharp requires Import mode to copy pages into another document; the pages are
            // appended in their printed order.
            using var pdfTmp =
                PdfReader.Open(tmpFileName, PdfDocumentOpenMode.Import);
            for (var i = 0; i < pdfTmp.PageCount; i++)
            {
                pdf.AddPage(pdfTmp.Pages[i]);
            }

            // A failed delete is ignored, so a leftover temporary file does not fail a page that
            // was already added.
            try
            {
                File.Delete(tmpFileName);
            }
            catch (Exception)
            {
            }

            return true;
        }
        catch (Exception e)
        {
            logger.Error(e, "Cannot export to PDF.");
            return false;
        }
    }
}
