/*
 * Renewal service that reports itself unavailable. Fetching options and renewing both throw
 * NotSupportedException as soon as they are called.
 */
using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

public sealed class UnavailableRenewalService : IRenewalService
{
    public bool IsAvailable => false;

    public Task<IReadOnlyList<RenewalOption>> GetOptionsAsync(CancellationToken cancellationToken)
        => throw new NotSupportedException();

    public Task<RenewalResult> RenewAsync(RenewalOption confirmed, CancellationToken cancellationToken)
        => throw new NotSupportedException();
}
