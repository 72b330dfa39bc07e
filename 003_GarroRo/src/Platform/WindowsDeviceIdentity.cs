/*
 * Builds the device identity from a machine identifier and the OS version. The identifier is the
 * registry machine GUID, or else a GUID kept in a device-id file under the given directory.
 */
namespace GarroRo.Platform;

using System;
using System.IO;
using System.Runtime.Versioning;
using GarroRo.Core.Subscriptions;

[SupportedOSPlatform("windows")]
internal static class WindowsDeviceIdentity
{
    public static DeviceIdentity Load(string fallbackDirectory)
    {
        // Prefers the machine GUID from the registry; a missing or blank value, or no registry,
        // falls back to a stored file.
        var machineId = !OperatingSystem.IsWindows() ? null : Microsoft.Win32.Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
            "MachineGuid",
            null) as string;
        if (string.IsNullOrWhiteSpace(machineId))
            machineId = LoadOrCreateFallback(Path.Combine(fallbackDirectory, "device-id"));
        return DeviceIdentity.FromMachineId(machineId, Environment.OSVersion.Version);
    }

    private static string LoadOrCreateFallback(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // Surrounding whitespace is trimmed. An empty or whitespace-only file is treated
                // as absent and overwritten with a new GUID.
                var existing = File.ReadAllText(path).Trim();
                if (existing.Length > 0) return existing;
            }
            var created = Guid.NewGuid().ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, created);
            return created;
        }
        catch (IOException) { return Environment.MachineName; }
    }
}
