/*
 * Holds the message strings that a server error response carries.
 */
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO;

public record ServerResponseErrorDetails(
    string[] Messages);
