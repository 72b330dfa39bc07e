using GarroRo.Core.Connection;
using GarroRo.Core.Domain;
using GarroRo.Core.Privileged;
using GarroRo.Core.Services;
using GarroRo.Core.ViewModels;
using GarroRo.Engine;
using Microsoft.Extensions.Time.Testing;
using ServiceLib.Handler.Fmt;

namespace GarroRo.Tests.Connection;

/// <summary>
/// The engine side joined as AppServices.RegisterCabinet joins it — the real runtime, connection
/// manager, kill switch, modes, routing, latency probe and Settings page — around a fake privileged
/// service, a fake tunnel probe and a fake Xray core.
/// </summary>
internal sealed class EngineRig : IAsyncDisposable
{
    public const string AppPath = "/opt/garroro/GarroRo";

    private readonly Dictionary<string, object> _profiles = [];

    public EngineRig(AppSettings settings)
    {
        Settings.Save(settings);
        Runtime = new ServiceLibEngineRuntime(DataDirectory, Service, Net.FreePort());
        KillSwitch = new ServiceKillSwitch(Service, Settings, AppPath);
        Func<string, object?> profiles = id => _profiles.GetValueOrDefault(id);
        Connection = new EngineConnectionManager(Runtime, profiles, probe: Probe, time: Time, killSwitch: KillSwitch);
        Connection.StateChanged += (_, snapshot) => States.Add(snapshot);
        Modes = new ServiceLibConnectionModes(Runtime, Connection, Settings);
        Routing = new ServiceLibRoutingService(Runtime, Connection, Settings);
        Latency = new CachedLatencyProbe(new ServiceLibLatencyProbe(Runtime, profiles, Settings), Time);
        var desktop = new NoDesktop();
        SettingsPage = new SettingsViewModel(Settings, Modes, KillSwitch, Service, Service, Connection, Latency, Routing,
            new AppInfo("1.0.0", false), desktop, desktop);
    }

    static EngineRig() => FakeCore.Install();

    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("garroro-engine-").FullName;
    public InMemorySettingsStore Settings { get; } = new();
    public FakeService Service { get; } = new();
    public FakeProbe Probe { get; } = new();
    public FakeTimeProvider Time { get; } = new();
    public ServiceLibEngineRuntime Runtime { get; }
    public ServiceKillSwitch KillSwitch { get; }
    public EngineConnectionManager Connection { get; }
    public ServiceLibConnectionModes Modes { get; }
    public ServiceLibRoutingService Routing { get; }
    public CachedLatencyProbe Latency { get; }
    public SettingsViewModel SettingsPage { get; }
    public List<ConnectionSnapshot> States { get; } = [];

    /// <summary>The config the last core in proxy mode was started with.</summary>
    public string CoreConfig => File.ReadAllText(Path.Combine(DataDirectory, "xray.json"));

    /// <summary>A server from a share link, its profile as the catalogue would keep it.</summary>
    public VpnServer Server(string link)
    {
        var profile = FmtHandler.ResolveConfig(link, out _)!;
        var server = new VpnServer($"s{_profiles.Count}", "DE", profile.Remarks ?? "", profile.Address!, ServerSource.Bedolaga);
        _profiles[server.Id] = profile;
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        await Connection.DisconnectAsync(CancellationToken.None);
        Connection.Dispose();
        Service.Dispose();
        Directory.Delete(DataDirectory, recursive: true);
    }
}

/// <summary>
/// A fake Xray core for the runtime to start: it reads the config it is given and listens on every
/// local inbound until it is killed.
/// </summary>
internal static class FakeCore
{
    private const string Script = """
        #!/usr/bin/env python3
        import json, socket, sys, threading, time
        config = json.load(open(sys.argv[sys.argv.index("-c") + 1]))
        for inbound in config.get("inbounds", []):
            if "port" in inbound:
                server = socket.create_server(("127.0.0.1", int(inbound["port"])))
                threading.Thread(target=lambda s=server: [s.accept()[0].close() for _ in iter(int, 1)], daemon=True).start()
        print("core started", flush=True)
        while True:
            time.sleep(60)
        """;

    private static readonly Lazy<string> Path = new(() =>
    {
        var directory = Directory.CreateTempSubdirectory("garroro-core-").FullName;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(directory, recursive: true);
        var path = System.IO.Path.Combine(directory, "xray");
        File.WriteAllText(path, Script.ReplaceLineEndings("\n") + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The runtime reads it when it is built; every runtime in these tests gets the same core.
        Environment.SetEnvironmentVariable("GARRORO_CORE_PATH", path);
        return path;
    });

    public static void Install() => _ = Path.Value;
}
