/*
 * Shows an image with an overlaid markup image inside a scroll viewer that a slider zooms through
 * a scale transform. When the content is enlarged, it can be panned by dragging. Ctrl+wheel does
 * not change the zoom itself; it raises events and records the mouse position. When the scroll
 * extent then changes, the offsets are adjusted so the point under the mouse, or else the viewport
 * centre, stays in place. At scale 1, on the first step above 1, and once after a resize, the view
 * is centred.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TelvoLia.SDK.UI.Controls;

public partial class ImageZoomUserControl : UserControl
{
    /// <summary>
    /// Set by any size change and cleared by the next zoom-triggered extent change, which then
    /// centres the view once.
    /// </summary>
    private bool _resized = false;

    /// <summary>
    /// Viewport centre in Grid coordinates, recorded on each slider change; the anchor used when no
    /// wheel position is pending.
    /// </summary>
    private Point? _lastCenterPositionOnTarget;

    /// <summary>
    /// Mouse position in Grid coordinates recorded by a wheel zoom; consumed and cleared by the
    /// next extent change.
    /// </summary>
    private Point? _lastMousePositionOnTarget;

    /// <summary>
    /// Last pointer position during a pan; null when no pan is in progress.
    /// </summary>
    private Point? _lastDragPoint;

    public ImageZoomUserControl()
    {
        InitializeComponent();

        ScrollViewer.ScrollChanged += OnScrollViewerScrollChanged;
        ScrollViewer.MouseLeftButtonUp += OnMouseLeftButtonUp;
        // Release is handled in both the preview and bubbling phase; the handler only clears
        // state, so running it twice does no harm.
        ScrollViewer.PreviewMouseLeftButtonUp += OnMouseLeftButtonUp;
        ScrollViewer.PreviewMouseWheel += OnPreviewMouseWheel;
        ScrollViewer.PreviewMouseLeftButtonDown += OnMouseLeftButtonDown;
        ScrollViewer.MouseMove += OnMouseMove;
        Slider.ValueChanged += OnSliderValueChanged;

        SizeChanged += (s, e) => _resized = true;
    }

    public double ZoomValue => Slider.Value;

    public float ZoomSpeed { get; set; } = 0.25f;

    public static readonly DependencyProperty ImageSourceProperty =
        DependencyProperty.Register(nameof(ImageSource), typeof(ImageSource), typeof(ImageZoomUserControl),
            new FrameworkPropertyMetadata(OnImageSourceChanged));

    public ImageSource ImageSource
    {
        get => (ImageSource)GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }

    public static readonly DependencyProperty MarkupImageSourceProperty =
        DependencyProperty.Register(nameof(MarkupImageSource), typeof(ImageSource), typeof(ImageZoomUserControl),
            new FrameworkPropertyMetadata(OnMarkupImageSourceChanged));

    public ImageSource MarkupImageSource
    {
        get => (ImageSource)GetValue(MarkupImageSourceProperty);
        set => SetValue(MarkupImageSourceProperty, value);
    }

    public void ZoomIn() => Slider.Value += ZoomSpeed;

    /// <summary>
    /// The slider itself keeps Value within its Minimum and Maximum, so ZoomOut and ZoomIn have no
    /// bounds checks of their own.
    /// </summary>
    public void ZoomOut() => Slider.Value -= ZoomSpeed;

    public void ZoomReset() => Slider.Value = 1;

    /// <summary>
    /// Reset and zoom out are offered only above scale 1, so the buttons never take the image below
    /// its fitted size.
    /// </summary>
    public bool IsZoomResetEnable => Slider.Value > 1;

    public bool IsZoomInEnable => Slider.Value < Slider.Maximum;

    public bool IsZoomOutEnable => Slider.Value > 1;

    private static void OnImageSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var imageZoomUserControl = d as ImageZoomUserControl;
        // Forwards the bound source to the inner Image element.
        imageZoomUserControl!.Image.Source = e.NewValue as ImageSource;
    }

    private static void OnMarkupImageSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var imageZoomUserControl = d as ImageZoomUserControl;
        imageZoomUserControl!.MarkupImage.Source = e.NewValue as ImageSource;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        // Panning applies only while a drag is active and the image is zoomed in.
        if (_lastDragPoint.HasValue)
        {
            if (Slider.Value > 1)
            {
                var posNow = e.GetPosition(ScrollViewer);

                var dX = posNow.X - _lastDragPoint.Value.X;
                var dY = posNow.Y - _lastDragPoint.Value.Y;

                // Top-left of the scaled content in scroll viewer coordinates; its X and Y are
                // zero or negative when the content is scrolled.
                var offset = Viewbox.TranslatePoint(new Point(0, 0), ScrollViewer);

                // Each check zeroes a delta that would scroll past an edge: the left/top check
                // stops before the content's start, and the right/bottom check stops when the
                // hidden part plus the viewport would exceed the scaled content size.
                if (dX > 0 && dX + offset.X > 0)
                {
                    dX = 0;
                }

                if (dX < 0 && Math.Abs(dX) + Math.Abs(offset.X) + ScrollViewer.ViewportWidth >
                    Viewbox.ActualWidth * scaleTransform.ScaleX)
                {
                    dX = 0;
                }

                if (dY >= 0 && dY + offset.Y >= 0)
                {
                    dY = 0;
                }

                if (dY < 0 && Math.Abs(dY) + Math.Abs(offset.Y) + ScrollViewer.ViewportHeight >
                    Viewbox.ActualHeight * scaleTransform.ScaleY)
                {
                    dY = 0;
                }

                _lastDragPoint = posNow;

                // Dragging right yields positive dX, which lowers the offset so the content
                // follows the pointer.
                ScrollViewer.ScrollToHorizontalOffset(ScrollViewer.HorizontalOffset - dX);

                ScrollViewer.ScrollToVerticalOffset(ScrollViewer.VerticalOffset - dY);
            }
        }
    }

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (Viewbox.IsMouseOver)
        {
            var pos = e.GetPosition(ScrollViewer);

            // Ignores presses outside the viewport area, such as on the scroll bars.
            if (pos.X <= ScrollViewer.ViewportWidth && pos.Y < ScrollViewer.ViewportHeight)
            {
                ScrollViewer.Cursor = Cursors.SizeAll;
                _lastDragPoint = pos;
                // Capture keeps MouseMove arriving while the pointer is outside the scroll viewer
                // during a pan.
                Mouse.Capture(ScrollViewer);
            }
        }
        else
        {
            _lastDragPoint = null;
        }
    }

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Ctrl alone triggers zoom. The wheel event is always marked handled, so the wheel
        // never scrolls the view.
        if (Keyboard.Modifiers == ModifierKeys.Control && Viewbox.IsMouseOver)
        {
            ZoomByMouseWheel(e);
        }

        e.Handled = true;
    }

    public delegate void ZoomHanlder();

    public event ZoomHanlder? ZoomedInRequestedByMouseWheel;

    public event ZoomHanlder? ZoomedOutRequestedByMouseWheel;

    public void ZoomByMouseWheel(MouseWheelEventArgs e)
    {
        // Recorded before the events fire, so the extent change caused by the resulting zoom
        // anchors on this point. A zero Delta raises neither event.
        _lastMousePositionOnTarget = Mouse.GetPosition(Grid);

        if (e.Delta > 0)
        {
            ZoomedInRequestedByMouseWheel?.Invoke();
        }

        if (e.Delta < 0)
        {
            ZoomedOutRequestedByMouseWheel?.Invoke();
        }
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ScrollViewer.Cursor = Cursors.Arrow;
        ScrollViewer.ReleaseMouseCapture();
        _lastDragPoint = null;
    }

    /// <summary>
    /// Applies the slider value as a uniform scale and records the current viewport centre as the
    /// fallback anchor.
    /// </summary>
    private void OnSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        scaleTransform.ScaleX = e.NewValue;
        scaleTransform.ScaleY = e.NewValue;
        var centerOfViewport = new Point(ScrollViewer.ViewportWidth / 2,
            ScrollViewer.ViewportHeight / 2);
        _lastCenterPositionOnTarget = ScrollViewer.TranslatePoint(centerOfViewport, Grid);
    }

    private void OnScrollViewerScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Only extent changes, caused by zoom or resize, are handled; ordinary scrolling passes
        // through.
        if (e.ExtentHeightChange != 0 || e.ExtentWidthChange != 0)
        {
            Point? targetBefore = null;
            Point? targetNow = null;

            if (!_lastMousePositionOnTarget.HasValue)
            {
                if (_lastCenterPositionOnTarget.HasValue)
                {
                    var centerOfViewport = new Point(ScrollViewer.ViewportWidth / 2,
                        ScrollViewer.ViewportHeight / 2);
                    var centerOfTargetNow = ScrollViewer.TranslatePoint(centerOfViewport, Grid);

                    targetBefore = _lastCenterPositionOnTarget;
                    targetNow = centerOfTargetNow;
                }
            }
            else
            {
                targetBefore = _lastMousePositionOnTarget;
                targetNow = Mouse.GetPosition(Grid);

                _lastMousePositionOnTarget = null;
            }

            if (targetBefore.HasValue)
            {
                if (scaleTransform.ScaleX == 1 && scaleTransform.ScaleY == 1)
                {
                    ScrollViewer.ScrollToVerticalOffset(ScrollViewer.ScrollableHeight / 2);
                    ScrollViewer.ScrollToHorizontalOffset(ScrollViewer.ScrollableWidth / 2);

                    return;
                }

                // After a control resize, the next extent change centres the view instead of
                // anchoring.
                if (_resized)
                {
                    ScrollViewer.ScrollToVerticalOffset(ScrollViewer.ScrollableHeight / 2);
                    ScrollViewer.ScrollToHorizontalOffset(ScrollViewer.ScrollableWidth / 2);

                    _resized = false;

                    return;
                }

                // Converts the anchor's shift in Grid coordinates into scroll offset units. For
                // example, extent 1200 over Grid width 600 gives 2, so an anchor moving from x=100
                // to x=90 raises the horizontal offset by 20. An unset Grid width is NaN and makes
                // the offsets NaN, which the next check stops.
                var multiplicatorX = e.ExtentWidth / Grid.Width;
                var multiplicatorY = e.ExtentHeight / Grid.Height;

                var newOffsetX = ScrollViewer.HorizontalOffset - ((targetNow!.Value.X - targetBefore.Value.X) * multiplicatorX);
                var newOffsetY = ScrollViewer.VerticalOffset - ((targetNow!.Value.Y - targetBefore.Value.Y) * multiplicatorY);

                if (double.IsNaN(newOffsetX) || double.IsNaN(newOffsetY))
                {
                    return;
                }

                ScrollViewer.ScrollToHorizontalOffset(newOffsetX);
                ScrollViewer.ScrollToVerticalOffset(newOffsetY);

                // On the first zoom step above 1, the view is centred instead of anchored.
                if (Slider.Value == 1f + ZoomSpeed)
                {
#pragma warning disable MVVMTK0034
                    ScrollViewer.ScrollToVerticalOffset(ScrollViewer.ScrollableHeight / 2);
                    ScrollViewer.ScrollToHorizontalOffset(ScrollViewer.ScrollableWidth / 2);
#pragma warning restore MVVMTK0034
                }
            }
        }
    }
}
