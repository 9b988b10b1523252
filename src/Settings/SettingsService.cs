/*
 * Owns the settings JSON file whose path comes from the "SettingsFilePath" configuration key.
 * Construction only makes sure the file exists, writing a generated default when it is missing;
 * Settings stays null until LoadSettings reads and deserializes the file, so LoadSettings must run
 * before Settings is used. Default generation probes the machine, and each predefined task is kept
 * only if its marker file or Windows service is found. Enums are written and read as strings, and
 * nulls are left out on save. Errors are logged and rethrown, except in LogSettings and the
 * service probe, which log and carry on.
 */
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GdSystemMonitor.Service.Settings;

public class SettingsService : ISettingsService
{
    private readonly ILogger<SettingsService> _logger;
    private readonly IConfiguration _config;
    private readonly string _settingsFilePath;
    /// <summary>
    /// Null until LoadSettings succeeds; a failed load leaves any previous value in place because
    /// the throw happens before the assignment.
    /// </summary>
    public Settings Settings { get; private set; } = null!;

    public SettingsService(ILogger<SettingsService> logger, IConfiguration config)
    {
        _logger = logger;
        _config = config;

        try
        {
            _settingsFilePath = config["SettingsFilePath"]!;

            _logger.LogInformation("Settings file path: {SettingsFilePath}", _settingsFilePath);

            // Only creates the file when it is absent; an existing file is neither read nor
            // validated here.
            EnsureSettingsFileExists();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading settings");
            // Rethrowing means the service cannot be constructed when the file cannot be found or
            // written.
            throw;
        }
    }

    private void EnsureSettingsFileExists()
    {
        if (!File.Exists(_settingsFilePath))
        {
            _logger.LogWarning("Settings file not found; Creating new settings file");

            // The defaults go straight to disk and are not assigned to Settings; LoadSettings
            // reads them back from the file.
            var defaultSettings = CreateSettings();
            SaveSettings(defaultSettings);

            return;
        }

        _logger.LogInformation("Settings file found");
    }


    private void SaveSettings(Settings settings)
    {
        try
        {
            // The parent folder is created first so that WriteAllText does not fail on a path
            // whose folder is new.
            var directoryPath = Path.GetDirectoryName(_settingsFilePath);

            if (!Directory.Exists(directoryPath))
            {
                _logger.LogInformation("Creating directory for settings file: {DirectoryPath}", directoryPath);
                Directory.CreateDirectory(directoryPath!);
            }

            _logger.LogInformation("Saving settings to file: {SettingsFilePath}", _settingsFilePath);

            // WhenWritingNull drops unset optional task fields, so each task shows only the
            // properties it uses; the string enum converter writes names such as
            // WindowsServiceWatchdog instead of numbers.
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };
            options.Converters.Add(new JsonStringEnumConverter());

            var serializedSettings = JsonSerializer.Serialize(settings, options);
            // Overwrites any existing file; Encoding.UTF8 writes a byte order mark, which
            // ReadAllText in LoadSettings detects.
            File.WriteAllText(_settingsFilePath, serializedSettings, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving settings to file: {SettingsFilePath}", _settingsFilePath);
            throw;
        }
    }

    public void LoadSettings()
    {
        try
        {
            _logger.LogInformation("Loading settings from file: {SettingsFilePath}", _settingsFilePath);

            var serializedSettings = File.ReadAllText(_settingsFilePath);

            // The string enum converter matches SaveSettings so that enum names read back. With
            // these options property names match case-sensitively, so keys must keep the casing
            // that SaveSettings writes.
            var options = new JsonSerializerOptions();
            options.Converters.Add(new JsonStringEnumConverter());

            // A file holding the JSON literal null deserializes to null and is turned into an
            // exception here, so Settings is never assigned null.
            Settings = JsonSerializer.Deserialize<Settings>(serializedSettings, options) ??
                throw new InvalidOperationException("Failed to deserialize settings");

            LogSettings(Settings);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading settings from file: {SettingsFilePath}", _settingsFilePath);
            throw;
        }
    }

    /// <summary>
    /// Failures are logged and swallowed so that settings that loaded correctly are not lost over a
    /// logging error.
    /// </summary>
    private void LogSettings(Settings settings)
    {
        try
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };
            options.Converters.Add(new JsonStringEnumConverter());

