namespace GarroRo.Core.Domain;

/// <summary>Error classification for wallet calls.</summary>
public enum BillingError
{
    InsufficientFunds,
    PriceChanged,
    Rejected,
    /// <summary>Another balance operation is already in flight.</summary>
    Busy,
    Unknown,
    /// <summary>A successful top-up response without a payment URL.</summary>
    NoCheckoutUrl,
    /// <summary>The price quote could not be obtained before any purchase request.</summary>
    QuoteUnavailable,
    /// <summary>The server refused to price the chosen tariff and period.</summary>
    PlanUnavailable,
    /// <summary>
    /// No server preview, and a plan change on an existing subscription cannot be priced locally.
    /// </summary>
    IncompatiblePlanChange,
}
