/*
 * Fetches the current subscription as one snapshot, asynchronously and cancellably.
 */
using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

public interface ISubscriptionService
{
    Task<SubscriptionSnapshot> GetSubscriptionAsync(CancellationToken cancellationToken);
}
