namespace TelvoLia.SDK.DTO.DataModels;

/// <summary>
/// Represents ContactFilterRowsDTO data.
/// </summary>
public record ContactFilterRowsDTO(ContactFilterRowDTO[] Items, long Limit, long Offset);
