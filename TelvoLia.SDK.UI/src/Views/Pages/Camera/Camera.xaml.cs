/*
 * A photo-capture window that shares the camera view model with the barcode window but switches it
 * to photo mode. The constructor makes sure a temp folder under the application root exists and is
 * empty. When the control's take-photo button is pressed, the current frame is saved there as a
 * PNG, its path goes into the view model, and the dialog returns true.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using LanguageExt;
using MahApps.Metro.Controls;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Gallery;
using TelvoLia.SDK.UI.Controls.WebCam;

namespace TelvoLia.SDK.UI.Views.Pages.Camera
{
    public partial class Camera : MetroWindow, ICameraDialog
    {
        public Camera(ICameraViewModel viewModel)
        {
            InitializeComponent();

            var tempPath = Constants.AppRoot + "cameratemp";
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }
            else
            {
                // Clears photos left over from earlier sessions, so the folder only ever holds
                // files from this window.
                Directory.EnumerateFiles(tempPath).Iter(File.Delete);
            }
            ViewModel = viewModel;
            DataContext = ViewModel;

            ViewModel.IsBarCodeCameraMode = false;

            webCameraControl.CameraNotAvailable += WebCameraControl_CameraNotAvailable;
            webCameraControl.TakePhotoButtonClick += WebCameraControl_TakePhotoButtonClick;
            Loaded += (sender, args) => Initialize();
            Closing += (sender, args) => StopCapture();

        }

        public ICameraViewModel ViewModel { get; }

        public bool CameraAvailable => webCameraControl.GetVideoCaptureDevices().ToList().Count > 0;

        /// <summary>
        /// Wraps the saved path as an option, which is None before a photo is taken or when there
        /// is no view model.
        /// </summary>
        public Option<string> Filename => Prelude.Optional(ViewModel?.FileName);

        public void UnloadNative()
        {
            webCameraControl.UnloadNative();
        }

        private void Initialize()
        {
            webCameraControl.StartCapture();
        }

        private void StopCapture()
        {
            if (webCameraControl.IsCapturing)
            {
                webCameraControl.StopCapture();
            }
        }


        private void WebCameraControl_CameraNotAvailable(object sender, EventArgs e)
        {
            Close();
        }


        private void WebCameraControl_TakePhotoButtonClick(object sender, EventArgs e)
        {
            var dirPath = $@"{Constants.AppRoot}{"cameratemp"}\";
            // The UTC tick count names each file, so photos taken in one session get different
            // names.
            var filePath = $@"{dirPath}{DateTime.UtcNow.Ticks}.png";

            webCameraControl.GetCurrentImage().Save(filePath, System.Drawing.Imaging.ImageFormat.Png);

            ViewModel.FileName = filePath;

            // The path is stored before the result is set, so the caller can read Filename as soon
            // as ShowDialog returns true.
            DialogResult = true;
        }

    }
}
