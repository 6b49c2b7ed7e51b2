/*
 * Carries a task update from a form; Option marks status, summary and description that may be
 * absent.
 */
using LanguageExt;

namespace TelvoLia.SDK.DTO.Tasks;

public record TaskUpdatedFromForm(
    long Id,
    long TaskId,
    Option<long> StatusId,
    PropertyDTO[] Properties,
    Option<string> Summary,
    Option<string> Description
);
