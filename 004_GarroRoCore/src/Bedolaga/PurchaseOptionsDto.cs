/*
 * Immutable records describe what can be bought: tariffs with their servers and priced periods,
 * plus the account's balance, current tariff and subscription state, all compared by value.
 */
using System.Collections.Generic;

namespace GarroRo.Core.Bedolaga;

public sealed record PurchaseOptionsDto(
    string SalesMode,
    IReadOnlyList<TariffDto> Tariffs,
    int? CurrentTariffId,
    long BalanceKopeks,
    string SubscriptionStatus,
    bool HasSubscription);

/// <summary>
/// Limit fields are nullable, while IsUnlimitedTraffic and TrafficLimitLabel are carried separately
/// beside them.
/// </summary>
public sealed record TariffDto(
    int Id,
    string Name,
    string Description,
    bool IsHighlighted,
    int? TrafficLimitGb,
    string TrafficLimitLabel,
    bool IsUnlimitedTraffic,
    int? DeviceLimit,
    int? ServersCount,
    IReadOnlyList<TariffServerDto> Servers,
    IReadOnlyList<TariffPeriodDto> Periods,
    bool IsCurrent,
    bool IsAvailable,
    bool IsDaily);

public sealed record TariffServerDto(
    string Uuid,
    string Name);

/// <summary>
/// All money amounts are whole kopeks in long values, so prices and discounts need no fractional
/// arithmetic.
/// </summary>
public sealed record TariffPeriodDto(
    int Days,
    string Label,
    long PriceKopeks,
    long? PricePerMonthKopeks,
    bool IsHighlighted,
    long? OriginalPriceKopeks,
    int? DiscountPercent);
