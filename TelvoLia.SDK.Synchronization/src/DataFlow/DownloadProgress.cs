/*
 * Holds two settable counters, a total and a completed count.
 */
using TelvoLia.SDK.Interfaces.Synchronization;

namespace TelvoLia.SDK.Synchronization.DataFlow
{
    public class DownloadProgress : IDownloadProgress
    {
        public int Total { get; set; }

        public int Completed { get; set; }
    }
}
