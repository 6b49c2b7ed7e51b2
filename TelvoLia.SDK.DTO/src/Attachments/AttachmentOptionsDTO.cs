/*
 * Immutable record of attachment options, where every setting except AllowChoseGallery is nullable
 * and so can be left null.
 */
namespace TelvoLia.SDK.DTO.Attachments;

public record AttachmentOptionsDTO(
    int? ImageFileSize,
    bool? AllType,
    bool? ImageEnable,
    bool? AllowEditImage,
    bool AllowChoseGallery,
    int? ImageQuality,
    bool? DocEnable,
    int? DocSize,
    bool? OtherEnable,
    int? FileSize,
    string? FileExtensions,
    string[]? FileExtensionsWhitelist);
