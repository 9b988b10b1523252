/*
 * Restart runner for a web-hosted task. It probes the health URL built from BaseUrl and
 * HealthCheckEndpoint, logs a warning when the probe reports unhealthy, then restarts the site and
 * starts or recycles its app pool whatever the probe returned. Any exception, including a missing
 * BaseUrl, is logged and swallowed; when the probe throws, the restart steps are skipped.
 */
using GdSystemMonitor.Service.Helpers;
using GdSystemMonitor.Service.Settings;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace GdSystemMonitor.Service.TaskRunners.Restarters;

/// <summary>
/// Runner for WebServiceRestarter tasks: probes the health endpoint, then restarts the site and
/// its app pool.
/// </summary>
public class WebServiceRestarter : ITaskRunner
{
    private readonly ILogger<WebServiceRestarter> _logger;
    private readonly IWebServiceHelper _webServiceHelper;

    public WebServiceRestarter(ILogger<WebServiceRestarter> logger, IWebServiceHelper webServiceHelper)
    {
        _logger = logger;
        _webServiceHelper = webServiceHelper;
    }

    public async Task Run(MonitorTask task, CancellationToken cToken)
    {
        try
        {
            bool isHealthy = await IsWebServiceHealthy(task, cToken);
            if (!isHealthy)
            {
                _logger.LogWarning("{LogPrefix}Web service is unhealthy", task.LogPrefix);
            }
            // The health result affects only logging, so a healthy service is restarted as well.
            _webServiceHelper.RestartSite(task.SiteName!, task.LogPrefix);
            _webServiceHelper.StartOrRecycleAppPool(task.AppPoolName!, task.LogPrefix);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{LogPrefix}Error running restarter", task.LogPrefix);
        }
    }

    private async Task<bool> IsWebServiceHealthy(MonitorTask task, CancellationToken cToken)
    {
        if (string.IsNullOrEmpty(task.BaseUrl))
        {
            throw new ArgumentNullException(nameof(task.BaseUrl));
        }

        var healthCheckUrl = new Uri(new Uri(task.BaseUrl), task.HealthCheckEndpoint).ToString();

        _logger.LogInformation("{LogPrefix}Sending test request to {HealthCheckUrl}", task.LogPrefix, healthCheckUrl);

        return await _webServiceHelper.IsServiceHealthy(healthCheckUrl, task.LogPrefix, cToken);
    }
}
