/*
 * Maps one row of forms_attachments, tying a file to a response, question and answer, along with
 * its server ids, checksum, version, names, markup link, local copy, size, sync time and state.
 */
using System;

namespace TelvoLia.SDK.DTO.Entities.Forms
{
    [Dapper.Contrib.Extensions.Table("forms_attachments")]
    public class FormAttachment : IEntity
    {
        [Dapper.Contrib.Extensions.Key]
        public long Id { get; set; }
        /// <summary>
        /// A response can be matched by its numeric online id or by its string offline id.
        /// </summary>
        public long ResponseOnlineId { get; set; }
        public string? ResponseOfflineId { get; set; }
        public long QuestionId { get; set; }
        public long AnswerId { get; set; }
        public long FileId { get; set; }
        public long MarkupId { get; set; }
        /// <summary>
        /// Checksum and Version are stored as text and are not checked against the file by this
        /// class.
        /// </summary>
        public string? Checksum { get; set; }
        public string? Version { get; set; }
        public string? Name { get; set; }
        public string? FileName { get; set; }
        public string? MarkupUrl { get; set; }
        /// <summary>
        /// Local file name (file that is on device)
        /// </summary>
        public string? LocalFileName { get; set; }
        public string? MimeType { get; set; }
        public long Size { get; set; }
        public long LastSynced { get; set; }
        public AttachmentState State { get; set; }

        /// <summary>
        /// Timestamp is stored apart from LastSynced, so the two can hold different values.
        /// </summary>
        public long Timestamp { get; set; }
    }
}
