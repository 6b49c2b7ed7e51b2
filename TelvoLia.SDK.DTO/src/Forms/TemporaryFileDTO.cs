/*
 * Immutable record identifying a temporary file by its Id and Version string.
 */
using System;

namespace TelvoLia.SDK.DTO.Forms
{
    public record TemporaryFileDTO(long Id, string Version);
}
