namespace GarroRo.Core.Subscriptions;

/// <summary>Параметры запуска рантайма Xray.</summary>
public sealed record XrayJsonRuntime(int SocksPort, int? StatsPort = null, bool Tun = false, bool RuDirect = false);
