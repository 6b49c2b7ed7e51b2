/*
 * Generic download processor contract that exposes one asynchronous call producing a TResult.
 */
namespace TelvoLia.SDK.Interfaces.Synchronization
{
    public interface IDownloadProcessor<TPortion, TResult>
    {
        Task<TResult> GetResults();
    }
}
