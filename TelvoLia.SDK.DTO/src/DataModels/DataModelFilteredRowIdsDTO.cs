namespace TelvoLia.SDK.DTO.DataModels;

/// <summary>
/// Represents DataModelFilteredRowIdsDTO data.
/// </summary>
public record DataModelFilteredRowIdsDTO(long[] Items);
