/*
 * Immutable record with a model id, optional view id, amount, name formula and snapshot, compared
 * by value.
 */
namespace TelvoLia.SDK.DTO.Tasks
{
    public record ModelDTO(
        long  ModelId,
        long? ViewId,
        long  Amount,
        string NameFormula,
        long  Snapshot);
}
