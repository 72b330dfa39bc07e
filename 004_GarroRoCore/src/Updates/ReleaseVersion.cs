using System.Globalization;

namespace GarroRo.Core.Updates;

/// <summary>
/// A three-part release version, e.g. "2.4.1", compared part by part as numbers.
/// </summary>
public readonly record struct ReleaseVersion(int Major, int Minor, int Patch)
{
    /// <summary>
    /// Accepts only the canonical form, so "2.4" or "2.04.1" throw FormatException instead of
    /// naming a folder or comparing unlike an equal string.
    /// </summary>
    public static ReleaseVersion Parse(string text)
    {
        var parts = text.Split('.');
        if (parts.Length != 3) throw new FormatException("Release version must be X.Y.Z.");
        var version = new ReleaseVersion(Part(parts[0]), Part(parts[1]), Part(parts[2]));
        return version.ToString() == text ? version : throw new FormatException("Release version is not canonical.");
    }

    private static int Part(string text)
        => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? value : throw new FormatException("Release version part is not a number.");

    public static bool operator >(ReleaseVersion left, ReleaseVersion right)
        => (left.Major, left.Minor, left.Patch).CompareTo((right.Major, right.Minor, right.Patch)) > 0;

    public static bool operator <(ReleaseVersion left, ReleaseVersion right) => right > left;

    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}
