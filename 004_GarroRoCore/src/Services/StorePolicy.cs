using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

/// <summary>
/// What a given tariff is for, derived from the live API data. Deliberately not part
/// of the list DTO: the same rule also needs the session's subscription status, and
/// a derived fact belongs here rather than on a wire model.
/// </summary>
public static class StorePolicy
{
    /// <summary>
    /// Checks run in order: non-tariff mode, unavailable or period-less tariffs, daily tariffs,
    /// then subscription status.
    /// </summary>
    public static StoreAction ActionFor(StoreCatalog catalog, StoreTariff tariff)
    {
        if (!catalog.TariffsMode)
            // One tariff (or none): there is nothing to browse — the VPN card handles
            // getting a subscription at all.
            return StoreAction.InCabinet;

        // A tariff with no periods cannot be bought even if it is flagged available.
        if (!tariff.IsAvailable || tariff.Periods.Count == 0)
            return StoreAction.Unavailable;

        if (tariff.IsDaily)
            // Same as the daily switch: wallet flow in the cabinet, no period list.
            return StoreAction.InCabinet;

        // The status match is exact and case-sensitive; any unlisted value falls through to
        // InCabinet.
        return catalog.SubscriptionStatus switch
        {
            // A subscription to show — always the current tariff.
            "active" or "limited" => tariff.IsCurrent ? StoreAction.Renew : StoreAction.InCabinet,
            // Never had one, or it is off: buying is the whole point of this screen.
            "expired" or null or "trial" => StoreAction.Buy,
            // Anything else: say nothing rather than point at a purchase flow the
            // account is not eligible for.
            _ => StoreAction.InCabinet,
        };
    }
}
