/*
 * Covers the lifetime of a saved cabinet session: restoring it at start, rotating its refresh
 * token, refreshing an expired access token, losing it when the cabinet rejects it, and signing
 * out. Several tests start a second app with cabinet.Start() to see what the next launch finds in
 * the secret store. Two tests use blocking hooks to pin a request in flight while something else
 * happens. A small fake connection manager records the session state at the moment of disconnect.
 */
using System.Net;
using GarroRo.Core.Bedolaga;
using GarroRo.Core.Domain;
using GarroRo.Core.Localization;
using GarroRo.Core.Services;
using GarroRo.Core.ViewModels;
using GarroRo.StandIns.Cabinet;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static GarroRo.Tests.Account.StandInCabinet;

namespace GarroRo.Tests.Account;

public class SessionTests
{
    [Fact]
    public async Task SavedSessionIsRestoredAtStartAndSignOutDisconnectsFirstThenForgetsIt()
    {
        await using var cabinet = await StartAsync();
        var secrets = cabinet.Get<ISecretStore>();
        // The token is read before any session call so it can be compared with the one left after
        // restoring.
        var saved = await secrets.ReadAsync(SessionService.RefreshTokenKey, Ct);

        Assert.Equal(SessionState.Authenticated, (await cabinet.Get<ISessionService>().GetSessionAsync(Ct)).State);
        // The cabinet rotates the refresh token; the new one is what the next start finds.
        var rotated = await secrets.ReadAsync(SessionService.RefreshTokenKey, Ct);
        Assert.NotEqual(saved, rotated);

        // Restart, connected.
        var app = cabinet.Start();
        // The fake tunnel starts connected and takes the restarted app's session service, so it
        // can see that session's state when sign-out disconnects it.
        var tunnel = new Tunnel(app.GetRequiredService<ISessionService>());
        var home = ActivatorUtilities.CreateInstance<DashboardViewModel>(app, tunnel);
        await home.LoadCommand.ExecuteAsync(null);
        Assert.True(home.Profile.IsSignedIn);

        await home.SignOutCommand.ExecuteAsync(null);
        // The tunnel was taken down while the session was still authenticated, so disconnecting
        // comes before the session is ended.
        Assert.Equal(SessionState.Authenticated, tunnel.SessionWhenDisconnected);
        Assert.False(home.Profile.IsSignedIn);
        // Signing out removes the token both from the local secret store and, below, from the
        // cabinet's sessions.
        Assert.Null(await secrets.ReadAsync(SessionService.RefreshTokenKey, Ct));
        lock (cabinet.State.Sync)
            Assert.Empty(cabinet.State.Sessions);
        // A fresh start after sign-out finds no token and comes up unauthorized.
        Assert.Equal(SessionState.Unauthorized,
            (await cabinet.Start().GetRequiredService<ISessionService>().GetSessionAsync(Ct)).State);
    }

    [Theory]
    [InlineData(false, SessionState.Expired, nameof(Strings.SessionExpired), false)]
    [InlineData(true, SessionState.Failed, nameof(Strings.ServerUnavailable), true)]
    public async Task RestoreKeepsTheSavedTokenOnlyWhileTheCabinetMayStillAcceptIt(
        bool cabinetDown, SessionState state, string words, bool tokenKept)
    {
        await using var cabinet = await StartAsync();
        // With the cabinet down, a 503 for every request leaves the token possibly still valid, so
        // it is kept. With sessions cleared the cabinet rejects the token, so it is forgotten and
        // the session is Expired.
        if (cabinetDown)
            cabinet.Before = _ => Answer(HttpStatusCode.ServiceUnavailable);
        else
            lock (cabinet.State.Sync)
                cabinet.State.Sessions.Clear();

        var session = await cabinet.Get<ISessionService>().GetSessionAsync(Ct);

        Assert.Equal((state, Strings.ResourceManager.GetString(words)), (session.State, session.Error));
        Assert.Equal(tokenKept, await cabinet.Get<ISecretStore>().ReadAsync(SessionService.RefreshTokenKey, Ct) is not null);
    }

