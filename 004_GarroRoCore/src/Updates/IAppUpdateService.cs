/*
 * Holds the current update snapshot and release notes, raises Changed, and runs check and install.
 */
namespace GarroRo.Core.Updates;

public interface IAppUpdateService
{
    UpdateSnapshot Current { get; }

    Uri? ReleaseNotes { get; }

    event EventHandler<UpdateSnapshot>? Changed;

    Task CheckAsync(CancellationToken cancellationToken);

    Task InstallAsync(CancellationToken cancellationToken);
}
