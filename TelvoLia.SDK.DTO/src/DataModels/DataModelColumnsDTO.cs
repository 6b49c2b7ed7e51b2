namespace TelvoLia.SDK.DTO.DataModels;

/// <summary>
/// Represents DataModelColumnsDTO data.
/// </summary>
public record DataModelColumnsDTO(DataModelColumnMetaDTO[] Items);
