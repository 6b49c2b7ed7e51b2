// Stand-in for the MimeMapping package (not served here): MimeUtility.GetMimeMapping, which
// 006 DefaultThumbnailProvider calls with "file.<ext>", handing on to the served MimeTypesMap.
using HeyRed.Mime;

namespace MimeMapping;

public static class MimeUtility
{
    /// <summary>The MIME type of a file name or extension; "application/octet-stream" when unknown.</summary>
    public static string GetMimeMapping(string file) => MimeTypesMap.GetMimeType(file);
}
