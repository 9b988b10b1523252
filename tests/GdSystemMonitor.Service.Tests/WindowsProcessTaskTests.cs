/*
 * Tests the process watchdog and restarter. Two tests use FakeWindowsHelper and assert the exact
 * calls each task makes, including how blocking processes hold a task back. The third uses the
 * real WindowsProcessHelper against a live process.
 */
using System.Diagnostics;

namespace GdSystemMonitor.Service.Tests;

public class WindowsProcessTaskTests
{
    /// <summary>
    /// ExePath is the name plus .exe, so start calls appear as "StartAsLoggedInUser name.exe" in
    /// the fake's log.
    /// </summary>
    private static object ProcessTask(string type, string processName, params string[] blockingProcessNames) => new
    {
        Name = $"{type} {processName}",
        IsEnabled = true,
        Type = type,
        ProcessName = processName,
        ExePath = processName + ".exe",
        BlockingProcessNames = blockingProcessNames,
        InitialRunDelayValue = 0,
        InitialRunDelayUnit = "Seconds"
    };

    [Fact]
    public async Task WatchdogStartsOnlyAProcessThatIsDownAndNotBlocked()
    {
        // running-app and updater are running from the start; blocked-app and down-app are not.
        var fake = new FakeWindowsHelper("running-app", "updater");
        using var host = await TestHost.StartWith(fake,
            ProcessTask("WindowsProcessWatchdog", "running-app"),
            ProcessTask("WindowsProcessWatchdog", "blocked-app", "updater"),
            ProcessTask("WindowsProcessWatchdog", "down-app", "other-updater"));

        await host.WaitForFirstRuns();

        // CallsFor leaves out the .exe start calls, so those are checked against Calls directly
        // below.
        Assert.Equal(["IsRunning running-app"], fake.CallsFor("running-app"));
        Assert.Equal(["IsRunning blocked-app"], fake.CallsFor("blocked-app"));
        Assert.DoesNotContain("StartAsLoggedInUser blocked-app.exe", fake.Calls.Select(c => c.Call));
        Assert.Contains("StartAsLoggedInUser down-app.exe", fake.Calls.Select(c => c.Call));
    }

    [Fact]
    public async Task RestarterLeavesABlockedProcessAloneAndRestartsARunningOne()
    {
        var fake = new FakeWindowsHelper("blocked-app", "updater", "running-app");
        using var host = await TestHost.StartWith(fake,
            ProcessTask("WindowsProcessRestarter", "blocked-app", "updater"),
            ProcessTask("WindowsProcessRestarter", "running-app"));

        await host.WaitForFirstRuns();

        var calls = fake.Calls.Select(c => c.Call).ToList();
        // No call names blocked-app, not even IsRunning, so the restarter must check the blocking
        // processes before the process itself.
        Assert.DoesNotContain(calls, c => c.Contains("blocked-app"));
        // A restart must run in this order: check the process, stop it, then start it again.
        Assert.Equal(["IsRunning running-app", "Stop running-app", "StartAsLoggedInUser running-app.exe"],
            calls.Where(c => c.Contains("running-app")));
    }

    [Fact]
    public async Task RestarterWithTheRealHelperEndsTheRunningProcess()
    {
        // A copy of sleep under a name of its own, so that no other process is touched.
        var exePath = Path.Combine(Path.GetTempPath(), $"gdsm{Environment.ProcessId}");
        // Needs /bin/sleep, so this test runs only on Linux. The name stays short because Linux
        // cuts process names to 15 characters, which would stop GetProcessesByName from matching.
        File.Copy("/bin/sleep", exePath, overwrite: true);
        // The argument 60 keeps the process alive well past the 15 s wait.
        using var process = Process.Start(exePath, "60");

        // No helpers are swapped, so the real WindowsProcessHelper kills the process. The start
        // that follows goes through ProcessExtensions and is logged as an error, so only the kill
        // is checked.
        using var host = await TestHost.Start(TestHost.WriteSettings(ProcessTask("WindowsProcessRestarter", Path.GetFileName(exePath))));

        // Passes only if the task ended the process; left alone, sleep would run for the full 60
        // s.
        Assert.True(process.WaitForExit(TimeSpan.FromSeconds(15)));
        File.Delete(exePath);
    }
}
