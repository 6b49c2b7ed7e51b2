/*
 * Response with a global count plus items pairing each raw value with its formatted value.
 */
namespace TelvoLia.SDK.DTO.DataModels;

public record FilterQueryResponse(long GlobalCount, FilterQueryResponseItem[] Items)
        : Response();

public record FilterQueryResponseItem(string Value, string ValueFormatted);
