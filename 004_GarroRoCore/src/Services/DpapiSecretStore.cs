using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace GarroRo.Core.Services;

/// <summary>
/// Secret at rest as DPAPI (CurrentUser) ciphertext — never the token in the
/// clear next to the rest of application data. One file per key.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretStore : ISecretStore
{
    // Not a secret and not ours to hide: DPAPI already scopes the ciphertext to
    // the current Windows user. The constant string is only here so a blob from
    // another application cannot be replayed against us.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarroRo.SecretStore.v1");

    /// <summary>
    /// Directory that holds one .bin file per key.
    /// </summary>
    private readonly string _directory;

    public DpapiSecretStore(string directory) => _directory = directory;

    public async Task SaveAsync(string key, string secret, CancellationToken cancellationToken)
    {
        // The directory is created on first save; ReadAsync on a missing directory just finds no
        // file.
        Directory.CreateDirectory(_directory);
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy,
            DataProtectionScope.CurrentUser);
        var path = PathFor(key);
        // Writes to a temp file and then moves it over the target, so a reader never sees a
        // half-written ciphertext file.
        var temp = path + ".tmp";
        await File.WriteAllBytesAsync(temp, cipher, cancellationToken);
        File.Move(temp, path, overwrite: true);
    }

    public async Task<string?> ReadAsync(string key, CancellationToken cancellationToken)
    {
        var path = PathFor(key);
        if (!File.Exists(path))
            return null;
        var cipher = await File.ReadAllBytesAsync(path, cancellationToken);
        try
        {
            // Throws CryptographicException if the entropy or the Windows user differs from the
            // ones used in SaveAsync.
            var clear = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(clear);
        }
        catch (CryptographicException)
        {
            // Written under another Windows user: treat as absent, not as a crash.
            return null;
        }
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken)
    {
        // File.Delete does not throw when the file is already gone, so deleting an absent key is a
        // no-op.
        File.Delete(PathFor(key));
        return Task.CompletedTask;
    }

    private string PathFor(string key)
    {
        // The file name is the first 32 hex characters (128 bits) of the key's SHA-256, so any key
        // string gives a valid, fixed-length name.
        var hash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 32);
        return Path.Combine(_directory, $"{hash}.bin");
    }
}
