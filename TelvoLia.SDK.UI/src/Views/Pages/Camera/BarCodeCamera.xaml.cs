/*
 * A camera window that scans barcodes from a live webcam feed. Loading the window starts capture,
 * and a dispatcher timer then starts only if the camera is really capturing. On each tick the
 * current frame is scaled to the window's content size, a centred square is cut out, and ZXing
 * tries to decode it. The first decoded text goes into the shared view model, capture stops, and
 * the dialog returns true. Closing the window stops the timer and the capture, and a camera that
 * is not available closes the window at once.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LanguageExt;
using MahApps.Metro.Controls;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Gallery;
using TelvoLia.SDK.UI.Controls.WebCam;
using ZXing;
using ZXing.Windows.Compatibility;
using Brushes = System.Drawing.Brushes;
using Point = System.Drawing.Point;

namespace TelvoLia.SDK.UI.Views.Pages.Camera
{
    public partial class BarCodeCamera : MetroWindow, IBarcodeCameraDialog
    {
        public BarCodeCamera(ICameraViewModel viewModel)
        {
            InitializeComponent();
            ViewModel = viewModel;
            DataContext = ViewModel;
            // Marks the shared camera view model as being in barcode mode; the photo camera window
            // sets the same flag to false.
            ViewModel.IsBarCodeCameraMode = true;

            // Events
            Loaded += (sender, args) => Initialize();
            Closing += (sender, args) => StopCapture();
            webCameraControl.CameraNotAvailable += WebCameraControl_CameraNotAvailable;

            // Timer
            _timer.Interval = BarCodeScanInterval;
            // The timer is only set up here; StartCapture starts it once the control reports that
            // it is capturing.
            _timer.Tick += TimerTick;
        }


        private readonly DispatcherTimer _timer = new DispatcherTimer();
        private readonly BarcodeReader _barcodeReader = new BarcodeReader();

        public TimeSpan BarCodeScanInterval { get; set; } = new TimeSpan(0, 0, 0, 0, 200);

        public ICameraViewModel ViewModel { get; private set; }

        /// <summary>
        /// Lists the capture devices every time it is read, so it reflects cameras that are plugged
        /// in or removed.
        /// </summary>
        public bool CameraAvailable => webCameraControl.GetVideoCaptureDevices().ToList().Count > 0;

        public Option<string> Barcode => ViewModel.BarCode;


        public void UnloadNative()
        {
            webCameraControl.UnloadNative();
        }



        #region Private Methods



        private void Initialize()
        {
            StartCapture();
        }


        private void WebCameraControl_CameraNotAvailable(object sender, EventArgs e)
        {
            Close();
        }

        private void StartCapture()
        {
            webCameraControl.StartCapture();

            // Stops the timer from ticking against a camera that failed to start.
            if (webCameraControl.IsCapturing)
            {
                _timer.Start();
            }
        }


        private void StopCapture()
        {
            // Both checks let this run safely from Closing even after a successful scan has
            // already stopped capture.
            if (_timer.IsEnabled)
            {
                _timer.Stop();
            }

            if (webCameraControl.IsCapturing)
            {
                webCameraControl.StopCapture();
            }
        }


        private void TimerTick(object sender, EventArgs e)
        {
            try
            {
                if (webCameraControl.IsCapturing)
                {
                    using (var bitmap = webCameraControl.GetCurrentImage())
                    {
                        // Resize image
                        var width = ((Panel) Content).ActualWidth;
                        var height = ((Panel) Content).ActualHeight;

                        using (var croppedBitmap = ResizeImage(bitmap, (int) width, (int) height))
                        {
                            var fullArea = new Rectangle(new Point(0, 0), croppedBitmap.Size);
                            // Only the centred square is decoded, so a barcode outside that area
                            // is not read.
                            var barCodeArea = CalculateCropRect(fullArea);


                            using (var green = CropImage(croppedBitmap, barCodeArea))
                            {
                                var barCode = _barcodeReader.Decode(green);

                                // No barcode in this frame: the timer keeps running and tries
                                // again on the next tick.
                                if (barCode == null)
                                {
                                    return;
                                }

                                ViewModel.BarCode = barCode.Text;

                                StopCapture();

                                // Setting DialogResult closes the window, and Closing then calls
                                // StopCapture again, where both guards turn it into a no-op.
                                DialogResult = true;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
            }
        }



        /// <summary>
        /// Builds a square whose side is the height minus 72 pixels of padding at the top and the
        /// bottom, centred vertically and shifted 20 pixels left of centre. For a 640×480 source
        /// the side is 480 − 144 = 336, y = 240 − 168 = 72, and x = 320 − 168 − 20 = 132.
        /// </summary>
        private static Rectangle CalculateCropRect(Rectangle sourceRect)
        {
            int topAndBottomPadding = 72;
            double percentageofsearchareaTaken = 20;
            double height = sourceRect.Height - (topAndBottomPadding * 2);
            double width = height;

            double y = (sourceRect.Height / 2) - (height / 2);

            double x = (sourceRect.Width / 2) - (width / 2) - percentageofsearchareaTaken;

            return new Rectangle((int) x, (int) y, (int) width, (int) height);
        }


        /// <summary>
        /// The crop area must lie inside the image, or Clone throws; in TimerTick that exception is
        /// caught, so the frame is simply skipped.
        /// </summary>
        private static Bitmap CropImage(Bitmap img, Rectangle cropArea)
        {
            using (var bmp = new Bitmap(img))
            {
                return bmp.Clone(cropArea, bmp.PixelFormat);
            }
        }


        private static Bitmap ResizeImage(Bitmap image, int width, int height)
        {
            var destRect = new Rectangle(0, 0, width, height);
            var destImage = new Bitmap(width, height);

            // Copies the source DPI so the resized bitmap keeps the same resolution metadata.
            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (var graphics = Graphics.FromImage(destImage))
            {
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (var wrapMode = new ImageAttributes())
                {
                    // TileFlipXY mirrors the edge pixels during bicubic sampling, which stops a
                    // faint border from appearing around the scaled image.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }

            return destImage;
        }



        #endregion
    }
}
