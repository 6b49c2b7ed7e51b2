/*
 * Moves a WPF NavigationService between pages resolved from Autofac and keeps an AppState value in
 * step with the page shown. When a page finishes loading, its type is mapped to an AppState and
 * assigned to CurrentAppState, whose setter pushes the state being left onto a history stack and
 * publishes AppStateChanged on the event bus. GoBack pops that stack to restore the earlier state
 * before asking the frame to go back. Pages come from the scope set by SetCurrenScope, or from the
 * constructor's container when none is set. A sub-voting request is held until the next
 * navigation, since every navigate method goes through NavigateTo(IPage), which clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Navigation;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.UI.Views.Pages.Login;
using TelvoLia.SDK.UI.Views.Pages;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using Serilog;
using LanguageExt;
using static LanguageExt.Prelude;
using TelvoLia.SDK.UI.Views.Pages.Tasks;
using TelvoLia.SDK.DeepLinks;
using TelvoLia.SDK.Events;
using Autofac;
using TelvoLia.SDK.Interfaces.UI.Forms;
using Autofac.Core;
using TelvoLia.SDK.UI.Extensions;
using ILifetimeScope = Autofac.ILifetimeScope;

namespace TelvoLia.SDK.UI.Services
{
    public class MainNavigationService : IMainNavigationService
    {
        /// <summary>
        /// Only the CurrentAppState setter pushes here; GoBack is the only reader.
        /// </summary>
        private Stack<AppState> PreviousAppStates { get; } = new Stack<AppState>();

        private readonly NavigationService _navigationService;
        private readonly IEventBus _eventBus;
        private readonly Action<Action> _uiInvoke;
        private readonly IComponentContext _componentContext;
        private AppState _currentAppState;
        /// <summary>
        /// None means pages are resolved from the constructor's container.
        /// </summary>
        private Option<ILifetimeScope> _currentScope;
        /// <summary>
        /// Applied only by NavigateToVoting, and only when it matches the response and the page
        /// currently shown.
        /// </summary>
        private Option<SubVotingRequest> _pendingSubVoting;

        public MainNavigationService(NavigationService navigationService, ILifetimeScope componentContext, IEventBus eventBus, Action<Action> uiInvoke)
        {
            _navigationService = navigationService;
            _componentContext = componentContext;
            _eventBus = eventBus;
            _uiInvoke = uiInvoke;
            // LoadCompleted runs after the new content is in place, so the state is taken from the
            // page actually shown, including after GoBack.
            _navigationService.LoadCompleted += NavigationService_Navigated;
        }

        public bool CanGoBack() => _navigationService.CanGoBack;

        /// <summary>
        /// Sets the state without pushing history, so going back does not grow the stack; it
        /// publishes only when the value changes.
        /// </summary>
        private void RestoreAppState(AppState state)
        {
            if (_currentAppState == state)
                return;
            var previous = _currentAppState;
            _currentAppState = state;
            _eventBus.Publish(new AppStateChanged(state, previous));
        }

        public bool GoBack(Option<Action> onNavigationCompleted = default)
        {
            // The state is popped before CanGoBack is checked, so it changes even when false is
            // then returned. Restoring it first means the later LoadCompleted mapping usually
            // finds the same state, so the setter pushes nothing.
            if (PreviousAppStates.Count > 0)
            {
                var stackAppState = PreviousAppStates.Pop();
                if (!stackAppState.IsVotingState)
                    RestoreAppState(stackAppState);
                else
                {
                    // Pop once again to exit voting page (exited through GoBack, CurrentAppState should skip voting)
                    if (PreviousAppStates.Count > 0)
                        RestoreAppState(PreviousAppStates.Pop());
                }
            }

            if (!CanGoBack())
                return false;

            // Removes itself on the first Navigated event, so the callback runs once, for this
            // navigation only.
            void OnNavigated(object sender, NavigationEventArgs e)
            {
                _navigationService.Navigated -= OnNavigated;
                onNavigationCompleted.IfSome(_ => _());
            }

            _navigationService.Navigated += OnNavigated;

            _navigationService.GoBack();
            return true;
        }

        public AppState CurrentAppState
        {
            get => _currentAppState;
            set
            {
                if (_currentAppState != value)
                {
                    var previous = _currentAppState;

                    // Entering log-in or password screens from ChangeServer or Events records no
                    // history entry, so going back from them skips that state; all other changes
                    // push the state being left.
                    if (value is AppState.PasswordChange or AppState.PasswordRecovery or AppState.Login)
                    {
                        if(CurrentAppState != AppState.ChangeServer && CurrentAppState != AppState.Events)
                            PreviousAppStates.Push(_currentAppState);
                    }
                    else
                        PreviousAppStates.Push(_currentAppState);

                    _currentAppState = value;

                    // Published after the field is updated, so handlers that read CurrentAppState
                    // see the new value.
                    _eventBus.Publish(new AppStateChanged(value, previous));
                }
            }

        }

        /// <summary>
        /// None when the frame has no content or the content is not an IPage.
        /// </summary>
        public Option<IPage> CurrentPage => Optional(_navigationService.Content as IPage);

        public void RequestSubVoting(SubVotingRequest request) => _pendingSubVoting = request;

        public Unit NavigateTo(IPage page, Option<Action> onNavigationCompleted = default)
        {
            _pendingSubVoting = None;

            void OnNavigated(object sender, NavigationEventArgs e)
            {
                _navigationService.Navigated -= OnNavigated;
                onNavigationCompleted.IfSome(_ => _());
            }

            _navigationService.Navigated += OnNavigated;

            _navigationService.Navigate(page);
            GC.Collect();
            return Unit.Default;
        }

        public Unit NavigateTo<TPage>(Option<Action<TPage>> onNavigationCompleted = default)
            where TPage : IPage
        {
            var componentContext = GetScope();
            var page = componentContext.Resolve<TPage>();
            // The wrapper is always Some, so the resolved page can be handed to the caller's
            // callback; it does nothing when that callback is None.
            NavigateTo(page, Some<Action>(() => onNavigationCompleted.IfSome(action => action(page))));
            return Unit.Default;
        }

        /// <summary>
        /// The current scope wins; otherwise the root container is used.
        /// </summary>
        private IComponentContext GetScope() => _currentScope.Match<IComponentContext>(_ => _, () => _componentContext);

        public Unit NavigateToVoting(IResponseViewModel responseViewModel, VotingStartupParameters startupParameters, Option<Action> onNavigationCompleted = default)
        {
            // Example: with a request for form 5 and no offline id, made while the master page was
            // shown, a voting navigation for a form-5 response from that page gets SubVoting set;
            // any other navigation just drops the request.
            startupParameters = _pendingSubVoting
                .Filter(request => IsSubVotingRequestFor(request, responseViewModel))
                .Match(request => startupParameters with { SubVoting = request.Parameters }, () => startupParameters);

            var componentContext = GetScope();
            var page = componentContext.Resolve<IVotingPage>(TypedParameter.From(responseViewModel), TypedParameter.From(startupParameters));

            return NavigateTo(page, onNavigationCompleted);
        }

        /// <summary>
        /// A request without an offline id matches any response, because ForAll on None is true.
        /// </summary>
        private bool IsSubVotingRequestFor(SubVotingRequest request, IResponseViewModel responseViewModel)
            => _navigationService.Content == request.MasterPage &&
                responseViewModel.FormViewModel.Model.FormId == request.FormId &&
                request.ResponseOfflineId.ForAll(offlineId => offlineId == responseViewModel.Model.OfflineId);

        public Unit NavigateToRBR(TeamTaskRBRInfo rbrInfo, TeamTaskRBRUrl url, Option<Action> onNavigationCompleted = default)
        {
            var componentContext = GetScope();
            // The view model is resolved first so it can be passed to the page along with the url.
            var viewModel = componentContext.Resolve<IViewTeamTaskRBRViewModel>(TypedParameter.From(rbrInfo));
            IViewTeamTaskRBRPage pageToNavigate = componentContext.Resolve<IViewTeamTaskRBRPage>(TypedParameter.From(viewModel), TypedParameter.From(url));
            NavigateTo((IPage)pageToNavigate, onNavigationCompleted);
            return Unit.Default;
        }

        private void NavigationService_Navigated(object sender, NavigationEventArgs e)
        {
            // A voting page takes its state from its web view's mode, the RBR page keeps the
            // current state, and any page type not listed throws.
            CurrentAppState = e.Content switch
            {
                LoginPage _ => AppState.Login,
                ServerChangePage _ => AppState.ChangeServer,
                PasswordChangePage _ => AppState.PasswordChange,
                PasswordRecoveryPage _ => AppState.PasswordRecovery,
                SSOLoginPage => AppState.SSOLogin,
                RootPage _ => AppState.Default,
                VotingPage page => page.WpfWebView.GetNewAppState(page.WpfWebView.VotingMode),
                ViewManagedTaskRBRPage => CurrentAppState,
                _ => throw new ArgumentException($"{e.Content.GetType()} - unsupported page type")
            };
        }

        /// <summary>
        /// Checks the content shown now, not CurrentAppState.
        /// </summary>
        public bool AppIsOnVoting() => _navigationService.Content is VotingPage;

        /// <summary>
        /// Runs the action through the delegate given to the constructor.
        /// </summary>
        public void InvokeOnUIThread(Action action) => _uiInvoke(action);

        /// <summary>
        /// Affects only pages resolved afterwards; passing None goes back to the root container.
        /// </summary>
        public void SetCurrenScope(Option<ILifetimeScope> scope) => _currentScope = scope;
    }
}
