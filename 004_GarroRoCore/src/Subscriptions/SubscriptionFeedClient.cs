using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;

namespace GarroRo.Core.Subscriptions;

public sealed record SubscriptionFeedOptions
{
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(20);
    public int MaxResponseBytes { get; init; } = 2 * 1024 * 1024;
    public int MaxAttempts { get; init; } = 3;
    public TimeSpan RetryBaseDelay { get; init; } = TimeSpan.FromMilliseconds(500);
    public string UserAgent { get; init; } = "GarroRo/0.1";
    public DeviceIdentity? Device { get; init; }
}

/// <summary>Rejected by the resolver: a subscription link must never point into private space.</summary>
public sealed class BlockedAddressException : IOException
{
    public BlockedAddressException(string message) : base(message) { }
}

/// <summary>
/// Downloads subscription text: https only, a bounded response, re-validation of every redirect
/// target (a public panel must not be usable as an SSRF pivot into a private network), and transient
/// failures retried with backoff.
/// </summary>
public sealed class SubscriptionFeedClient : ISubscriptionFeed
{
    private readonly HttpClient http;
    private readonly SubscriptionFeedOptions options;
    private readonly TimeProvider time;

    public SubscriptionFeedClient(HttpClient http, SubscriptionFeedOptions options, TimeProvider time)
    {
        this.http = http;
        this.options = options;
        this.time = time;
    }

