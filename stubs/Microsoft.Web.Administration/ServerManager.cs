// Stand-in for IIS's management API (Microsoft.Web.Administration), which NuGet does not serve
// and which needs IIS. It holds only the members GD System Monitor calls. The states of the sites
// and application pools live in a JSON file named by the IIS_STANDIN_FILE environment variable
// (by default iis-standin.json in the working directory), for example:
//   { "Sites": { "cp3-service": "Stopped" }, "ApplicationPools": { "cp3-service": "Started" } }
// It is read when a ServerManager is opened, and each change is written back to it.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Web.Administration;

public enum ObjectState
{
    Started,
    Stopped
}

public sealed class ServerManager : IDisposable
{
    private static readonly object FileLock = new();
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public ServerManager()
    {
        var states = Read();
        Sites = new ObjectCollection<Site>(states.Sites.ToDictionary(s => s.Key, s => new Site(this, s.Key, s.Value)));
        ApplicationPools = new ObjectCollection<ApplicationPool>(states.ApplicationPools.ToDictionary(p => p.Key, p => new ApplicationPool(this, p.Key, p.Value)));
    }

    public ObjectCollection<Site> Sites { get; }
    public ObjectCollection<ApplicationPool> ApplicationPools { get; }

    public void Dispose()
    {
    }

    private static string FilePath => Environment.GetEnvironmentVariable("IIS_STANDIN_FILE") ?? "iis-standin.json";

    private static StateFile Read()
    {
        lock (FileLock)
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<StateFile>(File.ReadAllText(FilePath), Options) ?? new StateFile()
                : new StateFile();
        }
    }

    // Re-reads the file so that a change made through another ServerManager is kept.
    internal void Write(IisObject changed)
    {
        lock (FileLock)
        {
            var states = Read();
            var objects = changed is Site ? states.Sites : states.ApplicationPools;
            objects[changed.Name] = changed.State;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(states, Options));
        }
    }

    private class StateFile
    {
        public Dictionary<string, ObjectState> Sites { get; set; } = new();
        public Dictionary<string, ObjectState> ApplicationPools { get; set; } = new();
    }
}

public class ObjectCollection<T> where T : IisObject
{
    private readonly Dictionary<string, T> _objects;

    internal ObjectCollection(Dictionary<string, T> objects) => _objects = objects;

    /// <summary>
    /// Null when no object has that name.
    /// </summary>
    public T? this[string name] => _objects.GetValueOrDefault(name);
}

public abstract class IisObject
{
    private readonly ServerManager _serverManager;

    internal IisObject(ServerManager serverManager, string name, ObjectState state)
    {
        _serverManager = serverManager;
        Name = name;
        State = state;
    }

    public string Name { get; }
    public ObjectState State { get; private set; }

    public ObjectState Start() => SetState(ObjectState.Started);

    public ObjectState Stop() => SetState(ObjectState.Stopped);

    protected ObjectState SetState(ObjectState state)
    {
        State = state;
        _serverManager.Write(this);
        return State;
    }
}

public class Site : IisObject
{
    internal Site(ServerManager serverManager, string name, ObjectState state) : base(serverManager, name, state) { }
}

public class ApplicationPool : IisObject
{
    internal ApplicationPool(ServerManager serverManager, string name, ObjectState state) : base(serverManager, name, state) { }

    /// <summary>
    /// Restarts the pool's worker processes; the pool keeps its state, so a stopped pool stays
    /// stopped.
    /// </summary>
    public ObjectState Recycle() => SetState(State);
}
