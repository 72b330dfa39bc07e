namespace GarroRo.Core.Bedolaga;

/// <summary>Result of one poll of a pending deep-link login.</summary>
public enum DeepLinkPollStatus
{
    Pending,
    Completed,
    Expired,
    Denied,
    /// <summary>
    /// A server-reported throttle, handled the same as a rate-limited exception.
    /// </summary>
    RateLimited,
}
