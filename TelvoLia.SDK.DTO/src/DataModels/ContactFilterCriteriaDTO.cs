namespace TelvoLia.SDK.DTO.DataModels;

/// <summary>
/// Represents ContactFilterCriteriaDTO data.
/// </summary>
public record ContactFilterCriteriaDTO(DataModelFilterValueDTO[]? Filters, long? Limit, long? Offset, string? Query,
    long[]? TaskIds);
