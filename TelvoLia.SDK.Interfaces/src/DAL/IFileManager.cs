using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using LanguageExt;

namespace TelvoLia.SDK.Interfaces.DAL
{
    /// <summary>
    /// General API definition to handle and manage content storage
    /// </summary>
    /// <remarks>
    /// This storage has the notion of storages, which can hold a set of associated documents that need to be managed by the consumers
    /// </remarks>
    public interface IFileManager
    {
        /// <summary>
        /// Path to Storage Root
        /// </summary>
        /// <returns></returns>
        string GetStorageRoot();

        /// <summary>
        /// Retrieve all storage keys
        /// </summary>
        /// <returns></returns>
        IEnumerable<string> GetAllStorageKeys();
        /// <summary>
        /// File names held under one storage key.
        /// </summary>
        IEnumerable<string> GetAllFilesForKey(string storageKey);

        /// <summary>
        /// Registers a storage key; the bool reports whether it succeeded.
        /// </summary>
        bool AddStorageKey(string storageKey);
        
        /// <summary>
        /// Remove
        /// </summary>
        /// <param name="storageKey"></param>
        /// <returns></returns>
        /// <remarks>
        /// Does not remove directory content
        /// </remarks>
        bool RemoveStorageKey(string storageKey);

        /// <summary>
        /// Remove all files associated with a given key
        /// </summary>
        /// <param name="storageKey"></param>
        /// <returns></returns>
        bool DeleteAllForStorageKey(string storageKey);

        /// <summary>
        /// Checks whether a file exists under a key. The file name is only unique within its
        /// storage key.
        /// </summary>
        bool FileExists(string storageKey, string fileName);
        /// <summary>
        /// Writes or replaces a file and its metadata under a key.
        /// </summary>
        Task<bool> AddOrUpdateFile(string storageKey, string fileName, byte[] data, string additionalMetadata, CancellationToken cancellationToken);
        
        /// <summary>
        /// Add or Update the file metadata
        /// </summary>
        /// <param name="storageKey"></param>
        /// <param name="fileName"></param>
        /// <param name="additionalMetadata"></param>
        /// <returns></returns>
        Task<bool> UpdateFileMetadata(string storageKey, string fileName, string additionalMetadata);
        
        /// <summary>
        /// Metadata stored for a file; None when there is none.
        /// </summary>
        Option<string> GetFileMetadata(string storageKey, string fileName);


        /// <summary>
        /// Retrieve an abritry file
        /// </summary>
        /// <param name="storageKey"></param>
        /// <param name="fileName"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<Option<byte[]>> GetFileAsByteArray(string storageKey, string fileName, CancellationToken cancellationToken);

        /// <summary>
        /// Delete an associated file
        /// </summary>
        /// <param name="storageKey"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        Task<bool> DeleteFile(string storageKey, string fileName);

        /// <summary>
        /// Renames a file within the same storage key.
        /// </summary>
        Task<bool> RenameFile(string storageKey, string fileName, string newFilename);

        //required to reclaim space, when files are deleted
        Task StorageCleanup();

        //close 
        void CloseStorage();

        //delete
        void DeleteStorage();
    }
}
