using System.Threading;
using System.Threading.Tasks;

namespace GarroRo.Core.Privileged;

/// <summary>
/// The block-all-except-this-app firewall, app-side view.
///
/// The service installs and owns it, so arming and releasing go through here.
/// </summary>
public interface IKillSwitchControl
{
    /// <summary>The policy switch. Off means <see cref="ActivateAsync"/> is a no-op.</summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Truth from the firewall, not from whoever last sent the command.
    /// Null when the service cannot answer — never a guess either way.
    /// </summary>
    Task<bool?> IsActiveAsync(CancellationToken cancellationToken);

    /// <summary>Arms the block. No-op when <see cref="IsEnabled"/> is false.</summary>
    Task ActivateAsync(CancellationToken cancellationToken);

    /// <summary>Releases whatever is armed. Safe when nothing is.</summary>
    Task ReleaseAsync(CancellationToken cancellationToken);
}
