/*
 * Tests when the scheduler runs tasks: after the initial delay and then at each interval, never
 * for a disabled task, at the next local cron time, and not at all while a fresh pause file
 * exists. A task whose runner cannot be created must still be rescheduled. Each test starts the
 * real host through TestHost, swapping in FakeWindowsHelper where Windows would be reached, and
 * judges the timing from the fake's timestamped calls and from each task's RunCount and
 * NextRunTime.
 */
namespace GdSystemMonitor.Service.Tests;

public class SchedulingTests
{
    /// <summary>
    /// The anonymous object is serialized into the settings file, so its property names must match
    /// the settings JSON. WindowsServiceName equals the task name, which lets CallsFor pick out
    /// each task's calls.
    /// </summary>
    private static object ServiceTask(string name, bool isEnabled = true, string? cronExpression = null) => new
    {
        Name = name,
        IsEnabled = isEnabled,
        Type = "WindowsServiceWatchdog",
        WindowsServiceName = name,
        InitialRunDelayValue = 1,
        InitialRunDelayUnit = "Seconds",
        RunIntervalValue = 1,
        RunIntervalUnit = "Seconds",
        CronExpression = cronExpression
    };

    [Fact]
    public async Task EnabledTaskRunsAfterItsDelayThenEveryIntervalAndDisabledTaskNever()
    {
        var fake = new FakeWindowsHelper();
        var started = DateTime.UtcNow;
        using var host = await TestHost.StartWith(fake, ServiceTask("interval-svc"), ServiceTask("disabled-svc", isEnabled: false));

        await TestHost.WaitFor(() => fake.CallsFor("interval-svc").Count(c => c.StartsWith("IsRunning")) >= 2);

        var runs = fake.Calls.Where(c => c.Call == "IsRunning interval-svc").Select(c => c.Time).ToList();
        // Thresholds of 0.9 s leave a tenth of a second of timer and clock slack below the
        // configured 1 s delay and interval.
        Assert.True(runs[0] - started >= TimeSpan.FromSeconds(0.9));
        Assert.True(runs[1] - runs[0] >= TimeSpan.FromSeconds(0.9));
        Assert.Empty(fake.CallsFor("disabled-svc"));
        // A disabled task is never given a next run time.
        Assert.Null(host.Tasks().Single(t => t.Name == "disabled-svc").NextRunTime);
    }

    [Fact]
    public async Task TaskWhoseRunnerCantBeCreatedIsRescheduled()
    {
        // No runner exists for the type "Undefined". WaitForFirstRuns passes only if this task
        // still gets a RunCount above zero and a future NextRunTime, and WaitFor asserts that, so
        // the test needs no assertion of its own.
        using var host = await TestHost.Start(TestHost.WriteSettings(new { Name = "undefined-task", IsEnabled = true, Type = "Undefined", InitialRunDelayValue = 0, InitialRunDelayUnit = "Seconds" }));

        await host.WaitForFirstRuns();
    }

    [Fact]
    public async Task CronTaskIsScheduledAtItsNextLocalOccurrence()
    {
        // A local zone off UTC by part of an hour, so that an occurrence in UTC would show.
        Environment.SetEnvironmentVariable("TZ", "Asia/Kathmandu");
        // Clears the cached zone so that TimeZoneInfo.Local re-reads TZ. Example: 03:00 in
        // Kathmandu is 21:15 UTC the day before; if the scheduler read the cron time as UTC, the
        // local hour would come out as 08:45.
        TimeZoneInfo.ClearCachedData();
        using var host = await TestHost.StartWith(new FakeWindowsHelper(), ServiceTask("cron-svc", cronExpression: "0 3 * * *"));

        await TestHost.WaitFor(() => host.Tasks().Any(t => t.NextRunTime.HasValue));

        var next = host.Tasks().Single().NextRunTime!.Value;
        Assert.Equal((3, 0, 0), (next.ToLocalTime().Hour, next.ToLocalTime().Minute, next.ToLocalTime().Second));
        // The occurrence must lie in the future and no more than a day ahead, as a daily
        // expression requires.
        Assert.InRange(next - DateTime.UtcNow, TimeSpan.Zero, TimeSpan.FromDays(1));
    }

    [Fact]
    public async Task FreshPauseFileSkipsTheTaskAndExpiredOneIsDeleted()
    {
        // TaskManager's folder; on Linux its Windows path is a folder name in the working directory.
        var folder = Directory.CreateDirectory(@"C:\ProgramData\BraneZa\GD System Monitor\File Drop Commands").FullName;
        var freshFile = Path.Combine(folder, "Pause paused-svc");
        var expiredFile = Path.Combine(folder, "Pause expired-svc");
        File.WriteAllText(freshFile, "");
        File.WriteAllText(expiredFile, "");
        // At sixteen minutes old, this file counts as expired, while the file written just now
        // counts as fresh.
        File.SetLastWriteTimeUtc(expiredFile, DateTime.UtcNow.AddMinutes(-16));
        var fake = new FakeWindowsHelper();
        try
        {
            using var host = await TestHost.StartWith(fake, ServiceTask("paused-svc"), ServiceTask("expired-svc"));

            // WaitForFirstRuns also waits for the paused task, so a skipped run must still raise
            // RunCount and set a next run time.
            await host.WaitForFirstRuns();

            // A paused task makes no calls at all, not even IsRunning.
            Assert.Empty(fake.CallsFor("paused-svc"));
            // The fake reports expired-svc as not running, so once its pause has expired the
            // watchdog starts it.
            Assert.Contains("Start expired-svc", fake.CallsFor("expired-svc"));
            Assert.True(File.Exists(freshFile));
            Assert.False(File.Exists(expiredFile));
        }
        finally
        {
            // Only the fresh file is removed here; the expired one should already have been
            // deleted by the task manager.
            File.Delete(freshFile);
        }
    }
}
