/*
 * Immutable record linking question and answer ids to a status string, float progress and file
 * details.
 */
namespace TelvoLia.SDK.DTO.Attachments;

public record ResultAttachmentInfoDTO(
    long QuestionId,
    long AnswerId,
    string Status,
    float Progress,
    ResultFileInfoDTO File);
