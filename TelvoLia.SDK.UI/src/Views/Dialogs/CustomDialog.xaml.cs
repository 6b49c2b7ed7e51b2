/*
 * Shows a modal dialog described by a CustomDialogRequest. The constructor fetches two button
 * styles from the XAML resources and passes them, with the event bus, the request and the button
 * callback, to a CustomDialogViewModel that becomes the data context. It then picks an owner and a
 * start position.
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
    /// Interaction logic for CustomDialog.xaml
    /// </summary>
    public partial class CustomDialog : Window
    {
        /// <summary>
        /// The title is read again from the shared resource handler on every access and is not
        /// cached.
        /// </summary>
        public static string SuccessTitle => AbstractViewModel.ResourceHandler.GetResource<string>("CustomDialog.SuccessTitle");

        public static string ErrorTitle => AbstractViewModel.ResourceHandler.GetResource<string>("CustomDialog.ErrorTitle");
        public static string WarningTitle => AbstractViewModel.ResourceHandler.GetResource<string>("CustomDialog.WarningTitle");
        
        public CustomDialog(IEventBus eventBus, CustomDialogRequest customDialogRequest, Func<CustomDialogButtonKind, Task> onButtonPressed, Window? owner = null)
        {
            InitializeComponent();

            var buttonStyle = FindResource("DialogButtonStyle") as System.Windows.Style;
            var accentStyle = FindResource("AccentDialogButtonStyle") as System.Windows.Style;
            
            ViewModel = new CustomDialogViewModel(eventBus, customDialogRequest, onButtonPressed, buttonStyle, accentStyle);
            DataContext = ViewModel;

            if(owner != null)
            {
                this.Owner = owner;
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else if (Application.Current.MainWindow != this && Application.Current.MainWindow.IsLoaded)
            {
                // A window cannot own itself or a window that has not been shown, so the main
                // window is used only when it is another, loaded window. If this dialog is the
                // first window created, MainWindow is this dialog and the screen-centred branch
                // runs.
                this.Owner = Application.Current.MainWindow;
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                this.ShowInTaskbar = true;
            }
        }
        
        public ICustomDialogViewModel ViewModel { get; }
        
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // When the window was opened with ShowDialog, this closes it and returns true to the
            // caller.
            DialogResult = true; 
        }
    }
}
