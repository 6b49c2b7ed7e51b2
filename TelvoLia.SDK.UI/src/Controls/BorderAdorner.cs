/*
 * Draws a white frame with eight drag handles around an element placed on a Canvas, and turns the
 * framed area into a crop of an image. Each ResizeThumb carries two lambdas from the constructor:
 * a resizer that maps a drag delta to a new Canvas position and size, and an arranger that places
 * the thumb on a corner or edge. HandleThumbDrag runs the dragged thumb's resizer, clamps the
 * result to the parent, and raises AdornerUpdated. GetCropRect maps the frame's position and size
 * from layout units to pixels of a given image, and Crop then applies that rectangle to the image
 * and an optional markup layer with Magick.NET.
 */
using ImageMagick;
using LanguageExt;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.UI.Controls
{
    public class BorderAdorner : Adorner
    {
        /// <summary>
        /// Raised after each handled thumb drag, with an empty property name, once the new position
        /// and size have been written back.
        /// </summary>
        public event PropertyChangedEventHandler AdornerUpdated;

        private readonly VisualCollection _visualChilderns;
        private readonly System.Collections.Generic.List<ResizeThumb> _thumbs = new System.Collections.Generic.List<ResizeThumb>();
        /// <summary>
        /// Pen for the 2-unit white frame drawn in OnRender.
        /// </summary>
        private readonly Pen _pen = new Pen(System.Windows.Media.Brushes.White, 2);

        /// <summary>
        /// Builds the handles in a fixed order: top-left, top-right, bottom-left and bottom-right
        /// corners, then left, right, top and bottom edges. Each resizer keeps the opposite side
        /// fixed and never lets width or height drop below 16. Each arranger centres a width by
        /// heigth box on its corner of the desiredWidth by desiredHeight area, or straddles its
        /// edge.
        /// </summary>
        public BorderAdorner(UIElement element) : base(element)
        {
            _visualChilderns = new VisualCollection(this);

            var thumb1 = CreateResizeThumb(Cursors.SizeNWSE, (position, size, deltaX, deltaY) =>
            {
                // Dragging the top-left handle moves the left and top edges, so the width grows by
                // -deltaX. Example: width 100 at X 50 dragged by deltaX 90 gives w = max(10, 16) =
                // 16 and x = 50 - (16 - 100) = 134, so the right edge stays at 150.
                var w = Math.Max(size.Width - deltaX, 16);
                var h = Math.Max(size.Height - deltaY, 16);

                var x = position.X - (w - size.Width);
                var y = position.Y - (h - size.Height);

                return (new System.Windows.Point(x, y), new Size(w, h));
            }, 
            (width, heigth, desiredWidth, desiredHeight) => new Rect(
                -width / 2,
                -heigth / 2,
                width,
                heigth
            ));
            var thumb2 = CreateResizeThumb(Cursors.SizeNESW, (position, size, deltaX, deltaY) =>
            {
                // Top-right: width follows deltaX directly, height and Y behave as for the
                // top-left handle, and X is kept.
                var w = Math.Max(size.Width + deltaX, 16);
                var h = Math.Max(size.Height - deltaY, 16);

                var y = position.Y - (h - size.Height);

                return (new System.Windows.Point(position.X, y), new Size(w, h));
            }, 
            (width, heigth, desiredWidth, desiredHeight )=> new Rect(
                desiredWidth - width / 2,
                -heigth / 2,
                width,
                heigth
            ));
            var thumb3 = CreateResizeThumb(Cursors.SizeNESW, (position, size, deltaX, deltaY) =>
            {
                // Bottom-left mirrors top-right: X shifts to keep the right edge fixed, and Y is
                // kept.
                var w = Math.Max(size.Width - deltaX, 16);
                var h = Math.Max(size.Height + deltaY, 16);

                var x = position.X - (w - size.Width);

                return (new System.Windows.Point(x, position.Y), new Size(w, h));
            }, 
            (width, heigth, desiredWidth, desiredHeight )=> new Rect(
                    -width / 2,
                    desiredHeight - heigth / 2,
                    width,
                    heigth
                ));
            var thumb4 = CreateResizeThumb(Cursors.SizeNWSE, (position, size, deltaX, deltaY) =>
            {
                // Bottom-right only changes the size; the position is returned unchanged.
                var w = Math.Max(size.Width + deltaX, 16);
                var h = Math.Max(size.Height + deltaY, 16);

                return (new System.Windows.Point(position.X, position.Y), new Size(w, h));
            }, 
            (width, heigth, desiredWidth, desiredHeight) => new Rect(
                    desiredWidth - width / 2,
                    desiredHeight - heigth / 2,
                    width,
                    heigth
                ));
            var thumb5 = CreateResizeThumb(Cursors.SizeWE, (position, size, deltaX, deltaY) =>
            {
                // Edge handles change one dimension; the other is passed through from size.
                var w = Math.Max(size.Width - deltaX, 16);
                var x = position.X - (w - size.Width);

                return (new System.Windows.Point(x, position.Y), new Size(w, size.Height));
            }, 
            (width, heigth, desiredWidth, desiredHeight) => new Rect(
                -width / 2,
                0,
                width,
                heigth
                )
            );
            var thumb6 = CreateResizeThumb(Cursors.SizeWE, (position, size, deltaX, deltaY) =>
            {
                var w = Math.Max(size.Width + deltaX, 16);

                return (new System.Windows.Point(position.X, position.Y), new Size(w, size.Height));
            }, 
            (width, heigth, desiredWidth, desiredHeight) => new Rect(
                    desiredWidth - width / 2,
                    0,
                    width,
                    heigth
                ));
            var thumb7 = CreateResizeThumb(Cursors.SizeNS, (position, size, deltaX, deltaY) =>
            {
                var h = Math.Max(size.Height - deltaY, 16);
                var y = position.Y - (h - size.Height);

                return (new System.Windows.Point(position.X, y), new Size(size.Width, h));
            }, 
            (width, heigth, desiredWidth, desiredHeight) => new Rect(
                0,
                -heigth / 2,
                width,
                heigth
                ));
            var thumb8 = CreateResizeThumb(Cursors.SizeNS, (position, size, deltaX, deltaY) =>
            {
                var h = Math.Max(size.Height + deltaY, 16);

                return (new System.Windows.Point(position.X, position.Y), new Size(size.Width, h));
            }, 
            (width, heigth, desiredWidth, desiredHeight) => new Rect(
                0,
                desiredHeight - heigth / 2,
                width,
                heigth
                ));

            // All handles share one drag handler, which tells them apart by the ResizeThumb
            // sender.
            thumb1.DragDelta += HandleThumbDrag;
            thumb2.DragDelta += HandleThumbDrag;
            thumb3.DragDelta += HandleThumbDrag;
            thumb4.DragDelta += HandleThumbDrag;
            thumb5.DragDelta += HandleThumbDrag;
            thumb6.DragDelta += HandleThumbDrag;
            thumb7.DragDelta += HandleThumbDrag;
            thumb8.DragDelta += HandleThumbDrag;


            _thumbs.AddRange(new[] { thumb1, thumb2, thumb3, thumb4, thumb5, thumb6, thumb7, thumb8 });
            // Adding to the VisualCollection parents the thumbs to this adorner;
            // VisualChildrenCount and GetVisualChild expose them so they render and take input.
            _thumbs.ForEach(a => _visualChilderns.Add(a));
        }

        /// <summary>
        /// Resizer and arranger default to null and are handed to ResizeThumb as given; the square
        /// size comes from Constants.BorderAdorner.ThumbSize.
        /// </summary>
        public static ResizeThumb CreateResizeThumb(System.Windows.Input.Cursor customizedCursors,
            Func<System.Windows.Point, Size, double, double, (System.Windows.Point position, Size size)> resizer = default,
            Func<double, double, double, double, Rect> arranger = default)
            => new ResizeThumb(resizer, arranger)
            {
                Cursor = customizedCursors,
                Height = Constants.BorderAdorner.ThumbSize,
                Width = Constants.BorderAdorner.ThumbSize,
                Opacity = 1,
                BorderBrush = System.Windows.Media.Brushes.Black,
                BorderThickness = new System.Windows.Thickness(1)
            };

        /// <summary>
        /// Replaces an unset (NaN) Width or Height with the measured DesiredSize so the resize
        /// arithmetic has numbers to work with, then caps the element at its parent's current size.
        /// The parent must be a FrameworkElement.
        /// </summary>
        public static void EnforceSize(FrameworkElement element)
        {
            element.Width = double.IsNaN(element.Width) ? element.DesiredSize.Width : element.Width;
            element.Height = double.IsNaN(element.Height) ? element.DesiredSize.Height : element.Height;

            FrameworkElement parent = element.Parent as FrameworkElement;
            element.MaxHeight = parent.ActualHeight;
            element.MaxWidth = parent.ActualWidth;
        }

        /// <summary>
        /// Returns the frame's area in pixels of the given encoded image. The frame's bounds and
        /// offset are taken relative to the parent and scaled from layout units to screen pixels
        /// with the screen DPI; the image is decoded only for its width and height, which give the
        /// scale from canvas pixels to image pixels.
        /// </summary>
        public Rect GetCropRect(byte[] image)
        {
            System.Drawing.Graphics gfx = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
            float dpiX = gfx.DpiX;
            float dpiY = gfx.DpiY;

            Thickness margin = AdornerMargin();

            FrameworkElement element = AdornedElement as FrameworkElement;
            var root = element.Parent as FrameworkElement;

            element.InvalidateMeasure();
            // Layout slot of the element mapped into the parent's coordinates; only its width and
            // height are used below.
            Rect bounds = BoundsRelativeTo(element, root);
            System.Drawing.Point adornerSizePx = UnitsToPx(bounds.Width, bounds.Height, dpiX, dpiY);

            // The offset comes from TranslatePoint in device-independent units and is converted to
            // pixels at the current DPI, like the size.
            Point locationDip = element.TranslatePoint(new Point(0, 0), root);
            Point locationPx = new Point(locationDip.X * dpiX / Constants.BorderAdorner.DefaultDpi, locationDip.Y * dpiY / Constants.BorderAdorner.DefaultDpi);
            // Parent size in screen pixels, the reference for the image scale.
            System.Drawing.Point adornerCanvasSizePx = UnitsToPx(root.ActualWidth, root.ActualHeight, dpiX, dpiY);

            using (MagickImage img = new MagickImage(image))
            {
                // Example: a canvas of 800 by 600 pixels over a 1600 by 1200 image gives ratios of
                // 2, so a frame at 100,50 of size 200 by 100 pixels becomes a crop at 200,100 of
                // size 400 by 200.
                double ratioW = ((double)img.Width) / adornerCanvasSizePx.X;
                double ratioH = ((double)img.Height) / adornerCanvasSizePx.Y;

                Rect cropRect = new Rect
                {
                    X = locationPx.X * ratioW,
                    Y = locationPx.Y * ratioH,
                    Width = adornerSizePx.X * ratioW,
                    Height = adornerSizePx.Y * ratioH
                };

                return cropRect;
            }
        }

        /// <summary>
        /// Cuts the same rectangle from the image and, when present, from the markup; a None markup
        /// stays None.
        /// </summary>
        public static (byte[] CropedImage, Option<byte[]> CropedMarkup) Crop(Rect rect, byte[] fileData, Option<byte[]> markupData)
        {
            byte[] newImage = CropImage(rect, fileData);
            Option<byte[]> newMarkup = markupData.Match(a => Prelude.Some(CropImage(rect, a)), () => Prelude.None);
            return (newImage, newMarkup);
        }

        private static byte[] CropImage(Rect rect, byte[] data)
        {
            using (MagickImage img = new MagickImage(data))
            {
                // The casts drop the fractional parts of the rectangle.
                MagickGeometry size = new MagickGeometry((int)rect.X, (int)rect.Y, (uint)rect.Width, (uint)rect.Height);
                img.Crop(size);
                // ResetPage clears the page offset left by the crop, so the output's canvas starts
                // at the origin.
                img.ResetPage();

                return img.ToByteArray();
            }
        }

        /// <summary>
        /// Places each thumb through its arranger, using this adorner's desired size and the
        /// adorned element's desired size; finalSize is returned as given.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            base.ArrangeOverride(finalSize);

            double desireWidth = AdornedElement.DesiredSize.Width;
            double desireHeight = AdornedElement.DesiredSize.Height;

            double adornerWidth = this.DesiredSize.Width;
            double adornerHeight = this.DesiredSize.Height;

            _thumbs.ForEach(a => a.Arrange(a.CalculateArrangeRect(adornerWidth, adornerHeight, desireWidth, desireHeight)));

            return finalSize;
        }

        protected override int VisualChildrenCount => _visualChilderns.Count;

        protected override Visual GetVisualChild(int index) => _visualChilderns[index];

        protected override void OnRender(DrawingContext drawingContext)
        {
            // The frame matches the adorned element's desired size at the adorner's origin; the
            // thumbs, as visual children, render above it.
            drawingContext.DrawRectangle(null, _pen, new Rect(AdornedElement.DesiredSize));
            base.OnRender(drawingContext);
        }

        /// <summary>
        /// Encodes source with the given encoder and loads the bytes into a frozen BitmapImage;
        /// OnLoad caching reads the whole stream during EndInit, so both streams can be disposed
        /// before the image is used.
        /// </summary>
        private static BitmapImage GetImage(BitmapSource source, BitmapEncoder encoder)
        {
            BitmapImage bmp = new BitmapImage();
            using (MemoryStream memoryStream = new MemoryStream())
            {
                encoder.Frames.Add(BitmapFrame.Create(source));
                encoder.Save(memoryStream);
                memoryStream.Position = 0;

                using (MemoryStream memoryStreamCopy = new MemoryStream(memoryStream.ToArray()))
                {
                    bmp.BeginInit();
                    bmp.StreamSource = memoryStreamCopy;
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                }
            }
            return bmp;
        }

        /// <summary>
        /// The adorned element's Margin, or zero thickness when it is not a FrameworkElement.
        /// </summary>
        private Thickness AdornerMargin()
        {
            Thickness m1 = new Thickness(0);

            FrameworkElement element = AdornedElement as FrameworkElement;

            if (element != null)
            {
                m1 = element.Margin;
            }

            return m1;
        }

        /// <summary>
        /// Scales layout units to pixels by dpi / DefaultDpi and truncates each result to int.
        /// </summary>
        private static System.Drawing.Point UnitsToPx(double x, double y, float dpiX, float dpiY) => new System.Drawing.Point((int)(x * dpiX / Constants.BorderAdorner.DefaultDpi), (int)(y * dpiY / Constants.BorderAdorner.DefaultDpi));

        /// <summary>
        /// Takes the element's layout slot, which includes its margin, into relativeTo's
        /// coordinates.
        /// </summary>
        private static Rect BoundsRelativeTo(FrameworkElement element, Visual relativeTo) => element.TransformToVisual(relativeTo).TransformBounds(LayoutInformation.GetLayoutSlot(element));

 
        /// <summary>
        /// Runs the dragged thumb's resizer on the element's current Canvas position and size, then
        /// writes the result back within the parent: a new left or top below zero is not applied,
        /// apart from snapping the element to zero, and a size that would pass the parent's far
        /// edge is cut to fit.
        /// </summary>
        private void HandleThumbDrag(object sender, DragDeltaEventArgs e)
        {
            if (this.AdornedElement is FrameworkElement element && sender is ResizeThumb resizeThumb)
            {
                FrameworkElement parentElement = element.Parent as FrameworkElement;

                // Must run before Width and Height are read, since either could otherwise be NaN.
                EnforceSize(element);

                var size = new Size(element.Width, element.Height);
                var position = new System.Windows.Point(Canvas.GetLeft(element), Canvas.GetTop(element));

                var (newPosition, newSize) = resizeThumb.CalculateSizeAndPosition(position, size, e.HorizontalChange, e.VerticalChange);

                if (newPosition.X >= 0)
                {
                    Canvas.SetLeft(element, newPosition.X);
                    element.Width = newSize.Width;

                    // Example: parent width 500, new X 450 and width 100 give 450 + 100 >= 500, so
                    // the width becomes 50.
                    if (newPosition.X + newSize.Width < parentElement.ActualWidth)
                    {
                        element.Width = newSize.Width;
                    }
                    else
                    {
                        element.Width = parentElement.ActualWidth - newPosition.X;
                    }
                }
                else
                {
                    // Moving past the left edge leaves the width as it was and only pins the
                    // element at 0.
                    if (Canvas.GetLeft(element) > 0)
                    {
                        Canvas.SetLeft(element, 0);
                    }
                }

                if (newPosition.Y >= 0)
                {
                    Canvas.SetTop(element, newPosition.Y);
                    element.Height = newSize.Height;
                    
                    if (newPosition.Y + newSize.Height < parentElement.ActualHeight)
                    {
                        element.Height = newSize.Height;
                    }
                    else
                    {
                        element.Height = parentElement.ActualHeight - newPosition.Y;
                    }
                }
                else 
                {
                    if (Canvas.GetTop(element) > 0)
                    {
                        Canvas.SetTop(element, 0);
                    }
                }

                // Listeners hear of the change only after position and size are written.
                AdornerUpdated?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

                e.Handled = true;
                // Layout is run at once so the new size is measured and arranged before the next
                // drag delta arrives.
                element.UpdateLayout();
                parentElement.UpdateLayout();
            }
        }
    }

}
