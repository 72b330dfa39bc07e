using System.Threading;
using System.Threading.Tasks;

namespace GarroRo.Core.Services;

/// <summary>
/// The user-facing route intent: whether RU-popular domains go direct.
/// </summary>
public interface IRoutingService
{
    bool IsRuDirectAvailable { get; }
    bool IsRuDirectEnabled { get; }

    /// <summary>
    /// Persists the choice and applies it.
    /// </summary>
    Task SetRuDirectAsync(bool enabled, CancellationToken cancellationToken);
}
