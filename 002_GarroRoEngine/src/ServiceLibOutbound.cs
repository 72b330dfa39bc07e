/*
 * Turns one share-link profile into a single-outbound Xray config: Config wraps whatever Build
 * returns in an "outbounds" array, and passes a null from Build straight through. Build picks the
 * settings shape by protocol and, only for VMess, VLESS and Trojan, attaches the transport and
 * security block that Stream derives. List turns comma-separated link fields into JSON arrays for
 * the Stream and WireGuard settings that need them. All members are static and share no state, so
 * calls can come in any order.
 */
using System.Linq;
using System.Text.Json.Nodes;
using ServiceLib.Enums;
using ServiceLib.Models.Entities;

namespace GarroRo.Engine;

/// <summary>
/// Turns a share-link profile into the Xray outbound it describes, tagged "proxy" so the core's
/// traffic counters find it. Hysteria2 and TUIC have no Xray outbound here: null.
/// </summary>
internal static class ServiceLibOutbound
{
    /// <summary>The profile as a panel-style config with this one outbound, ready for XrayJsonConfig.</summary>
    public static JsonObject? Config(ProfileItem item)
        => Build(item) is { } outbound ? new JsonObject { ["outbounds"] = new JsonArray(outbound) } : null;

    /// <summary>
    /// Returns null for any protocol without a case. VMess and VLESS nest the server under "vnext"
    /// with a users entry. Trojan, Shadowsocks and SOCKS list it under "servers". WireGuard
    /// describes a single peer instead.
    /// </summary>
    private static JsonObject? Build(ProfileItem item)
    {
        // Built for every protocol, but the WireGuard case leaves it unused and folds address and
        // port into its peer endpoint.
        var server = new JsonObject { ["address"] = item.Address, ["port"] = item.Port };
        JsonObject settings;
        switch (item.ConfigType)
        {
            case EConfigType.VMess:
                // A VMess link with no security value asks for "auto".
                server["users"] = new JsonArray(new JsonObject
                    { ["id"] = item.Id, ["alterId"] = item.AlterId, ["security"] = item.Security ?? "auto" });
                settings = new JsonObject { ["vnext"] = new JsonArray(server) };
                break;
            case EConfigType.VLESS:
                // For VLESS the Security field carries the encryption, "none" when absent; a null
                // flow is written as an empty string.
                server["users"] = new JsonArray(new JsonObject
                    { ["id"] = item.Id, ["encryption"] = item.Security ?? "none", ["flow"] = item.Flow ?? string.Empty });
                settings = new JsonObject { ["vnext"] = new JsonArray(server) };
                break;
            case EConfigType.Trojan:
                server["password"] = item.Password;
                settings = new JsonObject { ["servers"] = new JsonArray(server) };
                break;
            case EConfigType.Shadowsocks:
                server["method"] = item.Security;
                server["password"] = item.Password;
                settings = new JsonObject { ["servers"] = new JsonArray(server) };
                break;
            case EConfigType.SOCKS:
                // A SOCKS link without a user name has no credentials to send.
                if (item.Id is { Length: > 0 })
                    server["users"] = new JsonArray(new JsonObject { ["user"] = item.Id, ["pass"] = item.Password });
                settings = new JsonObject { ["servers"] = new JsonArray(server) };
                break;
            case EConfigType.WireGuard:
                // The link parser drops an IPv6 host's brackets; the endpoint needs them before its port.
                var host = item.Address?.Contains(':') == true ? $"[{item.Address}]" : item.Address;
                settings = new JsonObject
                {
                    ["secretKey"] = item.PrivateKey,
                    ["address"] = List(item.LocalAddress),
                    ["peers"] = new JsonArray(new JsonObject
                        { ["publicKey"] = item.PublicKey, ["endpoint"] = $"{host}:{item.Port}" }),
                };
                // "1, 2, 3" becomes [1,2,3]; each piece is trimmed and given to int.Parse, so a
                // piece that is not a number, such as the empty one after a trailing comma, throws
                // FormatException.
                if (item.Reserved is { Length: > 0 } reserved)
                    settings["reserved"] = new JsonArray([.. reserved.Split(',').Select(b => (JsonNode?)int.Parse(b.Trim()))]);
                // Zero or a negative MTU leaves the key out entirely.
                if (item.Mtu > 0)
                    settings["mtu"] = item.Mtu;
                break;
            default:
                return null;
        }

        // The protocol name is the enum name in lower case, for example Shadowsocks gives
        // "shadowsocks".
        var outbound = new JsonObject
        {
            ["tag"] = "proxy",
            ["protocol"] = item.ConfigType.ToString().ToLowerInvariant(),
            ["settings"] = settings,
        };
        // Transport and security belong to the stream protocols; Shadowsocks, SOCKS and WireGuard
        // carry none in their links.
        if (item.ConfigType is EConfigType.VMess or EConfigType.VLESS or EConfigType.Trojan)
            outbound["streamSettings"] = Stream(item);
        return outbound;
    }

