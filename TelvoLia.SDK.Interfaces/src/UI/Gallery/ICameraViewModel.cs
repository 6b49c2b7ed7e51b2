/*
 * Camera state: a barcode-mode flag and the captured file name or barcode text.
 */
namespace TelvoLia.SDK.Interfaces.UI.Gallery;

public interface ICameraViewModel : IViewModelBase
{
    bool IsBarCodeCameraMode { get; set; }
    string FileName { get; set; }

    string BarCode { get; set; }
}
