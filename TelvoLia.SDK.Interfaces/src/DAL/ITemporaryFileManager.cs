using System;
using System.Threading.Tasks;
using LanguageExt;

namespace TelvoLia.SDK.Interfaces.DAL
{
    /// <summary>
    /// Handles temporary files, which can be used to keep transient data around the local device or file system
    /// </summary>
    /// <remarks>
    /// Usually this will be either Camera or Audio temporary files, or files attached to Formres responses,
    /// which are not part of the answers
    /// </remarks>
    public interface ITemporaryFileManager : IDisposable
    {
        /// <summary>
        /// Delete all temporary files
        /// </summary>
        /// <returns></returns>
        Task Clean();

        /// <summary>
        /// Retrieve the repository folder path for temporary files
        /// </summary>
        /// <returns></returns>
        String GetTempPath();

        /// <summary>
        /// Check if there is a file on the temporary repository bearing the provided filename
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        Boolean FileExists(string fileName);

        /// <summary>
        /// Add a file from a given file path on the client device
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        /// <remarks>
        /// Filename will be generated automatically
        /// </remarks>
        Task AddFileFrom(string filePath, String id);

        /// <summary>
        /// Add a temporary file from a Byte[] buffer
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        Task AddFileFrom(string filename, byte[] data);

        /// <summary>
        /// Get a given temporary file as a Byte Array
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        Task<Option<byte[]>> GetFileAsByteArray(string filename);

        /// <summary>
        /// Move a given temporary file from its repoository to another location, to preserve the temporary file
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="destinationFilePath"></param>
        /// <returns></returns>
        Boolean MoveFileTo(string filename, string destinationFilePath);

        /// <summary>
        /// Delete a temporary file on its repository
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        Task<Boolean> DeleteFile(string filename);
    
        /// <summary>
        /// Retrieve the file zsize
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        Option<long> GetFileSize (string filename);
    }
}