    /// <summary>
    /// A network with no case below, such as plain tcp without an http header, gets only its
    /// "network" key. A security value other than tls or reality leaves "security" unset.
    /// </summary>
    private static JsonObject Stream(ProfileItem item)
    {
        var network = item.GetNetwork().ToLowerInvariant();
        var stream = new JsonObject { ["network"] = network };
        switch (network)
        {
            case "ws":
            case "httpupgrade":
                // The settings key comes from the network name, so "ws" gives "wsSettings" and
                // "httpupgrade" gives "httpupgradeSettings".
                stream[network + "Settings"] = new JsonObject { ["path"] = item.Path ?? "/", ["host"] = item.Host };
                break;
            case "xhttp":
                stream["xhttpSettings"] = new JsonObject
                    { ["path"] = item.Path ?? "/", ["host"] = item.Host, ["mode"] = item.Mode ?? "auto" };
                break;
            case "grpc":
                // multiMode is true only when Mode is exactly "multi"; any other value, null
                // included, gives false.
                stream["grpcSettings"] = new JsonObject
                    { ["serviceName"] = item.Path, ["authority"] = item.Host, ["multiMode"] = item.Mode == "multi" };
                break;
            case "h2":
            case "http":
                // h2 and http share one block; a host of "a.com,b.com" becomes ["a.com","b.com"].
                stream["httpSettings"] = new JsonObject { ["path"] = item.Path ?? "/", ["host"] = List(item.Host) };
                break;
            case "kcp":
                // Share links carry the mKCP seed in the path field.
                stream["kcpSettings"] = new JsonObject
                    { ["header"] = new JsonObject { ["type"] = item.HeaderType ?? "none" }, ["seed"] = item.Path };
                break;
            // The when clause guards both names, so tcp or raw without an http header type falls
            // out of the switch with no tcpSettings.
            case "tcp" or "raw" when item.HeaderType == "http":
                stream["tcpSettings"] = new JsonObject
                {
                    ["header"] = new JsonObject
                    {
                        ["type"] = "http",
                        ["request"] = new JsonObject
                        {
                            ["path"] = List(item.Path ?? "/"),
                            ["headers"] = new JsonObject { ["Host"] = List(item.Host) },
                        },
                    },
                };
                break;
        }

        // The security name is matched case-insensitively; a null value matches no case.
        switch (item.StreamSecurity?.ToLowerInvariant())
        {
            case "tls":
                stream["security"] = "tls";
                // serverName falls back to Host only when Sni is null, not when it is empty.
                stream["tlsSettings"] = new JsonObject
                {
                    ["serverName"] = item.Sni ?? item.Host,
                    ["allowInsecure"] = item.AllowInsecure,
                    ["alpn"] = List(item.Alpn),
                    ["fingerprint"] = item.Fingerprint,
                };
                break;
            case "reality":
                stream["security"] = "reality";
                // Fingerprint defaults to "chrome"; missing shortId and spiderX are written as
                // empty strings rather than left null.
                stream["realitySettings"] = new JsonObject
                {
                    ["serverName"] = item.Sni,
                    ["fingerprint"] = item.Fingerprint ?? "chrome",
                    ["publicKey"] = item.PublicKey,
                    ["shortId"] = item.ShortId ?? string.Empty,
                    ["spiderX"] = item.SpiderX ?? string.Empty,
                };
                break;
        }

        return stream;
    }

    /// <summary>A comma-separated link field as a JSON array; null stays null.</summary>
    private static JsonArray? List(string? value)
        => value is { Length: > 0 }
            ? new JsonArray([.. value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(v => (JsonNode?)v)])
            : null;
}
