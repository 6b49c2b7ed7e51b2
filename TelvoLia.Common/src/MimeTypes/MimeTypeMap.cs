using HeyRed.Mime;

namespace TelvoLia.Common.MimeTypes;

/// <summary>
/// MIME type lookups, handed on to the MimeTypesMap package.
/// </summary>
public static class MimeTypeMap
{
    /// <summary>
    /// Takes an extension with or without its dot, or a file name; unknown ones give
    /// application/octet-stream.
    /// </summary>
    public static string GetMimeType(string extension) => MimeTypesMap.GetMimeType(extension);

    /// <summary>
    /// The extension with its leading dot, e.g. ".pdf".
    /// </summary>
    public static string GetExtension(string mimeType) => "." + MimeTypesMap.GetExtension(mimeType);
}
