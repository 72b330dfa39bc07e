/*
 * Declares the contracts the core relies on for servers and subscriptions. A catalog supplies
 * servers, and a selection service ranks them, takes failure reports and toggles automatic choice.
 * A dispatcher posts actions to the UI. A feed downloads subscription text and a parser reads it.
 * Enums name ping methods, catalog errors and subscription formats.
 */
using GarroRo.Core.Domain;

namespace GarroRo.Core.Services
{
    public interface IServerCatalog
    {
        bool IsAvailable { get; }
        Task<IReadOnlyList<VpnServer>> GetServersAsync(CancellationToken cancellationToken);
    }

    public interface IServerSelectionService
    {
        bool IsAutoAvailable { get; }
        bool IsAutoEnabled { get; }
        Task SetAutoAsync(bool enabled, CancellationToken cancellationToken);
        /// <summary>
        /// Returns a ranked list built from the servers passed in.
        /// </summary>
        Task<IReadOnlyList<VpnServer>> RankAsync(IReadOnlyList<VpnServer> servers, CancellationToken cancellationToken);
        void ReportFailure(VpnServer server);
    }

    public interface IUiDispatcher
    {
        void Post(Action action);
    }

    public enum PingMethod
    {
        ProxyGet,
        ProxyHead,
        Tcp,
        Icmp
    }
}

namespace GarroRo.Core.Subscriptions
{
    /// <summary>
    /// Returns the raw feed as a string, which ISubscriptionParser.Parse then reads.
    /// </summary>
    public interface ISubscriptionFeed
    {
        Task<string> DownloadAsync(Uri url, CancellationToken cancellationToken);
    }

    public interface ISubscriptionParser
    {
        SubscriptionParseResult Parse(string content);
    }

    public enum ServerCatalogError
    {
        NoSubscription,
        LinkHidden,
        CryptoLinkOnly,
        InsecureLink,
        Network,
        UnsupportedFormat,
        EmptyResponse,
        PanelMessage
    }

    public enum SubscriptionFormat
    {
        Links,
        XrayJson,
        Html,
        Json,
        Yaml,
        Unknown
    }
}
