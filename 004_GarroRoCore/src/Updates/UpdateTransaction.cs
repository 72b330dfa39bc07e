namespace GarroRo.Core.Updates;

/// <summary>
/// Runs one update: verify, stop the app, install the next release and confirm its start; a failed
/// install or start reinstalls the previous release. Phases reported: "installing", "restarting",
/// "rolling-back".
/// </summary>
public sealed class UpdateTransaction
{
    /// <summary>
    /// The installer's exit code when a reboot is needed (/RESTARTEXITCODE=3010).
    /// </summary>
    private const int RestartRequired = 3010;

    private readonly IUpdateExecution _execution;
    private readonly Action<string> _phase;

    public UpdateTransaction(IUpdateExecution execution, Action<string> phase)
    {
        _execution = execution;
        _phase = phase;
    }

    /// <summary>
    /// Returns "succeeded", "restart-required", "rolled-back", "rollback-restart-required" or
    /// "failed"; exceptions from a step propagate without a rollback.
    /// </summary>
    public async Task<string> RunAsync(CancellationToken ct)
    {
        await _execution.VerifyAsync(ct);
        await _execution.StopApplicationAsync(ct);
        _phase("installing");
        var code = await _execution.InstallAsync(false, ct);
        if (code == RestartRequired) return "restart-required";
        if (code == 0)
        {
            _phase("restarting");
            if (await _execution.StartAndConfirmAsync(false, ct)) return "succeeded";
        }
        _phase("rolling-back");
        // A started but unconfirmed new build must not keep running while the old one is
        // installed over it.
        await _execution.StopApplicationAsync(ct);
        // The rollback install reads the new inventory first, so cleaning comes after it.
        code = await _execution.InstallAsync(true, ct);
        if (code is not (0 or RestartRequired)) return "failed";
        await _execution.CleanNewFilesAsync(ct);
        if (code == RestartRequired) return "rollback-restart-required";
        _phase("restarting");
        return await _execution.StartAndConfirmAsync(true, ct) ? "rolled-back" : "failed";
    }
}
