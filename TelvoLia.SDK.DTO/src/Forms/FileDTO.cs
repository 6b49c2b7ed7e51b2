/*
 * Immutable record describing one file by checksum, download URL, name, optional size and version.
 */
using System;

namespace TelvoLia.SDK.DTO.Forms
{
    public record FileDTO(
        long? AnswerId,
        long QuestionId,
        string Checksum,
        string DownloadUrl,
        string Name,
        long? Size,
        string Version
    );
}
