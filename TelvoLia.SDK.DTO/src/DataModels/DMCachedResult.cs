namespace TelvoLia.SDK.DTO.DataModels;

/// <summary>
/// Represents DMCachedResult data.
/// </summary>
public record DMCachedResult(string ResponseType, string Response);
