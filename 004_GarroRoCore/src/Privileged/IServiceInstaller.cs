using System.Threading;
using System.Threading.Tasks;

namespace GarroRo.Core.Privileged;

/// <summary>
/// One-time installation of the privileged service. Kept apart from
/// <see cref="IPrivilegedService"/> so the day-to-day surface never implies
/// it can elevate on demand.
/// </summary>
public interface IServiceInstaller
{
    /// <summary>
    /// Installs and starts the service if needed. False when the installation
    /// did not succeed — the caller must say so plainly.
    /// </summary>
    Task<bool> InstallAsync(CancellationToken cancellationToken);
}
