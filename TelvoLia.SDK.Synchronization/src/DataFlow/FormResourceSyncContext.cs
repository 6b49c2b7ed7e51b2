/*
 * Pairs one form resource and its bytes with a form sync context, visible only inside the
 * assembly.
 */
using TelvoLia.SDK.DTO.Entities.Forms;

namespace TelvoLia.SDK.Synchronization.DataFlow;

internal class FormResourceSyncContext
{
    internal FormSyncContext FormSyncContext { get; set; } = null!;
    internal FormResource FormResource { get; set; } = null!;
    internal byte[] Data { get; set; } = null!;
}
