namespace GarroRo.Core.Domain;

/// <summary>
/// The store catalog the cabinet client shows: tariffs (or plans, on classic installations) with their periods,
/// the user's balance and subscription state.
/// </summary>

/// <summary>Built from the cabinet's <c>GET cabinet/subscription/purchase-options</c>.</summary>
public sealed record StoreCatalog(
    bool TariffsMode,
    IReadOnlyList<StoreTariff> Tariffs,
    long BalanceKopeks,
    bool HasSubscription,
    string? SubscriptionStatus,
    int? CurrentTariffId);

/// <summary>One tariff in the catalog. In classic mode plans are mapped onto this shape (unlimited traffic).</summary>
public sealed record StoreTariff(
    int Id,
    string Name,
    string? Description,
    bool IsHighlighted,
    string? TrafficLabel,
    bool IsUnlimitedTraffic,
    int? DeviceLimit,
    int? ServersCount,
    IReadOnlyList<string> ServerNames,
    IReadOnlyList<StorePeriod> Periods,
    bool IsCurrent,
    bool IsAvailable,
    bool IsDaily);
