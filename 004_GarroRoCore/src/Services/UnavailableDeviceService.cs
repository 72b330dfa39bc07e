/*
 * Device service that reports itself unavailable. Listing still answers, but deleting, quoting,
 * balance and purchase calls all throw NotSupportedException.
 */
using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

public sealed class UnavailableDeviceService : IDeviceService
{
    public bool IsAvailable => false;
    /// <summary>
    /// The accessors discard handlers, so Changed never fires.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }

    /// <summary>
    /// Returns an empty device list with both numeric fields at 0, so listing works even though
    /// IsAvailable is false.
    /// </summary>
    public Task<DeviceList> GetDevicesAsync(CancellationToken cancellationToken)
        => Task.FromResult(new DeviceList(Array.Empty<DeviceInfo>(), 0, 0));

    public Task DeleteAsync(string hwid, CancellationToken cancellationToken)
        => throw new NotSupportedException();

    public Task<DeviceSlotOffer> QuoteAsync(int count, CancellationToken cancellationToken)
        => throw new NotSupportedException();

    public Task<long> GetBalanceKopeksAsync(CancellationToken cancellationToken)
        => throw new NotSupportedException();

    public Task<DeviceSlotPurchase> PurchaseAsync(DeviceSlotQuote confirmed, CancellationToken cancellationToken)
        => throw new NotSupportedException();
}
