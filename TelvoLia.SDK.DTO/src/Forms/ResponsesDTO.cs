/*
 * Immutable Newtonsoft.Json-annotated records for responses: ResponsesDTO wraps a ResponseDTO
 * array with nullable paging values, and each ResponseDTO nests ResponseTraceDTO entries.
 */
using System;
using Newtonsoft.Json;

namespace TelvoLia.SDK.DTO.Forms
{
  public record ResponseTraceDTO(
    bool? Encountered
    , long? Page
    , bool? Passed
    ) { }

  public record ResponseIdDTO(
    long Id
    ) { }

  /// <summary>
  /// Created and Updated are serialized through the StringToDateTimeOffset converter;
  /// MasterRespondentOfflineId defaults to null, so constructor callers may omit it.
  /// </summary>
  public record ResponseDTO(
    [property: JsonConverter(typeof(StringToDateTimeOffset))] DateTimeOffset Created
    , long Id
    , string Label
    , string OfflineId
    , ResponseStatus Status
    , ResponseTraceDTO[] Trace
    , [property: JsonConverter(typeof(StringToDateTimeOffset))] DateTimeOffset Updated
    , string AttachmentsUrl
    , string Url
    , string MasterRespondentOfflineId = null
    ) { }

  public record ResponsesDTO(
    ResponseDTO[] Items
    , long? Limit
    , long? Offset
    , long? Total
    ) { }
}
