using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using GarroRo.Core.Connection;
using GarroRo.Core.Localization;
using GarroRo.Core.Privileged;
using GarroRo.Core.Services;
using GarroRo.Core.Subscriptions;
using Microsoft.Win32;
using ServiceLib.Models.Entities;

namespace GarroRo.Engine;

/// <summary>
/// Runs the Xray core for one connection: as a child process in proxy mode, or through the service
/// in TUN mode, where the service owns the tun adapter. Either way the core serves the mixed inbound
/// on <see cref="ProxyPort"/> and its traffic counters on a metrics port of its own.
/// </summary>
public sealed class ServiceLibEngineRuntime : IEngineRuntime
{
    /// <summary>How long a starting core gets to open its listener.</summary>
    private static readonly TimeSpan ListenerTimeout = TimeSpan.FromSeconds(10);
    /// <summary>Bounds one TCP dial or ping of the latency check.</summary>
    private static readonly TimeSpan DialTimeout = TimeSpan.FromSeconds(5);

    private const int InternetOptionRefresh = 37;
    private const int InternetOptionSettingsChanged = 39;

    /// <summary>Loopback only, and never through the system proxy this runtime sets.</summary>
    private static readonly HttpClient Metrics = new(new SocketsHttpHandler { UseProxy = false })
    {
        Timeout = TimeSpan.FromSeconds(2),
    };

    private readonly string _dataDirectory;
    private readonly IPrivilegedService _service;
    private readonly string _corePath;

    private Process? _core;
    private bool _tunStarted;
    private int _statsPort;
    private (long, long) _traffic;
    private Task? _trafficRead;

    public ServiceLibEngineRuntime(string dataDirectory, IPrivilegedService service, int proxyPort)
    {
        _dataDirectory = dataDirectory;
        _service = service;
        ProxyPort = proxyPort;
        // GARRORO_CORE_PATH points at another core build; the shipped one sits beside the app.
        _corePath = Path.GetFullPath(Environment.GetEnvironmentVariable("GARRORO_CORE_PATH") is { Length: > 0 } path
            ? path
            : Path.Combine(AppContext.BaseDirectory, "core", OperatingSystem.IsWindows() ? "xray.exe" : "xray"));
    }

    public bool IsInstalled => File.Exists(_corePath);

    public int ProxyPort { get; }

    /// <summary>Read at the next start: the service runs the core with a tun inbound.</summary>
    public bool TunMode { get; set; }

    /// <summary>Read at the next start: Russian domains and addresses bypass the proxy.</summary>
    public bool RuDirect { get; set; }

    public string? LastError { get; private set; }

    /// <summary>
    /// (down, up) bytes through the server's outbounds. The getter returns the last sample and
    /// starts the next read in the background, so the UI thread that polls it never waits on the core.
    /// </summary>
    public (long, long) Traffic
    {
        get
        {
            if ((_core is not null || _tunStarted) && _trafficRead is null or { IsCompleted: true })
                _trafficRead = ReadTrafficAsync(_statsPort);
            return _traffic;
        }
    }

    public async Task StartAsync(object engineProfile, CancellationToken cancellationToken)
    {
        // A running core is replaced, so a reconnect needs no stop first.
        await StopAsync();
        LastError = null;

        var panel = Panel(engineProfile) ?? throw new EngineException(engineProfile is ProfileItem
            ? Strings.EngineUnsupportedProtocol
            : Strings.EngineInvalidProfile);
        _statsPort = FreePort();
        var config = XrayJsonConfig.Build(panel, new XrayJsonRuntime(ProxyPort, _statsPort, TunMode, RuDirect));

        if (TunMode)
        {
            try
            {
                await _service.StartTunAsync(config, cancellationToken);
            }
            catch (PrivilegedServiceException ex)
            {
                throw new EngineException(ex.Message, ex);
            }

            _tunStarted = true;
        }
        else
        {
            _core = StartCore(WriteConfig("xray.json", config), line =>
            {
                if (CoreLine.IsFailure(line)) LastError = CoreLine.Summarize(line);
            });
        }

        // The service's core serves the same mixed inbound, so both modes are ready once it listens.
        if (!await ListensAsync(ProxyPort, _core, cancellationToken))
            throw new EngineException(Strings.EngineNoListener);
    }

