/*
 * Shows a gallery item inside a zoom control. Swipes move between items, and zoom is driven by
 * event bus requests, Ctrl with the keypad plus or minus keys, Ctrl with the mouse wheel, and the
 * zoom control's own wheel events. Zooming works in two stages. At zoom value 1 the control is
 * bounded to the page size minus fixed margins, and the first zoom-in only lifts those bounds
 * before real zoom steps begin. Zooming out runs in the reverse order. After every change,
 * UpdateStates copies the enabled flags to the view model and switches the grid background.
 * Gaining focus resets the zoom.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelvoLia.SDK.UI.Extensions;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Views.Pages.Gallery
{
    /// <summary>
    /// Lógica de interacción para GalleryViewPage.xaml
    /// </summary>
    public partial class GalleryViewPage : Page
    {
        private readonly Interfaces.UI.Gallery.IGalleryViewModel _model;

        public GalleryViewPage(Interfaces.UI.Gallery.IGalleryViewModel model)
        {
            this.InitializeComponent();

            this.DataContext = _model = model;

            touchedGrid.RegisterSwipeHandler(() => model.NavigateRightCommand.Execute(model),
                                             () => model.NavigateLeftCommand.Execute(model));

            this.Focus();

            PreviewKeyDown += GalleryViewPage_PreviewKeyDown;
            PreviewMouseWheel += GalleryViewPage_PreviewMouseWheel;

            // All three zoom requests are subscribed permanently under the model's UserContext and
            // run on the UI thread through UIInvoke.
            model.EventBus.Subscribe<Events.GalleryZoomResetRequested>(
                e => model.UIInvoke(() => ZoomReset()),
                DTO.SubscriptionLifetime.Permanent,
                model.UserContext);
            model.EventBus.Subscribe<Events.GalleryZoomInRequested>(
                e => model.UIInvoke(() => ZoomIn()),
                DTO.SubscriptionLifetime.Permanent,
                model.UserContext);
            model.EventBus.Subscribe<Events.GalleryZoomOutRequested>(
                e => model.UIInvoke(() => ZoomOut()),
                DTO.SubscriptionLifetime.Permanent,
                model.UserContext);

            // Sets the initial enabled flags before any zoom change has happened.
            UpdateStates(model);

            ZoomControl.ZoomedInRequestedByMouseWheel += () => ZoomIn();
            ZoomControl.ZoomedOutRequestedByMouseWheel += () => ZoomOut();

            // On resize, the bounds are recomputed only while they are finite, so a control that
            // zoom-in has left unbounded stays unbounded.
            this.SizeChanged += (s, e)
                                => {
                                    if(ZoomControl.MaxWidth != double.PositiveInfinity
                                       && ZoomControl.MaxHeight != double.PositiveInfinity)
                                    {
                                        ArrangeZoomControl();
                                    }
                                };
        }

        private void GalleryViewPage_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // This acts only at zoom value 1 and only with Control held alone; Ctrl+Shift, for
            // example, does not count. Once the value is above 1, this handler does nothing.
            if(ZoomControl.ZoomValue == 1 && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ZoomControl.ZoomByMouseWheel(e);
            }
        }

        /// <summary>
        /// The margins are 220 horizontally and 152 vertically. For example, a 1000×700 page gives
        /// MaxWidth 780 and MaxHeight 548, and a page narrower than 220 gets 0. A zero dimension
        /// keeps its previous bound.
        /// </summary>
        private void ArrangeZoomControl()
        {
            if(ActualWidth > 0)
            {
                ZoomControl.MaxWidth = Math.Max(0, ActualWidth - 220);
            }
            if(ActualHeight > 0)
            {
                ZoomControl.MaxHeight = Math.Max(0, ActualHeight - 152);
            }
        }

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            ZoomReset();
        }

        private void GalleryViewPage_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Modifiers must be exactly Control. Key.Add and Key.Subtract are the numeric keypad
            // keys.
            if(Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Add)
            {
                ZoomIn();
            }
            if(Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Subtract)
            {
                ZoomOut();
            }
        }

        private void UpdateStates(Interfaces.UI.Gallery.IGalleryViewModel model)
        {
            model.IsZoomInEnable = ZoomControl.IsZoomInEnable;
            // Zoom-out and reset are enabled once the value is above 1 or the bounds have been
            // lifted, which makes MaxWidth infinite.
            model.IsZoomOutEnable = (ZoomControl.ZoomValue > 1 || ZoomControl.MaxWidth == double.PositiveInfinity);
            model.IsZoomResetEnable = (ZoomControl.ZoomValue > 1 || ZoomControl.MaxWidth == double.PositiveInfinity);
            // In WPF a null background is not hit-testable, while Transparent is. The grid's empty
            // area therefore takes pointer input only at zoom value 1 or below.
            if(ZoomControl.ZoomValue > 1)
            {
                touchedGrid.Background = null;
            }
            else
            {
                touchedGrid.Background = System.Windows.Media.Brushes.Transparent;
            }
        }

        private void ZoomIn()
        {
            // The first zoom-in from value 1 only removes the bounds. Later calls, or a call made
            // when the bounds are already lifted, zoom the control itself.
            if(ZoomControl.ZoomValue == 1 && ZoomControl.MaxWidth != double.PositiveInfinity)
            {
                ZoomControl.MaxWidth = double.PositiveInfinity;
                ZoomControl.MaxHeight = double.PositiveInfinity;
            }
            else
            {
                ZoomControl.ZoomIn();
            }

            UpdateStates(_model);
        }

        private void ZoomOut()
        {
            // At value 1, zooming out puts the page-based bounds back instead of zooming further.
            if(ZoomControl.ZoomValue == 1)
            {
                ArrangeZoomControl();
            }
            else
            {
                ZoomControl.ZoomOut();
            }

            UpdateStates(_model);
        }

        private void ZoomReset()
        {
            // Resets the zoom and then bounds the control to the page again, returning it to its
            // starting state.
            ZoomControl.ZoomReset();
            ArrangeZoomControl();

            UpdateStates(_model);
        }
    }
}
