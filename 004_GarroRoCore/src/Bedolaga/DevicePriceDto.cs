/*
 * Record for a device-limit price quote, in which every field other than Available is nullable.
 */
namespace GarroRo.Core.Bedolaga;

public sealed record DevicePriceDto(
    bool Available,
    string? Reason,
    string? ReasonCode,
    int? Devices,
    long? PricePerDeviceKopeks,
    long? TotalPriceKopeks,
    int? CurrentDeviceLimit,
    int? MaxDeviceLimit,
    int? CanAdd,
    int? DaysLeft,
    int? DiscountPercent);
