/*
 * Navigates the root frame to pages, either given directly or resolved from an Autofac lifetime
 * scope with typed parameters. An optional callback runs once, when the frame raises Navigated.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Navigation;
using Autofac;
using LanguageExt;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.SDK.UI.Services
{
    public class RootFrameNavigationService : IRootFrameNavigationService
    {
        public RootFrameNavigationService(NavigationService rootFrameNavigationService, ILifetimeScope lifetimeScope)
        {
            this.rootFrameNavigationService = rootFrameNavigationService;
            this.lifetimeScope = lifetimeScope;
        }

        public void NavigateTo(IPage page, Option<Action> onNavigationCompleted)
        {
            var handler = default(NavigatedEventHandler);

            // The handler is declared before it is assigned so that it can unsubscribe itself; the
            // callback then fires only for the first Navigated event after this call.
            handler = (sender, e) =>
            {
                rootFrameNavigationService.Navigated -= handler;

                onNavigationCompleted.IfSome(action => action());
            };

            rootFrameNavigationService.Navigated += handler;

            rootFrameNavigationService.Navigate(page);

            // A full garbage collection is forced after each navigation is started.
            GC.Collect();
        }

        public TPage NavigateTo<TPage>(Option<Action> onNavigationCompleted)
            where TPage : IPage
        {
            // No constructor parameters are passed.
            return NavigateTo<TPage>(Array.Empty<TypedParameter>(), onNavigationCompleted);
        }

        public TPage NavigateTo<TPage>(IEnumerable<TypedParameter> parameters, Option<Action> onNavigationCompleted = default)
            where TPage : IPage
        {
            // The page comes from the lifetime scope, so its lifetime follows the scope's
            // registration; it is returned right after navigation begins, before Navigated fires.
            var page = lifetimeScope.Resolve<TPage>(parameters);

            NavigateTo(page, onNavigationCompleted);

            return page;
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private NavigationService rootFrameNavigationService;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private ILifetimeScope lifetimeScope;
    }
}
