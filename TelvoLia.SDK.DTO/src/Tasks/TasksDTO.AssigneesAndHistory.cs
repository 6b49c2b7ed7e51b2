/*
 * Immutable records for task assignee filter requests and their paged results, plus task history
 * values, each of which is one of three subtypes of an empty base record: text, a date-time with
 * offset, or an actor.
 */
using System;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace TelvoLia.SDK.DTO.Tasks;

public record ContactFiltersDTO(ContactFilterDTO[] Items);
public record TaskAssigneeFilterValuesRequestDTO(long Limit, long Offset, string Search, long[] TaskDefinitions);
public record TaskAssigneeFilterValueDTO(long ContactId, string Name);
public record TaskAssigneeFilterValuesDTO(TaskAssigneeFilterValueDTO[] Items, long Total); 

public record ActorDTO(long Id, string Name);

/// <summary>
/// Has no members of its own, so a history value can be held as this one type and told apart by its
/// concrete subtype.
/// </summary>
public record TaskHistoryItemValueDTO { }
public record TaskHistoryItemStringValueDTO(string StringValue) : TaskHistoryItemValueDTO();
public record TaskHistoryItemDateValueDTO(DateTimeOffset DateValue) : TaskHistoryItemValueDTO();
public record TaskHistoryItemActorValueDTO(ActorDTO ActorValue) : TaskHistoryItemValueDTO();

public record TaskHistoryCustomPropertyDTO(long Id, string Title);
