// Stand-in for the outside ServiceLib library (no registry serves it): FmtHandler.ResolveConfig as
// GarroRo.Engine's subscription parser calls it, turning one share link into a ProfileItem. Reads
// vmess:// (Base64 JSON or the URI form), vless://, trojan://, ss:// (SIP002 and legacy Base64),
// socks://, hysteria2:// (hy2://), tuic:// and wireguard:// (wg://).
using System.Text.Json;
using System.Text.Json.Nodes;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.Entities;

namespace ServiceLib.Handler.Fmt;

public static class FmtHandler
{
    /// <summary>
    /// The profile a share link describes, or null (with the reason in <paramref name="msg"/>) for a
    /// line that is not a link of a known kind or lacks its server, port or credentials.
    /// </summary>
    public static ProfileItem? ResolveConfig(string uri, out string msg)
    {
        msg = string.Empty;
        var text = uri.Trim();
        var sep = text.IndexOf("://", StringComparison.Ordinal);
        if (sep <= 0)
        {
            msg = "Not a share link";
            return null;
        }

        var scheme = text[..sep].ToLowerInvariant();
        var body = text[(sep + 3)..];
        var item = scheme switch
        {
            "vmess" => ResolveVMess(body),
            "vless" => ResolveStandard(EConfigType.VLESS, body),
            "trojan" => ResolveStandard(EConfigType.Trojan, body),
            "ss" => ResolveShadowsocks(body),
            "socks" or "socks5" => ResolveSocks(body),
            "hysteria2" or "hy2" => ResolveHysteria2(body),
            "tuic" => ResolveTuic(body),
            "wireguard" or "wg" => ResolveWireGuard(body),
            _ => null,
        };
        if (item is null)
            msg = $"Unsupported or malformed {scheme}:// link";
        return item;
    }

    /// <summary>vmess:// carrying Base64 JSON (v2rayN's form); anything else is read as the URI form.</summary>
    private static ProfileItem? ResolveVMess(string body)
    {
        JsonObject? json;
        try
        {
            json = JsonNode.Parse(Utils.Base64Decode(body.Split('#')[0])) as JsonObject;
        }
        catch (JsonException)
        {
            json = null;
        }
        if (json is null)
            return ResolveStandard(EConfigType.VMess, body);

        var address = Text(json["add"]);
        var id = Text(json["id"]);
        if (address is null || id is null || !int.TryParse(Text(json["port"]), out var port) || port is < 1 or > 65535)
            return null;

        return new ProfileItem
        {
            ConfigType = EConfigType.VMess,
            Remarks = Text(json["ps"]),
            Address = address,
            Port = port,
            Id = id,
            AlterId = int.TryParse(Text(json["aid"]), out var aid) ? aid : 0,
            Security = Text(json["scy"]) ?? "auto",
            Network = Text(json["net"]),
            HeaderType = Text(json["type"]),
            Host = Text(json["host"]),
            Path = Text(json["path"]),
            StreamSecurity = Security(Text(json["tls"])),
            Sni = Text(json["sni"]),
            Alpn = Text(json["alpn"]),
            Fingerprint = Text(json["fp"]),
        };
    }

    /// <summary>
    /// The "user@host:port?type=..&security=..#remarks" form shared by VLESS, Trojan and URI-form
    /// VMess: the user part is the UUID, or Trojan's password.
    /// </summary>
    private static ProfileItem? ResolveStandard(EConfigType type, string body)
    {
        var link = Split(body);
        if (link is null || link.UserInfo.Length == 0)
            return null;

        var item = new ProfileItem
        {
            ConfigType = type,
            Remarks = link.Remarks,
            Address = link.Host,
            Port = link.Port,
            Flow = link.Get("flow"),
            Network = link.Get("type") ?? "tcp",
            HeaderType = link.Get("headerType"),
            Host = link.Get("host"),
            Path = link.Get("path") ?? link.Get("serviceName"),
            Mode = link.Get("mode"),
            // Trojan runs over TLS unless the link says otherwise.
            StreamSecurity = Security(link.Get("security") ?? (type == EConfigType.Trojan ? "tls" : null)),
            Sni = link.Get("sni") ?? link.Get("peer"),
            Alpn = link.Get("alpn"),
            Fingerprint = link.Get("fp"),
            AllowInsecure = IsTrue(link.Get("allowInsecure") ?? link.Get("insecure")),
            PublicKey = link.Get("pbk"),
            ShortId = link.Get("sid"),
            SpiderX = link.Get("spx"),
        };
        if (type == EConfigType.Trojan)
        {
            item.Password = link.UserInfo;
        }
        else
        {
            item.Id = link.UserInfo;
            item.Security = link.Get("encryption") ?? (type == EConfigType.VLESS ? "none" : "auto");
        }
        return item;
    }

    /// <summary>
    /// SIP002 ("base64(method:password)@host:port", or the plain percent-encoded user part of 2022
    /// ciphers) and the legacy form where "method:password@host:port" is Base64 as a whole.
    /// </summary>
    private static ProfileItem? ResolveShadowsocks(string body)
    {
        var hash = body.IndexOf('#');
        var main = hash < 0 ? body : body[..hash];
        if (!main.Contains('@'))
            body = Utils.Base64Decode(main.Split('?')[0]) + (hash < 0 ? string.Empty : body[hash..]);

        var link = Split(body);
        if (link is null)
            return null;
        var userInfo = link.UserInfo.Contains(':') ? link.UserInfo : Utils.Base64Decode(link.UserInfo);
        var colon = userInfo.IndexOf(':');
        if (colon <= 0)
            return null;

        return new ProfileItem
        {
            ConfigType = EConfigType.Shadowsocks,
            Remarks = link.Remarks,
            Address = link.Host,
            Port = link.Port,
            Security = userInfo[..colon],
            Password = userInfo[(colon + 1)..],
        };
    }

