using System.Diagnostics;
using System.Net;

namespace GarroRo.Core.Connection;

/// <summary>
/// Fetches a small page through the local proxy listener. It goes in as SOCKS5, which the mixed
/// inbound speaks too, so the page's name is resolved at the far end of the tunnel as well. Any 2xx
/// answer proves the tunnel.
/// </summary>
/// <param name="target">The page to fetch; null reads GARRORO_PROBE_URL, else a generate_204 page.</param>
/// <param name="attempts">Tries before the tunnel is judged down; the first answer counts.</param>
/// <param name="method">GET unless given (the latency check can ask for HEAD).</param>
public sealed class HttpTunnelProbe(Uri? target, int attempts, HttpMethod? method = null) : ITunnelProbe
{
    /// <summary>Each try is bounded, so two of them fit inside the monitor's 10 s check.</summary>
    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(5);

    private readonly Uri _target = target ?? new Uri(
        Environment.GetEnvironmentVariable("GARRORO_PROBE_URL") is { Length: > 0 } url ? url : "http://www.gstatic.com/generate_204");

    public async Task<int?> ProbeAsync(int proxyPort, CancellationToken cancellationToken)
    {
        // A fresh client per probe: a pooled connection could hide a tunnel that has since died.
        using var client = new HttpClient(new SocketsHttpHandler { Proxy = new WebProxy($"socks5://127.0.0.1:{proxyPort}") })
        {
            Timeout = AttemptTimeout,
        };

        for (var attempt = 0; attempt < attempts; attempt++)
        {
            var started = Stopwatch.GetTimestamp();
            try
            {
                using var request = new HttpRequestMessage(method ?? HttpMethod.Get, _target);
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if (response.IsSuccessStatusCode)
                    return (int)Math.Ceiling(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            }
            catch (Exception ex) when (ex is HttpRequestException
                || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // This try failed or timed out; the next one may still get through.
            }
        }

        return null;
    }
}
