/*
 * Immutable record holding a file's thumbnail path, name, long size and editable flag.
 */
namespace TelvoLia.SDK.DTO.Attachments;

public record ResultFileInfoDTO(string ThumbnailPath, string FileName, long FileSize, bool IsEditable);
