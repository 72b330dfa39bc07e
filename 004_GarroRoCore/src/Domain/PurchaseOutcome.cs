namespace GarroRo.Core.Domain;

/// <summary>
/// How a purchase request ended, from the client's side of the wire.
///
/// `Unknown` exists because a transport failure after the request left the
/// host does not prove the server did not apply it. That state must be
/// reconciled against the server, never "retried for safety".
/// </summary>
public enum PurchaseOutcome
{
    Completed,
    /// <summary>
    /// A transport failure after the send; it must be reconciled with the server, not retried.
    /// </summary>
    Unknown,
}
