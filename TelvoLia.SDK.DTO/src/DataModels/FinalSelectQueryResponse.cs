/*
 * Response pairing a global count with items of id, unique id and value.
 */
namespace TelvoLia.SDK.DTO.DataModels;

public record FinalSelectQueryResponse(long GlobalCount, FinalSelectQueryResponseItem[] Items)
    : Response();

public record FinalSelectQueryResponseItem(string Id, string UniqueId, string Value);
