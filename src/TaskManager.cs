/*
 * Schedules and runs the configured monitor tasks from a single background loop. At start it makes
 * sure the command-drop folder exists, loads settings and gives each task a first run time, taken
 * from its cron expression or from an initial delay. Each loop waits for the earliest scheduled
 * task, then runs it together with every other task already due, each on the thread pool, and
 * waits until all of them finish. After a run, the task's next time is computed from its cron
 * expression or run interval. A recent 'Pause' file in the command folder skips a run but still
 * reschedules the task.
 */
using Cronos;
using GdSystemMonitor.Service.Settings;
using GdSystemMonitor.Service.TaskRunners;
using GdSystemMonitor.Service.TaskRunners.Watchdogs;
using GdSystemMonitor.Service.Utilities;
using Humanizer;

namespace GdSystemMonitor.Service
{
    public class TaskManager : BackgroundService
    {
        private readonly ILogger<TaskManager> _logger;
        private readonly ISettingsService _settingsService;
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// Used only in log messages; it is incremented once per pass of the main loop.
        /// </summary>
        private int _loopNumber;
        private const string FileDropCommandFolderPath = @"C:\ProgramData\BraneZa\GD System Monitor\File Drop Commands";
        /// <summary>
        /// A pause file last written more than 15 × 60 = 900 seconds ago counts as expired.
        /// </summary>
        private const int PauseCommandExpirationInSeconds = 15 * 60;

        public TaskManager(
            ILogger<TaskManager> logger,
            ISettingsService settingsService,
            IServiceProvider serviceProvider
            )
        {
            _logger = logger;
            _settingsService = settingsService;
            _serviceProvider = serviceProvider;
        }

        protected override async Task ExecuteAsync(CancellationToken cToken)
        {
            try
            {
                // Creating the folder up front means it is there for command files; CanRunTask
                // also copes if it disappears later.
                if (!Directory.Exists(FileDropCommandFolderPath))
                {
                    Directory.CreateDirectory(FileDropCommandFolderPath);
                }

                // Settings must be loaded before run times are calculated, because both the
                // scheduling and the loop read Settings.Tasks.
                _settingsService.LoadSettings();
                CalculateNextRunTimeForEachTask();

                while (!cToken.IsCancellationRequested)
                {
                    _logger.LogInformation("--------------------");
                    _logger.LogInformation("Started task manager loop #{LoopNumber}", ++_loopNumber);

                    try
                    {
                        // Get the next task that is scheduled to run
                        var nextTaskToRun = _settingsService.Settings.Tasks
                            .Where(t => t.NextRunTime.HasValue)
                            .MinBy(t => t.NextRunTime);
                        // Null when no task has a NextRunTime, for example when every task is
                        // disabled or the list is empty; the loop then checks again an hour later.
                        if (nextTaskToRun == null)
                        {
                            _logger.LogInformation("No tasks to run found - waiting one hour until next check");
                            await Task.Delay(TimeSpan.FromHours(1), cToken);
                            continue;
                        }

                        // Wait until the next task is due to run
                        var timeToNextTask = nextTaskToRun.NextRunTime!.Value - DateTime.UtcNow;
                        // A zero or negative span means the task is already due, so it runs
                        // without waiting; Task.Delay would also throw on negative spans other
                        // than -1 ms.
                        if (timeToNextTask > TimeSpan.Zero)
                        {
                            LogNextScheduledTime(prefix: $"{nextTaskToRun}: Waiting for next run scheduled for ", task: nextTaskToRun);

                            await Task.Delay(timeToNextTask, cToken);
                        }

                        // Run each task that is due
                        var runTasks = new List<Task>();
                        // nextTaskToRun always runs, even if the clock reads slightly early after
                        // the wait; any other task runs only if its NextRunTime has already passed
                        // at this check. A task due half a second after the one just waited for
                        // joins this pass only if that moment has gone by.
                        foreach (var task in _settingsService.Settings.Tasks)
                        {
                            // Skip task if it is not due to run
                            if (task != nextTaskToRun && (task.NextRunTime == null || task.NextRunTime - DateTime.UtcNow > TimeSpan.Zero)) continue;
                            
                            // Each due task runs on the thread pool, so a slow task does not hold
                            // up the others in the same pass.
                            runTasks.Add(Task.Run(() => RunTask(task, cToken)));
                        }
                        // Waiting for all started tasks means a task never runs twice at once, and
                        // no new wait begins until each run task has updated its NextRunTime.
                        if (runTasks.Any()) await Task.WhenAll(runTasks);
                    }
                    catch (Exception exception) when (!cToken.IsCancellationRequested)
                    {
                        _logger.LogError(exception, "Task manager error; Will wait 30 seconds before resuming");
                        // The delay keeps a repeating error from spinning the loop; cancellation
                        // (a wait cut short when the service stops) ends ExecuteAsync unlogged.
                        await Task.Delay(TimeSpan.FromSeconds(30), cToken);
                    }
                    finally
                    {
                        _logger.LogInformation("Finished task manager loop #{LoopNumber}", _loopNumber);
                    }
                }
            }
            catch (Exception exception) when (!cToken.IsCancellationRequested)
            {
                _logger.LogError(exception, "Critical task manager error; Cannot continue");
                throw;
            }
        }

