/*
 * Queries, kills and launches processes by name. Every method logs any exception and returns false
 * instead of throwing. The IAppHelper overloads forward to the prefixed versions with an empty log
 * prefix. Start launches the program in this process's own session, while StartAsLoggedInUser
 * passes the path to ProcessExtensions so that it opens in the console user's session.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace GdSystemMonitor.Service.Helpers
{
    public interface IAppHelper
    {
        bool IsRunning(string processName);
        bool StartAsLoggedInUser(string exePath);
    }

    public class WindowsProcessHelper : IAppHelper, IWindowsProcessHelper
    {
        private readonly ILogger<WindowsProcessHelper> _logger;

        public WindowsProcessHelper(ILogger<WindowsProcessHelper> logger)
        {
            
            _logger = logger;
        }
        
        public bool IsRunning(string processName) => IsRunning(processName, "");

        public bool IsRunning(string processName, string logPrefix)
        {
            try
            {
                // GetProcessesByName takes the name without its .exe extension and returns an
                // empty array when nothing matches, so Any returns false.
                return Process.GetProcessesByName(processName).Any();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "{LogPrefix}Error checking if {ProcessName} is running", logPrefix, processName);
                return false;
            }
        }

        public bool Stop(string processName, string logPrefix)
        {
            try
            {
                // Example: with two matches where only the first exits within 60 s, the result is
                // true & false = false. With no matches, the result stays true and is logged as
                // true.
                var allStopped = true;
                foreach (var process in Process.GetProcessesByName(processName))
                {
                    using (process)
                    {
                        // An exception from any single process ends the loop, and the method then
                        // returns false.
                        process.Kill();
                        // Kill does not wait for the process to end, so WaitForExit confirms the
                        // exit and returns false if the 60 s pass first.
                        allStopped &= process.WaitForExit(TimeSpan.FromSeconds(60));
                    }
                }

                _logger.LogInformation("{LogPrefix}Process '{ProcessName}' stopped: {AllStopped}", logPrefix, processName, allStopped);
                return allStopped;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "{LogPrefix}Error stopping {ProcessName}", logPrefix, processName);
                return false;
            }
        }

        public bool Start(string exePath, string logPrefix)
        {
            try
            {
                // Process.Start can return null when no new process was started, so only a
                // non-null result counts as success. Disposing the object releases the handle but
                // leaves the process running.
                using var process = Process.Start(exePath);
                return process != null;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "{LogPrefix}Error starting {ExePath}", logPrefix, exePath);
                return false;
            }
        }

        public bool StartAsLoggedInUser(string exePath) => StartAsLoggedInUser(exePath, "");

        public bool StartAsLoggedInUser(string exePath, string logPrefix)
        {
            try
            {
                // The process is started visible, with no arguments and no working directory.
                // Because StartProcessAsCurrentUser never returns false, any failure reaches the
                // catch block as an exception.
                return ProcessExtensions.StartProcessAsCurrentUser(exePath, null, null, true);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "{LogPrefix}Error starting {ExePath} as logged in user", logPrefix, exePath);
                return false;
            }
        }
    }
}
