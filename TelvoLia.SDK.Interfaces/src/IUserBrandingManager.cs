/*
 * Extends branding management with an async logo download from a URL and a general load.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TelvoLia.SDK.Interfaces;

public interface IUserBrandingManager : IBrandingManager
{
    Task DownloadAndUpdateAsync(string logoUrl, CancellationToken cancellationToken = default);

    Task LoadAsync(CancellationToken cancellationToken = default);
}
