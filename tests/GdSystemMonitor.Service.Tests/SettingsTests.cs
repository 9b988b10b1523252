/*
 * Tests how the settings file is loaded. A missing file must be generated from the products found
 * on disk, written out and read back; a file holding JSON null must shut the host down.
 */
using System.Text.Json;
using GdSystemMonitor.Service.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GdSystemMonitor.Service.Tests;

public class SettingsTests
{
    [Fact]
    public async Task MissingFileIsCreatedWithTheProductsFoundAndLoadsBack()
    {
        // On Linux the product's Windows path is a file name in the working directory.
        var productFile = @"C:\Program Files (x86)\BraneZa\CAREpoint 3 Service\web.config";
        // Only the file's existence matters; an empty file is enough for the product to be found.
        File.WriteAllText(productFile, "");
        // Neither the folder nor the file exists yet, so the settings service must create both.
        var settingsFilePath = Path.Combine(Path.GetTempPath(), $"gdsm-{Guid.NewGuid()}", "settings.json");
        try
        {
            // The value given on the command line must end up as the generated task's BaseUrl.
            using var host = await TestHost.Start(settingsFilePath, args: "--CP3_SERVICE_URL=http://cp3.test/");
            // Once the tasks have loaded, the file has been written and can be read.
            await TestHost.WaitFor(() => host.Tasks().Count > 0);

            var saved = JsonDocument.Parse(File.ReadAllText(settingsFilePath)).RootElement;
            Assert.Equal("Seconds", saved.GetProperty("DefaultInitialTaskRunDelayUnit").GetString());
            var savedTask = Assert.Single(saved.GetProperty("Tasks").EnumerateArray());
            Assert.Equal("WebServiceWatchdog", savedTask.GetProperty("Type").GetString());
            Assert.Equal("http://cp3.test/", savedTask.GetProperty("BaseUrl").GetString());
            var loaded = Assert.Single(host.Tasks());
            Assert.Equal(("CP3 Service", TaskType.WebServiceWatchdog), (loaded.Name, loaded.Type));
        }
        finally
        {
            File.Delete(productFile);
        }
    }

    [Fact]
    public async Task NullSettingsStopTheService()
    {
        var settingsFilePath = TestHost.WriteSettings();
        // The file parses as valid JSON but deserializes to a null settings object.
        File.WriteAllText(settingsFilePath, "null");

        using var host = await TestHost.Start(settingsFilePath);

        var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
        // The host must ask to stop by itself; otherwise WaitFor fails the test after 15 s.
        await TestHost.WaitFor(() => lifetime.ApplicationStopping.IsCancellationRequested);
    }
}
