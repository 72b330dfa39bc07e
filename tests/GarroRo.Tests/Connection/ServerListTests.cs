/*
 * Runs SubscriptionServerCatalog end to end with a fake cabinet link and a FakeHandler feed. The
 * catalog asks for the link plus "/json" first and falls back to the link itself when that is not
 * found. The body is parsed into servers with country, city and a protocol label, and an engine
 * profile is kept per server id. Further tests cover which feed links are acceptable, how the
 * parser names a feed's format, and which ServerCatalogError each failure maps to.
 */
using System.Net;
using System.Text;
using GarroRo.Core.Bedolaga;
using GarroRo.Core.Subscriptions;
using GarroRo.Engine;
using ServiceLib.Models.Entities;
using Xunit;

namespace GarroRo.Tests.Connection;

public class ServerListTests
{
    private const string Link = "https://panel.example.net/sub/a1b2c3";
    private const string Vless = "vless://0b1c1b5e-5d4f-4a55-9e3c-2b8a1f0e6d21@de.example.net:443?security=tls&type=ws&path=%2Fv#%F0%9F%87%A9%F0%9F%87%AA%20Germany%2C%20Frankfurt";
    private const string Trojan = "trojan://secret@nl.example.net:8443#%F0%9F%87%B3%F0%9F%87%B1%20%D0%9D%D0%B8%D0%B4%D0%B5%D1%80%D0%BB%D0%B0%D0%BD%D0%B4%D1%8B%20%7C%20%D0%90%D0%BC%D1%81%D1%82%D0%B5%D1%80%D0%B4%D0%B0%D0%BC";
    private const string XrayJson = """
        [{"remarks": "🇫🇮 Finland, Helsinki",
          "outbounds": [{"tag": "proxy", "protocol": "vless",
                         "settings": {"vnext": [{"address": "fi.example.net", "port": 443, "users": [{"id": "u"}]}]},
                         "streamSettings": {"network": "tcp", "security": "reality"}},
                        {"tag": "direct", "protocol": "freedom"}]}]
        """;

    /// <summary>
    /// Its Hwid is sent with every feed request as the x-hwid header, as checked below.
    /// </summary>
    private static readonly DeviceIdentity Device = new("5e1f0c", "Windows", "10.0.19045", "GarroRo (Windows)");

    private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    private static HttpResponseMessage Answer(HttpStatusCode status, string body = "") => new(status) { Content = new StringContent(body) };

    private static (SubscriptionServerCatalog Catalog, FakeHandler Feed) Catalog(
        ConnectionLinkDto link, Func<HttpRequestMessage, HttpResponseMessage> feed)
    {
        var handler = new FakeHandler(feed);
        // A zero retry delay keeps any retries from slowing the tests.
        var options = new SubscriptionFeedOptions { Device = Device, RetryBaseDelay = TimeSpan.Zero };
        var client = new SubscriptionFeedClient(SubscriptionFeedClient.CreateClient(options, handler), options, TimeProvider.System);
        return (new SubscriptionServerCatalog(FakeCabinet.With(link), client, new ServiceLibSubscriptionParser()), handler);
    }

    /// <summary>
    /// A link with only the feed URL set: no crypto link, and not hidden.
    /// </summary>
    private static ConnectionLinkDto Url(string? url) => new(url, null, null, false, null);

    [Fact]
    public async Task ShareLinkFeedBecomesServersWithCountryCityAndProtocol()
    {
        // The "/json" address answers 404, so the catalog falls back to the plain link, whose body
        // is two share links, base64-encoded.
        var (catalog, feed) = Catalog(Url(Link), request => request.RequestUri!.AbsolutePath.EndsWith("/json")
            ? Answer(HttpStatusCode.NotFound)
            : Answer(HttpStatusCode.OK, Base64(Vless + "\n" + Trojan)));

        var servers = await catalog.GetServersAsync(TestContext.Current.CancellationToken);

        Assert.Equal(
            [("DE", "Germany", "Frankfurt", "VLESS / WS / TLS"), ("NL", "Нидерланды", "Амстердам", "TROJAN / TCP / TLS")],
            servers.Select(s => (s.CountryCode, s.CountryName, s.City, s.Protocol)));
        // The JSON address is always tried before the plain link.
        Assert.Equal([Link + "/json", Link], feed.Requests.Select(r => r.RequestUri!.AbsoluteUri));
        Assert.All(feed.Requests, r => Assert.Equal(Device.Hwid, r.Headers.GetValues("x-hwid").Single()));
        // servers[1] is the trojan entry; its profile is a ServiceLib ProfileItem holding the
        // feed's host.
        Assert.True(catalog.TryGetEngineProfile(servers[1].Id, out var profile));
        Assert.Equal("nl.example.net", Assert.IsType<ProfileItem>(profile).Address);
    }

    [Fact]
    public async Task XrayJsonFeedIsTakenFromTheJsonAddress()
    {
        // Every path answers with Xray JSON, so the first request succeeds and the plain link is
        // never fetched.
        var (catalog, feed) = Catalog(Url(Link), _ => Answer(HttpStatusCode.OK, XrayJson));

        var server = Assert.Single(await catalog.GetServersAsync(TestContext.Current.CancellationToken));

        Assert.Equal(("FI", "Finland", "Helsinki", "VLESS / TCP / REALITY / JSON"),
            (server.CountryCode, server.CountryName, server.City, server.Protocol));
        Assert.Equal(Link + "/json", Assert.Single(feed.Requests).RequestUri!.AbsoluteUri);
        Assert.True(catalog.TryGetEngineProfile(server.Id, out var profile));
        Assert.IsType<XrayJsonProfile>(profile);
    }

