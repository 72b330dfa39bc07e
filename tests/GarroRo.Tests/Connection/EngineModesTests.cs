/*
 * Drives EngineRig through the Settings page's commands and the connection manager. The rig pairs
 * a real runtime and a fake core process with a fake privileged service and a fake probe. Each
 * test builds and disposes its own rig. Assertions read what the fake service recorded, the core
 * config file the runtime wrote, the snapshots the rig collected, and whether the runtime reports
 * itself alive.
 */
using GarroRo.Core.Domain;
using GarroRo.Core.Localization;
using GarroRo.Core.Services;
using Xunit;

namespace GarroRo.Tests.Connection;

/// <summary>TUN, the kill switch, RU-direct, a WireGuard outbound and recovery, through the real engine runtime.</summary>
public class EngineModesTests
{
    /// <summary>
    /// Share links, turned into profiles by EngineRig.Server.
    /// </summary>
    private const string Frankfurt = "vless://0b1c1b5e-5d4f-4a55-9e3c-2b8a1f0e6d21@de.example.net:443?security=tls&type=tcp#Frankfurt";
    private const string Helsinki = "hysteria2://secret@fi.example.net:443#Helsinki";

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task TunModeFromSettingsReconnectsThroughTheService()
    {
        // The service starts out uninstalled, so the TUN toggle stays disabled until
        // InstallServiceCommand runs.
        await using var rig = new EngineRig(new AppSettings()) { Service = { Installed = false } };
        var server = rig.Server(Frankfurt);
        await rig.SettingsPage.RefreshCommand.ExecuteAsync(null);
        Assert.False(rig.SettingsPage.ToggleTunCommand.CanExecute(null));
        await rig.SettingsPage.InstallServiceCommand.ExecuteAsync(null);
        await rig.Connection.ConnectAsync(server, Ct);
        Assert.True(await rig.Runtime.IsAliveAsync(Ct));

        await rig.SettingsPage.ToggleTunCommand.ExecuteAsync(null);

        Assert.True(rig.SettingsPage.IsServiceRunning);
        Assert.True(rig.SettingsPage.TunEnabled);
        Assert.True(rig.Settings.Load().TunEnabled);
        // The reconnect's disconnect releases the kill switch whether or not it was armed.
        Assert.Equal(["KillSwitch False", "StartTun"], rig.Service.Calls);
        Assert.Contains("\"protocol\":\"tun\"", rig.Service.TunConfig);
        Assert.Equal((ConnectionState.Connected, server), (rig.Connection.Current.State, rig.Connection.Current.Server));
        Assert.True(await rig.Runtime.IsAliveAsync(Ct));

        // In TUN mode, whether the runtime is alive follows the service's TunRunning flag.
        rig.Service.TunRunning = false;
        Assert.False(await rig.Runtime.IsAliveAsync(Ct));
    }

    [Fact]
    public async Task KillSwitchStaysEngagedAfterAFailedConnectUntilReleasedInSettings()
    {
        await using var rig = new EngineRig(new AppSettings());
        await rig.SettingsPage.RefreshCommand.ExecuteAsync(null);
        // Turning the kill switch on only saves the setting; the service gets no call until a
        // connect arms it.
        await rig.SettingsPage.ToggleKillSwitchCommand.ExecuteAsync(null);
        Assert.True(rig.Settings.Load().KillSwitchEnabled);
        Assert.Empty(rig.Service.Calls);

        await rig.Connection.ConnectAsync(rig.Server(Frankfurt), Ct);
        // The connect arms the kill switch for the app's own path.
        Assert.Equal((true, EngineRig.AppPath), (rig.Service.KillSwitchActive, rig.Service.KillSwitchApp));

        // The second connect, to the Helsinki link, ends Failed, and its error ends with the
        // kill-switch blocking notice.
        await rig.Connection.ConnectAsync(rig.Server(Helsinki), Ct);
        Assert.Equal(ConnectionState.Failed, rig.Connection.Current.State);
        Assert.EndsWith(Strings.SettingsKillSwitchBlocking, rig.Connection.Current.Error);
        Assert.True(rig.Service.KillSwitchActive);
        // The page shows the blocking state only after a refresh.
        await rig.SettingsPage.RefreshCommand.ExecuteAsync(null);
        Assert.True(rig.SettingsPage.IsKillSwitchBlocking);

        await rig.SettingsPage.ReleaseKillSwitchCommand.ExecuteAsync(null);

        Assert.False(rig.Service.KillSwitchActive);
        Assert.False(rig.SettingsPage.IsKillSwitchBlocking);
        // One call arms the switch and one releases it; nothing else reached the service.
        Assert.Equal(["KillSwitch True", "KillSwitch False"], rig.Service.Calls);
    }

