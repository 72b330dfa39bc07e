// Stand-in for the outside ServiceLib library (no registry serves it): one server as a share link
// describes it. GarroRo.Engine reads Remarks, ConfigType, Address, Port, GetNetwork() and
// StreamSecurity for the server list; the other fields carry the rest of the link so the engine can
// build a core outbound from it.
using ServiceLib.Enums;

namespace ServiceLib.Models.Entities;

public sealed class ProfileItem
{
    public EConfigType ConfigType { get; set; }
    public string? Remarks { get; set; }
    public string? Address { get; set; }
    public int Port { get; set; }

    /// <summary>User id: the UUID of VMess, VLESS and TUIC, the user name of SOCKS.</summary>
    public string? Id { get; set; }
    /// <summary>VMess alterId; 0 means AEAD.</summary>
    public int AlterId { get; set; }
    /// <summary>VMess cipher, Shadowsocks method or VLESS encryption.</summary>
    public string? Security { get; set; }
    /// <summary>Password of Trojan, Shadowsocks, Hysteria2, TUIC and SOCKS.</summary>
    public string? Password { get; set; }
    /// <summary>VLESS flow, e.g. xtls-rprx-vision.</summary>
    public string? Flow { get; set; }

    /// <summary>Transport as the link names it (tcp, raw, ws, grpc, xhttp, httpupgrade, kcp, h2...).</summary>
    public string? Network { get; set; }
    /// <summary>Header type of tcp/kcp ("http", "none"...).</summary>
    public string? HeaderType { get; set; }
    /// <summary>Host header / authority of the transport.</summary>
    public string? Host { get; set; }
    /// <summary>Transport path; for grpc the service name.</summary>
    public string? Path { get; set; }
    /// <summary>grpc or xhttp mode.</summary>
    public string? Mode { get; set; }

    /// <summary>"tls", "reality" or empty for none.</summary>
    public string? StreamSecurity { get; set; }
    public string? Sni { get; set; }
    /// <summary>Comma-separated ALPN list.</summary>
    public string? Alpn { get; set; }
    /// <summary>uTLS fingerprint (chrome, firefox...).</summary>
    public string? Fingerprint { get; set; }
    public bool AllowInsecure { get; set; }
    /// <summary>REALITY public key, or the WireGuard peer's public key.</summary>
    public string? PublicKey { get; set; }
    /// <summary>REALITY short id.</summary>
    public string? ShortId { get; set; }
    /// <summary>REALITY spiderX.</summary>
    public string? SpiderX { get; set; }

    /// <summary>Hysteria2 obfuscation type (salamander) and its password.</summary>
    public string? Obfs { get; set; }
    public string? ObfsPassword { get; set; }

    /// <summary>WireGuard: own private key, interface addresses (comma-separated), reserved bytes and MTU.</summary>
    public string? PrivateKey { get; set; }
    public string? LocalAddress { get; set; }
    public string? Reserved { get; set; }
    public int Mtu { get; set; }

    /// <summary>The transport, with an unnamed one read as tcp; never null.</summary>
    public string GetNetwork() => string.IsNullOrWhiteSpace(Network) ? "tcp" : Network.Trim();
}
