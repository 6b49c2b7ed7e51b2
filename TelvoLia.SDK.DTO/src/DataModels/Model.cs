/*
 * Immutable records for client and modified models, each pairing a model id and optional view id
 * with filters; wrapper records hold arrays of them.
 */
namespace TelvoLia.SDK.DTO.DataModels
{
    public record ClientModelDTO(
        long ModelId,
        long? ViewId,
        long Snapshot,
        ContactDataModelFiltersDTO Filters
    );

    public record ClientModelsDTO(
        ClientModelDTO[] Items
    );

    /// <summary>
    /// Unlike ClientModelDTO, the filters and snapshot here are nullable; only ModelId and
    /// ModifiedAmount must be present.
    /// </summary>
    public record ModifiedModelDTO(
        long ModelId,
        long? ViewId,
        string? ModelVersion,
        string? ViewVersion,
        string? Label,
        long? Amount,
        ContactDataModelFiltersDTO? ContactDataModelFilters,
        long ModifiedAmount,
        string? NameFormula,
        long? Snapshot
    );

    public record ModifiedModelsDTO(
        ModifiedModelDTO[] Items
    );
}
