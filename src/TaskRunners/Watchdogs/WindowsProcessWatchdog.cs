/*
 * Starts one task's process again when it is missing. Run checks the task's process name first,
 * then each blocking process name, and only when neither is running starts the executable through
 * the helper's logged-in-user start. The work is synchronous and returns an already completed
 * task; errors are logged and not rethrown.
 */
using GdSystemMonitor.Service.Helpers;
using GdSystemMonitor.Service.Settings;

namespace GdSystemMonitor.Service.TaskRunners.Watchdogs
{
    public class WindowsProcessWatchdog : ITaskRunner
    {
        private readonly ILogger<WindowsProcessWatchdog> _logger;
        private readonly IWindowsProcessHelper _windowsProcessHelper;
        
        public WindowsProcessWatchdog(
            ILogger<WindowsProcessWatchdog> logger,
            IWindowsProcessHelper windowsProcessHelper
            )
        {
            _logger = logger;
            _windowsProcessHelper = windowsProcessHelper;
        }

        public Task Run(MonitorTask task, CancellationToken cToken)
        {
            try
            {
                // Quit if the process is already running, we don't need to start it again
                if (IsTaskProcessRunning(task)) return Task.CompletedTask;

                // Some tasks have a list of other processes that when running, block us from starting the main process
                if (AreAnyBlockingProcessesRunning(task)) return Task.CompletedTask;

                // Reached only when the main process is absent and no blocking process is running.
                StartWindowsProcess(task);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "{LogPrefix}Error running watchdog", task.LogPrefix);
            }

            return Task.CompletedTask;
        }

        private bool IsTaskProcessRunning(MonitorTask task)
        {
            if (_windowsProcessHelper.IsRunning(task.ProcessName, task.LogPrefix))
            {
                _logger.LogInformation("{LogPrefix}Process is already running", task.LogPrefix);
                return true;
            }
            else
            {
                _logger.LogWarning("{LogPrefix}Process '{ProcessName}' is not running", task.LogPrefix, task.ProcessName);
                return false;
            }
        }

        private bool AreAnyBlockingProcessesRunning(MonitorTask task)
        {
            // Stops at the first blocking name that is running, and an empty list blocks nothing;
            // a null list throws, and Run logs that as a watchdog error.
            foreach (var blockingProcessName in task.BlockingProcessNames)
            {
                if (_windowsProcessHelper.IsRunning(blockingProcessName, task.LogPrefix))
                {
                    _logger.LogInformation("{LogPrefix}{BlockingProcessName} blocking process is running. Will not start task process", task.LogPrefix, blockingProcessName);
                    return true;
                }
            }

            return false;
        }

        private void StartWindowsProcess(MonitorTask task)
        {
            _logger.LogInformation("{LogPrefix}:Starting process '{TaskExePath}'", task.LogPrefix, task.ExePath);
            // The start uses ExePath while the running check uses ProcessName, so both settings
            // must refer to the same program or the watchdog keeps starting new copies.
            _windowsProcessHelper.StartAsLoggedInUser(task.ExePath, task.LogPrefix);
        }
    }
}
