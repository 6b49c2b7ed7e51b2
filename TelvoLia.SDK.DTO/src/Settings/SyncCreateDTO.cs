/*
 * Defines the records for registering a sync: the request sends app version, device details and
 * sync type, and the response echoes them with an Id and sync time.
 */
using System;

namespace TelvoLia.SDK.DTO.Settings
{
    /// <summary>
    /// Newtonsoft's StringEnumConverter writes SyncType as its name rather than its number.
    /// </summary>
    public record SyncCreateDTO(
        string AppVersion,
        SyncDeviceInfoDTO DeviceInfo,
        [property: Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))] SyncInfoType SyncType
    );

    public record SyncDeviceInfoDTO(
        string Id,
        string Model,
        [property: Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))] Platform Platform,
        string OsVersion
    );

    public record SyncCreateResponseDTO(
        long Id,
        SyncInfoType SyncType,
        string AppVersion,
        DateTimeOffset SyncedAt,
        SyncDeviceInfoDTO DeviceInfo
    );
}
