/*
 * Dialog for choosing a form to start. It closes with true or false when the view model publishes
 * a start or cancel request on the event bus, and it exposes the chosen item as an Option. Each
 * handler sets the result through UIInvoke and then removes both subscriptions, which are also
 * removed when the window closes. When the item list loads, the row of the selected item is
 * scrolled into view.
 */
using LanguageExt;
using System.Linq;
using System.Windows;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.UI.Extensions;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Views.Dialogs
{
    public partial class StartFormDialog : Window, IStartFormDialog
    {
        public StartFormDialog(IStartFormViewModel viewModel)
        {
            InitializeComponent();
            DataContext = ViewModel = viewModel;

            // Both subscriptions are Forever with no scope, so they stay registered until
            // UnsubscribeEvents runs after a start or cancel request, or when the window closes.
            ViewModel.EventBus.Subscribe<StartSelectedFormRequested>(OnStartSelectedFormRequested, SubscriptionLifetime.Permanent, scope: null);
            ViewModel.EventBus.Subscribe<StartFormCancelRequested>(OnStartFormCancelRequested, SubscriptionLifetime.Permanent, scope: null);
            Closed += (_, _) => UnsubscribeEvents();
        }

        private void OnStartSelectedFormRequested(StartSelectedFormRequested @event)
        {
            ViewModel.UIInvoke(() => DialogResult = true);
            UnsubscribeEvents();
        }

        private void UnsubscribeEvents()
        {
            // Both calls remove subscriptions by event type alone, passing no handler.
            ViewModel.EventBus.Unsubscribe<StartSelectedFormRequested>();
            ViewModel.EventBus.Unsubscribe<StartFormCancelRequested>();
        }

        private void OnStartFormCancelRequested(StartFormCancelRequested @event)
        {
            ViewModel.UIInvoke(() => DialogResult = false);
            UnsubscribeEvents();
        }

        public IStartFormViewModel ViewModel { get; }

        public Option<IStartFormItemViewModel> SelectedItem => ViewModel.SelectedItem;

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Refreshing every binding lets properties that depend on the current selection update
            // after a radio button is checked.
            ViewModel.InvalidateAll();
        }

        /// <summary>
        /// Takes the first item with IsSelected, finds the VirtualizingStackPanel inside
        /// startFormItems, and brings into view the ContentPresenter whose DataContext is that
        /// item. If no item is selected, or no generated child matches it, Find returns None and
        /// nothing happens.
        /// </summary>
        private void startFormItems_Loaded(object sender, RoutedEventArgs e) =>
            ViewModel.Items.Find(item => item.IsSelected).IfSome(item => ViewModel.UIInvoke(() =>
                MahApps.Metro.Controls.TreeHelper.FindChild<System.Windows.Controls.VirtualizingStackPanel>(startFormItems, string.Empty).Children.Cast<System.Windows.Controls.ContentPresenter>().Find(child => child.DataContext == item).IfSome(rb =>
                    rb.BringIntoView()
                )));
    }
}
