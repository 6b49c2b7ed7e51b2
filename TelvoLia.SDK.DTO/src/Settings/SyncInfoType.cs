/*
 * Three kinds of sync. FULL is zero and therefore the default.
 */
namespace TelvoLia.SDK.DTO.Settings
{
    public enum SyncInfoType
    {
        FULL,
        INCREMENTAL,
        UPLOAD,
    }
}
