using System.Threading;
using System.Threading.Tasks;

namespace GarroRo.Core.Privileged;

/// <summary>
/// The connection modes the service owns.
/// </summary>
public interface IConnectionModes
{
    /// <summary>True when system TUN mode is on.</summary>
    bool TunEnabled { get; }

    /// <param name="enabled">True for system TUN, false for the mixed local proxy.</param>
    Task SetTunAsync(bool enabled, CancellationToken cancellationToken);
}
