/*
 * Event record that bundles a task search, its results, management rules, task statuses and
 * optional context into one immutable value.
 */
using System.Collections.Generic;
using LanguageExt;
using TelvoLia.SDK.DTO.Tasks;

namespace TelvoLia.SDK.Events;

/// <summary>
/// The two Option fields come from LanguageExt, so a missing definition id or selected context is
/// an explicit None.
/// </summary>
public record ManagedTasksPortionReceived(TasksSearchDTO TasksSearchDTO,
                                          TasksDTO TasksDTO,
                                          Option<long> TaskDefinitionId,
                                          TaskDefinitionsMetaDTO ManagementRules,
                                          IEnumerable<TaskStatusDTO> TaskStatuses,
                                          Option<SelectedTaskContext> SelectedTaskContext,
                                          bool LoadAll);
