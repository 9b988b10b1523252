/*
 * Contract for asynchronously running one MonitorTask, given a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using GdSystemMonitor.Service.Settings;

namespace GdSystemMonitor.Service.TaskRunners;

public interface ITaskRunner
{
    Task Run(MonitorTask task, CancellationToken cToken);
}
