namespace GarroRo.Core.Domain;

/// <summary>Where a server entry came from.</summary>
public enum ServerSource
{
    Bedolaga,
    /// <summary>
    /// Entered by the user rather than delivered by the subscription.
    /// </summary>
    Manual,
}