        private void LogNextScheduledTime(string prefix, MonitorTask task)
        {
            // Stays empty when NextRunTime is null, so only the 'never' text from the formatter is
            // logged.
            var timeToNextTask = "";
            if (task.NextRunTime.HasValue)
            {
                var timeToNextTaskTimeSpan = task.NextRunTime.Value - DateTime.UtcNow;
                // A precision of 2 keeps the two largest units; for example 3,725 seconds becomes
                // '1 hour, 2 minutes'.
                timeToNextTask = timeToNextTaskTimeSpan.Humanize(2);
                if (timeToNextTaskTimeSpan > TimeSpan.Zero)
                {
                    timeToNextTask += " from now";
                }
                else if (timeToNextTaskTimeSpan == TimeSpan.Zero)
                {
                    timeToNextTask = "now";
                }
                else if (timeToNextTaskTimeSpan < TimeSpan.Zero)
                {
                    timeToNextTask += " ago";
                }
                // The leading space and parentheses let it follow the time directly, for example '
                // (1 hour, 2 minutes from now)'.
                timeToNextTask = $" ({timeToNextTask})";
            }
            _logger.LogInformation("{Prefix}{NextRunTime}{TimeToNextRunTime}", prefix, task.NextRunTime.ToLocalFormattedString(), timeToNextTask);
        }

        private void CalculateNextRunTimeForEachTask()
        {
            foreach (var t in _settingsService.Settings.Tasks)
            {
                // The initial flag makes tasks without a cron expression use their initial delay
                // for the first run instead of the run interval.
                t.NextRunTime = CalculateTaskNextRunTime(t, initialRunCalculation: true);
                if (t.NextRunTime == null)
                {
                    _logger.LogInformation("{LogPrefix}Task is not scheduled to run", t.LogPrefix);
                }
                else
                {
                    LogNextScheduledTime(prefix: $"{t.Name}: Initial run scheduled for ", task: t);
                }
            }
        }

        /// <summary>
        /// Checks are made in order: a disabled task gets null, then a cron expression decides, and
        /// otherwise the initial delay or the run interval applies, with the settings default
        /// passed to the task's getter.
        /// </summary>
        private DateTime? CalculateTaskNextRunTime(MonitorTask task, bool initialRunCalculation = false)
        {
            if (task.IsEnabled == false) return null;

            if (task.CronExpression != null)
            {
                // The expression is parsed on every call and throws if it is invalid.
                var cronExpression = CronExpression.Parse(task.CronExpression);
                // The schedule is read in local time from the current UTC instant, and the result
                // is a UTC time that can be compared with DateTime.UtcNow in the loop.
                return cronExpression.GetNextOccurrence(DateTime.UtcNow, TimeZoneInfo.Local);
            }

            if (initialRunCalculation)
            {
                var initialRunDelay = task.GetInitialRunDelay(new TimeInterval(_settingsService.Settings.DefaultInitialTaskRunDelayValue, _settingsService.Settings.DefaultInitialTaskRunDelayUnit));
                return DateTime.UtcNow.Add(initialRunDelay.TimeSpan);
            }

            var runInterval = task.GetRunInterval(new TimeInterval(_settingsService.Settings.DefaultTaskRunIntervalValue, _settingsService.Settings.DefaultTaskRunIntervalUnit));
            // The interval is counted from now, after the run has finished; a default of 5 Minutes
            // gives UtcNow plus 300 seconds.
            return DateTime.UtcNow.Add(runInterval.TimeSpan);
        }

