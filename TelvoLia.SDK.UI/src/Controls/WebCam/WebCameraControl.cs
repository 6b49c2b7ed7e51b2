// Stand-in for the camera device control (a device is not rebuilt here): it finds no video capture
// device, so StartCapture raises CameraNotAvailable and the camera pages show their no-camera path.
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace TelvoLia.SDK.UI.Controls.WebCam
{
    public class WebCameraControl : UserControl
    {
        public event EventHandler CameraNotAvailable;
        public event EventHandler TakePhotoButtonClick;

        public bool IsCapturing { get; private set; }

        public IEnumerable<string> GetVideoCaptureDevices() => Array.Empty<string>();

        public void StartCapture() => CameraNotAvailable?.Invoke(this, EventArgs.Empty);

        public void StopCapture() => IsCapturing = false;

        public System.Drawing.Bitmap GetCurrentImage() => null;

        public void UnloadNative() => StopCapture();
    }
}
