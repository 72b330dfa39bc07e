namespace GarroRo.Core.Subscriptions;

/// <summary>
/// The server list could not be produced; Error picks the message shown to the user, and Detail
/// carries the panel's own words for <see cref="ServerCatalogError.PanelMessage"/>.
/// </summary>
public sealed class ServerCatalogException : Exception
{
    public ServerCatalogException(ServerCatalogError error, Exception? inner = null, string? detail = null)
        : base(detail ?? $"Server list unavailable: {error}", inner)
    {
        Error = error;
        Detail = detail;
    }

    public ServerCatalogError Error { get; }

    public string? Detail { get; }
}
