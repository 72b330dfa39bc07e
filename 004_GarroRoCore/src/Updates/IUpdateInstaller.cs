/*
 * Splits update work into verify, stop, install, start-and-confirm and cleanup operations; the
 * installer starts from a next and a previous prepared release.
 */
namespace GarroRo.Core.Updates;

public interface IUpdateExecution
{
    Task VerifyAsync(CancellationToken ct);

    Task StopApplicationAsync(CancellationToken ct);

    Task<int> InstallAsync(bool previous, CancellationToken ct);

    Task<bool> StartAndConfirmAsync(bool previous, CancellationToken ct);

    Task CleanNewFilesAsync(CancellationToken ct);
}

public interface IUpdateInstaller
{
    Task StartAsync(PreparedRelease next, PreparedRelease previous, CancellationToken cancellationToken);
}
