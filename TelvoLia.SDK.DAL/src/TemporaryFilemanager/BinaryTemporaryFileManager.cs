/*
 * Keeps temporary files as byte arrays in a BinaryStorage file named temp.db in the temp folder,
 * keyed by file id. Construction creates the folder if needed, opens the store, starts Clean to
 * empty it and then shrinks it; any failure there is logged as fatal and rethrown. Reads that
 * throw are logged and return None.
 */
using TelvoLia.SDK.Interfaces.DAL;
using LanguageExt;
using Serilog;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DAL.FileManager;

namespace TelvoLia.SDK.DAL.TemporaryFilemanager;

public class BinaryTemporaryFileManager : ITemporaryFileManager
{
    private readonly string _tempPath;
    private readonly IBinaryStorage _database;
    private readonly ILogger _logger;

    public BinaryTemporaryFileManager(string tempPath, ILogger logger)
    {
        _tempPath = tempPath;
        _logger = logger;

        try
        {
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            _database = new BinaryStorage(_tempPath + "\\temp.db", logger, false, false);
            
            Clean();
            
            _database.Shrink();
        }
        catch (Exception ex)
        {
            LogFatal(ex);
            throw;
        }
    }
    
    /// <summary>
    /// The whole file is read into memory and stored under id with an empty third argument.
    /// </summary>
    public async Task AddFileFrom(string filePath, string id) =>
        await _database.Put(id, await File.ReadAllBytesAsync(filePath), string.Empty);

    public Task AddFileFrom(string filename, byte[] data) =>
        _database.Put(filename, data, string.Empty);
    
    public async Task Clean()
    {
        // Starts a delete for every stored key and waits for all of them together.
        _ = await _database
            .GetAllKeys()
            .Map(key => _database.Delete(key))
            .WhenAll();
        
        // Then removes disk files except those whose names start with temp.db, so the store's own
        // file stays.
        Directory.GetFiles(_tempPath)
            .Filter(x => !Path.GetFileName(x).StartsWith("temp.db"))
            .Iter(x => File.Delete(x));
    }

    public Task<bool> DeleteFile(string filename) => _database.Delete(filename);

    public bool FileExists(string fileName) => _database.ContainsKey(fileName);

    public async Task<Option<byte[]>> GetFileAsByteArray(string filename)
    {
        try
        {
            // Any exception while reading is logged as fatal and the caller gets None instead.
            return await _database.Get(filename);
        }
        catch (Exception ex)
        {
            LogFatal(ex);
            return Option<byte[]>.None;
        }
    }

    public string GetTempPath() => _tempPath;

    public bool MoveFileTo(string filename, string destinationFilePath)
    {
        return false;
    }

    private void LogFatal(Exception ex) =>
        _logger.Fatal("An exception occured when using temp file storage: " + ex.Message + " - " + ex.StackTrace);
    
    public Option<long> GetFileSize(string filename)
    {
        return _database.GetOriginalSize(filename);
    }

    public void Dispose()
    {
        _database.Dispose();
    }
}
