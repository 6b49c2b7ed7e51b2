/*
 * Creates a named-pipe server end and waits until a client connects, returning the connected
 * stream or a failed Result. Each call makes a fresh pipe instance, so callers loop to accept
 * further connections.
 */
using LanguageExt.Common;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using TelvoLia.SDK.Interfaces.Services.DeepLinks;

namespace TelvoLia.SDK.Core.Services.DeepLinks
{
    public class NamedPipeDeepLinkServerStreamProvider : IDeepLinkServerStreamProvider
    {
        public async Task<Result<Stream>> ProvideConnectedServerStream()
        {
            try
            {
                var security = new PipeSecurity();

                // Only the current Windows user is granted access, so other accounts cannot
                // connect to this pipe.
                security.AddAccessRule(new PipeAccessRule(
                    WindowsIdentity.GetCurrent().Name,
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow));

                // This allows up to 10 concurrent instances of this pipe name, in message mode,
                // with 1024-byte in and out buffers.
                var serviceStream = NamedPipeServerStreamAcl.Create(
                    "FORM.DEEPLINK",
                    PipeDirection.InOut,
                    10,
                    PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous | PipeOptions.WriteThrough,
                    1024,
                    1024,
                    security);

                // The returned stream is already connected, and the caller owns it and must
                // dispose it.
                await serviceStream.WaitForConnectionAsync();

                return serviceStream;
            }
            catch(Exception ex)
            {
                return new Result<Stream>(ex);
            }
        }
    }
}
