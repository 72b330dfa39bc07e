// Stand-in for the outside ServiceLib library (no registry serves it): the protocol kinds that
// FmtHandler resolves from share links. GarroRo.Engine uses ToString() as the protocol name, which
// is hashed into server ids, so a member is never renamed.
namespace ServiceLib.Enums;

public enum EConfigType
{
    VMess = 1,
    Shadowsocks,
    SOCKS,
    VLESS,
    Trojan,
    Hysteria2,
    TUIC,
    WireGuard,
}
