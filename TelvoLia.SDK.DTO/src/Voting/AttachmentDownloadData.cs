
/*
 * Immutable record holding one required URL plus optional markup and thumbnail URLs that default
 * to null.
 */
namespace TelvoLia.SDK.DTO.Voting;

public record AttachmentDownloadData(string  Url, string? MarkupUrl = null, string? ThumbnailUrl = null);
