using System.Text.Json;
using GarroRo.Core.PlatformSupport;

namespace GarroRo.Core.Updates;

/// <summary>
/// The update folder shared by the app and the updater: packages/&lt;version&gt;, sessions/&lt;id&gt;,
/// install.lock, failed-version.txt, last-result.json and updater.log.
/// </summary>
public static class UpdatePaths
{
    /// <summary>
    /// Per machine on Windows (ProgramData\GarroRo\Updates), so the app and an elevated updater
    /// under another account see the same files; the installer must leave it writable for users.
    /// </summary>
    public static string Root => Path.Combine(PlatformPaths.MachineData, "GarroRo", "Updates");

    /// <summary>
    /// Returns the full path when it lies below root, else throws ArgumentException. Compares
    /// strings only; links inside root are not resolved.
    /// </summary>
    public static string Within(string root, string path)
    {
        var full = Path.GetFullPath(path);
        var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, PlatformPaths.Comparison) ? full
            : throw new ArgumentException("Path lies outside " + root + ".", nameof(path));
    }

    public static UpdateRequest ReadRequest(string path)
        => JsonSerializer.Deserialize<UpdateRequest>(File.ReadAllText(path), UpdateJson.Options)
            ?? throw new JsonException("Empty update request.");

    /// <summary>
    /// Reads and verifies the manifest.json cached beside a package. Its freshness was checked when
    /// it was fetched, so only the signature counts here, as for a recovery manifest; otherwise
    /// the older rollback manifest could not pass.
    /// </summary>
    public static async Task<VerifiedRelease> ReadCachedAsync(string directory, UpdateTrust trust,
        CancellationToken ct)
    {
        var bytes = await File.ReadAllBytesAsync(Path.Combine(directory, "manifest.json"), ct);
        return new(trust.VerifyManifest(bytes, DateTimeOffset.UtcNow, true), bytes);
    }
}
