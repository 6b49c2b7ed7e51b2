/*
 * Asynchronous step run on each task of a bulk operation, cancellable by token.
 */
using System.Threading;

namespace TelvoLia.SDK.Interfaces.UI.Tasks;

public delegate Task BulkAction(ITaskViewModel task, CancellationToken cancellationToken);
