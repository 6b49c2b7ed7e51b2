/*
 * Upload context for a log, given as raw bytes and a file name.
 */
namespace TelvoLia.SDK.Interfaces.Synchronization
{
    public interface ILogUploadContext : IUploadContext<string>
    {
        byte[] Data { get; }

        string Filename { get; } 
    }
}
