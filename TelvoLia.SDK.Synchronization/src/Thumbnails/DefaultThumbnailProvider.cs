/*
 * Maps a file to the name of a stock icon in the thumbs folder, matching by extension first, then
 * by MIME type, and finally falling back to Default.png.
 */
using MimeMapping;
using LanguageExt;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TelvoLia.SDK.Interfaces.Synchronization;

namespace TelvoLia.SDK.Synchronization.Thumbnails
{
    public class DefaultThumbnailProvider : IThumbnailProvider
    {
        /// <summary>
        /// Built once, on first use of the type. Each file in thumbs, such as pdf.png, becomes key
        /// pdf.png paired with the MIME type guessed for file.pdf; with no thumbs folder the map is
        /// empty and every lookup ends at Default.png.
        /// </summary>
        public static Map<string, string> ExtensionToThumbnailMap = new(Directory.Exists("thumbs") ? Directory.EnumerateFiles("thumbs").Map(e => (Path.GetFileName(e).ToLower() ?? "", MimeUtility.GetMimeMapping("file." + Path.GetFileNameWithoutExtension(e).ToLower()))) : Enumerable.Empty<(string File, string MimeType)>());

        public Task<string> GetThumbnail(string filePath, string mimeType, Func<bool> checkThumbnailExistance, Func<bool> checkMarkupExistance, Task<Option<byte[]>> getImageData, Task<Option<byte[]>> getMarkupData, Func<byte[], Task> storeThumbnail, string storageId, bool forceThumbnailGeneration = false)
        {
            return Task.FromResult(((IEnumerable<(string File, string MimeType)>)ExtensionToThumbnailMap).Find(e => Path.GetExtension(filePath).ToLower() == "." + Path.GetFileNameWithoutExtension(e.File).ToLower()).Match(e => e.File ?? "", () => GetThumbnailByMimeType(mimeType)));
        }

        public static string GetThumbnailByMimeType(string mimeType)
        {
            // Icons whose guessed type is the generic octet-stream are excluded, so that type
            // never matches an icon.
            return ((IEnumerable<(string File, string MimeType)>)ExtensionToThumbnailMap)
                .Filter(e => e.MimeType != "application/octet-stream")
                .Find(e => e.MimeType == mimeType)
                .Match(e => e.File ?? "", () => "Default.png");
        }
    }
}
