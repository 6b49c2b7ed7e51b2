/*
 * Maps the settings table through Dapper.Contrib, holding sync flags, autosave, task-list view and
 * sorting choices, and language preferences.
 */
using Dapper.Contrib.Extensions;

namespace TelvoLia.SDK.DTO.Entities
{
    [Table("settings")]
    public class Settings : IEntity
    {
        [Key]
        public long Id { get; set; }
        public bool ForceFullSync { get; set; }
        public bool UploadWhenOnline { get; set; }
        public bool Autosave { get; set; }
        public bool AutosaveIsSetByUser { get; set; }
        public long LastUpload { get; set; }
        public long LastDownload { get; set; }
        public bool TaskCardViewActive { get; set; }
        public long TaskDefinitionFilter { get; set; }
        /// <summary>
        /// TasksSortField and TasksSortDirection are enum-typed, so Dapper stores their underlying
        /// integer values in the table.
        /// </summary>
        public TasksSortFields TasksSortField { get; set; }
        public TasksSortDirection TasksSortDirection { get; set; }
        public string TasksSortFieldCustomProperty { get; set; }
        public string Language { get; set; }
        /// <summary>
        /// All user settings are held in this single string column rather than in separate fields.
        /// </summary>
        public string UserSettings { get; set; }
    }
}
