/*
 * Restart runner for a desktop process task. If any process named in BlockingProcessNames is
 * running it does nothing on this run; otherwise it stops the ProcessName process when it is
 * running and then starts ExePath through the helper's logged-in-user launch. The work is
 * synchronous and Run returns an already completed task. Exceptions are logged and not rethrown,
 * so if the stop fails the start is not attempted.
 */
using GdSystemMonitor.Service.Helpers;
using GdSystemMonitor.Service.Settings;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace GdSystemMonitor.Service.TaskRunners.Restarters;

/// <summary>
/// Runner for WindowsProcessRestarter tasks: restarts the process unless a blocking process is
/// running.
/// </summary>
public class WindowsProcessRestarter : ITaskRunner
{
    private readonly ILogger<WindowsProcessRestarter> _logger;
    private readonly IWindowsProcessHelper _windowsProcessHelper;

    public WindowsProcessRestarter(ILogger<WindowsProcessRestarter> logger, IWindowsProcessHelper windowsProcessHelper)
    {
        _logger = logger;
        _windowsProcessHelper = windowsProcessHelper;
    }

    public Task Run(MonitorTask task, CancellationToken cToken)
    {
        try
        {
            // The blocking check comes first, so no stop or start happens while a blocker runs; an
            // empty BlockingProcessNames list never blocks.
            if (!AreAnyBlockingProcessesRunning(task))
            {
                if (IsTaskProcessRunning(task))
                {
                    StopWindowsProcess(task);
                }

                // Start runs whether or not the process was running, so a stopped process is
                // started and a running one is restarted.
                StartWindowsProcess(task);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{LogPrefix}Error running restarter", task.LogPrefix);
        }

        return Task.CompletedTask;
    }

    private bool IsTaskProcessRunning(MonitorTask task)
    {
        if (_windowsProcessHelper.IsRunning(task.ProcessName!, task.LogPrefix))
        {
            // In Run, a true result here leads to a stop followed by a start.
            _logger.LogInformation("{LogPrefix}Process is already running", task.LogPrefix);
            return true;
        }

        _logger.LogWarning("{LogPrefix}Process '{ProcessName}' is not running", task.LogPrefix, task.ProcessName);
        return false;
    }

    private bool AreAnyBlockingProcessesRunning(MonitorTask task)
    {
        foreach (var processName in task.BlockingProcessNames)
        {
            // Returns at the first running blocker, so later names are not checked.
            if (_windowsProcessHelper.IsRunning(processName, task.LogPrefix))
            {
                _logger.LogInformation("{LogPrefix}{BlockingProcessName} blocking process is running. Will not restart task process", task.LogPrefix, processName);
                return true;
            }
        }
        return false;
    }

    private void StartWindowsProcess(MonitorTask task)
    {
        _logger.LogInformation("{LogPrefix}Starting process '{TaskExePath}'", task.LogPrefix, task.ExePath);
        // ProcessName and ExePath are separate settings: the stop targets the name and the start
        // launches the path, and the two must refer to the same program.
        _windowsProcessHelper.StartAsLoggedInUser(task.ExePath!, task.LogPrefix);
    }

    private void StopWindowsProcess(MonitorTask task)
    {
        _logger.LogInformation("{LogPrefix}Stopping process '{ProcessName}'", task.LogPrefix, task.ProcessName);
        _windowsProcessHelper.Stop(task.ProcessName!, task.LogPrefix);
    }
}
