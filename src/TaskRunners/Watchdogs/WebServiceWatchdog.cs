/*
 * Keeps one task's IIS site and app pool running. Unless both a base URL and a health-check
 * endpoint are set, it only reads IIS state, restarting a site that is not started and starting or
 * recycling a pool that is not started. With both set, it sends a health request, and if that
 * fails it restarts the site and then the pool. Errors are logged and not rethrown, so TaskManager
 * sees every run as finished.
 */
using GdSystemMonitor.Service.Helpers;
using GdSystemMonitor.Service.Settings;
using Microsoft.Web.Administration;

namespace GdSystemMonitor.Service.TaskRunners.Watchdogs
{
    public class WebServiceWatchdog : ITaskRunner
    {
        private readonly ILogger<WebServiceWatchdog> _logger;
        private readonly IWebServiceHelper _webServiceHelper;

        public WebServiceWatchdog(
            ILogger<WebServiceWatchdog> logger, 
            IWebServiceHelper webServiceHelper
            )
        {
            _logger = logger;
            _webServiceHelper = webServiceHelper;
        }

        public async Task Run(MonitorTask task, CancellationToken cToken)
        {
            try
            {
                // Both values are needed to build the health URL, so if either is null or empty
                // the IIS state checks are used instead.
                if (string.IsNullOrEmpty(task.BaseUrl) || string.IsNullOrEmpty(task.HealthCheckEndpoint))
                {
                    // No HTTP health check endpoints, check the site and app pool state via IIS APIs

                    // Check if the IIS website is running and start it if not
                    if (_webServiceHelper.GetSiteState(task.SiteName, task.LogPrefix) != ObjectState.Started)
                    {
                        _logger.LogWarning("{LogPrefix}Site is not running. Restarting site", task.LogPrefix);
                        _webServiceHelper.RestartSite(task.SiteName, task.LogPrefix);
                    }

                    // Check if the app pool is running and restart it if not
                    if (_webServiceHelper.GetAppPoolState(task.AppPoolName, task.LogPrefix) != ObjectState.Started)
                    {
                        // The pool is checked whether or not the site was just restarted, so a
                        // stopped pool is handled in the same run.
                        _logger.LogWarning("{LogPrefix}App pool is not running. Restarting app pool", task.LogPrefix);
                        _webServiceHelper.StartOrRecycleAppPool(task.AppPoolName, task.LogPrefix);
                    }
                }
                else
                {
                    // Check if the IIS website is healthy and restart it if not
                    var isWebServiceHealthy = await IsWebServiceHealthy(task, cToken);
                    if (!isWebServiceHealthy)
                    {
                        _logger.LogWarning("{LogPrefix}Web service is unhealthy. Restarting site and app pool", task.LogPrefix);
                        // Both the site and the pool are acted on, in this order, whatever their
                        // current IIS state.
                        _webServiceHelper.RestartSite(task.SiteName, task.LogPrefix);
                        _webServiceHelper.StartOrRecycleAppPool(task.AppPoolName, task.LogPrefix);
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "{LogPrefix}Error running watchdog", task.LogPrefix);
            }
        }

        private async Task<bool> IsWebServiceHealthy(MonitorTask task, CancellationToken cToken)
        {
            // Run calls this only when BaseUrl is non-empty, so the throw is not reached from
            // there.
            if (task.BaseUrl == null) throw new ArgumentNullException(nameof(MonitorTask.BaseUrl));
            var healthCheckUrl = new Uri(new Uri(task.BaseUrl), task.HealthCheckEndpoint).ToString();
            _logger.LogInformation("{LogPrefix}Sending test request to {HealthCheckUrl}", task.LogPrefix, healthCheckUrl);
            return await _webServiceHelper.IsServiceHealthy(healthCheckUrl, task.LogPrefix, cToken);
        }
    }
}
