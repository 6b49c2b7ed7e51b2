/*
 * Immutable positional record pairing a file with its markup file for an optional answer and
 * question.
 */
namespace TelvoLia.SDK.DTO.Forms
{
    public record ExtendedFileDTO(
        long? AnswerId,
        long? QuestionId,
        FileDTO File,
        FileDTO Markup
    );
}
