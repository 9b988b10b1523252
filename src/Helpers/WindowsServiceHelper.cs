/*
 * Checks, starts, stops and restarts Windows services through ServiceController, logging each
 * outcome with a caller-supplied prefix instead of letting exceptions escape. A stop first asks
 * the service to stop and waits up to 60 seconds. If that fails, it looks up the service's process
 * ID with a WMI query on Win32_Service and kills that process. A restart calls stop and then
 * start, and it starts only when the stop reported success. A null or empty name throws inside
 * each public method's own try, so callers get false, or nothing for a restart, rather than an
 * exception.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;

namespace GdSystemMonitor.Service.Helpers;

/// <summary>
/// ServiceController and WMI only work on Windows, so this attribute lets the platform analyzer
/// flag calls from other targets.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsServiceHelper : IWindowsServiceHelper
{
    private readonly ILogger<WindowsServiceHelper> _logger;

    public WindowsServiceHelper(ILogger<WindowsServiceHelper> logger) =>
        _logger = logger;

    /// <summary>
    /// Any status other than Running, such as StartPending or Paused, gives false. An unknown
    /// service name also gives false, because reading Status throws and the catch turns that into
    /// false.
    /// </summary>
    public bool IsRunning(string serviceName, string logPrefix)
    {
        try
        {
            if (string.IsNullOrEmpty(serviceName))
                throw new ArgumentNullException(nameof(serviceName));

            using var sc = new ServiceController(serviceName);

            return sc.Status == ServiceControllerStatus.Running;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{LogPrefix}Error checking if Windows service '{ServiceName}' is running",
                logPrefix, serviceName);

            return false;
        }
    }

    public bool StartService(string serviceName, string logPrefix)
    {
        try
        {
            if (string.IsNullOrEmpty(serviceName))
                throw new ArgumentNullException(nameof(serviceName));

            using var sc = new ServiceController(serviceName);

            // Start on a service that is already running would throw, so this case returns early;
            // paused or pending services still go on to Start.
            if (sc.Status == ServiceControllerStatus.Running)
            {
                _logger.LogInformation("{LogPrefix}Windows service '{ServiceName}' is already running", logPrefix,
                    serviceName);

                return true;
            }

            sc.Start();
            // If the service isn't Running within 60 seconds, WaitForStatus throws a timeout, and
            // the catch reports false even though the service may still come up later.
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));

            _logger.LogInformation("{LogPrefix}Windows service '{ServiceName}' started successfully", logPrefix,
                serviceName);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{LogPrefix}Error starting windows service '{ServiceName}'", logPrefix, serviceName);

            return false;
        }
    }

    public bool StopService(string serviceName, string logPrefix)
    {
        try
        {
            if (string.IsNullOrEmpty(serviceName))
                throw new ArgumentNullException(nameof(serviceName));

            using var sc = new ServiceController(serviceName);

            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                _logger.LogInformation("{LogPrefix}Windows service '{ServiceName}' is already stopped", logPrefix,
                    serviceName);

                return true;
            }

            // Any failure of the graceful path, including its 60-second timeout, falls through to
            // killing the process.
            if (StopServiceGracefully(sc, serviceName, logPrefix))
                return true;

            _logger.LogWarning(
                "{LogPrefix}Service '{ServiceName}' did not stop within the timeout. Attempting to kill the process...",
                logPrefix, serviceName);

            // With no process ID found, only the warning below is logged and the method returns
            // false.
            var processId = GetServiceProcessId(serviceName, logPrefix);

            if (processId.HasValue)
                return KillServiceProcess(serviceName, processId.Value, logPrefix);

            _logger.LogWarning("{LogPrefix}Could not find process for service '{ServiceName}' to terminate it", logPrefix, serviceName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{LogPrefix}Error stopping windows service '{ServiceName}'", logPrefix, serviceName);
        }

        return false;
    }

    /// <summary>
    /// Turns any exception from Stop or from the 60-second wait into false, so StopService can
    /// escalate to killing the process instead of failing outright.
    /// </summary>
    private bool StopServiceGracefully(ServiceController serviceController, string serviceName, string logPrefix)
    {
        try
        {
            serviceController.Stop();
            serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));

            _logger.LogInformation("{LogPrefix}Windows service '{ServiceName}' stopped gracefully", logPrefix,
                serviceName);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{LogPrefix}Error stopping windows service '{ServiceName}' gracefully", logPrefix,
                serviceName);
        }

        return false;
    }

    private bool KillServiceProcess(string serviceName, int processId, string logPrefix)
    {
        try
        {
            // If the process has already exited, this throws and the kill is reported as false.
            using var process = Process.GetProcessById(processId);
            var processName = process.ProcessName;

            _logger.LogInformation(
                "{LogPrefix}Killing windows service '{ServiceName}' process '{ProcessName}' (PID {ProcessId})",
                logPrefix, serviceName, processName, processId);

            process.Kill();
            process.WaitForExit(TimeSpan.FromSeconds(60));
            
            _logger.LogInformation(
                "{LogPrefix}Windows service '{ServiceName}' process '{ProcessName}' (PID {ProcessId}) killed successfully",
                logPrefix, serviceName, processName, processId);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{LogPrefix}Failed to kill process for service '{ServiceName}'", logPrefix,
                serviceName);
        }

        return false;
    }

    private int? GetServiceProcessId(string serviceName, string logPrefix)
    {
        try
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes aren't doubled again; for example, a'b becomes a\'b inside the WQL string
            // literal.
            var escapedServiceName = serviceName?.Replace("\\", "\\\\").Replace("'", "\\'");
            var query = $"SELECT ProcessId FROM Win32_Service WHERE Name = '{escapedServiceName}'";

            using var searcher = new ManagementObjectSearcher(query);
            using var collection = searcher.Get();

            foreach (var managementObject in collection)
            {
                // WMI reports ProcessId as a uint, so rows holding any other value are skipped,
                // and the first matching row wins.
                if (managementObject["ProcessId"] is uint processId)
                    return (int) processId;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{LogPrefix}Error retrieving process ID for service '{ServiceName}'", logPrefix,
                serviceName);
        }

        // Null means either no matching row or a failed query, which has already been logged.
        return null;
    }

    /// <summary>
    /// Start runs only after a stop that returned true, and its result is dropped, so the outcome
    /// shows up only in the logs.
    /// </summary>
    public void RestartService(string serviceName, string logPrefix)
    {
        try
        {
            if (string.IsNullOrEmpty(serviceName))
                throw new ArgumentNullException(nameof(serviceName));

            if (StopService(serviceName, logPrefix))
                StartService(serviceName, logPrefix);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{LogPrefix}Error restarting windows service '{ServiceName}'", logPrefix,
                serviceName);
        }
    }
}
