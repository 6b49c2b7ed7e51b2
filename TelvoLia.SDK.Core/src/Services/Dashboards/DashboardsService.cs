/*
 * Exposes dashboard retrieval as a service by forwarding each request to the API gateway together
 * with this service's logger, so callers need neither dependency directly.
 */
using LanguageExt;
using Serilog;
using System.Threading;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.Services.Dashboards;
using TelvoLia.SDK.DTO.Dashboards;

namespace TelvoLia.SDK.Core.Services.Dashboards
{
    public class DashboardsService : IDashboardsService
    {
        private readonly IApiGW _apiGW;
        private readonly ILogger _logger;

        public DashboardsService(IApiGW apiGW,
            ILogger logger)
        {
            _apiGW = apiGW;
            _logger = logger;
        }

        public TryAsync<ReportsTO> GetDashboards(CancellationToken cancellationToken)
        {
            // The gateway call is returned unchanged as a deferred TryAsync, so it runs and
            // captures failures only when the caller invokes or matches it.
            return _apiGW.GetDashboardsAsync(_logger, cancellationToken);
        }
    }
}
