using System.Threading;

namespace TelvoLia.SDK.Interfaces.UI.Tasks;

/// <summary>
/// Action on specific task having also parameter (e.g. reassign task).
/// </summary>
/// <param name="task">Task the action should be performed upon.</param>
/// <param name="parameter">Additional parameter to process the task with.</param>
public delegate Task ParameteredBulkAction<T>(ITaskViewModel task, T parameter, CancellationToken cancellationToken);
