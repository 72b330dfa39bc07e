namespace GarroRo.Core.PlatformSupport;

/// <summary>
/// Host folder and path rules that differ between Windows and the other systems.
/// </summary>
public static class PlatformPaths
{
    /// <summary>
    /// One folder for every account on Windows (ProgramData), so the user-level app and an updater
    /// elevated under another account meet in the same place. Elsewhere the common folder
    /// (/usr/share) is not writable by users and nothing is elevated, so the user's local data
    /// folder serves. DoNotVerify gives the path even before the folder exists, where the default
    /// would give an empty string.
    /// </summary>
    public static string MachineData => Environment.GetFolderPath(OperatingSystem.IsWindows()
        ? Environment.SpecialFolder.CommonApplicationData
        : Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>
    /// Windows file names ignore case; other systems compare them exactly.
    /// </summary>
    public static StringComparison Comparison => OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}
