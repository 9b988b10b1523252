/*
 * Describes one monitored item as persisted configuration (name, enabled flag, task type, timing
 * and target identifiers) plus runtime-only state marked JsonIgnore (run count, next run time,
 * runner), which the settings JSON leaves out. The two Get methods resolve the task's own initial
 * delay and run interval, and fall back to caller-supplied defaults.
 */
using GdSystemMonitor.Service.TaskRunners;
using GdSystemMonitor.Service.Utilities;
using System.Text.Json.Serialization;

namespace GdSystemMonitor.Service.Settings;

public class MonitorTask
{
    public string? Name { get; set; }

    public override string ToString()
    {
        return Name ?? "<Name>";
    }

    [JsonIgnore]
    public string LogPrefix => $"{Name} ({RunCount}): ";

    public bool IsEnabled { get; set; }
    public TaskType Type { get; set; }

    [JsonIgnore]
    public int RunCount { get; set; }

    [JsonIgnore]
    public DateTime? NextRunTime { get; set; }

    [JsonIgnore]
    public ITaskRunner TaskRunner { get; set; } = null!;

    public int? InitialRunDelayValue { get; set; }
    public TimeUnit? InitialRunDelayUnit { get; set; }
    public int? RunIntervalValue { get; set; }
    public TimeUnit? RunIntervalUnit { get; set; }
    public string? CronExpression { get; set; }
    public string? ProcessName { get; set; }
    public string? ExePath { get; set; }
    public List<string> BlockingProcessNames { get; set; } = new();
    public string? BaseUrl { get; set; }
    public string? HealthCheckEndpoint { get; set; }
    public string? SiteName { get; set; }
    public string? AppPoolName { get; set; }
    public string? WindowsServiceName { get; set; }

    public TimeInterval GetInitialRunDelay(TimeInterval defaultInitialRunDelay)
    {
        // Value and unit must both be set; a value without a unit, or a unit without a value,
        // falls back to the whole default rather than being combined with it.
        if (!InitialRunDelayValue.HasValue || !InitialRunDelayUnit.HasValue)
        {
            return defaultInitialRunDelay;
        }

        return new TimeInterval(InitialRunDelayValue.Value, InitialRunDelayUnit.Value);
    }

    public TimeInterval GetRunInterval(TimeInterval defaultRunInterval)
    {
        // Same rule as the initial delay: both parts are needed, or the default interval is used.
        if (!RunIntervalValue.HasValue || !RunIntervalUnit.HasValue)
        {
            return defaultRunInterval;
        }

        return new TimeInterval(RunIntervalValue.Value, RunIntervalUnit.Value);
    }
}
