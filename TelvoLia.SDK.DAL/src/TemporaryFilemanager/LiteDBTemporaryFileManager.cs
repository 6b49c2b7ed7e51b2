/*
 * Keeps temporary files in LiteDB's file storage inside a temp.db database in the temp folder.
 * Construction creates the folder if needed, opens the database and rebuilds it, then runs Clean
 * so every stored file and every other file in the folder is removed. Unlike
 * BinaryTemporaryFileManager, an exception while opening is logged but not rethrown. Reads check
 * existence first and return None for unknown ids.
 */
using LiteDB;
using TelvoLia.SDK.Interfaces.DAL;
using LanguageExt;
using Serilog;

namespace TelvoLia.SDK.DAL.TemporaryFilemanager;

public class LiteDBTemporaryFileManager : ITemporaryFileManager
{
    private readonly string _tempPath;
    private readonly LiteDatabase _database;
    private readonly ILogger _logger;

    public LiteDBTemporaryFileManager(string tempPath, ILogger logger)
    {
        _tempPath = tempPath;
        _logger = logger;

        try
        {
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            _database = new LiteDatabase(_tempPath + "\\temp.db");
            // Rebuild rewrites the data file, reclaiming space left by files deleted earlier.
            _database.Rebuild();
        }
        catch (Exception ex)
        {
            LogFatal(ex);
        }

        Clean();
    }

    public Task AddFileFrom(string filePath, string id)
    {
        // LiteDB reads the file at filePath and stores its contents under id.
        _database.FileStorage.Upload(id, filePath);
        return Task.CompletedTask;
    }

    public Task AddFileFrom(string filename, byte[] data)
    {
        using (var memoryStream = new MemoryStream(data))
        {
            // The filename serves as both the file id and the stored file name.
            _database.FileStorage.Upload(filename, filename, memoryStream);
            return Task.CompletedTask;
        }
    }
    
    public Task Clean()
    {
        // Each stored file is deleted by its id; the folder filter below keeps only the exact name
        // temp.db, unlike the prefix match in BinaryTemporaryFileManager.
        _database.FileStorage.FindAll().Iter(x => _database.FileStorage.Delete(x.Id));

        // Files aren't automatically removed from the temp file
        Directory.GetFiles(_tempPath)
            .Filter(x => Path.GetFileName(x) != "temp.db")
            .Iter(x => File.Delete(x));

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns false when no file with that id exists.
    /// </summary>
    public Task<bool> DeleteFile(string filename) => Task.FromResult(_database.FileStorage.Delete(filename));

    public bool FileExists(string fileName) => _database.FileStorage.Exists(fileName);

    public async Task<Option<byte[]>> GetFileAsByteArray(string filename)
    {
        // Runs on the thread pool; errors other than a missing file are logged as fatal and give
        // None.
        return await Task.Run(() =>
        {
            try
            {
                if (!_database.FileStorage.Exists(filename))
                {
                    return Option<byte[]>.None;
                }

                using var stream = new MemoryStream();
                _database.FileStorage.Download(filename, stream);
                return stream.ToArray();
            }
            catch (Exception ex)
            {
                LogFatal(ex);
                return Option<byte[]>.None;
            }
        });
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
        if (!_database.FileStorage.Exists(filename))
        {
            return Option<long>.None;
        }
        var fileInfo = _database.FileStorage.FindById(filename);
        // Length is the stored size in bytes, converted to Some.
        return fileInfo.Length;
    }

    public void Dispose()
    {
        _database.Dispose();
    }
}
