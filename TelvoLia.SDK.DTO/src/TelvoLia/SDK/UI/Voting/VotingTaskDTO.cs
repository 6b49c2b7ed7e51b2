/*
 * Positional records for a voting task, which nests its definition, with its status and property
 * arrays, and an optional response.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TelvoLia.SDK.UI.Voting;

public record TaskDefinitionDTO(
	long   Id,
	long   ActiveForDays,
	bool   RequiredToCloseTask,
	long?  StatusQuestionId,
	StatusDTO[] Statuses,
	PropertyDTO[] Properties);

/// <summary>
/// The property: target puts the converter on the generated PropertyType property, so JSON holds
/// the enum name rather than its number.
/// </summary>
public record PropertyDTO(
    long    Id,
    long?  QuestionId,
    long?  AnswerId,
    [property: JsonConverter(typeof(StringEnumConverter))]
    DTO.ValueType PropertyType);

public record StatusDTO(
	long    Id,
	long?   AnswerId,
	bool    Closed,
	bool    IsDefault);

public record ResponseDTO(
    long   ResponseId,
    string responseOfflineId);

public record VotingTaskDTO(
	long   Id,
	long StatusId,
	string Summary,
	string? SummaryExpression,
    string Description,
	string? DescriptionExpression,
    DateTimeOffset CreatedAt,
	TaskDefinitionDTO TaskDefinition,
	ResponseDTO? Response);
