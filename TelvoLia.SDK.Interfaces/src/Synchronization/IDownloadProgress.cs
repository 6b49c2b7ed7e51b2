/*
 * Reports download progress as two settable int counters, Completed and Total.
 */
namespace TelvoLia.SDK.Interfaces.Synchronization
{
    public interface IDownloadProgress
    {
        int Completed { get; set; }

        int Total { get; set; }
    }
}
