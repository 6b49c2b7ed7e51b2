/*
 * Navigates the root frame to a page instance or to a page type. The generic forms return the page
 * of that type, and one of them passes Autofac TypedParameter values.
 */
namespace TelvoLia.SDK.Interfaces.Services;

using LanguageExt;
using System;
using System.Collections.Generic;
using Autofac;
using TelvoLia.SDK.Interfaces.UI;

public interface IRootFrameNavigationService
{
    void NavigateTo(IPage page,
        Option<Action> onNavigationCompleted);

    TPage NavigateTo<TPage>(Option<Action> onNavigationCompleted = default) where TPage : IPage;

    TPage NavigateTo<TPage>(IEnumerable<TypedParameter> parameters,
        Option<Action> onNavigationCompleted = default) where TPage : IPage;
}