    [Fact]
    public async Task RuDirectReconnectsWithRussianSitesGoingDirect()
    {
        await using var rig = new EngineRig(new AppSettings());
        var server = rig.Server(Frankfurt);
        await rig.Connection.ConnectAsync(server, Ct);
        // CoreConfig reads the xray.json file written by the last proxy-mode start. States is
        // cleared so that only the toggle's reconnect is checked afterwards.
        Assert.DoesNotContain("geosite:category-ru", rig.CoreConfig);
        rig.States.Clear();

        await rig.SettingsPage.ToggleRuDirectCommand.ExecuteAsync(null);

        Assert.True(rig.SettingsPage.RuDirectEnabled);
        Assert.True(rig.Settings.Load().RuDirectEnabled);
        Assert.Contains("geosite:category-ru", rig.CoreConfig);
        Assert.Contains("geoip:ru", rig.CoreConfig);
        // The toggle reconnects with no Disconnected snapshot in between.
        Assert.Equal([ConnectionState.Connecting, ConnectionState.Connected], rig.States.Select(s => s.State));
        Assert.True(await rig.Runtime.IsAliveAsync(Ct));
    }

    [Fact]
    public async Task WireGuardOverIpv6ConnectsWithTheEndpointBracketed()
    {
        await using var rig = new EngineRig(new AppSettings());
        // The endpoint is an IPv6 literal, which the generated config must keep in brackets before
        // the port.
        await rig.Connection.ConnectAsync(rig.Server("wireguard://key@[2001:db8::1]:51820?publickey=pk&address=10.0.0.2%2F32#Warsaw"), Ct);

        Assert.Equal(ConnectionState.Connected, rig.Connection.Current.State);
        Assert.Contains("\"endpoint\":\"[2001:db8::1]:51820\"", rig.CoreConfig);
    }

    [Fact]
    public async Task RecoveryStopsALeftoverTunAndDisconnectLeavesNothingRunning()
    {
        // A TUN left running by the service is set up before recovery; the kill switch is enabled
        // in settings.
        await using var rig = new EngineRig(new AppSettings(KillSwitchEnabled: true)) { Service = { TunRunning = true } };

        await rig.Connection.RecoverAsync();
        // Recovery sends the service only StopTun.
        Assert.Equal(["StopTun"], rig.Service.Calls);
        Assert.False(rig.Service.TunRunning);

        await rig.Connection.ConnectAsync(rig.Server(Frankfurt), Ct);
        // The fake core listens on each inbound port it is given, so the proxy port accepting
        // connections shows the core is up.
        Assert.True(Net.Listens(rig.Runtime.ProxyPort));
        await rig.Connection.DisconnectAsync(Ct);

        Assert.Equal(ConnectionSnapshot.Disconnected, rig.Connection.Current);
        Assert.False(rig.Service.KillSwitchActive);
        Assert.False(await rig.Runtime.IsAliveAsync(Ct));
        // After the disconnect the core is gone and its port is closed.
        Assert.False(Net.Listens(rig.Runtime.ProxyPort));
    }

    [Fact]
    public async Task DisconnectWithoutTheServiceEndsClean()
    {
        // The kill switch is enabled but the service is not installed.
        await using var rig = new EngineRig(new AppSettings(KillSwitchEnabled: true)) { Service = { Installed = false } };

        await rig.Connection.DisconnectAsync(Ct);

        Assert.Equal(ConnectionSnapshot.Disconnected, rig.Connection.Current);
        // With no service installed, the disconnect ends Disconnected without calling the service.
        Assert.Empty(rig.Service.Calls);
    }
}
