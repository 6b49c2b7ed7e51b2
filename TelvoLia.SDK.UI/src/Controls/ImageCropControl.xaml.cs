/*
 * Lets the user drag a rectangular crop area around a canvas laid over an image, and exposes its
 * position and cropping helpers to bindings. The crop area starts centred at 80% of the control on
 * load. SetVisibility re-centres it at 90%, and a canvas resize rescales it in proportion. A left
 * press on the crop area records the grab point, and mouse moves past the system drag threshold
 * reposition it within the canvas bounds. Releasing the button or leaving the control ends the
 * drag. Each position change raises PropertyChanged with an empty name, so every binding on Left
 * and Top refreshes.
 */
using LanguageExt;
using LanguageExt.Common;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace TelvoLia.SDK.UI.Controls;

/// <summary>
/// Interaction logic for ImageCropControl.xaml
/// </summary>
public partial class ImageCropControl : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Adorner drawn on the crop area's adorner layer. Its AdornerUpdated event is forwarded as a
    /// full PropertyChanged so bindings refresh when it changes.
    /// </summary>
    private readonly BorderAdorner _borderAdorner;

    /// <summary>
    /// True between a left press on the crop area and its release; _isDragging becomes true only
    /// after the pointer passes the system drag distance.
    /// </summary>
    private bool _isDown;
    private bool _isDragging;
    /// <summary>
    /// Canvas position of the crop area at press time, used with _startPoint to keep the grab
    /// offset while dragging.
    /// </summary>
    private double _originalLeft;
    private double _originalTop;
    private Point _startPoint;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ImageCropControl()
    {
        InitializeComponent();

        // Bindings in the control's XAML resolve against this instance, so they can read Left, Top
        // and property change notifications.
        DataContext = this;

        _borderAdorner = new BorderAdorner(cropArea);
        _borderAdorner.AdornerUpdated += _borderAdorner_AdornerUpdated;

        Loaded += ImageCropControl_Loaded;
    }

    /// <summary>
    /// Shows or hides the adorner together with the control, then re-centres the crop area at 90%
    /// of the control's size with a 5% margin on each side.
    /// </summary>
    public void SetVisibility(Visibility visibility)
    {
        _borderAdorner.Visibility = visibility;
        Visibility = visibility;

        cropArea.Width = ActualWidth * 0.9;
        cropArea.Height = ActualHeight * 0.9;
        Canvas.SetLeft(cropArea, ActualWidth * 0.05);
        Canvas.SetTop(cropArea, ActualHeight * 0.05);

        // An empty property name tells WPF bindings that all properties changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    public double Left => Canvas.GetLeft(cropArea);

    public double Top => Canvas.GetTop(cropArea);

    public (byte[] rawImage, Option<byte[]> rawMarkup) Crop(Rect rect, byte[] image, Option<byte[]> markup) =>
        BorderAdorner.Crop(rect, image, markup);

    public Rect GetCropRect(byte[] image) => _borderAdorner.GetCropRect(image);

    /// <summary>
    /// Mouse handlers and the adorner are attached only once loaded, when ActualWidth/ActualHeight
    /// and the adorner layer exist.
    /// </summary>
    private void ImageCropControl_Loaded(object sender, RoutedEventArgs e)
    {
        MouseLeftButtonUp += Control_MouseLeftButtonUp;
        MouseMove += Control_MouseMove;
        MouseLeave += Control_MouseLeave;

        var adornerLayer = AdornerLayer.GetAdornerLayer(cropArea);
        adornerLayer.Add(_borderAdorner);

        // Initial crop area: 80% of the control, offset 10% from the top and left so it is
        // centred.
        cropArea.Width = ActualWidth * 0.8;
        cropArea.Height = ActualHeight * 0.8;
        Canvas.SetLeft(cropArea, ActualWidth * 0.1);
        Canvas.SetTop(cropArea, ActualHeight * 0.1);

        canvas.PreviewMouseLeftButtonDown += Canvas_PreviewMouseLeftButtonDown;
        canvas.PreviewMouseLeftButtonUp += Canvas_PreviewMouseLeftButtonUp;
    }

    /// <summary>
    /// Resets both flags together, so a press that never turned into a drag is also cleared.
    /// </summary>
    private void StopDragging()
    {
        if (_isDown)
        {
            _isDown = _isDragging = false;
        }
    }

    private void Canvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        StopDragging();
        e.Handled = true;
    }

    private void Canvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a press directly on the crop area starts a drag; marking it handled keeps the press
        // from reaching elements beneath it.
        if (e.Source == cropArea)
        {
            _isDown = true;
            _startPoint = e.GetPosition(canvas);
            _originalLeft = Canvas.GetLeft(cropArea);
            _originalTop = Canvas.GetTop(cropArea);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Scales the crop area's size and position by the canvas's growth factor. For example, a
    /// canvas going from 400 to 800 wide turns left 40, width 320 into left 80, width 640. A
    /// previous size of zero (first layout) leaves the scale at 1.
    /// </summary>
    private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var scaleX = 1.0;
        var scaleY = 1.0;
        if (e.PreviousSize.Width != 0)
        {
            scaleX = e.NewSize.Width / e.PreviousSize.Width;
        }

        if (e.PreviousSize.Height != 0)
        {
            scaleY = e.NewSize.Height / e.PreviousSize.Height;
        }

        cropArea.Width *= scaleX;
        cropArea.Height *= scaleY;

        var left = Canvas.GetLeft(cropArea);
        var top = Canvas.GetTop(cropArea);

        Canvas.SetLeft(cropArea, left * scaleX);
        Canvas.SetTop(cropArea, top * scaleY);

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

        e.Handled = true;

        // Runs after the rescale so the adorner's size rules see the new dimensions.
        BorderAdorner.EnforceSize(cropArea);
    }

    private void Control_MouseLeave(object sender, MouseEventArgs e)
    {
        StopDragging();
        e.Handled = true;
    }

    private void Control_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        StopDragging();
        e.Handled = true;
    }

    private void Control_MouseMove(object sender, MouseEventArgs e)
    {
        if (_isDown)
        {
            // The drag starts only once the pointer moves farther than the system drag distance on
            // either axis, so a simple click does not shift the area.
            if (!_isDragging &&
                (Math.Abs(e.GetPosition(canvas).X - _startPoint.X)
                 > SystemParameters.MinimumHorizontalDragDistance ||
                 Math.Abs(e.GetPosition(canvas).Y - _startPoint.Y) >
                 SystemParameters.MinimumVerticalDragDistance))
                _isDragging = true;

            if (_isDragging)
            {
                var position = Mouse.GetPosition(canvas);
                // Keeps the point under the cursor fixed within the area: with the press at x=120
                // and the original left at 100, a cursor at 200 gives left 180.
                var newLeft = position.X - (_startPoint.X - _originalLeft);
                var newTop = position.Y - (_startPoint.Y - _originalTop);

                newLeft = newLeft > 0 ? newLeft : 0;
                newTop = newTop > 0 ? newTop : 0;

                // Clamps to the right edge: with canvas width 500 and crop width 400, a left of
                // 150 becomes 100.
                if (newLeft + cropArea.Width > canvas.ActualWidth)
                {
                    newLeft = canvas.ActualWidth - cropArea.Width;
                }

                Canvas.SetLeft(cropArea, newLeft);

                if (newTop + cropArea.Height > canvas.ActualHeight)
                {
                    newTop = canvas.ActualHeight - cropArea.Height;
                }

                Canvas.SetTop(cropArea, newTop);

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
                canvas.UpdateLayout();
            }
        }
    }

    private void _borderAdorner_AdornerUpdated(object sender, PropertyChangedEventArgs e)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
