/*
 * Produces a thumbnail string for a file. It is given checks for an existing thumbnail and markup,
 * tasks that yield the image and markup bytes, a callback that stores the thumbnail, and a storage
 * id. forceThumbnailGeneration defaults to false.
 */
using LanguageExt;

namespace TelvoLia.SDK.Interfaces.Synchronization
{
    public interface IThumbnailProvider
    {
        Task<string> GetThumbnail(
            string filePath,
            string mimeType,
            Func<bool> checkThumbnailExistance,
            Func<bool> checkMarkupExistance,
            Task<Option<byte[]>> getImageData,
            Task<Option<byte[]>> getMarkupData,
            Func<byte[], Task> storeThumbnail,
            string storageId,
            bool forceThumbnailGeneration = false);
    }
}
