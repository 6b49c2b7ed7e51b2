/*
 * Code-behind for a page that shows a voting form in the browser control and can switch to a
 * gallery view. The constructor builds WpfWebView from the injected services and a WebEngine
 * around browser, and it takes the voting mode, answers, task and sub-voting data from the startup
 * parameters. Event-bus handlers then drive the page. Voting-state changes set the loading flag,
 * and a Closed state removes two of the subscriptions. The gallery events swap VotingGrid and
 * GalleryGrid and bind the Frame to the gallery model. Dispose releases the browser.
 */
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using MahApps.Metro.Controls;
using Microsoft.Web.WebView2.Core;
using LanguageExt;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.Services.Analytics;
using TelvoLia.SDK.Interfaces.Services.DataModels;
using TelvoLia.SDK.Interfaces.Services.Feature;
using TelvoLia.SDK.Interfaces.Services.Forms;
using TelvoLia.SDK.Interfaces.Services.Interop;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.Services.Users;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.UI.Voting;
using LanguageExt.UnsafeValueAccess;
using Serilog;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Views.Pages;

/// <summary>
/// Interaction logic for VotingPage.xaml
/// </summary>
public partial class VotingPage : Page, INotifyPropertyChanged, IDisposable, IVotingPage, IPage
{
    public VotingPage(IEventBus eventBus, IUserService userService, IMainNavigationService navigationService,
        IAnalyticsService analyticsService, IFeatureService featureService, IInteropService interopService,
        ISettingsService settingsService, IAttachmentDownloader attachmentDownloader, IViewModelService votingService,
        IWebViewResourceHandler webViewResourceHandler, IResponseViewModel formResponseViewModel, 
        ITaskService taskService, IResponsesService responsesService, 
        ResponseFactory responseFactory, IResourceCache<DTO.DataModels.DMCachedResult> dmCache,
        IDomainDialogService domainDialogService, IDataModelsService dataModelsService, ITasksService tasksService, 
        IFormsService formsService, IAnswersService answersService, 
        ITemporaryFileManager temporaryFileManager, IFileManager fileManager, ILogger logger, VotingStartupParameters startupParameters)
    {
        InitializeComponent();

        // The start page index is passed only when SubVoting exists and its PageIndex is above 0,
        // so a PageIndex of 0 gives None.
        WpfWebView = new WpfWebView(eventBus, logger, userService.Account, navigationService,
                                    analyticsService, featureService, interopService, settingsService,
                                    attachmentDownloader, votingService, 
                                    domainDialogService,
                                    new WebEngine(eventBus, browser, logger, formResponseViewModel.UIInvoke),
                                    temporaryFileManager, fileManager, webViewResourceHandler, formResponseViewModel, taskService, 
                                    tasksService, formsService, responsesService, answersService, responseFactory, 
                                    dmCache, dataModelsService,
                                    new VotingInitParams(startupParameters.VotingMode, startupParameters.Answers, startupParameters.Query,
                                                        startupParameters.EditAllowed, startupParameters.TaskDTO, false, None, false,
                                                        Optional(startupParameters.SubVoting).Map(subVoting => subVoting.PageIndex).Filter(pageIndex => pageIndex > 0), startupParameters.SubVoting));
        // Set once WpfWebView exists, so the bindings that go through it (export toolbar, dev
        // tools) resolve.
        DataContext = this;
        // Sets the starting value; OnVotingStateChanged keeps it current afterwards.
        WpfWebView.IsLoading = WpfWebView.VotingState == VotingState.Loading;
        WpfWebView.ShowNativeSpinner = !formResponseViewModel.FormViewModel.NativeVotingConfig.DoNotShowNativeSpinner;
        // VotingStateChanged is filtered to events whose InstanceHash matches this WpfWebView's
        // hash code, so other instances' events are ignored. It is scoped to WpfWebView, while the
        // other three subscriptions are scoped to its UserContext.
        eventBus.Subscribe<FileSavedFromVoting>(OnFileSavedFromVoting, SubscriptionLifetime.Scoped, WpfWebView.UserContext)
                .Subscribe<VotingStateChanged>(OnVotingStateChanged, @event => @event.InstanceHash == WpfWebView.GetHashCode(), SubscriptionLifetime.Scoped, WpfWebView)
                .Subscribe<GotoGallery>(GotoGallery, SubscriptionLifetime.Scoped, WpfWebView.UserContext)
                .Subscribe<BackFromGallery>(BackFromGallery, SubscriptionLifetime.Scoped, WpfWebView.UserContext);

        // The Frame keeps its own navigation journal, which GotoGallery trims with
        // RemoveBackEntry.
        Frame.JournalOwnership = JournalOwnership.OwnsJournal;
    }

    private async Task OnVotingStateChanged(VotingStateChanged @event)
    {
        // The flag is set inside UIInvokeAsync and awaited before the Closed check runs.
        await WpfWebView.UIInvokeAsync(() => WpfWebView.IsLoading = @event.State == VotingState.Loading);

        // On Closed, only the file-saved and state-change handlers are removed; the gallery
        // subscriptions stay.
        if (@event.State == VotingState.Closed)
        {
            WpfWebView.EventBus.Unsubscribe<FileSavedFromVoting>(OnFileSavedFromVoting);
            WpfWebView.EventBus.Unsubscribe<VotingStateChanged>(OnVotingStateChanged);
        }
    }

    /// <summary>
    /// After a file is saved from the form, focus goes back to the browser control.
    /// </summary>
    private void OnFileSavedFromVoting(FileSavedFromVoting @event) => WpfWebView.UIInvoke(() => browser.Focus());
    public IWebView WpfWebView { get; }

    string IPage.Title => Title;

    object IPage.DataContext
    {
        get => DataContext;
        set => DataContext = value;
    }

    /// <summary>
    /// Read straight from the feature config on each access; PropertyChanged is never raised for it
    /// here.
    /// </summary>
    public bool DevToolsVisible => WpfWebView.FeatureConfig.DevTools;
    public event PropertyChangedEventHandler? PropertyChanged;

    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// Only the disposing path releases the browser; Dispose() is the only caller shown, and it
    /// passes true.
    /// </summary>
    protected void Dispose(bool disposing)
    {
        if (disposing)
            browser.Dispose();
    }

    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    void OpenDevTools_OnClick(object sender, RoutedEventArgs e)
    {
        WpfWebView.OpenDevTool();
    }

    void GotoGallery(GotoGallery @event)
    {
        WpfWebView.UIInvoke(() =>
        {
            VotingGrid.Visibility = Visibility.Collapsed;
            // Drops the most recent back entry from the Frame's own journal before the gallery
            // model is bound.
            Frame.RemoveBackEntry();
            Frame.DataContext = WpfWebView.GalleryModel;
            GalleryGrid.Visibility = Visibility.Visible;
        });
    }

    void BackFromGallery(BackFromGallery @event)
    {
        WpfWebView.UIInvoke(() =>
        {
            GalleryGrid.Visibility = Visibility.Collapsed;
            // Clearing the DataContext unbinds the Frame from the gallery model while the voting
            // grid is shown.
            Frame.DataContext = null;
            VotingGrid.Visibility = Visibility.Visible;
        });
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Redirects to the page index the web view reports, which reloads the current page.
        var wpfWebView = (WpfWebView as WpfWebView)!;
        wpfWebView.Redirect(wpfWebView.GetPageIndex());
    }
}
