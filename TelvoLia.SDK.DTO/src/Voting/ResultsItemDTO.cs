/*
 * Immutable record whose question, answer, column and type values are all held as strings, not
 * numbers.
 */
namespace TelvoLia.SDK.DTO.Voting;

public record ResultsItemDTO(string QuestionId, string AnswerId, string ColumnNum, string Type);
