namespace TelvoLia.SDK.Interfaces.UI.Gallery;

/// <summary>
/// Camera dialog for photos; Filename stays None when no image was taken.
/// </summary>
public interface ICameraDialog : ICommonCameraDialog
{
    /// <summary>
    /// Local filename of the image.
    /// </summary>
    Option<string> Filename { get; }
}
