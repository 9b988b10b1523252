/*
 * Test scaffolding that writes a settings file, builds the host exactly as Program does,
 * optionally swaps the helpers that reach Windows for FakeWindowsHelper, and polls for conditions.
 * A test calls Start or StartWith, waits with WaitFor or WaitForFirstRuns, then inspects Tasks()
 * or the fake's Calls. WaitForFirstRuns requires at least one task because All over an empty list
 * is true, which would otherwise let the wait finish before the settings load.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using GdSystemMonitor.Service.Helpers;
using GdSystemMonitor.Service.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GdSystemMonitor.Service.Tests;

/// <summary>
/// Starts the host as Program builds it, on a settings file of the test's own.
/// </summary>
internal static class TestHost
{
    public static string WriteSettings(params object[] tasks)
    {
        // Each call gets a unique file, so tests running in parallel never share settings.
        var path = Path.Combine(Path.GetTempPath(), $"gdsm-{Guid.NewGuid()}.json");
        // Only Tasks is written, so every other setting takes its default value.
        File.WriteAllText(path, JsonSerializer.Serialize(new { Tasks = tasks }));
        return path;
    }

    public static async Task<IHost> Start(string settingsFilePath, Action<IServiceCollection>? swapHelpers = null, params string[] args)
    {
        // The settings path is passed through the same command-line configuration a real run uses,
        // and any extra arguments come after it.
        var host = Program.CreateHostBuilder([$"--SettingsFilePath={settingsFilePath}", .. args])
            .ConfigureServices(services => swapHelpers?.Invoke(services))
            .Build();
        await host.StartAsync();
        return host;
    }

    /// <summary>
    /// One instance serves both interfaces, so service and process calls land in a single ordered
    /// log.
    /// </summary>
    public static Task<IHost> StartWith(FakeWindowsHelper fake, params object[] tasks) =>
        Start(WriteSettings(tasks), services => services
            .AddSingleton<IWindowsServiceHelper>(fake)
            .AddSingleton<IWindowsProcessHelper>(fake));

    /// <summary>
    /// Returns an empty list while Settings is null, so polling conditions can call it before
    /// loading finishes.
    /// </summary>
    public static List<MonitorTask> Tasks(this IHost host) =>
        host.Services.GetRequiredService<ISettingsService>().Settings?.Tasks ?? [];

    /// <summary>
    /// Waits until every enabled task has run once and has been given its next run time.
    /// </summary>
    public static Task WaitForFirstRuns(this IHost host) =>
        WaitFor(() => host.Tasks().Count > 0 && host.Tasks().Where(t => t.IsEnabled).All(t => t.RunCount > 0 && t.NextRunTime > DateTime.UtcNow));

    /// <summary>
    /// Polls every 50 ms until the condition holds or the deadline passes, about 300 polls for the
    /// default 15 s. The final Assert checks once more, so a timeout fails the test instead of
    /// returning quietly.
    /// </summary>
    public static async Task WaitFor(Func<bool> condition, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < deadline) await Task.Delay(50);
        Assert.True(condition());
    }
}

/// <summary>
/// Stands for the helpers that reach Windows; records each call as "Method name".
/// </summary>
internal class FakeWindowsHelper : IWindowsServiceHelper, IWindowsProcessHelper
{
    /// <summary>
    /// A name counts as running while it is a key; the values are never read.
    /// </summary>
    public readonly ConcurrentDictionary<string, bool> Running = new();
    /// <summary>
    /// The queue is concurrent because the host's task threads record calls while the test reads
    /// them.
    /// </summary>
    public readonly ConcurrentQueue<(string Call, DateTime Time)> Calls = new();

    public FakeWindowsHelper(params string[] running)
    {
        foreach (var name in running) Running[name] = true;
    }

    /// <summary>
    /// The match is on a suffix of a space plus the name. For example, CallsFor("down-app") finds
    /// "IsRunning down-app" but not "StartAsLoggedInUser down-app.exe".
    /// </summary>
    public List<string> CallsFor(string name) => Calls.Where(c => c.Call.EndsWith(" " + name)).Select(c => c.Call).ToList();

    public bool IsRunning(string name, string logPrefix) => Record("IsRunning", name, Running.ContainsKey(name));
    /// <summary>
    /// The assignment evaluates to true, so the name becomes running and the call reports success.
    /// </summary>
    public bool StartService(string name, string logPrefix) => Record("Start", name, Running[name] = true);
    /// <summary>
    /// Returns false when the name was not running.
    /// </summary>
    public bool StopService(string name, string logPrefix) => Record("Stop", name, Running.TryRemove(name, out _));
    public void RestartService(string name, string logPrefix) => Record("Restart", name, true);
    /// <summary>
    /// The process Stop and Start reuse the service records, so they are logged as "Stop name" and
    /// "Start exePath".
    /// </summary>
    public bool Stop(string name, string logPrefix) => StopService(name, logPrefix);
    public bool Start(string exePath, string logPrefix) => StartService(exePath, logPrefix);
    /// <summary>
    /// Only records the call; Running is left unchanged.
    /// </summary>
    public bool StartAsLoggedInUser(string exePath, string logPrefix) => Record("StartAsLoggedInUser", exePath, true);

    private bool Record(string call, string name, bool result)
    {
        Calls.Enqueue(($"{call} {name}", DateTime.UtcNow));
        return result;
    }
}
