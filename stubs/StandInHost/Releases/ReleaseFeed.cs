// Stand-in for the release feed GarroRo updates from (shared/notes/updates.md §3). It holds two
// releases: a newer one, the app's version with the minor part raised (1.0.0 gives 1.1.0), and the
// running version itself, which the app fetches as its recovery release. Each has a package of
// bytes generated at start, and every manifest is signed at start in the envelope UpdateTrust
// checks: {"payload":"<base64 manifest JSON>","signatures":[{"keyId":"<hex SHA-256 of the key's
// SubjectPublicKeyInfo>","sig":"<base64 DER ECDSA P-256/SHA-256 signature over the payload>"}]}.
// The key is the test key stubs/update-test-key.pem, trusted by builds given
// stubs/update-test-trust.json. ReleaseEndpoints.cs serves what this class holds.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarroRo.StandIns.Releases;

public sealed class ReleaseFeed
{
    /// <summary>Size of each generated package: large enough for the app to show progress.</summary>
    public const int PackageSize = 4 * 1024 * 1024;

    /// <summary>Days the feed's manifest is believed after the host started.</summary>
    public const int FeedLifetimeDays = 30;

    /// <summary>camelCase as UpdateJson reads it; a recovery manifest carries no expires at all.</summary>
    private static readonly JsonSerializerOptions Camel = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly ECDsa _key;
    private readonly string _keyId;
    private readonly Dictionary<string, Release> _releases = [];

    /// <summary>The three-part version of the running app, e.g. "1.0.0".</summary>
    public string CurrentVersion { get; }

    /// <summary>The version the feed offers, e.g. "1.1.0".</summary>
    public string NextVersion { get; }

    /// <summary>Base address everything is served under, e.g. https://203.0.113.2/p.</summary>
    public string BaseUrl { get; }

    /// <summary>What feed/latest.json serves; Tamper replaces it.</summary>
    public byte[] Latest { get; private set; }

    /// <param name="appVersion">The app's version as its build states it ("1.0", "1.2.3-rc1");
    /// read like its assembly version, so missing parts are 0 and a suffix is dropped.</param>
    public ReleaseFeed(ECDsa key, string appVersion, string baseUrl, TimeProvider time)
    {
        _key = key;
        _keyId = Convert.ToHexStringLower(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
        BaseUrl = baseUrl.TrimEnd('/');
        var version = Version.Parse(appVersion.Split('-', '+')[0]);
        CurrentVersion = $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
        NextVersion = $"{version.Major}.{version.Minor + 1}.0";
        foreach (var release in new[] { CurrentVersion, NextVersion })
        {
            var package = RandomNumberGenerator.GetBytes(PackageSize);
            _releases[release] = new(package, Sign(Payload(release, package, null)));
        }
        Latest = Sign(Payload(NextVersion, _releases[NextVersion].Package, time.GetUtcNow().AddDays(FeedLifetimeDays)));
    }

    /// <summary>Reads the PEM key (SEC1 or PKCS#8) at keyFile.</summary>
    public static ReleaseFeed FromKeyFile(string keyFile, string appVersion, string baseUrl, TimeProvider time)
    {
        var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(keyFile));
        return new(key, appVersion, baseUrl, time);
    }

    public string NotesUrl(string version) => $"{BaseUrl}/releases/{version}/notes";

    /// <summary>The release's manifest without expiry, as served at releases/{version}/manifest.json.</summary>
    public byte[]? Manifest(string version) => _releases.GetValueOrDefault(version)?.Manifest;

    public byte[]? Package(string version) => _releases.GetValueOrDefault(version)?.Package;

    /// <summary>
    /// Changes what is served without signing again, as a party between the app and the real feed
    /// could: "manifest" raises the offered version inside the feed's signed payload, "package"
    /// flips a byte of the newer release's package. Returns false for any other part.
    /// </summary>
    public bool Tamper(string part)
    {
        switch (part)
        {
            case "manifest":
                var envelope = JsonSerializer.Deserialize<Envelope>(Latest, Camel)!;
                var payload = Encoding.UTF8.GetString(envelope.Payload)
                    .Replace($"\"{NextVersion}\"", $"\"{NextVersion[..NextVersion.LastIndexOf('.')]}.1\"");
                Latest = JsonSerializer.SerializeToUtf8Bytes(envelope with { Payload = Encoding.UTF8.GetBytes(payload) }, Camel);
                return true;
            case "package":
                _releases[NextVersion].Package[PackageSize / 2] ^= 0xFF;
                return true;
            default:
                return false;
        }
    }

    private byte[] Payload(string version, byte[] package, DateTimeOffset? expires)
        => JsonSerializer.SerializeToUtf8Bytes(new
        {
            Version = version,
            ReleaseNotesUrl = NotesUrl(version),
            Installer = new
            {
                Url = $"{BaseUrl}/releases/{version}/setup.exe",
                SizeBytes = package.LongLength,
                Sha256 = Convert.ToHexStringLower(SHA256.HashData(package)),
            },
            Expires = expires,
        }, Camel);

    private byte[] Sign(byte[] payload)
        => JsonSerializer.SerializeToUtf8Bytes(new Envelope(payload,
            [new(_keyId, _key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))]), Camel);

    private sealed record Release(byte[] Package, byte[] Manifest);

    private sealed record Envelope(byte[] Payload, Signature[] Signatures);

    private sealed record Signature(string KeyId, byte[] Sig);
}
