/*
 * Builds a reassign view model from a task definition, initial assignee id, summary and an async
 * confirmation callback.
 */
using System;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.UI.Tasks;

namespace TelvoLia.SDK.Interfaces.UI;

public delegate IReassignTaskViewModel ReassignMyTaskVMFactory(
   ITaskDefinitionViewModel taskDefinitionViewModel,
   long initialAssigneeId,
   string summary,
   Func<CustomDialogButtonKind, long, Task> confirmationAction);
