/*
 * Stores byte blobs by string key as numbered files in a directory. A JSON index maps each key to
 * its Metadata; it is kept in memory, persisted beside the directory, and optionally protected
 * with Windows DPAPI for the current user. Put writes each value to a fresh file number and then
 * points the key at it, while Delete and UpdateMetadata change only the index, and Shrink later
 * removes files the index no longer names. Every index change posts a signal to a channel, and a
 * background loop flushes the whole index once per signal. Each flush first copies the previous
 * index to a backup, which RestoreIndex falls back to when a load fails.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using LanguageExt;
using Newtonsoft.Json;
using Serilog;
using static LanguageExt.Prelude;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.Common.Extensions;

namespace TelvoLia.SDK.DAL.FileManager;

/// <summary>
/// FileIndex names the data file; Size is the stored length after protection, and OriginalSize is
/// the length given to Put, which Get checks after reading back.
/// </summary>
public record Metadata(
    long FileIndex,
    int Size,
    long OriginalSize,
    string AdditionalInfo
);

public class IndexCorruptedException : Exception
{
    public IndexCorruptedException() { }

    public IndexCorruptedException(Exception innerException) : base(string.Empty, innerException) { }
}

public class DataChecksumException : Exception
{
    public DataChecksumException() { }
}

public class BinaryStorage : IBinaryStorage
{
    /// <summary>
    /// Set by Dispose; from then on Get, Put and UpdateMetadata refuse work, while the other
    /// members keep running.
    /// </summary>
    private bool _disposed;

    private const string DATA_FILE_EXTENSION = ".dat";
    private const string INDEX_FILE_EXTENSION = ".idx";
    private const string BACKUP_FILE_EXTENSION = ".bak";

    private readonly ConcurrentDictionary<string, Metadata> _index;
    /// <summary>
    /// One lock per key, created on first Put and never removed, so writes to the same key run one
    /// at a time.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _semaphores = new ();
    /// <summary>
    /// File numbers held by Puts still running, which Shrink must not delete before the index
    /// refers to them.
    /// </summary>
    private readonly ConcurrentDictionary<long, Unit> _pendingFiles = new ();
    /// <summary>
    /// Each entry requests one index flush; the channel is unbounded, so writers never wait on it.
    /// </summary>
    private readonly Channel<Unit> _indexFlushChannel = Channel.CreateUnbounded<Unit>();
    /// <summary>
    /// Guards index restore, Delete, UpdateMetadata, Shrink and file number allocation in Put; it
    /// is not held while Put writes data.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new (1, 1);

    private readonly string _databaseFilePath;
    /// <summary>
    /// Highest file number handed out, and Put increments it atomically. It stays -1 when no index
    /// file exists, so the first Put writes file 0; after loading an empty index it is 0, so the
    /// first Put writes file 1.
    /// </summary>
    private long _lastFileIndex = -1;
    private readonly ILogger _logger;
    private readonly bool _encrypt;

    public BinaryStorage(string databaseFilePath, ILogger logger, bool encrypt = false, bool manualIndexFlush = false)
    {
        _logger = logger;
        _encrypt = encrypt;
        // The data path gets the .dat extension and is a directory of numbered data files; the
        // index sits beside it as the same path plus .idx, with its backup at .idx.bak.
        _databaseFilePath = databaseFilePath + DATA_FILE_EXTENSION;
        Directory.CreateDirectory(_databaseFilePath);
        _index = RestoreIndex();
        // With manualIndexFlush nothing reads the channel, so the index reaches disk only when a
        // caller invokes FlushIndex.
        if (!manualIndexFlush)
        {
            Task.Run(async () =>
            {
                while (await _indexFlushChannel.Reader.WaitToReadAsync())
                {
                    // One flush per signal; errors are only logged so the loop keeps serving later
                    // signals.
                    await _indexFlushChannel.Reader.ReadAsync();
                    try
                    {
                        await FlushIndex();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "[BINARY STORAGE] Failed to flush index of storage " + _databaseFilePath);
                    }
                }
            });
        }
    }

    /// <summary>
    /// A missing index yields an empty one. A failed read, decrypt or parse copies the backup over
    /// the index, deletes the backup and retries with block false, because the outer call already
    /// holds the semaphore. If no backup exists, or the retry fails too (its backup is gone by
    /// then), IndexCorruptedException reaches the caller.
    /// </summary>
    private ConcurrentDictionary<string, Metadata> RestoreIndex(bool block = true)
    {
        try
        {
            if (block)
                _semaphore.Wait();
            var indexPath = GetIndexFilepath();
            if (!File.Exists(indexPath))
                return new ConcurrentDictionary<string, Metadata>();
            
            var buffer = ReadAndDecrypt();
            var decodedBuffer = Encoding.UTF8.GetString(buffer);
            var index = JsonConvert.DeserializeObject<ConcurrentDictionary<string, Metadata>>(decodedBuffer);
            // Taking the maximum FileIndex keeps new Puts from reusing a number the index refers
            // to.
            _lastFileIndex = index.Count == 0 ? 0 : index.Values.Max(metadata => metadata.FileIndex);
            
            return index;
        }
        catch (Exception)
        {
            try
            {
                var backupFilePath = GetBackupFilepath(GetIndexFilepath());
                if (!File.Exists(backupFilePath))
                    throw new IndexCorruptedException();
                File.Copy(backupFilePath, GetIndexFilepath(), true);
                File.Delete(backupFilePath);
                return RestoreIndex(false);
            }
            catch (IndexCorruptedException)
            {
                throw;
            }
            catch (Exception innerException)
            {
                throw new IndexCorruptedException(innerException);
            }
        }
        finally
        {
            if (block)
                _semaphore.Release();
        }
    }

    private string GetIndexFilepath() => _databaseFilePath + INDEX_FILE_EXTENSION;

    public bool ContainsKey(string key) => _index.ContainsKey(key);

    /// <summary>
    /// Removes only the index entry; the data file stays until Shrink. An absent key returns false
    /// without signalling a flush.
    /// </summary>
    public async Task<bool> Delete(string key)
    {
        try
        {
            _logger.Verbose("[BINARY STORAGE] Trying to delete " + key + " from storage " + _databaseFilePath);
            await _semaphore.WaitAsync();
            if (!_index.TryRemove(key, out _))
                return false;
            _indexFlushChannel.Writer.TryWrite(new Unit());
            _logger.Verbose("[BINARY STORAGE] Successfully deleted " + key + " from storage " + _databaseFilePath);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Verbose($"[BINARY STORAGE] An exception occured while trying to delete {key} from storage {_databaseFilePath}: {ex.Message}");
            throw;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
    }

    public async Task<Option<byte[]>> Get(string key)
    {
        try
        {
            // A disposed store, an unknown key or a missing data file all give None.
            if (_disposed || !_index.TryGetValue(key, out var metadata) || !File.Exists(GetFilename(metadata.FileIndex)))
                return None;
            
            var buffer = await File.ReadAllBytesAsync(GetFilename(metadata.FileIndex));

            var result = DecryptAndDecompress(buffer, _encrypt);
            // Only the length is compared with OriginalSize. This exception is rethrown, while any
            // other failure, such as an unreadable file or a failed DPAPI unprotect, becomes None.
            if (result.Length != metadata.OriginalSize)
                throw new DataChecksumException();
            return result;
        }
        catch (DataChecksumException)
        {
            throw;
        }
        catch (Exception)
        {
            return None;
        }
    }

    private string GetFilename(long fileIndex) => $@"{_databaseFilePath}\{fileIndex}";

    public Option<string> GetMetadata(string key) =>
        _index.TryGetValue(key, out var metadata) ? Some(metadata.AdditionalInfo) : None;

    public async Task<bool> UpdateMetadata(string key, string metadata)
    {
        try
        {
            _logger.Verbose("[BINARY STORAGE] Trying to update " + key + " at storage " + _databaseFilePath);
            await _semaphore.WaitAsync();
            if (_disposed || !_index.TryGetValue(key, out var fileInfo) || !File.Exists(GetFilename(fileInfo.FileIndex)))
                return false;

            // TryUpdate succeeds only if the entry still equals the record read above by record
            // value equality; a Put that repointed the key in between makes it return false.
            if (!_index.TryUpdate(key, fileInfo with
            {
                AdditionalInfo = metadata
            }, fileInfo))
                return false;
            _indexFlushChannel.Writer.TryWrite(new Unit());
            _logger.Verbose("[BINARY STORAGE] Successfully updated " + key + " at storage " + _databaseFilePath);
            return true;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// The global semaphore is held only to fetch the key's lock, take the next file number and
    /// mark it pending. The protection step and the file write then run under the per-key lock
    /// alone. Each Put writes a new file and repoints the key, leaving the earlier file for Shrink,
    /// and any exception is logged and becomes false.
    /// </summary>
    public async Task<bool> Put(string key, byte[] data, string additionalMetadata)
    {
        _logger.Verbose($"[BINARY STORAGE] Trying to put {key} with size {data.Length} into storage {_databaseFilePath}");
        if (_disposed)
            return false;
        
        await _semaphore.WaitAsync();
        var keySemaphore = _semaphores.GetOrAdd(key, new SemaphoreSlim(1, 1));
        var newFileIndex = Interlocked.Increment(ref _lastFileIndex);
        _pendingFiles.TryAdd(newFileIndex, new Unit());
        _semaphore.Release();
        try
        {
            await keySemaphore.WaitAsync();
            var compressed = CompressAndEncrypt(data, _encrypt);
            var metadata = new Metadata(newFileIndex, compressed.Length, data.Length, additionalMetadata);
            await File.WriteAllBytesAsync(GetFilename(newFileIndex), compressed);

            _index.AddOrUpdate(key, metadata, (_, _) => metadata);

            _indexFlushChannel.Writer.TryWrite(new Unit());
            _logger.Verbose($"[BINARY STORAGE] Put operation success: key: {key} with size {data.Length} into storage {_databaseFilePath}");
            return true;
        }
        catch (Exception ex)
        {
            _logger.Verbose($"[BINARY STORAGE] An exception occured while trying to put {key} with size {data.Length} into storage {_databaseFilePath}: {ex.Message}");
            return false;
        }
        finally
        {
            // The mark is cleared only after the index points at the file, or after a failure, so
            // Shrink can then delete the file of a failed Put.
            _pendingFiles.TryRemove(newFileIndex, out _);
            keySemaphore?.Release();
        }
    }

    /// <summary>
    /// Serializes the whole in-memory index, not a delta. The backup is taken before the overwrite,
    /// so an interrupted write still leaves the previous index for RestoreIndex.
    /// </summary>
    public async Task FlushIndex()
    {
        BackupIndex();
        var serialized = JsonConvert.SerializeObject(_index).Bytes;
        await File.WriteAllBytesAsync(GetIndexFilepath(),
            _encrypt ? ProtectedData.Protect(serialized, null, DataProtectionScope.CurrentUser) : serialized);
    }

    private void BackupIndex()
    {
        if (!File.Exists(GetIndexFilepath()))
            return;
        File.Copy(GetIndexFilepath(), GetBackupFilepath(GetIndexFilepath()), true);
    }

    private string GetBackupFilepath(string originalFilepath) => originalFilepath + BACKUP_FILE_EXTENSION;

    public async Task Shrink()
    {
        try
        {
            await _semaphore.WaitAsync();
            // Anything in the data folder that neither the index nor a Put still in progress
            // references is deleted, including files left behind by overwritten or deleted keys.
            var pendingFiles = _pendingFiles.Keys.Select(GetFilename).ToArray();
            // Matching is by exact path string, so GetFilename must produce the same form that
            // Directory.GetFiles returns.
            var existingFilesFromIndex = _index.Values.Map(metadata => GetFilename(metadata.FileIndex)).Concat(pendingFiles);
            var existingFilesInDirectory = Directory.GetFiles(_databaseFilePath);
            var filesToRemove = existingFilesInDirectory.Except(existingFilesFromIndex);
            filesToRemove.Iter(File.Delete);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public IEnumerable<string> GetAllKeys() => _index.Keys.ToArray();

    /// <summary>
    /// pattern is matched as a key prefix, not as a wildcard.
    /// </summary>
    public IEnumerable<string> GetKeys(string pattern) => _index.Keys.Filter(key => key.StartsWith(pattern)).ToArray();

    public Option<long> GetOriginalSize(string key) => ContainsKey(key) ? _index[key].OriginalSize : None;

    private byte[] ReadAndDecrypt()
    {
        var encryptedBuffer = File.ReadAllBytes(GetIndexFilepath());
        return _encrypt ? ProtectedData.Unprotect(encryptedBuffer, null, DataProtectionScope.CurrentUser) : encryptedBuffer;
    }

    /// <summary>
    /// Only DPAPI is applied here, with no compression: when encryption is false the buffer is
    /// returned unchanged.
    /// </summary>
    internal static byte[] DecryptAndDecompress(byte[] buffer, bool encryption) => encryption ? ProtectedData.Unprotect(buffer, null, DataProtectionScope.CurrentUser) : buffer;
    internal static byte[] CompressAndEncrypt(byte[] buffer, bool encryption) => encryption ? ProtectedData.Protect(buffer, null, DataProtectionScope.CurrentUser) : buffer;
}
