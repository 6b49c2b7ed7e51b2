/*
 * Pairs an optional Id with ExtendedFileDTO items; record equality compares the Items array by
 * reference.
 */
namespace TelvoLia.SDK.DTO.Forms
{
    public record ResponseFilesDTO(long? Id, ExtendedFileDTO[] Items);
}
