/*
 * Supplies a server-side Stream for deep links asynchronously, with any failure carried inside a
 * Result.
 */
namespace TelvoLia.SDK.Interfaces.Services.DeepLinks;

using LanguageExt.Common;
using System.IO;
using System.Threading.Tasks;

public interface IDeepLinkServerStreamProvider
{
    Task<Result<Stream>> ProvideConnectedServerStream();
}
