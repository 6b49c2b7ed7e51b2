/*
 * Immutable record pairing a question id with an optional answer id, value format and value type.
 */
using System;

namespace TelvoLia.SDK.DTO.Tasks
{
    public record FormItemDTO(
        long    QuestionId,
        long?   AnswerId,
        string  ValueFormat,
        ValueType ValueType);
}