    public async Task StopAsync()
    {
        _traffic = default;
        if (_core is { } core)
        {
            _core = null;
            core.Kill(entireProcessTree: true);
            await core.WaitForExitAsync();
            core.Dispose();
        }

        if (_tunStarted)
        {
            _tunStarted = false;
            try
            {
                await _service.StopTunAsync(CancellationToken.None);
            }
            catch (PrivilegedServiceException ex)
            {
                // The service still reports the tun then, which keeps the app from exiting over it.
                LastError = ex.Message;
            }
        }
    }

    /// <summary>
    /// Points Windows Internet Settings at the mixed inbound, or takes it away again. Elsewhere
    /// there is no system proxy to set, and nothing changes.
    /// </summary>
    public Task SetSystemProxyAsync(bool enabled)
    {
        if (!OperatingSystem.IsWindows())
            return Task.CompletedTask;

        using var settings = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
        var server = $"127.0.0.1:{ProxyPort}";
        // Switching off only touches a proxy that points at this engine, so the user's own survives.
        if (!enabled && settings.GetValue("ProxyServer") as string != server)
            return Task.CompletedTask;

        settings.SetValue("ProxyEnable", enabled ? 1 : 0, RegistryValueKind.DWord);
        if (enabled)
        {
            settings.SetValue("ProxyServer", server);
            settings.SetValue("ProxyOverride", "<local>");
        }

        // Running programs re-read the settings only when told they changed.
        InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Undoes what a run that ended badly left behind: the system proxy pointing at a dead core,
    /// the core itself, and a tun the service still holds. A session of this run is left alone.
    /// </summary>
    public async Task RecoverAsync()
    {
        if (_core is null && !_tunStarted)
            await SetSystemProxyAsync(false);

        foreach (var orphan in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_corePath)))
        {
            using (orphan)
            {
                try
                {
                    if (orphan.Id != _core?.Id && orphan.MainModule?.FileName == _corePath)
                        orphan.Kill(entireProcessTree: true);
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
                {
                    // Another user's process, or one that has just exited.
                }
            }
        }

        if (!_tunStarted && (await _service.GetStatusAsync(CancellationToken.None))?.TunRunning == true)
        {
            try
            {
                await _service.StopTunAsync(CancellationToken.None);
            }
            catch (PrivilegedServiceException ex)
            {
                LastError = ex.Message;
            }
        }
    }

    /// <summary>In TUN mode the service's word; otherwise whether the core process still runs.</summary>
    public async Task<bool> IsAliveAsync(CancellationToken cancellationToken)
        => _tunStarted
            ? (await _service.GetStatusAsync(cancellationToken))?.TunRunning == true
            : _core is { HasExited: false };

