/*
 * Immutable record tying a file's name and data to a question and answer, with optional markup
 * data.
 */
namespace TelvoLia.SDK.DTO.Voting;

public record AttachmentData(long QuestionId, long AnswerId, string Filename, string Data, string? MarkupData = null);
