/*
 * Immutable records for a device list with its limit, and for priced quotes on extra device slots.
 */
using System;
using System.Collections.Generic;
namespace GarroRo.Core.Domain;

public sealed record DeviceInfo(
    string Hwid,
    string? Name,
    string? Platform,
    DateTimeOffset? LastSeen,
    bool IsThisComputer);

public sealed record DeviceList(
    IReadOnlyList<DeviceInfo> Devices,
    int Total,
    int Limit);

/// <summary>
/// Prices are whole kopeks stored as long, and the nullable members may be absent.
/// </summary>
public sealed record DeviceSlotQuote(
    int Count,
    long TotalPriceKopeks,
    long PricePerDeviceKopeks,
    int CurrentLimit,
    int? MaxLimit,
    int? CanAdd,
    int DaysLeft,
    int? DiscountPercent);

public sealed record DeviceSlotOffer(
    DeviceSlotQuote? Quote,
    string? UnavailableReason);
