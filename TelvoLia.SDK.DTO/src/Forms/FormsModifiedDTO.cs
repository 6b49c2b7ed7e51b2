/*
 * Immutable record pairing an array of deleted item ids with a FormsDTO.
 */
namespace TelvoLia.SDK.DTO.Forms
{
  public record FormsModifiedDTO(
    long[] DeletedItems
    , FormsDTO Modified
    ) { }
}
