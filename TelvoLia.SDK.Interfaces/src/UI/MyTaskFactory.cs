/*
 * Builds an IMyTaskViewModel from a MyTask, its task definition view model, property values, an
 * assignee string and a FormResponse.
 */
using System.Collections.Generic;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks;

namespace TelvoLia.SDK.Interfaces.UI;

public delegate IMyTaskViewModel MyTaskFactory(
   MyTask task,
   ITaskDefinitionViewModel taskDefinitionViewModel,
   IEnumerable<MyTaskPropertyValue> properties,
   string assignee, FormResponse response);
