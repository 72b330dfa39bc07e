/*
 * Immutable records that System.Text.Json fills through their positional constructors; a
 * subscription nests its list of servers, and the devices record nests its device entries.
 */
using System.Text.Json.Serialization;

namespace GarroRo.Core.Bedolaga;

/// <summary>
/// Only EndDate is read through a custom converter instead of the default DateTimeOffset handling;
/// the nullable counters stay null when the input leaves them out.
/// </summary>
public sealed record SubscriptionDto(
    long Id,
    string Status,
    bool IsTrial,
    [property: JsonConverter(typeof(UtcDateTimeOffsetConverter))]
    DateTimeOffset? EndDate,
    int? DaysLeft,
    int? TrafficLimitGb,
    double? TrafficUsedGb,
    int? DeviceLimit,
    IReadOnlyList<ServerInfoDto> Servers,
    string? SubscriptionUrl,
    bool HideSubscriptionLink,
    bool IsActive,
    bool IsExpired,
    bool IsLimited,
    string? TariffName);

public sealed record ServerInfoDto(
    string? Uuid,
    string? Name,
    string? CountryCode);

public sealed record ConnectionLinkDto(
    string? SubscriptionUrl,
    string? DisplayLink,
    string? HappCryptoLink,
    bool HideLink,
    string? ConnectMode);

public sealed record DevicesDto(
    IReadOnlyList<DeviceDto> Devices,
    int Total,
    int DeviceLimit);

/// <summary>
/// CreatedAt is kept as raw text, unlike EndDate, so no date parsing happens here.
/// </summary>
public sealed record DeviceDto(
    string? Hwid,
    string? Platform,
    string? DeviceModel,
    string? LocalName,
    string? CreatedAt);
