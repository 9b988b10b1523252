/*
 * Verifies, through a test host and a call-recording fake Windows helper, that the watchdog starts
 * only a stopped service and the restarter stops a running service before starting it.
 */
namespace GdSystemMonitor.Service.Tests;

public class WindowsServiceTaskTests
{
    /// <summary>
    /// Builds an enabled task definition whose name joins type and service name; the zero initial
    /// delay lets the first run happen without waiting.
    /// </summary>
    private static object ServiceTask(string type, string serviceName) => new
    {
        Name = $"{type} {serviceName}",
        IsEnabled = true,
        Type = type,
        WindowsServiceName = serviceName,
        InitialRunDelayValue = 0,
        InitialRunDelayUnit = "Seconds"
    };

    [Fact]
    public async Task WatchdogStartsAStoppedServiceAndLeavesARunningOne()
    {
        // The assertions treat only the service named here as running, so the watchdog should only
        // check it and not start it.
        var fake = new FakeWindowsHelper("running-svc");
        using var host = await TestHost.StartWith(fake,
            ServiceTask("WindowsServiceWatchdog", "stopped-svc"), ServiceTask("WindowsServiceWatchdog", "running-svc"));

        await host.WaitForFirstRuns();

        Assert.Equal(["IsRunning stopped-svc", "Start stopped-svc"], fake.CallsFor("stopped-svc"));
        Assert.Equal(["IsRunning running-svc"], fake.CallsFor("running-svc"));
    }

    [Fact]
    public async Task RestarterStopsARunningServiceBeforeStartingIt()
    {
        var fake = new FakeWindowsHelper("restart-svc");
        using var host = await TestHost.StartWith(fake, ServiceTask("WindowsServiceRestarter", "restart-svc"));

        await host.WaitForFirstRuns();

        Assert.Equal(["IsRunning restart-svc", "Stop restart-svc", "Start restart-svc"], fake.CallsFor("restart-svc"));
    }
}
