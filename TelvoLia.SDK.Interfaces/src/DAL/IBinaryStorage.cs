using LanguageExt;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelvoLia.SDK.Interfaces.DAL
{
    /// <summary>
    /// Key-value store for binary blobs with optional string metadata; disposing it ends use of the
    /// instance.
    /// </summary>
    public interface IBinaryStorage : IDisposable
    {
        /// <summary>
        /// Check if a key exists in the storage
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        Boolean ContainsKey(String key);

        /// <summary>
        /// Get the binary data associated with a key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        Task<Option<byte[]>> Get(String key);

        /// <summary>
        /// Get the original compressed version of the uploaded data for a given key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        /// <remarks>
        /// This is exceedingly helpful to get an actual estimation of how much space was used for that object
        /// </remarks>
        Option<long> GetOriginalSize(String key);

        /// <summary>
        /// Get all keys available on the storage
        /// </summary>
        /// <returns></returns>
        IEnumerable<String> GetAllKeys();
        /// <summary>
        /// Keys that match a pattern; what counts as a match is defined by the implementation.
        /// </summary>
        IEnumerable<String> GetKeys (String pattern);

        /// <summary>
        /// Add or Update an entry
        /// </summary>
        /// <param name="key"></param>
        /// <param name="data"></param>
        /// <param name="additionalMetadata"></param>
        /// <returns></returns>
        Task<Boolean> Put(String key, Byte[] data, String additionalMetadata);

        /// <summary>
        /// Get Additional metadata (if previoulsy inserted)
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        Option<String> GetMetadata (String key);

        /// <summary>
        /// Update / Replace Metadata
        /// </summary>
        /// <param name="key"></param>
        /// <param name="metadata"></param>
        /// <returns></returns>
        Task<Boolean> UpdateMetadata (String key, String metadata);

        /// <summary>
        /// Removes an entry; the Boolean reports whether the deletion succeeded.
        /// </summary>
        Task<Boolean> Delete(string key);

        /// <summary>
        /// Usually called at the Client / SDK side on start-up, to reclaim unused space and release memory
        /// </summary>
        /// <returns></returns>
        Task Shrink ();
    }
}
