/*
 * Declares window and page contracts. The main window exposes WPF navigation and can bring itself
 * forward and close dialogs. A page has a title and a data context. Two page variants add,
 * respectively, a task context menu with an action popup, or the RooFrameNavigationService of a
 * root frame.
 */
using System.Windows.Navigation;

namespace TelvoLia.SDK.Interfaces.UI
{
    public interface IMainWindow
    {
        NavigationService NavigationService { get; }

        void BringToUserView();

        void CloseAllDialogs();
    }

    public interface IPage
    {
        string Title { get; }

        object DataContext { get; set; }
    }

    public interface IPageWithContextMenu : IPage
    {
        System.Windows.Controls.ContextMenu TaskContextMenu { get; }

        System.Windows.Controls.Primitives.Popup TaskActionMenuPopup { get; }
    }

    public interface IRootPage : IPage
    {
        NavigationService RooFrameNavigationService { get; }
    }
}
