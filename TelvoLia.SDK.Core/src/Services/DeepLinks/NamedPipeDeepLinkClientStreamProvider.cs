/*
 * Opens a client connection to the same named pipe the server provider listens on. Connection
 * errors are returned as a failed Result and are not thrown.
 */
using LanguageExt.Common;
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using TelvoLia.SDK.Interfaces.Services.DeepLinks;

namespace TelvoLia.SDK.Core.Services.DeepLinks
{
    public class NamedPipeDeepLinkClientStreamProvider : IDeepLinkClientStreamProvider
    {
        public async Task<Result<Stream>> ProvideConnectedClientStream()
        {
            try
            {
                var clientPipe = new NamedPipeClientStream("FORM.DEEPLINK");
                // No timeout is given, so this waits until a server end of the pipe is available.
                await clientPipe.ConnectAsync();

                return clientPipe;
            }
            catch(Exception ex)
            {
                return new Result<Stream>(ex);
            }
        }
    }
}
