namespace TelvoLia.SDK.Interfaces.DAL;

/// <summary>
/// The file manager that keeps the branding files, registered apart from the user's other files.
/// </summary>
public interface IBrandingFileManager : IFileManager
{
}
