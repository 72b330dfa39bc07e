using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

/// <summary>Subscription renewal.</summary>
public interface IRenewalService
{
    bool IsAvailable { get; }

    /// <summary>The account's renewal options, read fresh.</summary>
    Task<IReadOnlyList<RenewalOption>> GetOptionsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Starts payment for the confirmed selection and returns the result.
    /// </summary>
    Task<RenewalResult> RenewAsync(RenewalOption confirmed, CancellationToken cancellationToken);
}
