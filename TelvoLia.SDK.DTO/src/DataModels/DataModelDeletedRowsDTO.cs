namespace TelvoLia.SDK.DTO.DataModels;

/// <summary>
/// Represents DataModelDeletedRowsDTO data.
/// </summary>
public record DataModelDeletedRowsDTO(long[] Items);
