/*
 * Root of the settings JSON: schema version, the default initial delay and run interval for tasks
 * that set neither, and the task list.
 */
namespace GdSystemMonitor.Service.Settings
{
    public class Settings
    {
        public int SchemaVersion { get; set; } = 1;
        public int DefaultInitialTaskRunDelayValue { get; set; } = 180;
        public TimeUnit DefaultInitialTaskRunDelayUnit { get; set; }
        public int DefaultTaskRunIntervalValue { get; set; } = 60;
        public TimeUnit DefaultTaskRunIntervalUnit { get; set; }
        public List<MonitorTask> Tasks { get; set; } = new();
    }
}
