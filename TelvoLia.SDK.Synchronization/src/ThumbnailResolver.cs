/*
 * Picks between a provider that renders an image thumbnail and one that returns a stock icon name,
 * deciding by file extension first and MIME type second. Both providers receive the caller's
 * arguments unchanged.
 */
using LanguageExt;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.Synchronization.Thumbnails;
using System;
using System.IO;
using System.Threading.Tasks;

namespace TelvoLia.SDK.Synchronization
{
    public class ThumbnailResolver
    {       
        private readonly IThumbnailProvider _generatedThumbnailProvider;
        private readonly IThumbnailProvider _defaultProvider;
        /// <summary>
        /// These are compared with the lowercased extension, so .JPG matches, while .jpeg and .tiff
        /// fall through to the MIME check.
        /// </summary>
        private Arr<string> _canBeGeneratedByExtension = Arr.create(
            ".jpg",
            ".bmp",
            ".gif",
            ".png",
            ".tif");

        public ThumbnailResolver()
        {
            _defaultProvider = new DefaultThumbnailProvider();
            _generatedThumbnailProvider = new GeneratedThumbnailProvider();
        }

        public Task<string> ResolveThumbnail(string fileName, string mimeType, Func<bool> checkThumbnailExistance, Func<bool> checkMarkupExistance,
            Task<Option<byte[]>> getImageData, Task<Option<byte[]>> getMarkupData, Func<byte[], Task> storeThumbnail, string storageId, bool forceThumbnailGeneration = false)
        {
            if (ThumbnailCanBeGenerated(fileName, mimeType))
            {
                return _generatedThumbnailProvider.GetThumbnail(fileName, mimeType, checkThumbnailExistance, checkMarkupExistance, getImageData, getMarkupData, storeThumbnail, storageId, forceThumbnailGeneration);
            }

            return _defaultProvider.GetThumbnail(fileName, mimeType, checkThumbnailExistance, checkMarkupExistance, getImageData, getMarkupData, storeThumbnail, storageId, forceThumbnailGeneration);
        }

        /// <summary>
        /// For example, report.PNG matches by extension, and scan.webp with image/webp matches
        /// through the MIME check; a null mimeType with an unlisted extension throws.
        /// </summary>
        private bool ThumbnailCanBeGenerated(string fileName, string mimeType)
        {
            return _canBeGeneratedByExtension.Find(e => e == Path.GetExtension(fileName).ToLower()).Match(
                    _ => true,
                    () => mimeType.Contains("image/"));
        }
    }
}
