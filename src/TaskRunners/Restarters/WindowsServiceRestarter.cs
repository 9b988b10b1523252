/*
 * Restart runner for a Windows service task. It checks whether WindowsServiceName is running,
 * stops it if so, and then starts it in every case, so each run either restarts or starts the
 * service. All three steps go through the service helper with the task's log prefix. Run is
 * synchronous and returns a completed task; it logs any exception instead of rethrowing, which
 * skips the start when the check or the stop fails.
 */
using GdSystemMonitor.Service.Helpers;
using GdSystemMonitor.Service.Settings;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace GdSystemMonitor.Service.TaskRunners.Restarters;

/// <summary>
/// Runner for WindowsServiceRestarter tasks: stops the service if running, then always starts
/// it.
/// </summary>
public class WindowsServiceRestarter : ITaskRunner
{
    private readonly ILogger<WindowsServiceRestarter> _logger;
    private readonly IWindowsServiceHelper _windowsServiceHelper;

    public WindowsServiceRestarter(ILogger<WindowsServiceRestarter> logger, IWindowsServiceHelper windowsServiceHelper)
    {
        _logger = logger;
        _windowsServiceHelper = windowsServiceHelper;
    }

    public Task Run(MonitorTask task, CancellationToken cToken)
    {
        try
        {
            if (IsWindowsServiceRunning(task))
            {
                StopWindowsService(task);
            }
            // Runs after the stop, or directly when the service was not running.
            StartWindowsService(task);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{LogPrefix}Error running restarter", task.LogPrefix);
        }

        return Task.CompletedTask;
    }

    private bool IsWindowsServiceRunning(MonitorTask task)
    {
        // For the MySQL default, this is the concrete name resolved when the settings were
        // created, not MYSQL*.
        if (_windowsServiceHelper.IsRunning(task.WindowsServiceName!, task.LogPrefix))
        {
            _logger.LogInformation("{LogPrefix}Windows service is already running", task.LogPrefix);
            return true;
        }
        // Run still starts the service after this returns false.
        _logger.LogWarning("{LogPrefix}Windows service is not running", task.LogPrefix);
        return false;
    }

    private void StopWindowsService(MonitorTask task)
    {
        _logger.LogInformation("{LogPrefix}Stopping windows service '{WindowsServiceName}'", task.LogPrefix, task.WindowsServiceName);
        _windowsServiceHelper.StopService(task.WindowsServiceName!, task.LogPrefix);
    }

    private void StartWindowsService(MonitorTask task)
    {
        _logger.LogInformation("{LogPrefix}Starting windows service '{WindowsServiceName}'", task.LogPrefix, task.WindowsServiceName);
        _windowsServiceHelper.StartService(task.WindowsServiceName!, task.LogPrefix);
    }
}
