/*
 * Main window view model contract with select-all and clear-selection commands, activation and
 * load hooks, and saving and restoring the window's size and state.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using LanguageExt;

namespace TelvoLia.SDK.Interfaces.UI
{
    public interface IMainViewModel : IAbstractViewModel, INotifyPropertyChanged
    {
        ICommand SelectAllCommand { get; }

        ICommand ClearSelectionCommand { get; }

        void OnActivated();

        void OnLoaded();

        void SaveWindowPositionAndState(double width, double height, WindowState windowState);

        /// <summary>
        /// Returns an Option, so there may be no saved size and state to restore.
        /// </summary>
        Option<(double width, double height, WindowState WindowState)> RestoreWindowPositionAndState();
    }
}
