/*
 * Settings record whose defaults leave every toggle off except update checks, with ProxyGet
 * pinging.
 */
namespace GarroRo.Core.Services;

public sealed record AppSettings(
    bool AutoEnabled = false,
    bool RuDirectEnabled = false,
    bool TunEnabled = false,
    bool KillSwitchEnabled = false,
    PingMethod PingMethod = PingMethod.ProxyGet,
    bool CheckAppUpdates = true);
