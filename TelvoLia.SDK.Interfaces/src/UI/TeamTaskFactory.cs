/*
 * Builds a team task view model from a TaskDTO and a definition.
 */
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks;

namespace TelvoLia.SDK.Interfaces.UI;

public delegate ITeamTaskViewModel TeamTaskFactory(TaskDTO task, ITaskDefinitionViewModel taskDefinitionViewModel);
