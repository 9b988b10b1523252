/*
 * Declares async URL health checks and IIS operations: reading, starting or recycling app pools,
 * and reading or restarting sites, whose state may come back null.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.Administration;

namespace GdSystemMonitor.Service.Helpers;

public interface IWebServiceHelper
{
    Task<bool> IsServiceHealthy(string url, string logPrefix, CancellationToken cToken);
    ObjectState? GetAppPoolState(string appPoolName, string logPrefix);
    void StartOrRecycleAppPool(string appPoolName, string logPrefix);
    ObjectState? GetSiteState(string siteName, string logPrefix);
    void RestartSite(string siteName, string logPrefix);
}
