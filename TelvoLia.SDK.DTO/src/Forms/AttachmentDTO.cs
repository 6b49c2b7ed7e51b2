/*
 * Immutable record tying a file to a question, with optional answer and markup ids.
 */
namespace TelvoLia.SDK.DTO.Forms
{
  public record AttachmentDTO(
    long QuestionId,
    long? AnswerId,
    long FileId,
    long? MarkupId,
    string Timestamp
    ) { }
}
