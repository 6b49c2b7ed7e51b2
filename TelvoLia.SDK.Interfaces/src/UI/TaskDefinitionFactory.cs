/*
 * Builds a task definition view model from a TaskDefinition, its statuses, its custom properties
 * and the related form view model.
 */
using System.Collections.Generic;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;

namespace TelvoLia.SDK.Interfaces.UI;

public delegate ITaskDefinitionViewModel TaskDefinitionFactory(
   TaskDefinition td,
   IEnumerable<MyTaskStatus> statuses,
   IEnumerable<TaskDefinitionCustomProperty> properties,
   IFormViewModel formVM);