        private async Task RunTask(MonitorTask task, CancellationToken cToken)
        {
            // Incremented before anything else, so it also counts runs that are skipped or fail.
            task.RunCount++;
            _logger.LogInformation("{LogPrefix}Task started", task.LogPrefix);

            try
            {
                // Created once and reused; an unknown TaskType or a helper that is not registered
                // throws here and is logged as a task error, so the task is still rescheduled.
                task.TaskRunner ??= CreateTaskRunner(task.Type);
                // A paused task still goes through the rescheduling below, so a pause skips runs
                // only while the file stays recent.
                if (CanRunTask(task))
                {
                    await task.TaskRunner.Run(task, cToken);
                }

                _logger.LogInformation("{LogPrefix}Task finished", task.LogPrefix);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "{LogPrefix}Task error", task.LogPrefix);
            }

            // Rescheduling happens after both success and a logged error, so a failing task keeps
            // being retried on its normal schedule.
            task.NextRunTime = CalculateTaskNextRunTime(task);
            LogNextScheduledTime(task.LogPrefix + "Next run scheduled for ", task);
        }

        private bool CanRunTask(MonitorTask task)
        {
            // Any error while reading the folder lets the task run rather than pausing it.
            try
            {
                if (!Directory.Exists(FileDropCommandFolderPath))
                {
                    return true;
                }

                var commandFilePaths = Directory.GetFiles(FileDropCommandFolderPath);

                foreach (var commandFilePath in commandFilePaths)
                {
                    var fileName = Path.GetFileName(commandFilePath);
                    // The 'Pause ' prefix is case-sensitive, while the task name is matched as a
                    // case-insensitive substring; a file named 'Pause Nightly Backup' therefore
                    // matches both the task 'Nightly Backup' and the task 'Backup'.
                    if (!fileName.StartsWith("Pause ")) continue;
                    if (!fileName.Contains(task.Name, StringComparison.OrdinalIgnoreCase)) continue;

                    var lastWriteTimeUtc = File.GetLastWriteTimeUtc(commandFilePath);
                    var timeSinceLastWrite = DateTime.UtcNow - lastWriteTimeUtc;
                    // For example, a file written 600 seconds ago skips the task, while one
                    // written 901 seconds ago is deleted.
                    if (timeSinceLastWrite.TotalSeconds <= PauseCommandExpirationInSeconds)
                    {
                        _logger.LogInformation("{LogPrefix}'{TaskName}' task will be skipped because a matching command file '{FileName}' was found", task.LogPrefix, task.Name, fileName);
                        return false;
                    }

                    // An expired file is deleted and the next matching file is checked, so a fresh
                    // one still skips the task.
                    File.Delete(commandFilePath);
                    _logger.LogInformation("{LogPrefix}Deleted expired command file '{FileName}'. '{TaskName}' task will proceed", task.LogPrefix, fileName, task.Name);
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "{LogPrefix}Error checking command files", task.LogPrefix);
                return true;
            }

            return true;
        }

        private ITaskRunner CreateTaskRunner(TaskType taskType)
        {
            return taskType switch
            {
                TaskType.WindowsProcessWatchdog => _serviceProvider.GetRequiredService<WindowsProcessWatchdog>(),
                TaskType.WindowsServiceWatchdog => _serviceProvider.GetRequiredService<WindowsServiceWatchdog>(),
                TaskType.WebServiceWatchdog => _serviceProvider.GetRequiredService<WebServiceWatchdog>(),
                TaskType.WindowsProcessRestarter => _serviceProvider.GetRequiredService<TaskRunners.Restarters.WindowsProcessRestarter>(),
                TaskType.WindowsServiceRestarter => _serviceProvider.GetRequiredService<TaskRunners.Restarters.WindowsServiceRestarter>(),
                TaskType.WebServiceRestarter => _serviceProvider.GetRequiredService<TaskRunners.Restarters.WebServiceRestarter>(),
                _ => throw new ArgumentOutOfRangeException(nameof(taskType), taskType, "Invalid task type")
            };
        }
    }
}
