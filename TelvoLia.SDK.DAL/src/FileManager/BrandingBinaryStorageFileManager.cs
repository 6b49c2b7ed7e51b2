using LanguageExt;
using Serilog;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.DAL;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.DAL.FileManager;

/// <summary>
/// For compatibility reasons, just use <see cref="BinaryStorageFileManager"/> in the background
/// </summary>
public class BrandingBinaryStorageFileManager : BinaryStorageFileManager, IBrandingFileManager
{
    #region Constructors

    /// <summary>
    /// Behaves exactly like the base manager, with the same file naming and key rules.
    /// </summary>
    public BrandingBinaryStorageFileManager(Some<string> storagePath, Option<string> databaseName, ILogger logger, ProtectData protectData)
        : base(storagePath, databaseName, logger, protectData)
    {
    }

    #endregion Constructors
}
