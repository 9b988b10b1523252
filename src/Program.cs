/*
 * Starts the monitor as a Windows service host. NLog is set up from app settings first, the
 * assembly version is logged, and then a generic host is built and run; its hosted TaskManager
 * drives all the work. The host registers the settings service and helpers as singletons, adding
 * the Windows service helper only on Windows, and registers watchdog and restarter runners as
 * transient so TaskManager can resolve them on demand. Startup errors are logged and rethrown, and
 * NLog is shut down on every exit path.
 */
using GdSystemMonitor.Service;
using GdSystemMonitor.Service.Helpers;
using GdSystemMonitor.Service.Settings;
using GdSystemMonitor.Service.TaskRunners.Restarters;
using GdSystemMonitor.Service.TaskRunners.Watchdogs;
using NLog;
using NLog.Web;

namespace GdSystemMonitor.Service
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // The logger is created before the host exists, so a failure while building the host
            // can still be logged.
            var logger = LogManager.Setup().LoadConfigurationFromAppSettings().GetCurrentClassLogger();

            try
            {
                // The assembly version can be null, in which case a placeholder is logged instead.
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?.?.?.?";
                logger.Info("********************");
                logger.Info($"*** Starting GD System Monitor {version} ***");

                // Run blocks until the host shuts down, so the stop message in the finally block
                // is written only after the service has ended.
                CreateHostBuilder(args)
                    .Build()
                    .Run();
            }
            catch (Exception exception)
            {
                // NLog: catch setup errors
                logger.Error(exception, "Error starting GD System Monitor");
                // Rethrowing lets the process end with the original exception after it has been
                // logged.
                throw;
            }
            finally
            {
                logger.Info("* Stopping GD System Monitor *");
                // Shutdown flushes pending NLog output; skipping it could lose the last messages.
                LogManager.Shutdown();
            }
        }

        internal static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureServices((_, services) =>
                {
                    // Task management
                    services.AddHostedService<TaskManager>();

                    // Services
                    services.AddSingleton<ISettingsService, SettingsService>();

                    // Helpers
                    services.AddSingleton<IWindowsProcessHelper, WindowsProcessHelper>();
                    services.AddSingleton<IWebServiceHelper, WebServiceHelper>();
                    // The service helper exists only on Windows, so elsewhere resolving
                    // WindowsServiceWatchdog fails when TaskManager tries to create it.
                    if (OperatingSystem.IsWindows())
                    {
                        services.AddSingleton<IWindowsServiceHelper, WindowsServiceHelper>();
                    }

                    // Watchdogs
                    services.AddTransient<WindowsProcessWatchdog>();
                    // These runners are transient, and TaskManager keeps the one it resolves on
                    // each task, so every task holds its own instance.
                    services.AddTransient<WindowsServiceWatchdog>();
                    services.AddTransient<WebServiceWatchdog>();

                    // Restarters
                    services.AddTransient<WindowsProcessRestarter>();
                    services.AddTransient<WindowsServiceRestarter>();
                    services.AddTransient<WebServiceRestarter>();

                    // Other
                    services.AddHttpClient();
                })
                .ConfigureLogging(logging =>
                {
                    // Removing the default providers leaves NLog, added by UseNLog, as the only
                    // output; the Trace minimum leaves filtering to NLog's rules.
                    logging.ClearProviders();
                    logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
                })
                .UseNLog();
    }
}
