/*
 * Carries a portal's settings as one immutable record, grouping flags, custom links, colour, time
 * zone and nested settings objects.
 */
namespace TelvoLia.SDK.DTO.Settings
{
    /// <summary>
    /// Each bool? flag can be null, so an unset flag stays distinct from an explicit false.
    /// </summary>
    public record PortalSettingsDTO(
        bool? AllowPin,
        bool? AutosaveResponses,
        CustomLinkDTO[] CustomLinks,
        string NativeAppColor,
        bool? DownloadFiles,
        GarbageCollectorDTO GC,
        bool? HideCompleted,
        LanguagesDTO Languages,
        PortalUserLoginExpirationDTOV2 LoginExpiration,
        LogoDTO Logo,
        SyncStatusDTO Sync,
        TabsDTO Tabs,
        bool? AllowUploadSingleResponse,
        string TimeZoneId
    );
}
