/*
 * Tests automatic server choice: AutoServerSelection ranks servers by the latency FakeLatency
 * reports and keeps servers that failed out for a cooldown. The dashboard uses that ranking to
 * connect through EngineConnectionManager and to move to the next server when one drops. All parts
 * share a single fake clock, which drives both the cooldown and the connection's health checks,
 * and a single in-memory settings store. The tests cover the filtering and ordering rules,
 * failover after a drop or after a throwing attempt, and a repeated failure restarting the
 * cooldown.
 */
using GarroRo.Core.Connection;
using GarroRo.Core.Domain;
using GarroRo.Core.Formatting;
using GarroRo.Core.Localization;
using GarroRo.Core.Services;
using GarroRo.Core.ViewModels;
using Microsoft.Extensions.Time.Testing;
using Xunit;

namespace GarroRo.Tests.Connection;

public class AutoSelectionTests
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    private readonly FakeTimeProvider _time = new();
    private readonly FakeLatency _latency = new();
    private readonly InMemorySettingsStore _settings = new();

    /// <summary>
    /// Each call builds a new selection over the same latency results, settings and clock.
    /// </summary>
    private AutoServerSelection Selection() => new(_latency, _settings, _time);

    /// <summary>Home over the given servers, loaded, as the app joins it to the connection and the selection.</summary>
    private async Task<DashboardViewModel> HomeAsync(IReadOnlyList<VpnServer> servers,
        EngineConnectionManager connection, AutoServerSelection selection)
    {
        var account = new FakeAccount(servers);
        var desktop = new NoDesktop();
        // The single FakeAccount fills three of the constructor's service slots.
        var home = new DashboardViewModel(account, desktop, account, account, _latency, connection,
            new UnavailableDeviceService(), selection, new NavigationService(), desktop, desktop, _time);
        await home.LoadAsync(Ct);
        return home;
    }

    [Fact]
    public async Task AutoConnectsTheFastestEligibleServerAndFailsOverWhenItDrops()
    {
        // RU is ruled out despite its 5 ms and dead has no measurement, so the ranking is fast (20
        // ms) then slow (40 ms).
        IReadOnlyList<VpnServer> servers = [Net.Server("ru", "RU"), Net.Server("slow", "NL"), Net.Server("fast"), Net.Server("dead", "FI")];
        _latency.Results.Add("ru", 5);
        _latency.Results.Add("slow", 40);
        _latency.Results.Add("fast", 20);
        _latency.Results.Add("dead", null);
        var runtime = new FakeRuntime();
        using var connection = new EngineConnectionManager(runtime, id => id, new FakeProbe(), _time);
        var selection = Selection();
        using var home = await HomeAsync(servers, connection, selection);

        // Turning auto on saves AutoEnabled and connects to the server ranked first.
        await home.ToggleAutoCommand.ExecuteAsync(null);
        Assert.True(_settings.Load().AutoEnabled);
        Assert.Equal((ConnectionState.Connected, "fast"), (connection.Current.State, connection.Current.Server?.Id));

        runtime.Crash();
        // Each poll advances the clock by one health-check interval, so the monitor sees the crash
        // and the selection fails over to slow.
        await Net.Until(() => connection.Current is { State: ConnectionState.Connected, Server.Id: "slow" },
            () => _time.Advance(ConnectionHealthOptions.Default.CoreCheckInterval));

        Assert.Equal(["fast", "slow"], runtime.Started);
        // The error names the server that dropped, using its display text.
        Assert.Equal(DisplayFormat.Format(Strings.AutoSwitched, "Country fast · City fast"), home.ConnectionError);
        // The server that dropped sits out its cooldown, then ranks first again.
        Assert.Equal(["slow"], (await selection.RankAsync(servers, Ct)).Select(s => s.Id));
        _time.Advance(AutoServerSelection.Cooldown);
        Assert.Equal(["fast", "slow"], (await selection.RankAsync(servers, Ct)).Select(s => s.Id));
    }

    [Fact]
    public async Task AutoTriesTheNextServerWhenAnAttemptThrows()
    {
        IReadOnlyList<VpnServer> servers = [Net.Server("fast"), Net.Server("slow")];
        _latency.Results.Add("fast", 20);
        _latency.Results.Add("slow", 40);
        // The profile lookup throws for fast, so that attempt fails, slow is tried next, and fast
        // is recorded as failed.
        using var connection = new EngineConnectionManager(new FakeRuntime(),
            id => id == "fast" ? throw new FormatException("bad reserved value") : id, new FakeProbe(), _time);
        var selection = Selection();
        using var home = await HomeAsync(servers, connection, selection);

        await home.ToggleAutoCommand.ExecuteAsync(null);

        Assert.Equal((ConnectionState.Connected, "slow"), (connection.Current.State, connection.Current.Server?.Id));
        Assert.Equal(["slow"], (await selection.RankAsync(servers, Ct)).Select(s => s.Id));
    }

    [Fact]
    public async Task RankingLeavesOutRussianAndUnmeasuredServersFastestFirst()
    {
        // ru and ru-lower are dropped by country whatever its case, zero (0 ms) and none (null)
        // count as unmeasured, and missing has no result at all. b and a tie at 30 ms and keep
        // their input order.
        foreach (var (id, ms) in new (string, int?)[] { ("ru", 5), ("ru-lower", 6), ("zero", 0), ("none", null), ("b", 30), ("a", 30), ("c", 10) })
            _latency.Results.Add(id, ms);
        IReadOnlyList<VpnServer> servers =
        [
            Net.Server("ru", "RU"), Net.Server("ru-lower", "ru"), Net.Server("zero"), Net.Server("none"),
            Net.Server("missing"), Net.Server("b"), Net.Server("a"), Net.Server("c"),
        ];

        var ranked = await Selection().RankAsync(servers, Ct);

        Assert.Equal(["c", "b", "a"], ranked.Select(s => s.Id));
    }

    [Fact]
    public async Task RepeatedFailureRestartsTheCooldown()
    {
        _latency.Results.Add("a", 30);
        var selection = Selection();
        IReadOnlyList<VpnServer> servers = [Net.Server("a")];

        // Failures at 0 and at 6 minutes, then checks at 12 and 16 minutes. The cooldown counts
        // from the second failure, so the server is still out after 6 minutes and back after 10.
        selection.ReportFailure(servers[0]);
        _time.Advance(TimeSpan.FromMinutes(6));
        selection.ReportFailure(servers[0]);
        _time.Advance(TimeSpan.FromMinutes(6));
        Assert.Empty(await selection.RankAsync(servers, Ct));

        _time.Advance(TimeSpan.FromMinutes(4));
        Assert.Single(await selection.RankAsync(servers, Ct));
    }
}
