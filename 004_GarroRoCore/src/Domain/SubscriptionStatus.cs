namespace GarroRo.Core.Domain;

/// <summary>The subscription state as shown to the user.</summary>
public enum SubscriptionStatus
{
    Unknown,
    /// <summary>
    /// A fetch is in progress; it is not a subscription result.
    /// </summary>
    Loading,
    Active,
    Absent,
    Expired,
    Suspended,
    Error,
}
