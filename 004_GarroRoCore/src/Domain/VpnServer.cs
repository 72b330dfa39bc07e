namespace GarroRo.Core.Domain
{
    /// <summary>
    /// Immutable transfer object for a VPN Node.
    /// </summary>
    /// <param name="Id">Node identifier.</param>
    /// <param name="CountryCode">Country code, e.g. "NL", "US", "DE".</param>
    /// <param name="CountryName">Human-readable country name displayed in the UI.</param>
    /// <param name="City">City of the node.</param>
    /// <param name="Source">Where this server entry came from.</param>
    public sealed record VpnServer(string Id, string CountryCode, string CountryName, string City, ServerSource Source, string? Protocol = null);
}
