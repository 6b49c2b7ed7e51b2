/*
 * Builds a reassign view model from a definition, an assignee id and a task id.
 */
using TelvoLia.SDK.Interfaces.UI.Tasks;

namespace TelvoLia.SDK.Interfaces.UI;

public delegate IReassignTaskViewModel ReassignTeamTaskVMFactory(ITaskDefinitionViewModel taskDefinitionViewModel, long initialAssigneeId, long taskId);
