/*
 * Hosts the release feed built by ReleaseFeed and MapReleases on an in-process ASP.NET Core
 * TestServer, signed with a fresh P-256 key. For each app joined, it wires AppUpdateService,
 * UpdateTransport and UpdatesViewModel to that feed. Each app gets its own temporary update
 * folder, an HttpClient whose Network handler records paths and forwards to the test server, and
 * recording installer and launcher fakes. StartAsync must run before Join. DisposeAsync stops the
 * host, then deletes every folder Join created.
 */
using System.Collections.Concurrent;
using System.IO.Pipelines;
using System.Security.Cryptography;
using GarroRo.Core.Services;
using GarroRo.Core.Updates;
using GarroRo.Core.ViewModels;
using GarroRo.StandIns.Releases;
using GarroRo.Tests.Connection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Logging;

namespace GarroRo.Tests.Updates;

/// <summary>
/// The stand-in host's release feed (stubs/StandInHost/Releases) in process, signed with a key
/// made for the test, and the update classes joined over it as AppServices joins them.
/// </summary>
internal sealed class ReleaseStandIn : IAsyncDisposable
{
    /// <summary>
    /// Default feed address for the trust built in Join. Requests never leave the process, because
    /// Network hands them to the test server whatever the host.
    /// </summary>
    public const string FeedUrl = "https://203.0.113.2/p/feed/latest.json";

    private readonly WebApplication _host;
    private readonly List<string> _roots = [];

    public ECDsa Key { get; }
    public ReleaseFeed Feed { get; }

    private ReleaseStandIn(WebApplication host, ECDsa key, ReleaseFeed feed)
    {
        _host = host;
        Key = key;
        Feed = feed;
    }

    public static async Task<ReleaseStandIn> StartAsync(string appVersion)
    {
        // A new key on every start, so only trust built from this Key matches what the feed signs.
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var feed = new ReleaseFeed(key, appVersion, "https://203.0.113.2/p", TimeProvider.System);
        var builder = WebApplication.CreateSlimBuilder();
        // TestServer replaces the socket listener, so no port is opened.
        builder.WebHost.UseTestServer();
        builder.Logging.ClearProviders();
        var host = builder.Build();
        host.MapReleases(feed, testHooks: false);
        await host.StartAsync();
        return new(host, key, feed);
    }

    /// <summary>
    /// UpdateTrust is otherwise built only from the resource embedded in GarroRo.Core; the test
    /// trusts its own keys.
    /// </summary>
    public static UpdateTrust Trust(string feedUrl, params ECDsa[] keys)
        => new(feedUrl, keys.Select(key => key.ExportSubjectPublicKeyInfo()));

    /// <summary>One app running currentVersion, with its own update folder; trust defaults to the feed's key.</summary>
    public App Join(string currentVersion, UpdateTrust? trust = null, TimeProvider? time = null)
    {
        trust ??= Trust(FeedUrl, Key);
        // A uniquely named temporary folder per app, remembered so DisposeAsync can delete it.
        var root = Directory.CreateTempSubdirectory("garroro-updates-").FullName;
        _roots.Add(root);
        // A separate Network per app keeps each app's request log and Trickle switch its own.
        var network = new Network(_host.GetTestServer().CreateHandler());
        var http = new HttpClient(network);
        var installer = new RecordingInstaller();
        var service = new AppUpdateService(trust, new UpdateTransport(http, trust), installer,
            currentVersion, root, time ?? TimeProvider.System);
        var launcher = new RecordingLauncher();
        return new(service, new UpdatesViewModel(service, new NoDesktop(), launcher, new InMemorySettingsStore()),
            trust, root, network, http, installer, launcher);
    }

    public async ValueTask DisposeAsync()
    {
        await _host.DisposeAsync();
        // Deleted recursively and only after the host is gone.
        foreach (var root in _roots) Directory.Delete(root, true);
    }

    public sealed record App(AppUpdateService Service, UpdatesViewModel ViewModel, UpdateTrust Trust, string Root,
        Network Network, HttpClient Http, RecordingInstaller Installer, RecordingLauncher Launcher);

    /// <summary>Records each path asked for; Trickle makes package downloads take seconds.</summary>
    public sealed class Network(HttpMessageHandler server) : DelegatingHandler(server)
    {
        public ConcurrentQueue<string> Requests { get; } = new();
        public bool Trickle { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The path is logged before forwarding, so failed requests are recorded too.
            Requests.Enqueue(request.RequestUri!.AbsolutePath);
            var response = await base.SendAsync(request, ct);
            if (!Trickle || !request.RequestUri.AbsolutePath.EndsWith("/setup.exe")) return response;
            // The whole package is buffered first, then re-served through a pipe by a background
            // writer.
            var body = await response.Content.ReadAsByteArrayAsync(ct);
            var pipe = new Pipe();
            _ = Task.Run(async () =>
            {
                // 16 KiB every 20 ms: about five seconds for a package; stops when the reader goes.
                foreach (var chunk in body.Chunk(16 * 1024))
                {
                    await Task.Delay(20);
                    // IsCompleted turns true once the reader has completed, for example when a
                    // download is cancelled, and the writer stops there.
                    if ((await pipe.Writer.WriteAsync(chunk)).IsCompleted) return;
                }
                // Completing the writer is what lets the reader see the end of the body.
                await pipe.Writer.CompleteAsync();
            });
            response.Content = new StreamContent(pipe.Reader.AsStream());
            return response;
        }
    }

    /// <summary>
    /// Records each (next, previous) pair it is asked to install and does nothing else. The queue
    /// is concurrent because calls may arrive from other threads.
    /// </summary>
    public sealed class RecordingInstaller : IUpdateInstaller
    {
        public ConcurrentQueue<(PreparedRelease Next, PreparedRelease Previous)> Calls { get; } = new();

        public Task StartAsync(PreparedRelease next, PreparedRelease previous, CancellationToken cancellationToken)
        {
            Calls.Enqueue((next, previous));
            return Task.CompletedTask;
        }
    }
}
