/*
 * Declares small WPF view-model contracts: a custom dialog with its buttons and layout numbers, a
 * styled dialog button, a custom link with a label, URL and open command, a list of links loaded
 * on request, and a get-more control with a visibility flag and a count. Each extends
 * IAbstractViewModel with change notification, so bindings can refresh.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.Interfaces.UI
{
    public interface ICustomDialogButtonViewModel : IAbstractViewModel, INotifyPropertyChanged
    {
        CustomDialogButton CustomDialogButton { get; }

        Style Style { get; }
    }

    public interface ICustomDialogViewModel : IAbstractViewModel, INotifyPropertyChanged
    {
        ICustomDialogButtonViewModel[] Buttons { get; }

        int ColumnsCount { get; }

        CustomDialogRequest CustomDialogRequest { get; }

        int FirstColumn { get; }

        int ButtonsPanelWidth { get; }

        int ButtonWidth { get; }

        ICommand ButtonPressedCommand { get; set; }
    }

    public interface ICustomLinkViewModel : IAbstractViewModel, INotifyPropertyChanged
    {
        string Label { get; }

        ICommand OpenLinkCommand { get; }

        string Url { get; }
    }

    public interface ICustomLinksViewModel : IViewModelBase, IContextlessViewModelBase, IAbstractViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Items is an ObservableCollection, so a bound list updates as entries are added or
        /// removed.
        /// </summary>
        ObservableCollection<ICustomLinkViewModel> Items { get; }

        Task StartLoadingContent();
    }

    public interface IGetMoreViewModel : IViewModelBase, IContextlessViewModelBase, IAbstractViewModel, INotifyPropertyChanged
    {
        ICommand GetMoreCommand { get; }

        bool Visible { get; }

        long Count { get; }
    }
}
