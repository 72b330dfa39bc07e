/*
 * Builds the device identity from a machine id and turns it into four request headers. The machine
 * id is trimmed, lowercased, prefixed, SHA-256 hashed, and cut to its first 32 hex characters. The
 * OS version keeps three parts when Build is set, so 10.0.22631.0 becomes "10.0.22631" and
 * Version(10,0) becomes "10.0".
 */
using System.Security.Cryptography;
using System.Text;

namespace GarroRo.Core.Subscriptions;

/// <summary>Client identity sent with every subscription request.</summary>
public sealed record DeviceIdentity(string Hwid, string Os, string OsVersion, string Model)
{
    /// <summary>
    /// Yields the headers lazily in a fixed order. CreateClient adds each pair to every request the
    /// client sends.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> Headers()
    {
        yield return new KeyValuePair<string, string>("x-hwid", Hwid);
        yield return new KeyValuePair<string, string>("x-device-os", Os);
        yield return new KeyValuePair<string, string>("x-ver-os", OsVersion);
        yield return new KeyValuePair<string, string>("x-device-model", Model);
    }

    /// <summary>SHA-256 of the machine id: stable per device, never the raw identifier.</summary>
    public static DeviceIdentity FromMachineId(string machineId, Version osVersion) =>
        new(
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"GarroRo.hwid.v1:{machineId.Trim().ToLowerInvariant()}")))[..32],
            "Windows",
            osVersion.ToString(osVersion.Build >= 0 ? 3 : 2),
            "GarroRo (Windows)");
}
