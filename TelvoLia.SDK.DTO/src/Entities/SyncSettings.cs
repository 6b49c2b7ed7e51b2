/*
 * Maps one row of sync_settings for Dapper.Contrib, holding account-wide options: pin and upload
 * permissions, autosave, file download and cleanup rules, languages, tab names and visibility,
 * logo, login and user ids, time zone and features.
 */
using Dapper.Contrib.Extensions;

namespace TelvoLia.SDK.DTO.Entities;

/// <summary>
/// Table and Key come from Dapper.Contrib.Extensions through the using above, so Id is treated as
/// database-generated.
/// </summary>
[Table("sync_settings")]
public class SyncSettings : IEntity
{
    [Key]
    public long Id { get; set; }
    public bool AllowPin { get; set; }
    public bool AllowUploadSingleResponse { get; set; }
    public bool AutosaveResponses { get; set; }
    public string? NativeAppColor { get; set; }
    public bool DownloadFiles { get; set; }
    /// <summary>
    /// CleanUpRule is paired with UploadedFilesTtlInDays, which holds a count of days.
    /// </summary>
    public CleanupRules CleanUpRule { get; set; }
    public long UploadedFilesTtlInDays { get; set; }
    public bool HideCompleted { get; set; }
    public string? AccountLanguage { get; set; }
    public string? DefaultLanguage { get; set; }
    /// <summary>
    /// SupportedLanguages is one string, so any list inside it is split by the code that reads it.
    /// </summary>
    public string? SupportedLanguages { get; set; }
    public string? FormsTabName { get; set; }
    public string? TasksTabName { get; set; }
    public string? DashboardsTabName { get; set; }
    public bool FormsTabVisible { get; set; }
    public bool TasksTabVisible { get; set; }
    public bool DashboardsTabVisible { get; set; }
    public string? LogoUrl { get; set; }
    public string? LogoVersion { get; set; }
    public long LastSynced { get; set; }
    public string? Login { get; set; }
    public long UserId { get; set; }
    public long ContactId { get; set; }
    /// <summary>
    /// LoginExpirationTimeout is nullable, so the column can hold no value at all as well as a
    /// number.
    /// </summary>
    public long? LoginExpirationTimeout { get; set; }
    public string? TimeZoneId { get; set; }
    /// <summary>
    /// Features is kept as plain text with no structure enforced here.
    /// </summary>
    public string? Features { get; set; }
}
