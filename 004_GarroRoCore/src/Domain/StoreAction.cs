namespace GarroRo.Core.Domain;

/// <summary>What the store offers the account.</summary>
public enum StoreAction
{
    Buy,
    Renew,
    /// <summary>
    /// The action has to be completed in the web cabinet.
    /// </summary>
    InCabinet,
    Unavailable,
}
