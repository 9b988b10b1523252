/*
 * Runs web service tasks through the real WebServiceHelper, with IIS state held in a JSON file.
 * The constructor points IIS_STANDIN_FILE at a file unique to this instance, so every
 * ServerManager the host opens reads and writes it, and it starts a health endpoint on a free
 * loopback port. Each test seeds states with WriteStates, runs the tasks once and reads the
 * results with StatesOf. Dispose closes the listener and deletes the file.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace GdSystemMonitor.Service.Tests;

/// <summary>
/// Through the real WebServiceHelper and the IIS stand-in in stubs/, against a listener on
/// 127.0.0.1 that answers /healthy with 200 and anything else with 500.
/// </summary>
public sealed class WebServiceTaskTests : IDisposable
{
    private readonly string _iisFile = Path.Combine(Path.GetTempPath(), $"gdsm-iis-{Guid.NewGuid()}.json");
    private readonly HttpListener _listener = new();
    private readonly string _baseUrl;

    public WebServiceTaskTests()
    {
        Environment.SetEnvironmentVariable("IIS_STANDIN_FILE", _iisFile);
        // Binding to port 0 lets the operating system pick a free port. The listener is stopped
        // again so that HttpListener can bind to that port.
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        _baseUrl = $"http://127.0.0.1:{((IPEndPoint) socket.LocalEndpoint).Port}/";
        socket.Stop();
        _listener.Prefixes.Add(_baseUrl);
        _listener.Start();
        // Answers one request at a time until Dispose closes the listener.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // Example: /healthy gets a 200 response, while /status gets a 500 response.
                context.Response.StatusCode = context.Request.Url!.AbsolutePath == "/healthy" ? 200 : 500;
                context.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        _listener.Close();
        File.Delete(_iisFile);
    }

    /// <summary>
    /// Every name gets both a site and a pool of that name, and both start Stopped.
    /// </summary>
    private void WriteStates(params string[] names) =>
        File.WriteAllText(_iisFile, JsonSerializer.Serialize(new
        {
            Sites = names.ToDictionary(n => n, _ => "Stopped"),
            ApplicationPools = names.ToDictionary(n => n, _ => "Stopped")
        }));

    private string[] StatesOf(string name)
    {
        var states = JsonDocument.Parse(File.ReadAllText(_iisFile)).RootElement;
        // Returns the site state first and the pool state second.
        return [states.GetProperty("Sites").GetProperty(name).GetString()!, states.GetProperty("ApplicationPools").GetProperty(name).GetString()!];
    }

    /// <summary>
    /// A null endpoint also leaves BaseUrl null, so that task has no health URL at all. Putting the
    /// type in the name keeps task names unique.
    /// </summary>
    private object WebTask(string type, string name, string? endpoint) => new
    {
        Name = $"{type} {name}",
        IsEnabled = true,
        Type = type,
        BaseUrl = endpoint == null ? null : _baseUrl,
        HealthCheckEndpoint = endpoint,
        SiteName = name,
        AppPoolName = name,
        InitialRunDelayValue = 0,
        InitialRunDelayUnit = "Seconds"
    };

    [Fact]
    public async Task WatchdogRestartsAnUnhealthyServiceOrAStoppedSiteAndPool()
    {
        WriteStates("unhealthy", "healthy", "no-url");

        using var host = await TestHost.Start(TestHost.WriteSettings(
            WebTask("WebServiceWatchdog", "unhealthy", "/status"),
            WebTask("WebServiceWatchdog", "healthy", "/healthy"),
            WebTask("WebServiceWatchdog", "no-url", null)));
        await host.WaitForFirstRuns();

        // /status returns 500, so the unhealthy service had its site and pool started.
        Assert.Equal(["Started", "Started"], StatesOf("unhealthy"));
        // /healthy returns 200, so both are left Stopped even though IIS reports them as Stopped.
        Assert.Equal(["Stopped", "Stopped"], StatesOf("healthy"));
        // With no health URL, the stopped site and pool end up started.
        Assert.Equal(["Started", "Started"], StatesOf("no-url"));
    }

    [Fact]
    public async Task RestarterRestartsSiteAndPoolOfAHealthyService()
    {
        WriteStates("restarted");

        using var host = await TestHost.Start(TestHost.WriteSettings(WebTask("WebServiceRestarter", "restarted", "/healthy")));
        await host.WaitForFirstRuns();

        // Both began Stopped and the service reports healthy, so Started shows that the restarter
        // acts regardless of the health check.
        Assert.Equal(["Started", "Started"], StatesOf("restarted"));
    }
}
