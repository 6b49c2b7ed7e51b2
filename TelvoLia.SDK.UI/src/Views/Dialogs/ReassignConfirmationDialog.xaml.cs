/*
 * Reassign confirmation dialog built the same way as CustomDialog. It reads the same two button
 * styles and feeds them, with the event bus, request and callback, to a CustomDialogViewModel used
 * as data context, then chooses an owner and a start position.
 */
using System;
using System.Windows;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.UI.ViewModels;
using TelvoLia.SDK.UI.ViewModels.CommonDialogs;

namespace TelvoLia.SDK.UI.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ReassignConfirmationDialog.xaml
    /// </summary>
    public partial class ReassignConfirmationDialog : Window
    {
        /// <summary>
        /// These titles reuse the CustomDialog resource keys, so both dialogs show the same text,
        /// and each read goes back to the resource handler.
        /// </summary>
        public static string SuccessTitle => AbstractViewModel.ResourceHandler.GetResource<string>("CustomDialog.SuccessTitle");

        public static string ErrorTitle => AbstractViewModel.ResourceHandler.GetResource<string>("CustomDialog.ErrorTitle");
        public static string WarningTitle => AbstractViewModel.ResourceHandler.GetResource<string>("CustomDialog.WarningTitle");
        
        public ReassignConfirmationDialog(IEventBus eventBus, CustomDialogRequest customDialogRequest, Func<CustomDialogButtonKind, Task> onButtonPressed, Window? owner = null)
        {
            InitializeComponent();

            // FindResource throws when a key is missing, so both styles must be declared in this
            // window's XAML or in the application resources.
            var buttonStyle = FindResource("DialogButtonStyle") as System.Windows.Style;
            var accentStyle = FindResource("AccentDialogButtonStyle") as System.Windows.Style;

            ViewModel = new CustomDialogViewModel(eventBus, customDialogRequest, onButtonPressed, buttonStyle, accentStyle);
            DataContext = ViewModel;

            if (owner != null)
            {
                this.Owner = owner;
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else if (Application.Current.MainWindow != this && Application.Current.MainWindow.IsLoaded)
            {
                // The main window is used only when it is another, already loaded window, since a
                // window cannot own itself or a window that has not been shown.
                this.Owner = Application.Current.MainWindow;
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // An ownerless dialog is centred on screen and gets its own taskbar entry.
                this.ShowInTaskbar = true;
            }
        }

        public ICustomDialogViewModel ViewModel { get; }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
