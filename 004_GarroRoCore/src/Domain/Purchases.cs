namespace GarroRo.Core.Domain;

/// <summary>
/// The result of a purchase call. <see cref="Outcome"/> is what most callers branch on. When a lost
/// answer was reconciled against the subscription, <see cref="NewLimit"/> is known but the charge and
/// balance stay null.
/// </summary>
public sealed record DeviceSlotPurchase(PurchaseOutcome Outcome, int? NewLimit, long? ChargedKopeks, long? BalanceKopeks);

/// <summary>The endpoint's answer turned into a typed reason, so the viewmodel can tell whose fault it is.</summary>
public sealed class DevicePurchaseException(
    DevicePurchaseError error, string? detail = null, DeviceSlotQuote? newQuote = null, long? balanceKopeks = null)
    : Exception(detail is null ? $"purchase failure: {error}" : $"purchase failure: {error} - {detail}")
{
    /// <summary>
    /// Fixed at construction, so a handler can branch on the reason without parsing Message, which
    /// only folds error and detail into text.
    /// </summary>
    public DevicePurchaseError Error { get; } = error;
    /// <summary>
    /// The endpoint's own wording, null when it gave none; when null the message carries just the
    /// error name.
    /// </summary>
    public string? Detail { get; } = detail;

    /// <summary>For <see cref="DevicePurchaseError.PriceChanged"/> — the quote the endpoint wants to be accepted instead.</summary>
    public DeviceSlotQuote? NewQuote { get; } = newQuote;

    /// <summary>For <see cref="DevicePurchaseError.InsufficientFunds"/> — what the balance actually was.</summary>
    public long? BalanceKopeks { get; } = balanceKopeks;
}
