namespace TelvoLia.SDK.Interfaces.Services;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Supplies extra URL and title pairs for display; an empty sequence means there are no links to
/// show.
/// </summary>
public interface ICustomLinksService
{
    Task<IEnumerable<(string Url, string Title)>> GetCustomLinks(CancellationToken cancellationToken = default);
}
