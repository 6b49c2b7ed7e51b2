/*
 * Keeps files in one BinaryStorage file and addresses each by its storage key, an underscore and
 * its file name, so storage keys exist only as key prefixes. The constructor opens the storage and
 * sets _opened. The file methods validate their arguments, call the storage, and mostly turn
 * exceptions into a fatal log entry and false or None. CloseStorage disposes the storage and
 * clears _opened, and DeleteStorage removes the file only after that, the order
 * StorageManager.RemoveStorage follows.
 */
using LanguageExt;
using Serilog;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Interfaces.DAL;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.DAL.FileManager;

public class BinaryStorageFileManager : IFileManager
{
    #region Fields

    private readonly string _storagePath;
    private readonly string _storageFilePath;
    private readonly IBinaryStorage _database;

    private readonly ILogger _logger;

    /// <summary>
    /// True only while the storage opened successfully and has not been closed; DeleteStorage
    /// checks it before removing the file.
    /// </summary>
    private bool _opened = false;

    #endregion Fields

    #region Constructors

    public BinaryStorageFileManager(Some<string> storagePath, Option<string> databaseName, ILogger logger, ProtectData protectData)
    {
        _storagePath = storagePath;
        _logger = logger;
        try
        {
            // Without a database name the file is named storage inside storagePath.
            _storageFilePath = Path.Combine(_storagePath,
                                            databaseName.Match(name => name, () => "storage"));

            _database = new BinaryStorage(_storageFilePath, logger, protectData.Value, false);

            _opened = true;
        }
        catch (Exception ex)
        {
            // A failure here leaves _database null and _opened false; the exception is logged, not
            // rethrown.
            LogFatal(ex);
        }
    }

    #endregion Constructors

    #region Public Methods

    public async Task<bool> AddOrUpdateFile(string storageKey, string fileName, byte[] data, string additionalMetadata,
                                            CancellationToken cancellationToken)
    {
        storageKey.ThrowIfNullOrEmpty(nameof(storageKey));
        fileName.ThrowIfNullOrEmpty(nameof(fileName));
        data.ThrowIfNull(nameof(data));

        try
        {
            using (var memoryStream = new MemoryStream(data))
            {
                var key = GetCombinedKey(storageKey, fileName);
                // The bool from Put is returned as is; an exception gives false.
                return await _database.Put(key, data, additionalMetadata);
            }
        }
        catch (Exception ex)
        {
            LogFatal(ex);
            return false;
        }
    }

    public async Task<bool> UpdateFileMetadata(string storageKey, string fileName, string additionalMetadata)
    {
        storageKey.ThrowIfNullOrEmpty(nameof(storageKey));
        fileName.ThrowIfNullOrEmpty(nameof(fileName));

        try
        {
            var key = GetCombinedKey(storageKey, fileName);
            return await _database.UpdateMetadata(key, additionalMetadata);
        }
        catch (Exception ex)
        {
            LogFatal(ex);
            return false;
        }
    }

    public Option<string> GetFileMetadata(string storageKey, string fileName)
    {
        storageKey.ThrowIfNullOrEmpty(nameof(storageKey));
        fileName.ThrowIfNullOrEmpty(nameof(fileName));

        try
        {
            return _database.GetMetadata(GetCombinedKey(storageKey, fileName));
        }
        catch (Exception ex)
        {
            LogFatal(ex);
            return None;
        }
    }

    /// <summary>
    /// Only validates the key: storage keys need no registration because they are just prefixes of
    /// combined keys.
    /// </summary>
    public bool AddStorageKey(string storageKey)
    {
        storageKey.ThrowIfNullOrEmpty(nameof(storageKey));
        return true;
    }

    public bool DeleteAllForStorageKey(string storageKey)
    {
        storageKey.ThrowIfNullOrEmpty(nameof(storageKey));
        return RemoveStorageKey(storageKey);
    }

    public Task<bool> DeleteFile(string storageKey, string fileName)
    {
        storageKey.ThrowIfNullOrEmpty(nameof(storageKey));
        fileName.ThrowIfNullOrEmpty(nameof(fileName));

        return _database.Delete(GetCombinedKey(storageKey, fileName));
    }

