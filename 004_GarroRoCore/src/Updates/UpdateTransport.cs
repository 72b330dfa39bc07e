using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;

namespace GarroRo.Core.Updates;

/// <summary>
/// Fetches manifests and installers over https only; a manifest is believed only once its
/// signature checks out.
/// </summary>
public sealed class UpdateTransport
{
    private readonly HttpClient _http;
    private readonly UpdateTrust _trust;

    public UpdateTransport(HttpClient http, UpdateTrust trust)
    {
        _http = http;
        _trust = trust;
    }

    /// <summary>
    /// Redirects are followed, but HttpClient never follows one from https down to http.
    /// </summary>
    public static HttpClient CreateClient() => new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    }, disposeHandler: true);

    public async Task<VerifiedRelease> ReadReleaseAsync(Uri address, DateTimeOffset now,
        bool recovery, CancellationToken ct)
    {
        var bytes = await _http.GetByteArrayAsync(RequireHttps(address), ct);
        return new(_trust.VerifyManifest(bytes, now, recovery), bytes);
    }

    /// <summary>
    /// Streams the installer to path, reporting (bytes received, bytes per second) at most four
    /// times a second on the download's thread; more bytes than announced abort it.
    /// </summary>
    public async Task DownloadAsync(UpdatePackage package, string path,
        Action<long, double> progress, CancellationToken ct)
    {
        using var response = await _http.GetAsync(RequireHttps(new Uri(package.Url, UriKind.Absolute)),
            HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        await using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None,
            81920, useAsync: true);
        var buffer = new byte[81920];
        var clock = Stopwatch.StartNew();
        var reported = TimeSpan.Zero;
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            received += read;
            if (received > package.SizeBytes)
                throw new IOException("Update package is larger than announced.");
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            if (clock.Elapsed - reported >= TimeSpan.FromMilliseconds(250) || received == package.SizeBytes)
            {
                reported = clock.Elapsed;
                progress(received, received / Math.Max(clock.Elapsed.TotalSeconds, 0.001));
            }
        }
    }

    /// <summary>
    /// Opens with FileShare.Read so it works while the updater holds its own read lock on the file.
    /// A wrong size or SHA-256 (hex, either case) throws CryptographicException.
    /// </summary>
    public static async Task VerifyHashAsync(string path, UpdatePackage package, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            81920, useAsync: true);
        if (stream.Length != package.SizeBytes)
            throw new CryptographicException("Update package size does not match its manifest.");
        var hash = await SHA256.HashDataAsync(stream, ct);
        if (!Convert.ToHexString(hash).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Update package hash does not match its manifest.");
    }

    private static Uri RequireHttps(Uri address) => address.Scheme == Uri.UriSchemeHttps
        ? address : throw new HttpRequestException("Updates are fetched over https only.");
}
