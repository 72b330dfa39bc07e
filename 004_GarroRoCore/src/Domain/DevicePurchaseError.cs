namespace GarroRo.Core.Domain;

/// <summary>Error classification for a device-slot purchase.</summary>
public enum DevicePurchaseError
{
    InsufficientFunds,
    PriceChanged,
    Rejected,
    /// <summary>
    /// Another purchase is already in flight.
    /// </summary>
    Busy,
}
