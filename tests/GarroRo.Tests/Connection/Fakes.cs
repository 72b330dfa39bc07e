/*
 * Fakes that connection, update and view-model tests put in place of the engine, the privileged
 * service, latency measurement, HTTP, the cabinet API, the account and the desktop, plus loopback
 * helpers. Each fake keeps what it is asked in public lists or counters for tests to assert on.
 * Some fakes gate their work on a Hold task, so a test can look at state while a call is still in
 * flight. FakeService opens a real loopback listener when TUN starts, which lets Net.Listens tell
 * whether that core is up. Net.Until polls because the code under test runs off the test's thread.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using GarroRo.Core.Bedolaga;
using GarroRo.Core.Connection;
using GarroRo.Core.Domain;
using GarroRo.Core.Privileged;
using GarroRo.Core.Services;
using Xunit;

namespace GarroRo.Tests.Connection;

/// <summary>The engine as the connection manager sees it: records what it is asked, fails when told.</summary>
internal sealed class FakeRuntime : IEngineRuntime
{
    /// <summary>
    /// Volatile because the test thread flips it (Crash, StopAsync) while the monitor reads Running
    /// and IsAliveAsync on another thread.
    /// </summary>
    private volatile bool _running;

    /// <summary>
    /// Every profile passed to StartAsync lands here in call order, including ones that are later
    /// rejected or cancelled, because the add comes before the wait.
    /// </summary>
    public List<object> Started { get; } = [];
    public List<bool> SystemProxy { get; } = [];
    /// <summary>Thrown by every start of a profile this returns true for.</summary>
    public Func<object, bool> Rejects { get; set; } = _ => false;
    /// <summary>A start waits for this before it completes.</summary>
    public Task Hold { get; set; } = Task.CompletedTask;
    public bool Running => _running;
    public bool IsInstalled => true;
    public int ProxyPort => 20808;
    public string? LastError { get; set; }
    public (long, long) Traffic { get; set; }

    /// <summary>
    /// A start is recorded first. It then waits for Hold; if the token is cancelled, WaitAsync
    /// throws and Running stays false. Next it throws if Rejects matches, and only after that does
    /// it mark the engine running.
    /// </summary>
    public async Task StartAsync(object engineProfile, CancellationToken cancellationToken)
    {
        Started.Add(engineProfile);
        await Hold.WaitAsync(cancellationToken);
        if (Rejects(engineProfile))
            throw new EngineException("core exited with code 23");
        _running = true;
    }

    /// <summary>
    /// Only clears the flag; unlike SystemProxy, stops are not recorded.
    /// </summary>
    public Task StopAsync()
    {
        _running = false;
        return Task.CompletedTask;
    }

    public Task SetSystemProxyAsync(bool enabled)
    {
        SystemProxy.Add(enabled);
        return Task.CompletedTask;
    }

    public Task RecoverAsync() => Task.CompletedTask;

    /// <summary>
    /// Liveness is just the flag, so after Crash the next check reports the core dead.
    /// </summary>
    public Task<bool> IsAliveAsync(CancellationToken cancellationToken) => Task.FromResult(_running);

    /// <summary>The core dies on its own.</summary>
    public void Crash() => _running = false;
}

/// <summary>
/// Ignores the port: the probe yields 42 while TunnelUp is set and null when it is not.
/// </summary>
internal sealed class FakeProbe : ITunnelProbe
{
    /// <summary>
    /// Volatile for the same reason as FakeRuntime._running: the test sets it while the monitor
    /// reads it.
    /// </summary>
    public volatile bool TunnelUp = true;

    public Task<int?> ProbeAsync(int proxyPort, CancellationToken cancellationToken)
        => Task.FromResult<int?>(TunnelUp ? 42 : null);
}

/// <summary>
/// The privileged service: TUN and kill-switch state, and a TUN core that serves the config's mixed
/// inbound like the service's Xray does. Installing it is what makes it answer.
/// </summary>
internal sealed class FakeService : IPrivilegedService, IServiceInstaller, IDisposable
{
    /// <summary>
    /// Null until StartTunAsync binds it; Dispose stops it and clears it again.
    /// </summary>
    private TcpListener? _tunCore;

    public bool Installed { get; set; } = true;
    public bool TunRunning { get; set; }
    public bool KillSwitchActive { get; private set; }
    public string? KillSwitchApp { get; private set; }
    public string? TunConfig { get; private set; }
    public List<string> Calls { get; } = [];

    /// <summary>
    /// A missing service answers with null rather than an error; an installed one reports the fixed
    /// version "1.0.0".
    /// </summary>
    public Task<PrivilegedStatus?> GetStatusAsync(CancellationToken cancellationToken)
        => Task.FromResult(Installed ? new PrivilegedStatus(TunRunning, KillSwitchActive, "1.0.0") : null);

    /// <summary>
    /// The Command guard runs first, so on an uninstalled service this throws before it records the
    /// config or binds anything.
    /// </summary>
    public Task StartTunAsync(string coreConfig, CancellationToken cancellationToken)
    {
        Command("StartTun");
        TunConfig = coreConfig;
        // Takes the first inbound tagged "socks". A config without inbounds, or without that tag,
        // throws here.
        var inbound = JsonNode.Parse(coreConfig)!["inbounds"]!.AsArray().First(i => (string?)i!["tag"] == "socks")!;
        // Binding the inbound's own port means a client of the TUN core can really connect; Start
        // throws SocketException if the port is taken.
        _tunCore = new TcpListener(IPAddress.Loopback, (int)inbound["port"]!);
        _tunCore.Start();
        TunRunning = true;
        return Task.CompletedTask;
    }

    public Task StopTunAsync(CancellationToken cancellationToken)
    {
        Command("StopTun");
        // Dispose closes the listener, so Net.Listens on that port turns false after a stop.
        Dispose();
        TunRunning = false;
        return Task.CompletedTask;
    }

    public Task SetKillSwitchAsync(bool enabled, string appPath, CancellationToken cancellationToken)
    {
        // Interpolating the bool records "KillSwitch True" or "KillSwitch False".
        Command($"KillSwitch {enabled}");
        KillSwitchActive = enabled;
        KillSwitchApp = appPath;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Flipping Installed is what makes later commands stop throwing and GetStatusAsync return a
    /// status.
    /// </summary>
    public Task<bool> InstallAsync(CancellationToken cancellationToken)
    {
        Installed = true;
        return Task.FromResult(true);
    }

    public void Dispose()
    {
        _tunCore?.Stop();
        _tunCore = null;
    }

    /// <summary>
    /// Shared guard for every command: a call on an uninstalled service throws and is not added to
    /// Calls.
    /// </summary>
    private void Command(string name)
    {
        if (!Installed) throw new PrivilegedServiceException("The service is not installed.");
        Calls.Add(name);
    }
}

internal sealed class FakeLatency : ILatencyProbe
{
    /// <summary>
    /// Server id to latency in milliseconds; a null value stands for an unreachable server.
    /// </summary>
    public Dictionary<string, int?> Results { get; } = [];
    /// <summary>
    /// Incremented with Interlocked because concurrent callers may start passes at once.
    /// Invalidations uses a plain increment.
    /// </summary>
    public int Passes;
    public int Invalidations;
    /// <summary>A pass waits for this before it answers.</summary>
    public Task Hold { get; set; } = Task.CompletedTask;

    public bool IsAvailable => true;

    public void Invalidate() => Invalidations++;

    public async Task<IReadOnlyDictionary<string, int?>> MeasureAsync(
        IReadOnlyList<VpnServer> servers, CancellationToken cancellationToken)
    {
        // Counted before awaiting Hold, so a test can see that a pass has started while it is
        // still held.
        Interlocked.Increment(ref Passes);
        await Hold;
        // Results is read only after Hold completes, so a value changed while the pass is held is
        // what this pass returns. Ids missing from Results are left out rather than mapped to
        // null.
        return servers.Where(s => Results.ContainsKey(s.Id)).ToDictionary(s => s.Id, s => Results[s.Id]);
    }
}

/// <summary>
/// Every request is answered from the given function without touching the network. An exception
/// thrown by answer escapes SendAsync directly; the ServerListTests feed relies on this to fake a
/// refused connection.
/// </summary>
internal sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        return Task.FromResult(answer(request));
    }
}

/// <summary>The cabinet answering the connection-link call; nothing else of it is used here.</summary>
public class FakeCabinet : DispatchProxy
{
    /// <summary>
    /// Filled in by With right after the proxy is created.
    /// </summary>
    private ConnectionLinkDto _link = null!;

    /// <summary>
    /// DispatchProxy.Create returns the proxy typed as the interface but backed by a FakeCabinet
    /// instance. The cast through object reaches that instance to store the link.
    /// </summary>
    internal static IBedolagaCabinetApi With(ConnectionLinkDto link)
    {
        var api = Create<IBedolagaCabinetApi, FakeCabinet>();
        ((FakeCabinet)(object)api)._link = link;
        return api;
    }

    /// <summary>
    /// Only GetConnectionLinkAsync is answered, with the stored link and ignoring the arguments.
    /// Any other member throws NotSupportedException naming it.
    /// </summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        => targetMethod?.Name == nameof(IBedolagaCabinetApi.GetConnectionLinkAsync)
            ? Task.FromResult(_link)
            : throw new NotSupportedException(targetMethod?.Name);
}

/// <summary>A signed-in account with an active subscription and the given servers.</summary>
internal sealed class FakeAccount(IReadOnlyList<VpnServer> servers) : ISessionService, ISubscriptionService, IServerCatalog
{
    /// <summary>
    /// One authenticated snapshot shared by every instance; GetSessionAsync returns it as well.
    /// </summary>
    private static readonly SessionSnapshot SignedIn = new(SessionState.Authenticated, new AccountProfile("Anna", 1001));

    public bool IsAvailable => true;
    public SessionSnapshot Current => SignedIn;
    public Uri? PendingLoginUri => null;
    /// <summary>
    /// The accessors drop every handler, so the event never fires.
    /// </summary>
    public event EventHandler<SessionSnapshot>? StateChanged { add { } remove { } }

    public Task<SessionSnapshot> GetSessionAsync(CancellationToken cancellationToken) => Task.FromResult(SignedIn);
    public Task<Uri> BeginLoginAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    public void CancelLogin() { }
    public Task SignOutAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task<SubscriptionSnapshot> GetSubscriptionAsync(CancellationToken cancellationToken)
        => Task.FromResult(new SubscriptionSnapshot(SubscriptionStatus.Active));

    /// <summary>
    /// Returns the list given to the constructor, the same instance each time.
    /// </summary>
    public Task<IReadOnlyList<VpnServer>> GetServersAsync(CancellationToken cancellationToken) => Task.FromResult(servers);
}

/// <summary>The desktop bits the view models take and these tests never reach.</summary>
internal sealed class NoDesktop : IAboutDocuments, IExternalLauncher, IClipboardService, IUiDispatcher
{
    /// <summary>
    /// Every document reads as null, and every open reports failure.
    /// </summary>
    public Task<string?> ReadAsync(AboutDocument document, CancellationToken cancellationToken) => Task.FromResult<string?>(null);
    public Task<bool> OpenAsync(Uri uri) => Task.FromResult(false);
    public Task SetTextAsync(string text) => Task.CompletedTask;
    /// <summary>
    /// Runs the action at once on the caller's thread instead of queuing it, so UI updates happen
    /// inline in tests.
    /// </summary>
    public void Post(Action action) => action();
}

/// <summary>A browser that records what it was asked to open.</summary>
internal sealed class RecordingLauncher : IExternalLauncher
{
    public List<Uri> Opened { get; } = [];

    public Task<bool> OpenAsync(Uri uri)
    {
        // Locked because opens can arrive from several threads.
        lock (Opened)
            Opened.Add(uri);
        return Task.FromResult(true);
    }
}

internal static class Net
{
    /// <summary>
    /// Binding port 0 lets the OS pick a free loopback port. The listener is released before the
    /// number is returned.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// True when a loopback TCP connect succeeds; a refused connect raises SocketException and
    /// yields false.
    /// </summary>
    public static bool Listens(int port)
    {
        using var client = new TcpClient();
        try
        {
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>Steps (e.g. advances a fake clock) until the condition holds; the monitor runs off the test's thread.</summary>
    public static async Task Until(Func<bool> done, Action? step = null)
    {
        // Up to 500 rounds with at least 5 ms of delay each, so about 2.5 s or more before giving
        // up. The step runs only while the condition is still false.
        for (var i = 0; i < 500 && !done(); i++)
        {
            step?.Invoke();
            await Task.Delay(5);
        }
        // Fails the test if the condition never held within the rounds.
        Assert.True(done());
    }

    /// <summary>
    /// Names are derived from the id: Server("a") gets "Country a" and "City a", with country code
    /// "DE" unless given.
    /// </summary>
    public static VpnServer Server(string id, string country = "DE")
        => new(id, country, "Country " + id, "City " + id, ServerSource.Bedolaga);
}
