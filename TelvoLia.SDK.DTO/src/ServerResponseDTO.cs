/*
 * Server reply record in which Error and ApplicationStatusCode may be null.
 */
namespace TelvoLia.SDK.DTO;

public record ServerResponseDTO(
    long StatusCode,
    string Status,
    string Message,
    ServerResponseErrorDetails? Error,
    string ApplicationStatus,
    long? ApplicationStatusCode);
