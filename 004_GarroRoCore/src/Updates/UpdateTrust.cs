using System.Security.Cryptography;
using System.Text.Json;

namespace GarroRo.Core.Updates;

/// <summary>
/// The feed address and the release signing keys, built into GarroRo.Core (which the updater ships
/// too) as the resource GarroRo.Core.Updates.UpdateTrust.json:
/// {"feedUrl":"https://host/path/feed/latest.json","publicKeys":["&lt;base64 DER SubjectPublicKeyInfo&gt;"]}.
/// A build without the resource has no trust, and updates are disabled.
/// </summary>
public sealed class UpdateTrust
{
    private const string ResourceName = "GarroRo.Core.Updates.UpdateTrust.json";

    /// <summary>
    /// Keyed by the lowercase hex SHA-256 of each key's SubjectPublicKeyInfo, the keyId a
    /// signature names.
    /// </summary>
    private readonly Dictionary<string, byte[]> _keys;

    public string FeedUrl { get; }
    public bool IsConfigured => _keys.Count > 0;

    internal UpdateTrust(string feedUrl, IEnumerable<byte[]> keys)
    {
        FeedUrl = feedUrl;
        _keys = keys.ToDictionary(key => Convert.ToHexStringLower(SHA256.HashData(key)),
            StringComparer.OrdinalIgnoreCase);
    }

    public static UpdateTrust LoadEmbedded()
    {
        using var stream = typeof(UpdateTrust).Assembly.GetManifestResourceStream(ResourceName);
        if (stream is null) return new("", []);
        var data = JsonSerializer.Deserialize<TrustData>(stream, UpdateJson.Options)
            ?? throw new JsonException("Empty update trust.");
        return new(data.FeedUrl, data.PublicKeys);
    }

    /// <summary>
    /// Checks an envelope {"payload":"&lt;base64 manifest JSON&gt;","signatures":[{"keyId":..,"sig":..}]}:
    /// at least one signature must be an ECDSA P-256/SHA-256 DER signature over the payload bytes by
    /// a trusted key. Only then is the payload read; outside recovery it must not have expired.
    /// Throws CryptographicException or JsonException.
    /// </summary>
    public ReleaseManifest VerifyManifest(byte[] bytes, DateTimeOffset now, bool recovery)
    {
        var envelope = JsonSerializer.Deserialize<SignedManifest>(bytes, UpdateJson.Options)
            ?? throw new JsonException("Empty release manifest.");
        if (!envelope.Signatures.Any(signature => Verifies(envelope.Payload, signature)))
            throw new CryptographicException("Release manifest is not signed by a trusted key.");
        var manifest = JsonSerializer.Deserialize<ReleaseManifest>(envelope.Payload, UpdateJson.Options)
            ?? throw new JsonException("Empty release manifest payload.");
        if (!recovery && !(manifest.Expires > now))
            throw new CryptographicException("Release manifest has expired.");
        return manifest;
    }

    private bool Verifies(byte[] payload, ManifestSignature signature)
    {
        if (!_keys.TryGetValue(signature.KeyId, out var spki)) return false;
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(spki, out _);
        return key.VerifyData(payload, signature.Sig, HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
    }

    private sealed record TrustData(string FeedUrl, byte[][] PublicKeys);

    private sealed record SignedManifest(byte[] Payload, ManifestSignature[] Signatures);

    private sealed record ManifestSignature(string KeyId, byte[] Sig);
}
