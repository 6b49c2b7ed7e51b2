/*
 * Immutable record holding one DateTimeOffset, so the due date keeps its UTC offset.
 */
using System;

namespace TelvoLia.SDK.DTO.Tasks;

public record TaskChangeDueDateDTO(DateTimeOffset DueDate);
