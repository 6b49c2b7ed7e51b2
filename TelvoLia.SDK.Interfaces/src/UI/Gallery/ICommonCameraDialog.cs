namespace TelvoLia.SDK.Interfaces.UI.Gallery;

public interface ICommonCameraDialog : IDialog
{
    /// <summary>
    /// Camera can be unavailable if there is no library for captura camera loaded.
    /// </summary>
    bool CameraAvailable { get; }
    /// <summary>
    /// Releases the native camera library, after which CameraAvailable no longer applies.
    /// </summary>
    void UnloadNative();
}
