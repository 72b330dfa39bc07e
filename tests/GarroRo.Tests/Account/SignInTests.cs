/*
 * Covers the deep-link sign-in. The app opens a bot link and then polls the cabinet until it
 * approves, denies or lets the link expire, and sign-in can be reopened or cancelled along the
 * way. Poll requests are counted and timed through the cabinet's call log, keyed as "METHOD path".
 * Hooks stand in 429, 410 and 403 answers to check the back-off and the end states.
 */
using System.Net;
using GarroRo.Core.Bedolaga;
using GarroRo.Core.Domain;
using GarroRo.Core.Localization;
using GarroRo.Core.Services;
using GarroRo.Core.ViewModels;
using GarroRo.StandIns.Cabinet;
using Xunit;
using static GarroRo.Tests.Account.StandInCabinet;

namespace GarroRo.Tests.Account;

public class SignInTests
{
    /// <summary>
    /// The key the cabinet's call log uses for the poll request, shared by Count and the timing
    /// check.
    /// </summary>
    private const string Poll = "POST /api/cabinet/auth/deeplink/poll";

    [Fact]
    public async Task DeepLinkSignInCanBeReopenedCancelledAndCompleted()
    {
        await using var cabinet = await StartAsync(signedIn: false);
        var home = cabinet.Get<DashboardViewModel>();
        await home.LoadCommand.ExecuteAsync(null);

        await home.SignInCommand.ExecuteAsync(null);
        var link = Assert.Single(cabinet.Opened);
        // The opened link starts the cabinet's bot with a webauth start parameter.
        Assert.StartsWith($"https://t.me/{CabinetState.BotUsername}?start=webauth_", link.ToString());
        Assert.True(home.Profile.IsLoginPending);
        await home.ReopenTelegramCommand.ExecuteAsync(null);
        // Reopening opens the same link again instead of starting a new sign-in.
        Assert.Equal(link, cabinet.Opened[1]);

        home.CancelSignInCommand.Execute(null);
        Assert.False(home.Profile.IsLoginPending);
        // Cancelling clears the pending link on the session service too, not only on the page.
        Assert.Null(cabinet.Get<ISessionService>().PendingLoginUri);

        await home.SignInCommand.ExecuteAsync(null);
        // A new sign-in after cancelling gets a fresh link.
        Assert.NotEqual(link, cabinet.Opened[2]);
        // Polling goes on in the background, so the test waits for the profile to turn signed in.
        await Until(() => home.Profile.IsSignedIn);
        Assert.Equal((cabinet.State.User.FirstName, cabinet.State.User.TelegramId), (home.Profile.DisplayName, home.Profile.TelegramId));
        // The stand-in approves on the second poll, so the cancelled link was never polled.
        Assert.Equal(2, cabinet.Count(Poll));
        var saved = await cabinet.Get<ISecretStore>().ReadAsync(SessionService.RefreshTokenKey, Ct);
        lock (cabinet.State.Sync)
            Assert.Equal(Assert.Single(cabinet.State.Sessions).RefreshToken, saved);
    }

    [Fact]
    public async Task RateLimitedPollBacksOffAndAnAnswerRestoresThePace()
    {
        await using var cabinet = await StartAsync(signedIn: false);
        var limited = 0;
        // Interlocked makes only the first poll get the 429, even if hook calls overlap.
        cabinet.Before = r => r.RequestUri!.AbsolutePath.EndsWith("/deeplink/poll") && Interlocked.Increment(ref limited) == 1
            ? Answer(HttpStatusCode.TooManyRequests)
            : null;
        var session = cabinet.Get<ISessionService>();

        await session.BeginLoginAsync(Ct);
        await Until(() => session.Current.State == SessionState.Authenticated);

        // 429, then the stand-in's pending answer, then its approval.
        var at = cabinet.Calls.Where(c => c.Call == Poll).Select(c => c.At).ToList();
        Assert.Equal(3, at.Count);
        // The gap after the 429 must be at least twice the minimum poll interval, with 100 ms of
        // slack.
        var backedOff = at[1] - at[0];
        Assert.True(backedOff >= TimeSpan.FromMilliseconds(2 * AuthorizationCopy.MinPollIntervalMilliseconds - 100), $"backed off {backedOff}");
        // The next gap, after a normal pending answer, must be over a second shorter, showing the
        // back-off was dropped.
        Assert.True(at[2] - at[1] < backedOff - TimeSpan.FromSeconds(1), $"then {at[2] - at[1]}");
    }
}

public class SignInOutcomeTests
{
    /// <summary>
    /// 0: the stand-in answers the poll itself; 290 s on, its link is still good but the app's own
    /// deadline (15 s before the link's) has passed.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Gone, 0, SessionState.Expired, nameof(Strings.LoginLinkExpired))]
    [InlineData(HttpStatusCode.Forbidden, 0, SessionState.Failed, nameof(Strings.LoginDenied))]
    [InlineData((HttpStatusCode)0, CabinetState.LoginLifetimeSeconds - 10, SessionState.Expired, nameof(Strings.LoginLinkExpired))]
    public async Task UnfinishedSignInEndsAsTheCodeWordsIt(HttpStatusCode answer, int secondsLater, SessionState state, string words)
    {
        await using var cabinet = await StartAsync(signedIn: false);
        cabinet.Before = r => answer != 0 && r.RequestUri!.AbsolutePath.EndsWith("/deeplink/poll")
            ? Answer(answer, "\"no\"")
            : null;
        var home = cabinet.Get<DashboardViewModel>();
        await home.LoadCommand.ExecuteAsync(null);

        await home.SignInCommand.ExecuteAsync(null);
        cabinet.Time.Advance(TimeSpan.FromSeconds(secondsLater));
        // Polling ends on its own; the test only waits until the login is no longer pending.
        await Until(() => !home.Profile.IsLoginPending);

        var session = cabinet.Get<ISessionService>();
        Assert.Equal(state, session.Current.State);
        Assert.Equal(Strings.ResourceManager.GetString(words), home.Profile.DetailText);
        // A finished sign-in, failed or expired, leaves no pending link behind and allows a new
        // attempt.
        Assert.Null(session.PendingLoginUri);
        Assert.True(home.SignInCommand.CanExecute(null));
    }
}
