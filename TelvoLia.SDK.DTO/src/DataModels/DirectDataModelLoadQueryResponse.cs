/*
 * Response holding a total count and rows, each a dictionary keyed by long.
 */
namespace TelvoLia.SDK.DTO.DataModels;

public record DirectDataModelLoadQueryResponse(long Total, IDictionary<long, string>[] Items)
    : Response();
