namespace GarroRo.Core.Privileged;

/// <summary>
/// What the service reports about itself. ApplicationVersion is the three-part version it was built
/// with, compared to the app's own after an update.
/// </summary>
public sealed record PrivilegedStatus(bool TunRunning, bool KillSwitchActive, string? ApplicationVersion);
