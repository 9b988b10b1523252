/*
 * Lists the task kinds: a watchdog or a restarter for each target, with Undefined as the zero
 * default.
 */
namespace GdSystemMonitor.Service.Settings;

public enum TaskType
{
    Undefined,
    WindowsProcessWatchdog,
    WindowsServiceWatchdog,
    WebServiceWatchdog,
    WindowsProcessRestarter,
    WindowsServiceRestarter,
    WebServiceRestarter
}
