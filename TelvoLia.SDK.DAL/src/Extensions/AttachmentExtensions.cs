/*
 * Duplicates a form attachment as a separate mapping. It keeps the content, the answer and
 * response links and the state, and clears the identifiers tied to the remote copy.
 */
using TelvoLia.SDK.DTO.Entities.Forms;

namespace TelvoLia.SDK.DAL.Extensions;

public static class AttachmentExtensions
{
    /// <summary>
    /// Builds a new object field by field, so the source attachment is left untouched. FileId and
    /// LastSynced restart at zero, so the copy shares neither the source's file mapping nor its
    /// remote sync time. The response ids, Version, State and Timestamp are carried over unchanged.
    /// </summary>
    public static FormAttachment Copy(this FormAttachment attachment) => new FormAttachment
                                                                          {
                                                                              AnswerId = attachment.AnswerId,
                                                                              Checksum = attachment.Checksum,
                                                                              FileId = 0L, // Wont keep same ID as they should be distinct mappings
                                                                              FileName = attachment.FileName,
                                                                              LastSynced = 0L, // Dont keep remote timestamp, this will be a new online blob
                                                                              LocalFileName = attachment.LocalFileName,
                                                                              MimeType = attachment.MimeType,
                                                                              Name = attachment.Name,
                                                                              QuestionId = attachment.QuestionId,
                                                                              ResponseOfflineId = attachment.ResponseOfflineId,
                                                                              ResponseOnlineId = attachment.ResponseOnlineId,
                                                                              Size = attachment.Size,
                                                                              State = attachment.State,
                                                                              Version = attachment.Version,
                                                                              Timestamp = attachment.Timestamp
                                                                          };
}
