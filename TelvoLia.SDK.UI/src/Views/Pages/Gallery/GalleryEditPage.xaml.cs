using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanguageExt;
using TelvoLia.SDK.Interfaces.UI.Gallery;
using TelvoLia.SDK.UI.Controls;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Views.Pages.Gallery
{
    /// <summary>
    /// Image editing page of the gallery: markup drawing, crop, rotation and flips. The page holds
    /// the display transforms; the view model reads them to apply the same change to the image.
    /// </summary>
    public partial class GalleryEditPage : Page
    {
        private readonly IGalleryViewModel _model;

        public GalleryEditPage(IGalleryViewModel model)
        {
            InitializeComponent();
            DataContext = _model = model;
        }

        /// <summary>
        /// Flip then rotation, as shown; a plain matrix so the image code can apply it to bitmaps.
        /// </summary>
        public Transform GetTransform() => new MatrixTransform(editTransform.Value);

        public ScaleTransform GetScaleTransform() => scaleTransform;

        public RotateTransform GetRotateTransform() => transformRotate;

        public ImageCropControl GetCropControl() => cropControl;

        public void Rotate(double angle) => transformRotate.Angle = (transformRotate.Angle + angle) % 360;

        public void Flip(bool isHorizontal)
        {
            if (isHorizontal)
            {
                scaleTransform.ScaleX *= -1;
            }
            else
            {
                scaleTransform.ScaleY *= -1;
            }
        }

        public void ResetTransform()
        {
            transformRotate.Angle = 0;
            scaleTransform.ScaleX = 1;
            scaleTransform.ScaleY = 1;
        }

        public (byte[] rawImage, Option<byte[]> rawMarkup) Crop(Rect rect, byte[] image, byte[] markup) =>
            cropControl.Crop(rect, image, Optional(markup));

        private void InkCanvas_StrokeCollected(object sender, InkCanvasStrokeCollectedEventArgs e) => _model.AddStrokeToHistory(e.Stroke);
    }
}
