using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace GdSystemMonitor.Service.Helpers
{
    public interface IAppHelper
    {
        bool IsRunning(string processName);
        bool StartAsLoggedInUser(string exePath);
    }

    /// <summary>
    /// Process helpers that never throw; failures are logged and reported as false.
    /// </summary>
    public class AppHelper : IAppHelper
    {
        private readonly ILogger<AppHelper> _logger;

        public AppHelper(ILogger<AppHelper> logger)
        {
            
            _logger = logger;
        }
        
        public bool IsRunning(string processName)
        {
            try
            {
                // The name is matched without the ".exe" extension.
                return Process.GetProcessesByName(processName).Any();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error checking if {ProcessName} is running", processName);
                // An error counts as not running, which can lead to a start attempt.
                return false;
            }
        }

        public bool StartAsLoggedInUser(string exePath)
        {
            try
            {
                // Launches the exe in the logged-in user's session rather than the service's own
                // session.
                return ProcessExtensions.StartProcessAsCurrentUser(exePath, null, null, true);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error starting {ExePath} as logged in user", exePath);
                return false;
            }
        }
    }
}
