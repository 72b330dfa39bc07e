namespace GarroRo.Core.Services;

public sealed record AppInfo(
    string Version,
    bool IsDemo,
    string Copyright = "",
    Uri? SourceCodeUrl = null);
