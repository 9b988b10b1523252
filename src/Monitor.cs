/*
 * Runs as a hosted background service that waits for an optional initial delay, then repeatedly
 * invokes the enabled watchdogs and sleeps for the configured interval. Settings are reloaded at
 * the end of every cycle. Changes to the interval and to each watchdog's enable flag therefore
 * take effect on the next cycle, while the initial delay is read only once at start.
 */
using GdSystemMonitor.Service.Cp3Service;
using GdSystemMonitor.Service.EbridgeClient;
using GdSystemMonitor.Service.Settings;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GdSystemMonitor.Service
{
    public class Monitor : BackgroundService
    {
        private readonly ILogger<Monitor> _logger;
        private readonly ISettingsService _settingsService;
        private readonly ICp3ServiceWatchdog _cp3ServiceWatchdog;
        private readonly IEbridgeClientWatchdog _ebridgeClientWatchdog;

        public Monitor(ILogger<Monitor> logger, ISettingsService settingsService, ICp3ServiceWatchdog cp3ServiceWatchdog, IEbridgeClientWatchdog ebridgeClientWatchdog)
        {
            _logger = logger;
            _settingsService = settingsService;
            _cp3ServiceWatchdog = cp3ServiceWatchdog;
            _ebridgeClientWatchdog = ebridgeClientWatchdog;
        }

        protected override async Task ExecuteAsync(CancellationToken cToken)
        {
            int initialDelayInSeconds = _settingsService.Settings.DefaultWatchdogInitialDelayInSeconds;
            if (initialDelayInSeconds > 0)
            {
                _logger.LogInformation("Waiting for {InitialDelayInSeconds} seconds (initial delay)", initialDelayInSeconds);
                // Seconds are converted to milliseconds. Cancellation during this wait throws and
                // ends the service before any check runs.
                await Task.Delay(initialDelayInSeconds * 1000, cToken);
            }
                    
            while (!cToken.IsCancellationRequested)
            {
                int delay = _settingsService.Settings.DefaultWatchdogIntervalInSeconds;
                // With an interval of 30, the checks run and then the loop waits 30000 ms. With
                // zero or a negative value, the checks are skipped and settings are rechecked once
                // a minute.
                if (delay > 0)
                {
                    await Run(cToken);
                    await Task.Delay(delay * 1000, cToken);
                }
                else
                {
                    await Task.Delay(60000, cToken);
                }

                _settingsService.LoadSettings();
            }
        }

        public async Task Run(CancellationToken cToken)
        {
            _logger.LogInformation("- Running monitor -");

            
            // The client watchdog runs synchronously and before the web check. Both flags come
            // from the same loaded settings.
            if (_settingsService.Settings.EbridgeClient.IsWatchdogEnabled)
            {
                _ebridgeClientWatchdog.Run();
            }
            
            if (_settingsService.Settings.Cp3Service.IsWatchdogEnabled)
            {
                await _cp3ServiceWatchdog.Run(cToken);
            }
        }
    }
}
