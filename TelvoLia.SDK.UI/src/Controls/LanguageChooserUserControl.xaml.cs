/*
 * Drop-down for choosing a language: a toggle button opens a popup with a search box. The popup
 * closes, and the toggle is unchecked, when an item is clicked, when the popup closes itself, or
 * when the main window loses activation.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TelvoLia.SDK.UI.Controls;

/// <summary>
/// Interaction logic for LanguageChooserUserControl.xaml
/// </summary>
public partial class LanguageChooserUserControl : UserControl
{
    public LanguageChooserUserControl()
    {
        InitializeComponent();

        ToggleButton.IsChecked = false;

        // The close-on-deactivate hook is added only if a main window already exists when this
        // control is built.
        if (Application.Current.MainWindow is not null)
        {
            Application.Current.MainWindow.Deactivated += MainWindow_Deactivated;
        }
    }

    private void MainWindow_Deactivated(object? sender, EventArgs e)
    {
        ToggleButton.IsChecked = false;
        Popup.IsOpen = false;
    }

    private void Item_OnClick(object sender, RoutedEventArgs e)
    {
        ToggleButton.IsChecked = false;
        Popup.IsOpen = false;
    }

    /// <summary>
    /// Flips the popup, focuses the search box when opening, then sets the toggle from the popup so
    /// the two stay in step.
    /// </summary>
    private void ToggleButton_OnClick(object sender, RoutedEventArgs e)
    {
        Popup.IsOpen = !Popup.IsOpen;
        if (Popup.IsOpen)
        {
            SearchTextBox.Focus();
        }

        ToggleButton.IsChecked = Popup.IsOpen;
    }

    private void Popup_OnClosed(object? sender, EventArgs e)
    {
        ToggleButton.IsChecked = false;
    }

    /// <summary>
    /// Returns focus to the search box after clearing, but only while the popup is open.
    /// </summary>
    private void ClearButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (Popup.IsOpen)
        {
            SearchTextBox.Focus();
        }
    }
}
