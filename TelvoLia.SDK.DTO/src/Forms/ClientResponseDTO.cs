/*
 * Holds one client-device response with its attachments, device, results, status and timestamps,
 * identified by an offline id.
 */
using System.IO.Compression;
using Dapper.Contrib.Extensions;
using Destructurama.Attributed;
using LanguageExt;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Linq.Expressions;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Forms;
namespace TelvoLia.SDK.DTO.Forms;

/// <summary>
/// Newtonsoft writes and reads Status by enum name, not number; MasterRespondentOfflineId may be
/// left out and then stays null.
/// </summary>
public record ClientResponseDTO
(
    AttachmentDTO[] Attachments,
    DeviceInfoDTO Device,
    string OfflineId,
    ResultDTO[] Results,
    [property: Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    ResponseStatus Status,
    string Created,
    string Updated,
    string? MasterRespondentOfflineId = default
);