    /// <summary>
    /// The links row has mixed line endings and a repeated vless link, yet yields two entries.
    /// Bodies of the other formats that are not Xray JSON yield none.
    /// </summary>
    public static TheoryData<string, SubscriptionFormat, int> Feeds => new()
    {
        { Vless + "\r\n" + Trojan + "\n" + Vless, SubscriptionFormat.Links, 2 },
        { XrayJson, SubscriptionFormat.XrayJson, 1 },
        { """{"outbounds": [{"type": "vless"}]}""", SubscriptionFormat.Json, 0 },
        { "<!DOCTYPE html><html><body>Sign in</body></html>", SubscriptionFormat.Html, 0 },
        { "mixed-port: 7890\nproxies:\n  - name: de\n    type: vless", SubscriptionFormat.Yaml, 0 },
        { "not a feed at all", SubscriptionFormat.Unknown, 0 },
    };

    [Theory]
    [MemberData(nameof(Feeds))]
    public void ParserTellsTheFeedFormat(string feed, SubscriptionFormat format, int servers)
    {
        var result = new ServiceLibSubscriptionParser().Parse(feed);

        Assert.Equal(format, result.Format);
        Assert.Equal(servers, result.Entries.Count);
        // Every entry the parser returns has a non-empty address and a positive port.
        Assert.All(result.Entries, e => Assert.True(e.Address.Length > 0 && e.Port > 0));
    }

    /// <summary>
    /// Only HTTPS to a public name, IPv4 or IPv6 host passes. Plain HTTP, user info in the URL,
    /// loopback, private, shared and unique-local ranges, and IPv4-mapped private hosts are
    /// refused.
    /// </summary>
    [Theory]
    [InlineData("https://panel.example.net/sub/x", true)]
    [InlineData("https://8.8.8.8/sub/x", true)]
    [InlineData("https://[2001:4860:4860::8888]/sub/x", true)]
    [InlineData("http://panel.example.net/sub/x", false)]
    [InlineData("https://user:pw@panel.example.net/sub/x", false)]
    [InlineData("https://127.0.0.1/sub/x", false)]
    [InlineData("https://192.168.1.10/sub/x", false)]
    [InlineData("https://100.64.0.1/sub/x", false)]
    [InlineData("https://[::1]/sub/x", false)]
    [InlineData("https://[fd00::1]/sub/x", false)]
    [InlineData("https://[::ffff:10.0.0.1]/sub/x", false)]
    public void FeedLinkMustBeHttpsToAPublicAddress(string url, bool acceptable)
        => Assert.Equal(acceptable, SubscriptionFeedClient.IsAcceptableLink(new Uri(url)));

    /// <summary>
    /// The loopback host name passes the syntax check, so the refusal has to come at connect time.
    /// That is why the real client is used here, without FakeHandler.
    /// </summary>
    [Fact]
    public async Task HostThatResolvesToAPrivateAddressIsRefusedAtConnect()
    {
        var options = new SubscriptionFeedOptions { Device = Device };
        var feed = new SubscriptionFeedClient(SubscriptionFeedClient.CreateClient(options), options, TimeProvider.System);
        var catalog = new SubscriptionServerCatalog(FakeCabinet.With(Url("https://localhost:9/sub/x")), feed,
            new ServiceLibSubscriptionParser());

        var error = await Assert.ThrowsAsync<ServerCatalogException>(
            () => catalog.GetServersAsync(TestContext.Current.CancellationToken));

        Assert.Equal(ServerCatalogError.InsecureLink, error.Error);
    }

    /// <summary>
    /// Rows in order: no link at all; a crypto link only, hidden and then not; HTTP; a thrown
    /// request failure; a sign-in page; whitespace; and a lone link to a private address whose
    /// remark the catalog surfaces as the panel's message.
    /// </summary>
    [Theory]
    [InlineData(null, false, null, "", ServerCatalogError.NoSubscription)]
    [InlineData(null, true, "happ://crypt3/x", "", ServerCatalogError.LinkHidden)]
    [InlineData(null, false, "happ://crypt3/x", "", ServerCatalogError.CryptoLinkOnly)]
    [InlineData("http://panel.example.net/sub/x", false, null, "", ServerCatalogError.InsecureLink)]
    [InlineData(Link, false, null, null, ServerCatalogError.Network)]
    [InlineData(Link, false, null, "<html><body>Sign in</body></html>", ServerCatalogError.UnsupportedFormat)]
    [InlineData(Link, false, null, " \n ", ServerCatalogError.EmptyResponse)]
    [InlineData(Link, false, null, "vless://u@10.0.0.1:443#Subscription%20expired", ServerCatalogError.PanelMessage)]
    public async Task CatalogueSaysWhyThereAreNoServers(
        string? url, bool hideLink, string? cryptoLink, string? feedBody, ServerCatalogError expected)
    {
        // A null body makes the handler throw HttpRequestException, which the catalog maps to
        // Network.
        var (catalog, _) = Catalog(new ConnectionLinkDto(url, null, cryptoLink, hideLink, null), request =>
            request.RequestUri!.AbsolutePath.EndsWith("/json") ? Answer(HttpStatusCode.NotFound)
            : feedBody is null ? throw new HttpRequestException("Connection refused")
            : Answer(HttpStatusCode.OK, feedBody));

        var error = await Assert.ThrowsAsync<ServerCatalogException>(
            () => catalog.GetServersAsync(TestContext.Current.CancellationToken));

        Assert.Equal(expected, error.Error);
    }
}
