/*
 * Starts one task's Windows service if it is not running. Run asks the service helper whether the
 * named service is running and calls its start method only when that check reports false. The
 * helper's boolean result is logged as success or failure. Everything runs synchronously, and
 * exceptions are caught and logged, so the returned task is always already completed.
 */
using GdSystemMonitor.Service.Helpers;
using GdSystemMonitor.Service.Settings;

namespace GdSystemMonitor.Service.TaskRunners.Watchdogs
{
    public class WindowsServiceWatchdog : ITaskRunner
    {
        private readonly ILogger<WindowsServiceWatchdog> _logger;
        private readonly IWindowsServiceHelper _windowsServiceHelper;
        
        public WindowsServiceWatchdog(
            ILogger<WindowsServiceWatchdog> logger,
            IWindowsServiceHelper windowsServiceHelper
            )
        {
            _logger = logger;
            _windowsServiceHelper = windowsServiceHelper;
        }

        public Task Run(MonitorTask task, CancellationToken cToken)
        {
            try
            {
                // Quit if the service is already running, we don't need to start it again
                if (IsWindowsServiceRunning(task)) return Task.CompletedTask;

                // Reached only when the helper has reported the service as not running.
                StartWindowsService(task);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "{LogPrefix}Error running watchdog", task.LogPrefix);
            }

            return Task.CompletedTask;
        }

        private bool IsWindowsServiceRunning(MonitorTask task)
        {
            if (_windowsServiceHelper.IsRunning(task.WindowsServiceName, task.LogPrefix))
            {
                _logger.LogInformation("{LogPrefix}Windows service is already running", task.LogPrefix);
                return true;
            }
            else
            {
                _logger.LogWarning("{LogPrefix}Windows service is not running", task.LogPrefix);
                return false;
            }
        }

        private void StartWindowsService(MonitorTask task)
        {
            _logger.LogInformation("{LogPrefix}Starting windows service '{WindowsServiceName}'", task.LogPrefix, task.WindowsServiceName);
            // A false result is logged as an error and not thrown, so the next scheduled run
            // simply tries again.
            if (_windowsServiceHelper.StartService(task.WindowsServiceName, task.LogPrefix))
            {
                _logger.LogInformation("{LogPrefix}Windows service started successfully", task.LogPrefix);
            }
            else
            {
                _logger.LogError("{LogPrefix}Failed to start windows service", task.LogPrefix);
            }
        }
    }
}