    /// <summary>
    /// One delay per server id; null for a server that did not answer. Tcp dials the server and
    /// Icmp pings it; ProxyGet and ProxyHead fetch the probe page through a core of their own that
    /// has one socks inbound per server.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, int?>> MeasureLatencyAsync(
        List<(string? Id, object? Profile)> profiles, PingMethod method, CancellationToken cancellationToken)
    {
        var servers = profiles.Where(p => p.Id is not null).ToList();
        int?[] results;
        if (method is PingMethod.Tcp or PingMethod.Icmp)
        {
            results = await Task.WhenAll(servers.Select(s => Endpoint(s.Profile) is ({ Length: > 0 } host, > 0 and var port)
                ? method == PingMethod.Tcp ? DialAsync(host, port, cancellationToken) : PingAsync(host, cancellationToken)
                : Task.FromResult<int?>(null)));
        }
        else
        {
            var tests = servers.Select(s => (Config: Panel(s.Profile), Port: FreePort())).ToList();
            using var core = StartCore(WriteConfig("xray-latency.json", XrayJsonConfig.BuildLatencyTest(
                [.. tests.Where(t => t.Config is not null).Select(t => (t.Config!, t.Port))])), null);
            try
            {
                var probe = new HttpTunnelProbe(null, 1, method == PingMethod.ProxyHead ? HttpMethod.Head : HttpMethod.Get);
                results = await Task.WhenAll(tests.Select(async t => t.Config is not null
                    && await ListensAsync(t.Port, core, cancellationToken)
                        ? await probe.ProbeAsync(t.Port, cancellationToken)
                        : null));
            }
            finally
            {
                core.Kill(entireProcessTree: true);
            }
        }

        return servers.Select((s, i) => (s.Id!, results[i])).ToDictionary(r => r.Item1, r => r.Item2);
    }

    /// <summary>The profile as the panel-style Xray config XrayJsonConfig builds on; null if it has none.</summary>
    private static JsonObject? Panel(object? profile) => profile switch
    {
        XrayJsonProfile json => json.Config,
        ProfileItem item => ServiceLibOutbound.Config(item),
        _ => null,
    };

    private static (string Host, int Port) Endpoint(object? profile) => profile switch
    {
        XrayJsonProfile json => XrayJsonConfig.Endpoint(json.Config),
        ProfileItem item => (item.Address ?? string.Empty, item.Port),
        _ => (string.Empty, 0),
    };

    /// <param name="onLine">Gets every output line; the lines are read either way, so a chatty
    /// core never blocks on a full pipe.</param>
    private Process StartCore(string configFile, Action<string>? onLine)
    {
        var core = new Process
        {
            StartInfo = new ProcessStartInfo(_corePath, ["run", "-c", configFile])
            {
                // The geoip/geosite files the ru-direct rules name sit beside the core.
                WorkingDirectory = Path.GetDirectoryName(_corePath),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true,
            },
        };
        DataReceivedEventHandler read = (_, e) =>
        {
            if (e.Data is { } line) onLine?.Invoke(line);
        };
        core.OutputDataReceived += read;
        core.ErrorDataReceived += read;
        try
        {
            core.Start();
        }
        catch (Win32Exception ex)
        {
            core.Dispose();
            throw new EngineException(ex.Message, ex);
        }

        core.BeginOutputReadLine();
        core.BeginErrorReadLine();
        return core;
    }

    private string WriteConfig(string name, string config)
    {
        var path = Path.Combine(_dataDirectory, name);
        try
        {
            Directory.CreateDirectory(_dataDirectory);
            File.WriteAllText(path, config);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new EngineException(Strings.EngineNotWritable, ex);
        }

        return path;
    }

    /// <summary>Polls until the port accepts; false once the core has exited or the time is up.</summary>
    private static async Task<bool> ListensAsync(int port, Process? core, CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        while (core?.HasExited != true && Stopwatch.GetElapsedTime(started) < ListenerTimeout)
        {
            if (await DialAsync("127.0.0.1", port, cancellationToken) is not null)
                return true;
            await Task.Delay(100, cancellationToken);
        }

        return false;
    }

    /// <summary>A sub-millisecond answer counts as 1 ms, since 0 reads as no usable measurement.</summary>
    private static async Task<int?> DialAsync(string host, int port, CancellationToken cancellationToken)
    {
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bounded.CancelAfter(DialTimeout);
        using var client = new TcpClient();
        var started = Stopwatch.GetTimestamp();
        try
        {
            await client.ConnectAsync(host, port, bounded.Token);
            return (int)Math.Ceiling(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        }
        catch (Exception ex) when (ex is SocketException
            || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    private static async Task<int?> PingAsync(string host, CancellationToken cancellationToken)
    {
        using var ping = new Ping();
        try
        {
            var reply = await ping.SendPingAsync(host, DialTimeout, cancellationToken: cancellationToken);
            return reply.Status == IPStatus.Success ? (int)Math.Max(1, reply.RoundtripTime) : null;
        }
        catch (PingException)
        {
            return null;
        }
    }

    /// <summary>A loopback port nobody holds right now, for a core to take.</summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Sums Xray's per-outbound counters from its metrics page; every outbound of the server is
    /// tagged "proxy…" (XrayJsonConfig renames them so).
    /// </summary>
    private async Task ReadTrafficAsync(int statsPort)
    {
        try
        {
            var vars = JsonNode.Parse(await Metrics.GetStringAsync($"http://127.0.0.1:{statsPort}/debug/vars"));
            var proxies = (vars?["stats"]?["outbound"] as JsonObject)?
                .Where(o => o.Key.StartsWith("proxy", StringComparison.Ordinal)).ToList() ?? [];
            _traffic = (proxies.Sum(o => (long?)o.Value?["downlink"] ?? 0), proxies.Sum(o => (long?)o.Value?["uplink"] ?? 0));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // The core is starting or gone; the last sample stands.
        }
    }

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr internet, int option, IntPtr buffer, int bufferLength);
}