    /// <summary>socks://user:pass@host:port, with the user part plain or Base64; it may be absent.</summary>
    private static ProfileItem? ResolveSocks(string body)
    {
        var link = Split(body);
        if (link is null)
            return null;
        var userInfo = link.UserInfo.Length == 0 || link.UserInfo.Contains(':') ? link.UserInfo : Utils.Base64Decode(link.UserInfo);
        var colon = userInfo.IndexOf(':');

        return new ProfileItem
        {
            ConfigType = EConfigType.SOCKS,
            Remarks = link.Remarks,
            Address = link.Host,
            Port = link.Port,
            Id = colon < 0 ? userInfo : userInfo[..colon],
            Password = colon < 0 ? string.Empty : userInfo[(colon + 1)..],
        };
    }

    /// <summary>hysteria2://password@host:port?sni=..&obfs=salamander&obfs-password=..</summary>
    private static ProfileItem? ResolveHysteria2(string body)
    {
        var link = Split(body);
        if (link is null || link.UserInfo.Length == 0)
            return null;

        return new ProfileItem
        {
            ConfigType = EConfigType.Hysteria2,
            Remarks = link.Remarks,
            Address = link.Host,
            Port = link.Port,
            Password = link.UserInfo,
            StreamSecurity = "tls",
            Sni = link.Get("sni"),
            Alpn = link.Get("alpn"),
            AllowInsecure = IsTrue(link.Get("insecure")),
            Obfs = link.Get("obfs"),
            ObfsPassword = link.Get("obfs-password"),
        };
    }

    /// <summary>tuic://uuid:password@host:port?sni=..&alpn=..</summary>
    private static ProfileItem? ResolveTuic(string body)
    {
        var link = Split(body);
        var colon = link?.UserInfo.IndexOf(':') ?? -1;
        if (link is null || colon <= 0)
            return null;

        return new ProfileItem
        {
            ConfigType = EConfigType.TUIC,
            Remarks = link.Remarks,
            Address = link.Host,
            Port = link.Port,
            Id = link.UserInfo[..colon],
            Password = link.UserInfo[(colon + 1)..],
            StreamSecurity = "tls",
            Sni = link.Get("sni"),
            Alpn = link.Get("alpn"),
            AllowInsecure = IsTrue(link.Get("allow_insecure") ?? link.Get("insecure")),
        };
    }

    /// <summary>wireguard://privatekey@host:port?publickey=..&address=..&reserved=..&mtu=..</summary>
    private static ProfileItem? ResolveWireGuard(string body)
    {
        var link = Split(body);
        if (link is null || link.UserInfo.Length == 0)
            return null;

        return new ProfileItem
        {
            ConfigType = EConfigType.WireGuard,
            Remarks = link.Remarks,
            Address = link.Host,
            Port = link.Port,
            PrivateKey = link.UserInfo,
            PublicKey = link.Get("publickey"),
            LocalAddress = link.Get("address") ?? link.Get("ip"),
            Reserved = link.Get("reserved"),
            Mtu = int.TryParse(link.Get("mtu"), out var mtu) ? mtu : 0,
        };
    }

    /// <summary>The parts of "userinfo@host:port/path?query#remarks", each unescaped.</summary>
    private sealed record Link(string UserInfo, string Host, int Port, Dictionary<string, string> Query, string Remarks)
    {
        /// <summary>A query value, with an empty one read as absent.</summary>
        public string? Get(string key) => Query.TryGetValue(key, out var value) && value.Length > 0 ? value : null;
    }

    /// <summary>Null when the link has no host or no valid port.</summary>
    private static Link? Split(string body)
    {
        var remarks = string.Empty;
        var hash = body.IndexOf('#');
        if (hash >= 0)
        {
            remarks = Uri.UnescapeDataString(body[(hash + 1)..]);
            body = body[..hash];
        }

        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var mark = body.IndexOf('?');
        if (mark >= 0)
        {
            foreach (var pair in body[(mark + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                query.TryAdd(Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]),
                    eq < 0 ? string.Empty : Uri.UnescapeDataString(pair[(eq + 1)..]));
            }
            body = body[..mark];
        }

        // The last '@' ends the user part, which may itself hold '/' (standard Base64).
        var at = body.LastIndexOf('@');
        var server = body[(at + 1)..];
        var slash = server.IndexOf('/');
        if (slash >= 0)
            server = server[..slash];

        // An IPv6 literal keeps its colons inside brackets; the port follows the last colon.
        var colon = server.LastIndexOf(':');
        if (colon <= 0 || colon < server.LastIndexOf(']')
            || !int.TryParse(server[(colon + 1)..], out var port) || port is < 1 or > 65535)
            return null;
        var host = server[..colon].Trim('[', ']');
        if (host.Length == 0)
            return null;

        return new Link(at < 0 ? string.Empty : Uri.UnescapeDataString(body[..at]), host, port, query, remarks);
    }

    /// <summary>A JSON string or number as text, with an empty one read as absent like a query value.</summary>
    private static string? Text(JsonNode? node)
        => node is JsonValue value && value.ToString().Trim() is { Length: > 0 } text ? text : null;

    /// <summary>"none" and an absent value both mean no stream security.</summary>
    private static string Security(string? value)
        => value is null || value.Equals("none", StringComparison.OrdinalIgnoreCase) ? string.Empty : value;

    private static bool IsTrue(string? value)
        => value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
}
