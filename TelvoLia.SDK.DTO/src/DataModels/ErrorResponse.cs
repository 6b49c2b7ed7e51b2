/*
 * Response variant that carries only an error message string.
 */
namespace TelvoLia.SDK.DTO.DataModels;

public record ErrorResponse(string Message)
    : Response();
