/*
 * Always answers with SubscriptionSnapshot.Unknown, completed at once, without any lookup.
 */
using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

public sealed class UnconfiguredSubscriptionService : ISubscriptionService
{
    public Task<SubscriptionSnapshot> GetSubscriptionAsync(CancellationToken cancellationToken)
        => Task.FromResult(SubscriptionSnapshot.Unknown);
}
