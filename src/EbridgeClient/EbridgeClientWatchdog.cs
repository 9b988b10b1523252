/*
 * Keeps a desktop client process running. Each call checks whether the client is up, and if it is
 * down and no updater process is running, it launches the client's executable in the logged-in
 * user's session. The checks and the launch go through the injected app helper. Each outcome is
 * logged, and a failed launch is logged as an error.
 */
using GdSystemMonitor.Service.Helpers;
using Microsoft.Extensions.Logging;

namespace GdSystemMonitor.Service.EbridgeClient
{
    public interface IEbridgeClientWatchdog
    {
        void Run();
    }
    
    public class EbridgeClientWatchdog : IEbridgeClientWatchdog
    {
        private readonly IAppHelper _appHelper;
        private readonly ILogger<EbridgeClientWatchdog> _logger;

        public EbridgeClientWatchdog(ILogger<EbridgeClientWatchdog> logger, IAppHelper appHelper)
        {
            _appHelper = appHelper;
            _logger = logger;
        }

        public void Run()
        {
            try
            {
                // The updater is checked only when the client is down, because && stops at the
                // first false. A running updater blocks the launch.
                if (!IsEbridgeRunning() && !IsUpdaterRunning())
                {
                    StartEbridge();
                }
            }
            catch (Exception e)
            {
                // Errors from the helper stop here, so a failed check does not fault the caller's
                // monitoring loop.
                _logger.LogError(e, "Error running e-Bridge Watchdog");
            }
        }

        private bool IsEbridgeRunning()
        {
            if (_appHelper.IsRunning("eNet"))
            {
                _logger.LogInformation("{FriendlyEbridgeName} is already running", "e-Bridge");
                return true;
            }
            else
            {
                _logger.LogInformation("{FriendlyEbridgeName} is not running", "e-Bridge");
                return false;
            }
        }

        private bool IsUpdaterRunning()
        {
            if (_appHelper.IsRunning("ebridge-updater"))
            {
                _logger.LogInformation("{UpdaterProcessName} is running. Will not start {FriendlyEbridgeName}", "ebridge-updater", "e-Bridge");
                return true;
            }

            return false;
        }

        private void StartEbridge()
        {
            _logger.LogInformation("Starting {FriendlyEbridgeName}", "e-Bridge");
            
            // The helper's boolean result only decides which log entry is written. Nothing retries
            // after a failed start.
            if (_appHelper.StartAsLoggedInUser("C:\\Program Files (x86)\\Contoso\\e-Net\\eNet.exe"))
            {
                _logger.LogInformation("{FriendlyEbridgeName} started successfully", "e-Bridge");
            }
            else
            {
                _logger.LogError("Failed to start {FriendlyEbridgeName}", "e-Bridge");
            }
        }
    }
}
