namespace GarroRo.Core.Bedolaga;

/// <summary>Cadence of the deep-link login poll.</summary>
public static class AuthorizationCopy
{
    /// <summary>The normal step between polls, and the step a rate limit adds.</summary>
    public const int MinPollIntervalMilliseconds = 2000;

    /// <summary>The slowest step: the cap of a rate-limit backoff and the cadence after a network failure.</summary>
    public const int MaxPollIntervalMilliseconds = 10000;
}