    /// <summary>clock: the client sees the access token run out; cabinet: only the cabinet does.</summary>
    [Theory]
    [InlineData("clock", "GET")]
    [InlineData("cabinet", "GET")]
    [InlineData("cabinet", "POST")]
    public async Task ExpiredAccessIsRefreshedOnceAndTheCallGoesThrough(string expiredBy, string method)
    {
        await using var cabinet = await StartAsync();
        var balance = cabinet.Get<IBalanceService>();
        var card = (await balance.GetPaymentMethodsAsync(Ct))[0];
        // The count is taken now because restoring the session at start may already have
        // refreshed; only the change is checked.
        var refreshes = cabinet.Count("POST /api/cabinet/auth/refresh");
        if (expiredBy == "clock")
            cabinet.Time.Advance(TimeSpan.FromSeconds(CabinetState.AccessLifetimeSeconds));
        else
            lock (cabinet.State.Sync)
                cabinet.State.Sessions.Single().AccessExpiresAt = cabinet.Time.GetUtcNow();

        if (method == "GET")
            Assert.Equal(0, await balance.GetBalanceKopeksAsync(Ct));
        else
            await balance.CreateTopUpAsync(card, null, 10000, Ct);

        // Exactly one refresh per case, whether the client or the cabinet noticed the expiry.
        Assert.Equal(refreshes + 1, cabinet.Count("POST /api/cabinet/auth/refresh"));
        var saved = await cabinet.Get<ISecretStore>().ReadAsync(SessionService.RefreshTokenKey, Ct);
        lock (cabinet.State.Sync)
        {
            // The stored token must be the one the refresh rotated in, so the next start can
            // restore.
            Assert.Equal(cabinet.State.Sessions.Single().RefreshToken, saved);
            // The POST goes through exactly once, so a retried top-up after the refresh created no
            // second payment.
            Assert.Equal(method == "POST" ? 1 : 0, cabinet.State.Payments.Count);
        }
    }

    [Fact]
    public async Task RefreshRejectedMidSessionEndsItAndForgetsTheToken()
    {
        await using var cabinet = await StartAsync();
        var balance = cabinet.Get<IBalanceService>();
        // A first call makes sure a session is in use before the cabinet forgets it.
        await balance.GetBalanceKopeksAsync(Ct);
        lock (cabinet.State.Sync)
            cabinet.State.Sessions.Clear();

        // The call fails with the cabinet's 401 instead of retrying without end.
        var refused = await Assert.ThrowsAsync<BedolagaApiException>(() => balance.GetBalanceKopeksAsync(Ct));

        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        var session = cabinet.Get<ISessionService>().Current;
        Assert.Equal((SessionState.Expired, Strings.SessionExpired), (session.State, session.Error));
        Assert.Null(await cabinet.Get<ISecretStore>().ReadAsync(SessionService.RefreshTokenKey, Ct));
    }

    [Fact]
    public async Task SignOutDuringARefreshInFlightStaysSignedOut()
    {
        await using var cabinet = await StartAsync();
        var session = cabinet.Get<SessionService>();
        await session.GetSessionAsync(Ct);
        using var answered = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        cabinet.After = (request, _) =>
        {
            // The hook holds the refresh answer after the cabinet has produced it, so the new
            // tokens exist but have not reached the client.
            if (request.RequestUri!.AbsolutePath.EndsWith("/auth/refresh")) { answered.Set(); release.Wait(); }
            return null;
        };

        var refresh = Task.Run(() => session.GetAccessTokenAsync(forceRefresh: true, Ct), Ct);
        answered.Wait(Ct);
        // Sign-out starts while the refresh is parked and is not awaited until after the release.
        var signOut = session.SignOutAsync(Ct);
        release.Set();
        await refresh;
        await signOut;

        // The late refresh answer must not bring the session back, store its token or leave a
        // session in the cabinet.
        Assert.Equal(SessionState.Unauthorized, session.Current.State);
        Assert.Null(await session.GetAccessTokenAsync(forceRefresh: false, Ct));
        Assert.Null(await cabinet.Get<ISecretStore>().ReadAsync(SessionService.RefreshTokenKey, Ct));
        lock (cabinet.State.Sync)
            Assert.Empty(cabinet.State.Sessions);
    }

    /// <summary>A connected tunnel that notes whether the session was still up when it was taken down.</summary>
    private sealed class Tunnel(ISessionService session) : IConnectionManager
    {
        /// <summary>
        /// Set by DisconnectAsync; null means the tunnel was never taken down.
        /// </summary>
        public SessionState? SessionWhenDisconnected { get; private set; }
        public bool IsAvailable => true;
        public ConnectionSnapshot Current { get; private set; } = new(ConnectionState.Connected);
        public event EventHandler<ConnectionSnapshot>? StateChanged;
        public Task ConnectAsync(VpnServer server, CancellationToken cancellationToken) => Task.CompletedTask;
        public TrafficStats? GetStats() => null;

        public Task DisconnectAsync(CancellationToken cancellationToken)
        {
            // The session state is read before the tunnel reports itself disconnected, which is
            // the moment the sign-out test checks.
            SessionWhenDisconnected = session.Current.State;
            Current = ConnectionSnapshot.Disconnected;
            StateChanged?.Invoke(this, Current);
            return Task.CompletedTask;
        }
    }
}