            var prettifiedSettings = JsonSerializer.Serialize(settings, options);
            _logger.LogInformation("Loaded settings:\n{PrettifiedSettings}", prettifiedSettings);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error prettifying settings for logging");
        }
    }

    /// <summary>
    /// Builds the default task list. Each candidate is added only if its presence check passes, in
    /// the order listed, and the Settings defaults of 180 and 60 are left unchanged.
    /// </summary>
    private Settings CreateSettings()
    {
        var settings = new Settings();

        // Add all predefined default tasks to settings
        AddTaskIfWindowsServiceExists(settings, new MonitorTask
        {
            Name = "Code Deploy",
            IsEnabled = true,
            Type = TaskType.WindowsServiceWatchdog,
            WindowsServiceName = "codedeployagent"
        });

        AddTaskIfFileExists(settings, @"C:\Program Files (x86)\BraneZa\CAREpoint 3 Config\index.html", new MonitorTask
        {
            Name = "CP3 Config",
            IsEnabled = true,
            Type = TaskType.WebServiceWatchdog,
            SiteName = "cp3-config",
            AppPoolName = "cp3-config"
        });

        AddTaskIfFileExists(settings, @"C:\Program Files (x86)\BraneZa\CAREpoint 3 Operator Position\index.html", new MonitorTask
        {
            Name = "CP3 OP",
            IsEnabled = true,
            Type = TaskType.WebServiceWatchdog,
            SiteName = "cp3-op",
            AppPoolName = "cp3-op"
        });

        // BaseUrl comes from the CP3_SERVICE_URL configuration key; when that key is absent it is
        // null and, with WhenWritingNull, left out of the saved file.
        AddTaskIfFileExists(settings, @"C:\Program Files (x86)\BraneZa\CAREpoint 3 Service\web.config", new MonitorTask
        {
            Name = "CP3 Service",
            IsEnabled = true,
            Type = TaskType.WebServiceWatchdog,
            BaseUrl = _config["CP3_SERVICE_URL"],
            HealthCheckEndpoint = "/api/service/status?connectionStatusOnly=true",
            SiteName = "cp3-service",
            AppPoolName = "cp3-service"
        });

        AddTaskIfFileExists(settings, @"C:\Program Files (x86)\BraneZa\D-Scribe X Client\index.html", new MonitorTask
        {
            Name = "D-Scribe X Client",
            IsEnabled = true,
            Type = TaskType.WebServiceWatchdog,
            SiteName = "dx-client",
            AppPoolName = "dx-client"
        });

        AddTaskIfFileExists(settings, @"C:\Program Files (x86)\BraneZa\D-Scribe X Service\web.config", new MonitorTask
        {
            Name = "D-Scribe X Service",
            IsEnabled = true,
            Type = TaskType.WebServiceWatchdog,
            BaseUrl = _config["DX_SERVICE_URL"],
            HealthCheckEndpoint = "/api/v1/meta/version",
            SiteName = "dx-service",
            AppPoolName = "dx-service"
        });

        AddTaskIfWindowsServiceExists(settings, new MonitorTask
        {
            Name = "D-Scribe X Sync Service",
            IsEnabled = true,
            Type = TaskType.WindowsServiceWatchdog,
            WindowsServiceName = "D-Scribe X Sync Service"
        });

        // Here the marker file is the same executable that ExePath names; BlockingProcessNames
        // replaces the default empty list.
        AddTaskIfFileExists(settings, @"C:\Program Files (x86)\BraneZa\e-Net\eNet.exe", new MonitorTask
        {
            Name = "e-Bridge",
            IsEnabled = true,
            Type = TaskType.WindowsProcessWatchdog,
            ProcessName = "eNet",
            ExePath = @"C:\Program Files (x86)\BraneZa\e-Net\eNet.exe",
            BlockingProcessNames = new List<string> { "ebridge-updater" }
        });

        AddTaskIfWindowsServiceExists(settings, new MonitorTask
        {
            Name = "Elastic Search",
            IsEnabled = true,
            Type = TaskType.WindowsServiceWatchdog,
            WindowsServiceName = "elasticsearch-service-x64"
        });

        // Unlike the other defaults, this task is saved with IsEnabled false when its service
        // exists.
        AddTaskIfWindowsServiceExists(settings, new MonitorTask
        {
            Name = "FreeSWITCH",
            IsEnabled = false,
            Type = TaskType.WindowsServiceWatchdog,
            WindowsServiceName = "FreeSWITCH"
        });

        AddTaskIfWindowsServiceExists(settings, new MonitorTask
        {
            Name = "MSMQ",
            IsEnabled = true,
            Type = TaskType.WindowsServiceWatchdog,
            WindowsServiceName = "MSMQ"
        });

        AddTaskIfWindowsServiceExists(settings, new MonitorTask
        {
            Name = "MSMQ Triggers",
            IsEnabled = true,
            Type = TaskType.WindowsServiceWatchdog,
            WindowsServiceName = "MSMQTriggers"
        });

        // MYSQL* is a marker rather than a service name; DoesWindowsServiceExist replaces it with
        // the installed MySQL service's actual name before the task is stored.
        AddTaskIfWindowsServiceExists(settings, new MonitorTask
        {
            Name = "MySQL",
            IsEnabled = true,
            Type = TaskType.WindowsServiceWatchdog,
            WindowsServiceName = "MYSQL*"
        });

        AddTaskIfWindowsServiceExists(settings, new MonitorTask
        {
            Name = "SIP Service",
            IsEnabled = true,
            Type = TaskType.WindowsServiceWatchdog,
            WindowsServiceName = "SipService.Api.exe"
        });

        AddTaskIfWindowsServiceExists(settings, new MonitorTask
        {
            Name = "Windows Time",
            IsEnabled = true,
            Type = TaskType.WindowsServiceWatchdog,
            WindowsServiceName = "W32Time"
        });

        return settings;
    }

    /// <summary>
    /// The file is checked only while the defaults are being built, and the path is not stored on
    /// the task.
    /// </summary>
    private void AddTaskIfFileExists(Settings settings, string filePath, MonitorTask task)
    {
        if (File.Exists(filePath))
        {
            _logger.LogInformation("{TaskName}: Found file: '{FilePath}'; Creating {TaskType} task", task.Name, filePath, task.Type);
            settings.Tasks.Add(task);
            return;
        }

        _logger.LogInformation("{TaskName}: Did not find file: '{FilePath}'; Will not create {TaskType} task", task.Name, filePath, task.Type);
    }

    /// <summary>
    /// Adds the task only when DoesWindowsServiceExist finds its service; that check may rewrite
    /// task.WindowsServiceName first, so the logged and stored name is the resolved one.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private void AddTaskIfWindowsServiceExists(Settings settings, MonitorTask task)
    {
        if (DoesWindowsServiceExist(task))
        {
            _logger.LogInformation("{TaskName}: Found Windows service: '{WindowsServiceName}'; Creating {TaskType} task", task.Name, task.WindowsServiceName, task.Type);
            settings.Tasks.Add(task);
            return;
        }

        _logger.LogInformation("{TaskName}: Did not find Windows service: '{WindowsServiceName}'; Will not create {TaskType} task", task.Name, task.WindowsServiceName, task.Type);
    }

    /// <summary>
    /// Returns false instead of throwing: a blank service name or a failure while listing services
    /// is logged and treated as not found.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private bool DoesWindowsServiceExist(MonitorTask task)
    {
        try
        {
            if (string.IsNullOrEmpty(task.WindowsServiceName))
            {
                // Caught by the catch below, so a blank name just means the task is skipped.
                throw new ArgumentNullException(nameof(task.WindowsServiceName));
            }

            var serviceControllers = ServiceController.GetServices();
            // For the wildcard marker, the exact-name match is replaced by a case-insensitive
            // "mysql" prefix search.
            if (task.WindowsServiceName == "MYSQL*")
            {
                // Find the actual MySQL service 
                var serviceController = serviceControllers.LastOrDefault(s => s.ServiceName.ToLower().StartsWith("mysql"));
                // LastOrDefault takes the final match in the order GetServices returns; with
                // MySQL57 and MySQL80 listed in that order it picks MySQL80.
                if (serviceController is not null)
                {
                    _logger.LogInformation("{TaskName}: '{ServiceName}' actual service name is '{ActualServiceName}'",
                        task.Name, task.WindowsServiceName, serviceController.ServiceName);

                    // Changes the caller's task, so the concrete name is the one saved to the
                    // file.
                    task.WindowsServiceName = serviceController.ServiceName;
                    return true;
                }
            }
            // Reached for ordinary names, and for MYSQL* when no service starts with "mysql", in
            // which case the literal "MYSQL*" is compared case-insensitively with the real service
            // names.
            return serviceControllers.Any(s => s.ServiceName.Equals(task.WindowsServiceName, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{TaskName}: Error checking if Windows service '{ServiceName}' exists", task.Name, task.WindowsServiceName);
            return false;
        }
    }
}
