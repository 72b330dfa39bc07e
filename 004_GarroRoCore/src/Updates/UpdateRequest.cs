namespace GarroRo.Core.Updates;

/// <summary>
/// Written by the app into the session folder as request.json and read by the updater; the nonce
/// ties the started app's acknowledgement to this request.
/// </summary>
public sealed record UpdateRequest(string InstallDirectory, string NextDirectory,
    string PreviousDirectory, string CurrentVersion, string NextVersion, string Nonce,
    bool ServiceInstalled);

/// <summary>
/// ready.json, written by a started app to confirm the version it runs.
/// </summary>
public sealed record UpdateAcknowledgement(string Version, string Nonce, int ProcessId);

/// <summary>
/// last-result.json; Outcome is one of the UpdateTransaction outcomes or "failed".
/// </summary>
public sealed record UpdateResult(string Version, string Outcome, DateTimeOffset FinishedAt,
    string? Error = null);
