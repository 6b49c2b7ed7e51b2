namespace TelvoLia.SDK.DTO.DataModels;

/// <summary>
/// Represents ContactFilterRowDTO data.
/// </summary>
public record ContactFilterRowDTO(DataModelValueDTO[] Fields);