    /// <summary>Builds a client whose connections never reach a non-public address.</summary>
    public static HttpClient CreateClient(SubscriptionFeedOptions options, HttpMessageHandler? handler = null)
    {
        // The address check must live at connect time, per hop: validating the hostname up front would
        // race DNS rebinding, and the connector is the one place that sees every address a redirect leads to.
        handler ??= new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 3,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            ConnectCallback = ConnectToPublicAddressAsync,
        };
        // Bounding the buffer caps ReadAsStringAsync at MaxResponseBytes (2 MiB by default); a
        // larger body fails as an HttpRequestException rather than growing memory.
        var client = new HttpClient(handler) { Timeout = options.RequestTimeout, MaxResponseContentBufferSize = options.MaxResponseBytes };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(options.UserAgent);
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/plain"));
        // A null Device sends no identity headers at all; the empty collection keeps the loop
        // unconditional.
        foreach (var (name, value) in options.Device?.Headers() ?? [])
        {
            client.DefaultRequestHeaders.Add(name, value);
        }
        return client;
    }

    public async Task<string> DownloadAsync(Uri url, CancellationToken cancellationToken)
    {
        if (!IsAcceptableLink(url))
        {
            throw new ServerCatalogException(ServerCatalogError.InsecureLink);
        }
        // The loop ends only by returning or by an exception escaping the filter; with MaxAttempts
        // 3, the third failure propagates unchanged.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // Redirect hops happen inside this call, so every hop passes through the connect
                // callback, not through IsAcceptableLink.
                using var response = await http.GetAsync(url, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    // Carrying the status code lets IsTransient tell a retryable 5xx or 408 from a
                    // permanent 4xx.
                    throw new HttpRequestException($"Subscription HTTP {(int)response.StatusCode}", null, response.StatusCode);
                }
                return await response.Content.ReadAsStringAsync(cancellationToken);
            }
            catch (Exception ex) when (attempt < options.MaxAttempts && IsTransient(ex, cancellationToken))
            {
                // Waiting through the injected TimeProvider lets tests advance the backoff without
                // real delay.
                await Task.Delay(Backoff(attempt), time, cancellationToken);
            }
        }
    }

    /// <summary>
    /// A link that names its host must name a public address; otherwise the resolved address is checked
    /// when the connection is made.
    /// </summary>
    public static bool IsAcceptableLink(Uri url)
        => url.IsAbsoluteUri && url.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(url.UserInfo)
            && (!IPAddress.TryParse(url.IdnHost, out var literal) || IsPublic(literal));

    public static bool IsPublic(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) { address = address.MapToIPv4(); }
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            // 0/8, 10/8 and 127/8 are this-network, private and loopback; b[0] >= 224 covers
            // multicast and everything above it, including broadcast.
            var blocked = b[0] is 0 or 10 or 127
                || (b[0] == 100 && b[1] is >= 64 and <= 127)   // shared transition space
                || (b[0] == 169 && b[1] == 254)                // link local
                || (b[0] == 172 && b[1] is >= 16 and <= 31)    // RFC 1918
                || (b[0] == 192 && b[1] == 0 && b[2] == 0)     // 192.0.0.0/24 special use
                || (b[0] == 192 && b[1] == 168)                // RFC 1918
                || (b[0] == 198 && b[1] is 18 or 19)           // benchmarking
                || b[0] >= 224;                                // multicast and above
            return !blocked;
        }
        // Any family other than IPv4 or IPv6 is treated as non-public.
        return address.AddressFamily == AddressFamily.InterNetworkV6
            && !address.Equals(IPAddress.IPv6Any) && !address.Equals(IPAddress.IPv6Loopback)
            && !address.IsIPv6LinkLocal && !address.IsIPv6SiteLocal
            && !address.IsIPv6UniqueLocal && !address.IsIPv6Multicast;
    }

    /// <summary>
    /// Resolves the endpoint and connects to the first public address it resolves to. The single
    /// place where the name a redirect gives and the address it resolves to are the same thing, which is
    /// all DNS rebinding asks of a connection check.
    /// </summary>
    private static async ValueTask<Stream> ConnectToPublicAddressAsync(
        SocketsHttpConnectionContext context,
        CancellationToken cancellationToken)
    {
        // Host here is the name of the current hop, so a redirect to a new name is resolved and
        // checked afresh.
        var host = context.DnsEndPoint.Host;
        IPAddress[] resolved;
        if (IPAddress.TryParse(host, out var literal))
        {
            resolved = [literal];
        }
        else
        {
            // No AddressFamily: pinning InterNetwork here would refuse a perfectly public
            // AAAA-only host for no reason.
            resolved = await Dns.GetHostAddressesAsync(host, cancellationToken);
        }
        // Private addresses in a mixed answer are skipped rather than failing the host; only an
        // answer with no public address at all is refused.
        var candidate = resolved.FirstOrDefault(IsPublic)
            ?? throw new BlockedAddressException("Subscription host has no public address.");

        // The socket is connected to the checked address itself, so no second lookup can swap in a
        // different one.
        var socket = new Socket(candidate.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(candidate, context.DnsEndPoint.Port, cancellationToken);
            // ownsSocket lets the handler's disposal of the stream close the socket; the catch
            // covers the failure path, where no stream exists.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A null StatusCode marks a failure before any response; other 4xx statuses are final.
    /// </summary>
    private static bool IsTransient(Exception ex, CancellationToken cancellationToken)
        => ex switch
        {
            HttpRequestException http => http.StatusCode is null or >= HttpStatusCode.InternalServerError
                or HttpStatusCode.RequestTimeout
                // A blocked address is policy, not a network blip: no retry rebinds it.
                && !IsBlocked(http),
            TaskCanceledException => !cancellationToken.IsCancellationRequested,
            _ => false,
        };

    internal static bool IsBlocked(Exception ex)
    {
        // The inner chain is walked because the handler wraps the callback's exception, possibly
        // more than once.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is BlockedAddressException) { return true; }
        }
        return false;
    }

    private TimeSpan Backoff(int attempt)
    {
        // With a 500 ms base, attempt 1 waits 500–1000 ms and attempt 2 waits 1000–1500 ms.
        var exponential = options.RetryBaseDelay.TotalMilliseconds * Math.Pow(2, attempt - 1);
        // Up to one base delay of jitter spreads retries from many clients apart.
        var jitter = Random.Shared.NextDouble() * options.RetryBaseDelay.TotalMilliseconds;
        return TimeSpan.FromMilliseconds(exponential + jitter);
    }
}