    public bool FileExists(string storageKey, string fileName)
    {
        storageKey.ThrowIfNullOrEmpty(nameof(storageKey));
        fileName.ThrowIfNullOrEmpty(nameof(fileName));
        return _database.ContainsKey(GetCombinedKey(storageKey, fileName));
    }

    /// <summary>
    /// Passes the storage key plus an underscore as the prefix, so abc lists the entries stored as
    /// abc_....
    /// </summary>
    public IEnumerable<string> GetAllFilesForKey(string storageKey) => _database.GetKeys(storageKey + "_");

    public IEnumerable<string> GetAllStorageKeys()
    {
        var keys = _database.GetAllKeys();

        // Recovers the storage key from each combined key. abc_photo.jpg gives abc, and
        // offline_42_photo.jpg gives offline_42, because the offline_ prefix is kept and only the
        // text up to the next underscore is added to it.
        var mapped = keys.Map(key => key.StartsWith("offline_")
                                         ? "offline_"
                                         + key.Substring("offline_".Length).Split('_').Head() // Take only the key part, not the other suffix of the resulting key
                                         : key.Split('_').Head());

        // Several files under one storage key map to the same value, so duplicates are removed.
        return mapped.Distinct();
    }

    public async Task<Option<byte[]>> GetFileAsByteArray(string storageKey, string fileName, CancellationToken cancellationToken)
    {
        storageKey.ThrowIfNullOrEmpty(nameof(storageKey));
        fileName.ThrowIfNullOrEmpty(nameof(fileName));

        try
        {
            var key = GetCombinedKey(storageKey, fileName);
            return await _database.Get(key);
        }
        catch (Exception ex)
        {
            LogFatal(ex);
            return None;
        }
    }

    public string GetStorageRoot() => _storagePath;

    public bool RemoveStorageKey(string storageKey)
    {
        storageKey.ThrowIfNullOrEmpty(nameof(storageKey));

        // Get all files for given storage key then remove them, since remove storage key command does not exist
        GetAllFilesForKey(storageKey).Iter(async _ => await _database.Delete(_));

        return true;
    }

    public async Task<bool> RenameFile(string storageKey, string fileName, string newFilename)
    {
        try
        {
            var key = GetCombinedKey(storageKey, fileName);
            // A missing source entry gives false without writing anything.
            return await (await _database.Get(key)).MatchAsync(async data =>
            {
                // Get metadata
                var metadata = _database.GetMetadata(key);
                // An entry without metadata is copied with an empty metadata string.
                var metadataStr = metadata.Match(@as => @as, () => string.Empty);

                // Put under new name
                var newKey = GetCombinedKey(storageKey, newFilename);
                // If writing the new entry fails, the old entry is kept, so the data is not lost.
                if (!await _database.Put(newKey, data, metadataStr))
                {
                    return false;
                }

                // Delete old one
                if (newKey != key)
                {
                    await _database.Delete(key);
                }

                return true;
            }, () => false);
        }
        catch (Exception ex)
        {
            LogFatal(ex);
            return false;
        }
    }

    public void RescanStorage()
    {
        // NO-OP
    }

    #endregion Public Methods

    #region Private Methods

    /// <summary>
    /// Example: abc and photo.jpg give abc_photo.jpg.
    /// </summary>
    private static string GetCombinedKey(string storageKey, string filename) => storageKey + "_" + filename;

    private void LogFatal(Exception ex) => _logger.Fatal($"An exception occured when using main file storage: {ex.Message} - {ex.StackTrace}");

    /// <summary>
    /// Asks the underlying binary storage to shrink itself to clean it up.
    /// </summary>
    public async Task StorageCleanup()
    {
        try
        {
            await _database?.Shrink();
        }
        catch (Exception ex)
        {
            LogFatal(ex);
        }
    }

    public void CloseStorage()
    {
        // Disposes the storage if it was created and marks the manager closed, which DeleteStorage
        // requires.
        _database?.Dispose();
        _opened = false;
    }

    public void DeleteStorage()
    {
        // An open storage is left on disk. Only a closed or never-opened manager deletes its file,
        // and a failed delete is logged.
        if (!_opened)
        {
            try
            {
                File.Delete(_storageFilePath);
            }
            catch (Exception ex)
            {
                _logger.Fatal($"Could not remove storage {_storageFilePath} beacause of exception: {ex.Message}");
            }
        }
    }

    #endregion Private Methods
}
