/*
 * Checks and controls a web service hosted in IIS: it runs an HTTP GET health check, reads the
 * state of a site or application pool, starts or recycles a pool, and stops then starts a site.
 * Each IIS method opens its own ServerManager and disposes it before returning, so no state
 * carries over between calls. Name lookups go through GetAppPool and GetSite, which throw
 * ArgumentException for an unknown name; the calling method's catch block turns that into a logged
 * error.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Web.Administration;

namespace GdSystemMonitor.Service.Helpers;

/// <summary>
/// Every public method catches its own exceptions and logs them; a state that can't be read is
/// null, and a failed health check counts as unhealthy.
/// </summary>
public class WebServiceHelper : IWebServiceHelper
{
    private readonly ILogger<WebServiceHelper> _logger;
    private readonly IHttpClientFactory _httpClientFactory;

    public WebServiceHelper(ILogger<WebServiceHelper> logger, IHttpClientFactory httpClientFactory)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
    }

    public async Task<bool> IsServiceHealthy(string url, string logPrefix, CancellationToken cToken)
    {
        try
        {
            using var httpClient = _httpClientFactory.CreateClient();
            // A cancelled cToken also lands in the catch block, so cancellation reports the
            // service as unhealthy.
            using var response = await httpClient.GetAsync(url, cToken);

            _logger.LogInformation("{LogPrefix}Health check returned {StatusCode}", logPrefix, (int) response.StatusCode);

            // An error status does not throw here. For example, a 500 response is logged as 500
            // and returns false, while any status from 200 to 299 returns true.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{LogPrefix}Error checking health of '{Url}'", logPrefix, url);

            return false;
        }
    }

    public ObjectState? GetAppPoolState(string appPoolName, string logPrefix)
    {
        try
        {
            using var serverManager = new ServerManager();

            // An unknown pool name throws inside GetAppPool, so the caller receives null, the same
            // result as any other failure.
            return GetAppPool(serverManager, appPoolName).State;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{LogPrefix}Error getting state of app pool '{AppPoolName}'", logPrefix, appPoolName);

            return null;
        }
    }

    public void StartOrRecycleAppPool(string appPoolName, string logPrefix)
    {
        try
        {
            using var serverManager = new ServerManager();
            var appPool = GetAppPool(serverManager, appPoolName);

            // Example: a Stopped pool is started and the method returns without recycling; a pool
            // in any other state is recycled.
            if (appPool.State == ObjectState.Stopped)
            {
                appPool.Start();
                _logger.LogInformation("{LogPrefix}App pool '{AppPoolName}' started", logPrefix, appPoolName);
                return;
            }

            appPool.Recycle();
            _logger.LogInformation("{LogPrefix}App pool '{AppPoolName}' recycled", logPrefix, appPoolName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{LogPrefix}Error starting or recycling app pool '{AppPoolName}'", logPrefix, appPoolName);
        }
    }

    public ObjectState? GetSiteState(string siteName, string logPrefix)
    {
        try
        {
            using var serverManager = new ServerManager();

            return GetSite(serverManager, siteName).State;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{LogPrefix}Error getting state of site '{SiteName}'", logPrefix, siteName);

            return null;
        }
    }

    public void RestartSite(string siteName, string logPrefix)
    {
        try
        {
            using var serverManager = new ServerManager();
            var site = GetSite(serverManager, siteName);

            // Stop is skipped when the site is already stopped, and Start always runs, so a
            // stopped site is simply started.
            if (site.State != ObjectState.Stopped)
            {
                site.Stop();
                _logger.LogInformation("{LogPrefix}Site '{SiteName}' stopped", logPrefix, siteName);
            }

            site.Start();
            _logger.LogInformation("{LogPrefix}Site '{SiteName}' started", logPrefix, siteName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{LogPrefix}Error restarting site '{SiteName}'", logPrefix, siteName);
        }
    }

    /// <summary>
    /// The indexer returns null for an unknown name; this throw gives the caller a message that
    /// names what was missing.
    /// </summary>
    private static ApplicationPool GetAppPool(ServerManager serverManager, string appPoolName) =>
        serverManager.ApplicationPools[appPoolName] ?? throw new ArgumentException($"App pool '{appPoolName}' not found");

    private static Site GetSite(ServerManager serverManager, string siteName) =>
        serverManager.Sites[siteName] ?? throw new ArgumentException($"Site '{siteName}' not found");
}
