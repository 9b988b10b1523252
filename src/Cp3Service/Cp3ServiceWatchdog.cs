/*
 * Checks a web service's health endpoint and, when the check fails, restarts its hosting site and
 * then starts or recycles its application pool, both named by one fixed identifier. The base URL
 * is read from the current settings on every call, so a settings reload between calls is picked
 * up. Any failure is caught and logged rather than passed to the caller, including a missing or
 * malformed base URL.
 */
using GdSystemMonitor.Service.Helpers;
using GdSystemMonitor.Service.Settings;
using Microsoft.Extensions.Logging;

namespace GdSystemMonitor.Service.Cp3Service
{
    public interface ICp3ServiceWatchdog
    {
        Task Run(CancellationToken cToken);
    }
    
    public class Cp3ServiceWatchdog : ICp3ServiceWatchdog
    {
        private readonly ILogger<Cp3ServiceWatchdog> _logger;
        private readonly ISettingsService _settingsService;
        private readonly IWebServiceHelper _webServiceHelper;
        private const string LogPrefix = "CP3 Service: ";

        public Cp3ServiceWatchdog(ILogger<Cp3ServiceWatchdog> logger, ISettingsService settingsService, IWebServiceHelper webServiceHelper)
        {
            _logger = logger;
            _settingsService = settingsService;
            _webServiceHelper = webServiceHelper;
        }

        public async Task Run(CancellationToken cToken)
        {
            try
            {
                string baseUrl = _settingsService.Settings.Cp3Service.BaseUrl;
                
                if (string.IsNullOrEmpty(baseUrl))
                {
                    throw new ArgumentException("BaseUrl cannot be null or empty");
                }
                
                string healthCheckEndpoint = new Uri(new Uri(baseUrl), "/api/service/status?connectionStatusOnly=true").ToString();
                
                bool isHealthy = await _webServiceHelper.IsServiceHealthy(healthCheckEndpoint, LogPrefix, cToken);
                
                if (!isHealthy)
                {
                    _logger.LogWarning("{ServiceName} is unhealthy. Restarting site and app pool", "CP3 Service");
                    _webServiceHelper.RestartSite("cp3-service", LogPrefix);
                    _webServiceHelper.StartOrRecycleAppPool("cp3-service", LogPrefix);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error running {ServiceName} Watchdog", "CP3 Service");
            }
        }
    }
}
