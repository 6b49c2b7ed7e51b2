namespace TelvoLia.SDK.Interfaces.UI.Gallery;

/// <summary>
/// Camera dialog for barcode capture; Barcode stays None when nothing was captured or the dialog
/// was cancelled.
/// </summary>
public interface IBarcodeCameraDialog : ICommonCameraDialog
{
    /// <summary>
    /// Local filename of the barcode.
    /// </summary>
    Option<string> Barcode { get; }
}
