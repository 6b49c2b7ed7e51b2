/*
 * Fetches dashboard reports as a TryAsync, so a failure comes back as a value rather than being
 * thrown.
 */
namespace TelvoLia.SDK.Interfaces.Services.Dashboards;

using LanguageExt;
using System.Threading;
using TelvoLia.SDK.DTO.Dashboards;

public interface IDashboardsService
{
    TryAsync<ReportsTO> GetDashboards(CancellationToken cancellationToken);
}
