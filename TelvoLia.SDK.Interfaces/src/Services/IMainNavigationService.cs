/*
 * Navigates the main UI between pages and the voting and RBR views. It also tracks the current
 * page and app state and runs actions on the UI thread. The NavigateTo methods return Unit, GoBack
 * returns bool, and all of these accept an optional completion callback. SetCurrenScope sets an
 * optional Autofac lifetime scope.
 */
namespace TelvoLia.SDK.Interfaces.Services;

using LanguageExt;
using System;
using Autofac;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;

public interface IMainNavigationService
{
    void SetCurrenScope(Option<ILifetimeScope> scope);

    Unit NavigateTo<TPage>(Option<Action<TPage>> onNavigationCompleted = default) where TPage : IPage;

    Unit NavigateToVoting(IResponseViewModel responseViewModel,
        VotingStartupParameters startupParameters,
        Option<Action> onNavigationCompleted = default);

    void RequestSubVoting(SubVotingRequest request);

    Option<IPage> CurrentPage { get; }

    Unit NavigateTo(IPage page,
        Option<Action> onNavigationCompleted = default);

    Unit NavigateToRBR(DTO.TeamTaskRBRInfo rbrInfo,
        DTO.TeamTaskRBRUrl url,
        Option<Action> onNavigationCompleted = default);

    bool CanGoBack();

    bool GoBack(Option<Action> onNavigationCompleted = default);

    AppState CurrentAppState { get; set; }

    bool AppIsOnVoting();

    void InvokeOnUIThread(Action action);
}
