/*
 * Shows form responses in a list and keeps it in step with the view model and the event bus.
 * UpdateFiltering events, loading the list, toggle clicks and source updates all refilter the list
 * through the selected form's view model. ResponseHighlightingRequested events scroll the matching
 * response into view. Scroll handling tracks whether the list sits at its bottom, publishes
 * FormsViewScrollStateChanged only when that state flips, and adds 100 units of bottom padding
 * while at the end. A flip away from the end within 300 ms of reaching it is ignored.
 */
using Serilog;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Views.Pages.Forms
{
    /// <summary>
    /// Lógica de interacción para FormsPage.xaml
    /// </summary>
    public partial class FormsPage : Page, IFormsPage
    {
        /// <summary>
        /// These fields hold the last known at-end state and the time it last became true. They are
        /// used only by lvResponses_ScrollChanged.
        /// </summary>
        private bool _scrolledToEnd = false;
        private DateTime _lastScrollToEndEventTime = DateTime.MinValue;

        public FormsPage(IFormsViewModel viewModel)
        {
            ViewModel = viewModel;

            InitializeComponent();

            this.DataContext = ViewModel;

            ViewModel.EventBus
                     .Subscribe<UpdateFiltering>(_ => UpdateFiltering(),
                                                 SubscriptionLifetime.Permanent,
                                                 ViewModel.UserContext)
                     .Subscribe<ResponseHighlightingRequested>(@event
                                                                 => ViewModel.Forms
                                                                                      .Map(formVM => formVM.Responses)
                                                                                      .Bind(a => a)
                                                                                      .Find(responseVM
                                                                                                => responseVM.Model.OfflineId ==
                                                                                                   @event.OfflineId)
                                                                                      .IfSome(responseVM
                                                                                                => ViewModel.UIInvoke(() => lvResponses.ScrollIntoView(responseVM))),
                                                               SubscriptionLifetime.Permanent,
                                                               ViewModel.UserContext);
        }

        #region IPage members

        public IFormsViewModel ViewModel { get; }
        string IPage.Title => base.Title;
        object IPage.DataContext
        {
            get => base.DataContext;
            set => base.DataContext = value;
        }

        #endregion

        private void LvResponses_Loaded(object sender, RoutedEventArgs e) => UpdateFiltering();

        /// <summary>
        /// Refiltering needs both a default view and a selected form. If either is missing, the
        /// call does nothing.
        /// </summary>
        public void UpdateFiltering()
            => ViewModel.GetDefaultView(lvResponses.ItemsSource)
                        .IfSome(view
                                    => ViewModel.SelectedForm.IfSome(formVm
                                                                         => ViewModel.UIInvoke(() => formVm.UpdatedFilteringOnView(view))));

        private void ToggleButton_Click(object sender, RoutedEventArgs e) => UpdateFiltering();

        private void lvResponses_SourceUpdated(object sender, DataTransferEventArgs e) => UpdateFiltering();

        private void lvResponses_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var old = _scrolledToEnd;
            if(e.OriginalSource is ScrollViewer scrollViewer)
            {
                // Both offsets are truncated to int before comparing. For example, an offset of
                // 499.6 with a scrollable height of 499.2 counts as the end, because both become
                // 499.
                _scrolledToEnd = (int)e.VerticalOffset == (int)scrollViewer.ScrollableHeight;
                if(old != _scrolledToEnd)
                {
                    // The field has already been set to false at this point, so returning here
                    // leaves the padding and the last published state unchanged.
                    if(!_scrolledToEnd && (DateTime.Now - _lastScrollToEndEventTime).TotalMilliseconds < 300)
                    {
                        return;
                    }

                    if(_scrolledToEnd)
                    {
                        _lastScrollToEndEventTime = DateTime.Now;
                        lvResponses.Padding = new Thickness(0, 0, 0, 100);
                    }
                    else
                    {
                        lvResponses.Padding = new Thickness(0);
                    }
                    
                    // The event is published for both transitions, carrying the new at-end state.
                    ViewModel.EventBus.Publish(new FormsViewScrollStateChanged(_scrolledToEnd));
                }
            }
        }
    }
}
