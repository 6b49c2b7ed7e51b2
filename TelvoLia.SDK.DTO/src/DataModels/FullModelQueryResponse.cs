/*
 * Response describing one model by id and complex name, with its fields keyed by string.
 */
namespace TelvoLia.SDK.DTO.DataModels;

public record FullModelQueryResponse(string Id, string ComplexName, Dictionary<string, string> Fields)
    : Response();
