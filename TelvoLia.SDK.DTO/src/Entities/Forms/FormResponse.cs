/*
 * Maps one row of forms_responses, holding a response's online and offline ids, statuses, label,
 * dates, traces and answers text, along with upload, change, delete and pin flags, the page index,
 * links and a master offline id.
 */
namespace TelvoLia.SDK.DTO.Entities.Forms
{
    [Dapper.Contrib.Extensions.Table("forms_responses")]
    public class FormResponse : IEntity
    {
        [Dapper.Contrib.Extensions.Key]
        public long Id { get; set; }
        public long FormId { get; set; }
        /// <summary>
        /// A response carries both a numeric online id and a string offline id; other tables such
        /// as forms_attachments and tasks refer to it by either one.
        /// </summary>
        public long OnlineId { get; set; }
        public string? OfflineId { get; set; }
        public ResponseStatus Status { get; set; }
        /// <summary>
        /// Status and RawStatus share the ResponseStatus type but are stored as two separate
        /// columns.
        /// </summary>
        public ResponseStatus RawStatus { get; set; }
        public string? Label { get; set; }
        public long CreateDate { get; set; }
        public long UpdateDate { get; set; }
        public string? Traces { get; set; }
        public string? Answers { get; set; }
        public long LastSynced { get; set; }
        public bool Uploaded { get; set; }
        public UploadStatus UploadStatus { get; set; }
        public bool Changed { get; set; }
        public bool Deleted { get; set; }
        public bool Pinned { get; set; }
        /// <summary>
        /// PageIndex is an int while the other numeric fields are long.
        /// </summary>
        public int PageIndex { get; set; }
        public string? AttachmentsUrl { get; set; }
        public string? Url { get; set; }
        public string? MasterOfflineId { get; set; }
    }
}
