/*
 * Record for the outcome of buying extra devices, with price and balance in kopeks.
 */
namespace GarroRo.Core.Bedolaga;

public sealed record DevicePurchaseResultDto(
    bool Success,
    string Message,
    int DevicesAdded,
    int NewDeviceLimit,
    long PriceKopeks,
    long BalanceKopeks);
