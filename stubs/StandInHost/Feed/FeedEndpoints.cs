// Stand-in for the subscription panel behind the cabinet's connection link: serves the feed at
// GET /feed/{token} (token = the subscription's FeedToken) as Base64 share links, one per server of
// the current tariff and per protocol (vless, vmess, trojan, ss), each pointing at a stand-in VPN
// endpoint of this host (FeedTunnels.cs) under a remark like "🇩🇪 Германия, Франкфурт". Like a
// panel it registers the requesting device from its x-hwid/x-device-os/x-device-model headers
// (CabinetDevice has no field for x-ver-os) and, instead of servers, answers one link with a
// non-public address whose remark says why when the subscription is over. {link}/json, the
// client's Xray-JSON try, is not mapped: it answers 404 and the client falls back to the links.
// Also maps GET/HEAD /generate_204, the plain page the tunnel probe and the proxy latency check
// fetch through the tunnel (GARRORO_PROBE_URL=http://<host>/generate_204).
using System.Text;
using System.Text.Json;
using GarroRo.StandIns.Cabinet;

namespace GarroRo.StandIns.Feed;

public static class FeedEndpoints
{
    /// <summary>The city each tariff server stands in for, by its country code.</summary>
    private static readonly Dictionary<string, string> Cities = new()
    {
        ["NL"] = "Амстердам",
        ["DE"] = "Франкфурт",
        ["FI"] = "Хельсинки",
    };

    public static void MapFeed(this WebApplication app, CabinetState state)
    {
        var tunnels = FeedTunnels.Start(app.Lifetime.ApplicationStopping, app.Logger);

        app.MapGet("/feed/{token}", (string token, HttpRequest request) =>
        {
            string[] links;
            lock (state.Sync)
            {
                if (state.Subscription is not { } sub || token != sub.FeedToken)
                    return Results.NotFound();
                links = Refusal(state, sub, request.Headers) is { } reason
                    ? [Link(new FeedTunnel("vless", 1, Guid.Empty.ToString()), "0.0.0.0", reason)]
                    : [.. sub.Tariff.Servers.SelectMany(server => tunnels.Select(t => Link(t, request.Host.Host, Remark(server))))];
            }
            return Results.Text(Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join('\n', links))), "text/plain; charset=utf-8");
        });

        app.MapMethods("/generate_204", [HttpMethods.Get, HttpMethods.Head], () => Results.StatusCode(StatusCodes.Status204NoContent));
    }

    /// <summary>
    /// Why this device gets no servers, or null after registering it (a known hwid is not counted
    /// twice; the device limit is not enforced here, so tests with devices of their own all get
    /// servers). Called under state.Sync.
    /// </summary>
    private static string? Refusal(CabinetState state, CabinetSubscription sub, IHeaderDictionary headers)
    {
        switch (CabinetEndpoints.SubscriptionStatusOf(state, sub))
        {
            case "expired": return "Подписка истекла — продлите её в личном кабинете";
            case "limited": return "Трафик исчерпан — продлите подписку в личном кабинете";
        }

        var hwid = headers["x-hwid"].ToString();
        if (hwid.Length > 0 && !state.Devices.Any(d => string.Equals(d.Hwid, hwid, StringComparison.OrdinalIgnoreCase)))
            state.Devices.Add(new CabinetDevice(hwid, Header(headers, "x-device-os"), Header(headers, "x-device-model"), null, state.Time.GetUtcNow()));
        return null;
    }

    private static string Header(IHeaderDictionary headers, string name)
        => headers[name].ToString() is { Length: > 0 } value ? value : "Unknown";

    /// <summary>"🇩🇪 Германия, Франкфурт": the flag from the two regional indicator letters, then name and city.</summary>
    private static string Remark(CabinetServer server)
    {
        var flag = string.Concat(server.CountryCode.ToUpperInvariant().Select(c => char.ConvertFromUtf32(0x1F1E6 + c - 'A')));
        return Cities.TryGetValue(server.CountryCode, out var city) ? $"{flag} {server.Name}, {city}" : $"{flag} {server.Name}";
    }

    /// <summary>The share link of one tunnel, plain TCP without TLS, as the client's parser reads it.</summary>
    private static string Link(FeedTunnel tunnel, string host, string remark)
    {
        var name = Uri.EscapeDataString(remark);
        return tunnel.Protocol switch
        {
            "vless" => $"vless://{tunnel.Credential}@{host}:{tunnel.Port}?type=tcp&security=none&encryption=none#{name}",
            "vmess" => "vmess://" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
            {
                ["v"] = "2", ["ps"] = remark, ["add"] = host, ["port"] = tunnel.Port.ToString(), ["id"] = tunnel.Credential,
                ["aid"] = "0", ["scy"] = "auto", ["net"] = "tcp", ["type"] = "none", ["tls"] = "",
            })),
            "trojan" => $"trojan://{Uri.EscapeDataString(tunnel.Credential)}@{host}:{tunnel.Port}?type=tcp&security=none#{name}",
            // SIP002: the user part is URL-safe Base64 of "method:password" without padding.
            _ => $"ss://{Convert.ToBase64String(Encoding.UTF8.GetBytes(tunnel.Credential)).TrimEnd('=').Replace('+', '-').Replace('/', '_')}@{host}:{tunnel.Port}#{name}",
        };
    }
}
