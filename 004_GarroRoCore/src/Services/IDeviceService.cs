using System;
using System.Threading;
using System.Threading.Tasks;
using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

/// <summary>
/// Device slots: the registered list, removal, a price quote and the purchase.
/// </summary>
public interface IDeviceService
{
    bool IsAvailable { get; }

    /// <summary>Raised after the device list changes so the readouts refresh.</summary>
    event EventHandler Changed;

    /// <summary>Devices and slots together.</summary>
    Task<DeviceList> GetDevicesAsync(CancellationToken cancellationToken);

    /// <remarks>Frees a slot.</remarks>
    Task DeleteAsync(string hwid, CancellationToken cancellationToken);

    /// <remarks>The server's price for <paramref name="count"/> slots.</remarks>
    Task<DeviceSlotOffer> QuoteAsync(int count, CancellationToken cancellationToken);

    /// <summary>The balance the purchase is checked against.</summary>
    Task<long> GetBalanceKopeksAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Buys the slots of the confirmed quote.
    /// </summary>
    Task<DeviceSlotPurchase> PurchaseAsync(DeviceSlotQuote confirmed, CancellationToken cancellationToken);
}
