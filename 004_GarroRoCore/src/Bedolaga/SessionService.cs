/*
 * Manages the account session: it restores a session from a stored refresh token, runs a deep-link
 * login by polling in the background, hands out access tokens and refreshes them when needed, and
 * signs out. Restore, refresh and sign-out run one at a time under the one-permit semaphore, and
 * the token fields and current snapshot are touched only inside the lock. Every state change goes
 * through Publish, which stores the snapshot and raises StateChanged. GetSessionAsync and
 * GetAccessTokenAsync trigger the one-time restore before they answer. The login poll is tied to
 * its own cancellation source, and FinishLogin compares that source by reference, so a poll whose
 * attempt was replaced or cancelled does not publish its result.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarroRo.Core.Domain;
using GarroRo.Core.Formatting;
using GarroRo.Core.Localization;
using GarroRo.Core.Services;

namespace GarroRo.Core.Bedolaga;

/// <summary>
/// Browser login via Telegram deep link, access minting and session restore.
///
/// The credential lives here. Pages never see tokens, and the VM never sees
/// HTTP.
///
/// Concurrency: `_gate` serializes all I/O, `_sync` protects the token fields.
/// Nothing awaits while holding `_sync`.
/// </summary>
public sealed partial class SessionService(
    IBedolagaAuthApi auth,
    ISecretStore secrets,
    BedolagaOptions options,
    TimeProvider time) : ISessionService, IAccountService, IAccessTokenProvider, IDisposable
{
    /// <summary>
    /// Secret-store key for the refresh token. Restore reads it, login and token rotation write it,
    /// and sign-out and expiry delete it.
    /// </summary>
    internal const string RefreshTokenKey = "bedolaga.refresh_token";

    /// <summary>Re-mint access a little early to absorb clock skew and transit.</summary>
    private static readonly TimeSpan ExpirySkew = TimeSpan.FromSeconds(60);

    private readonly IBedolagaAuthApi _auth = auth;
    private readonly ISecretStore _secrets = secrets;
    private readonly BedolagaOptions _options = options;
    private readonly TimeProvider _time = time;
    /// <summary>
    /// One permit, so a restore, a refresh and a sign-out never do their network or storage work at
    /// the same time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards the token fields, _current, _loginCts and PendingLoginUri, and is only held for short
    /// sections that do not await.
    /// </summary>
    private readonly Lock _sync = new();

    /// <summary>
    /// Volatile because EnsureRestoredAsync reads it before taking the gate. A transient restore
    /// failure leaves it false, so a later call tries the restore again.
    /// </summary>
    private volatile bool _restored;
    private string? _accessToken;
    /// <summary>
    /// Absolute UTC expiry taken from the server's expires-in. ClearTokens resets it to default,
    /// which makes IsAccessValid false.
    /// </summary>
    private DateTimeOffset _accessExpiresAt;
    private string? _refreshToken;

    private SessionSnapshot _current = SessionSnapshot.Unauthorized;
    /// <summary>
    /// Cancellation source of the login poll in flight. Its identity marks which attempt owns the
    /// session state.
    /// </summary>
    private CancellationTokenSource? _loginCts;

    /// <summary>
    /// Raised for every <see cref="SessionSnapshot"/> transition. Published
    /// from whichever thread produced the change — consumers hop to their
    /// dispatcher.
    /// </summary>
    public event EventHandler<SessionSnapshot>? StateChanged;

    public bool IsAvailable => true;

    /// <summary>
    /// Read under the lock because Publish writes it from whatever thread produced the change.
    /// </summary>
    public SessionSnapshot Current { get { lock (_sync) return _current; } }

    /// <summary>The login link of the in-flight authorization, if any.</summary>
    public Uri? PendingLoginUri { get; private set; }

    public async Task<SessionSnapshot> GetSessionAsync(CancellationToken cancellationToken)
    {
        // The first caller may wait here on network I/O while the stored token is refreshed.
        await EnsureRestoredAsync(cancellationToken).ConfigureAwait(false);
        return Current;
    }

    public async Task<Uri> BeginLoginAsync(CancellationToken cancellationToken)
    {
        // Cancels an earlier attempt without publishing Unauthorized, because AuthorizationPending
        // is published below anyway.
        CancelLoginCore(publish: false);

        DeepLinkTokenDto link = await _auth.RequestDeepLinkAsync(cancellationToken).ConfigureAwait(false);
        // Throws before any URI is built, so a rejected bot name or token never reaches the link.
        ValidateDeepLink(link);

        var uri = new Uri($"https://t.me/{link.BotUsername}?start=webauth_{link.Token}");
        var cts = new CancellationTokenSource();
        CancellationTokenSource? earlier;

        lock (_sync)
        {
            // An attempt begun alongside this one may have stored its source since the cancel
            // above; it is superseded too.
            earlier = _loginCts;
            _loginCts = cts;
            PendingLoginUri = uri;
        }

        // Cancelled and disposed outside the lock, which is held only for the swap.
        earlier?.Cancel();
        earlier?.Dispose();

        Publish(new SessionSnapshot(SessionState.AuthorizationPending, null, null));
        // Not awaited. The URI is returned at once, and the poll reports its outcome only through
        // FinishLogin.
        _ = PollAsync(link, cts);

        return uri;
    }

    public void CancelLogin() => CancelLoginCore(publish: true);

    public async Task SignOutAsync(CancellationToken cancellationToken)
    {
        // Stops a pending login poll so it does not keep running through sign-out.
        CancelLoginCore(publish: false);

        string? refresh;
        // Under the gate, so a restore or refresh in flight finishes first and cannot put the
        // tokens back afterwards.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_sync)
            {
                refresh = _refreshToken;
                // Tokens are cleared before the secret is deleted so a concurrent
                // GetAccessTokenAsync cannot hand out the old access token.
                ClearTokens();
            }

            // Done while holding the gate. Setting _restored stops a later call from trying to
            // restore from the deleted secret.
            await _secrets.DeleteAsync(RefreshTokenKey, cancellationToken).ConfigureAwait(false);
            _restored = true;
        }
        finally
        {
            _gate.Release();
        }
        // Published after the gate is released, so StateChanged handlers do not run while the gate
        // is held.
        Publish(SessionSnapshot.Unauthorized);

        // Server-side logout happens after local state is already cleared. Failures other than
        // cancellation are swallowed, so the user ends up signed out locally even when the server
        // cannot be reached.
        if (refresh is not null)
        {
            try { await _auth.LogoutAsync(refresh, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { /* best-effort */ }
        }
    }

    public void Dispose()
    {
        CancelLoginCore(publish: false);
        _gate.Dispose();
    }

    // ----------------------------------------------------------------- tokens

    public async Task<string?> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken)
    {
        // Fast path: a valid token is returned without the gate. stale records the token seen
        // here, so that after waiting it can be told apart from a replacement.
        await EnsureRestoredAsync(cancellationToken).ConfigureAwait(false);

        string? stale;
        lock (_sync)
        {
            stale = _accessToken;
            // With forceRefresh, a still-valid token is not returned here, so the caller reaches a
            // real refresh.
            if (!forceRefresh && IsAccessValid())
                return _accessToken;
            if (_refreshToken is null)
                return null;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string refresh;
            lock (_sync)
            {
                // Another caller may have refreshed while we waited.
                if (_accessToken is not null && _accessToken != stale && IsAccessValid())
                    return _accessToken;
                if (_refreshToken is null)
                    return null;
                refresh = _refreshToken;
            }

            // A rotated refresh token returned here is persisted by AcceptTokensAsync.
            TokenPairDto pair = await _auth.RefreshAsync(refresh, cancellationToken).ConfigureAwait(false);
            await AcceptTokensAsync(pair.AccessToken, pair.RefreshToken, pair.ExpiresIn, cancellationToken)
                .ConfigureAwait(false);
            return pair.AccessToken;
        }
        catch (BedolagaApiException ex) when (ex.IsAuthRejected)
        {
            await ExpireAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    // ----------------------------------------------------------- session boot

    private async Task EnsureRestoredAsync(CancellationToken cancellationToken)
    {
        if (_restored)
            return;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again inside the gate, because another caller may have finished the restore
            // while this one waited.
            if (_restored)
                return;
            await RestoreCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task RestoreCoreAsync(CancellationToken cancellationToken)
    {
        string? stored = await _secrets.ReadAsync(RefreshTokenKey, cancellationToken).ConfigureAwait(false);

        // With no stored token there is nothing to restore. The snapshot stays Unauthorized and
        // nothing is published.
        if (stored is null)
        {
            _restored = true;
            return;
        }

        try
        {
            TokenPairDto pair = await _auth.RefreshAsync(stored, cancellationToken).ConfigureAwait(false);
            await AcceptTokensAsync(pair.AccessToken, pair.RefreshToken, pair.ExpiresIn, cancellationToken)
                .ConfigureAwait(false);

            // Fetched only to build the profile, after the refreshed tokens have already been
            // accepted and persisted.
            UserDto user = await _auth.GetMeAsync(pair.AccessToken, cancellationToken).ConfigureAwait(false);
            // Set only on success. The transient branch leaves it false so that the restore is
            // retried.
            _restored = true;
            Publish(new SessionSnapshot(SessionState.Authenticated, ToProfile(user), null));
        }
        catch (BedolagaApiException ex) when (ex.IsAuthRejected)
        {
            // Rejection deletes the secret and publishes Expired. Exceptions that match neither
            // filter, such as a caller's cancellation, propagate.
            await ExpireAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsTransient(ex, cancellationToken))
        {
            // Keep the stored session: the server may come back. Nothing is
            // deleted — that is the whole point of a restore-safe failure.
            lock (_sync)
                ClearTokens();
            Publish(new SessionSnapshot(SessionState.Failed, null, Strings.ServerUnavailable));
        }
    }

    // ------------------------------------------------------------------ poll

    private async Task PollAsync(DeepLinkTokenDto link, CancellationTokenSource cts)
    {
        CancellationToken ct = cts.Token;
        // The deadline is the link lifetime minus 15 s: with ExpiresIn 300, polling stops 285 s
        // after start. A lifetime under 15 s expires at the first check.
        DateTimeOffset deadline = _time.GetUtcNow() + TimeSpan.FromSeconds(link.ExpiresIn) - TimeSpan.FromSeconds(15);
        TimeSpan delay = TimeSpan.FromMilliseconds(AuthorizationCopy.MinPollIntervalMilliseconds);
        string? error = null;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The delay comes before every poll, including the first one.
                await Task.Delay(delay, ct).ConfigureAwait(false);

                if (_time.GetUtcNow() > deadline)
                {
                    FinishLogin(cts, new SessionSnapshot(SessionState.Expired, null, Strings.LoginLinkExpired));
                    return;
                }

                DeepLinkPollResult poll;
                try
                {
                    poll = await _auth.PollDeepLinkAsync(link.Token, ct).ConfigureAwait(false);
                }
                catch (BedolagaApiException ex) when (ex.IsRateLimited)
                {
                    // Each rate-limited round adds one minimum interval, giving min, 2×min, 3×min
                    // and so on, up to the maximum.
                    delay = TimeSpan.FromMilliseconds(Math.Min(
                        delay.TotalMilliseconds + AuthorizationCopy.MinPollIntervalMilliseconds,
                        AuthorizationCopy.MaxPollIntervalMilliseconds));
                    continue;
                }
                catch (Exception ex) when (IsTransient(ex, ct))
                {
                    // One failed round does not end a login the user is
                    // completing right now — retry at the slow cadence.
                    delay = TimeSpan.FromMilliseconds(AuthorizationCopy.MaxPollIntervalMilliseconds);
                    continue;
                }

                // A RateLimited status in a successful response backs off the same way as a
                // rate-limit exception.
                if (poll.Status == DeepLinkPollStatus.RateLimited)
                {
                    delay = TimeSpan.FromMilliseconds(
                        Math.Min(delay.TotalMilliseconds + AuthorizationCopy.MinPollIntervalMilliseconds,
                                 AuthorizationCopy.MaxPollIntervalMilliseconds));
                    continue;
                }

                // Any other answer resets the cadence to the minimum interval.
                delay = TimeSpan.FromMilliseconds(AuthorizationCopy.MinPollIntervalMilliseconds);

                switch (poll.Status)
                {
                    case DeepLinkPollStatus.Pending:
                        continue;

                    case DeepLinkPollStatus.Completed:
                        // This exception falls into the general catch, which publishes Failed with
                        // the server-unavailable message.
                        if (poll.Auth is not { } auth)
                            throw new BedolagaProtocolException("Completed login without a session.");

                        await AcceptTokensAsync(
                                auth.AccessToken,
                                auth.RefreshToken,
                                auth.ExpiresIn,
                                ct)
                            .ConfigureAwait(false);

                        // Saved unconditionally, because AcceptTokensAsync skips the write when
                        // the refresh token in memory already matches.
                        await _secrets.SaveAsync(RefreshTokenKey, auth.RefreshToken, ct).ConfigureAwait(false);
                        _restored = true;

                        FinishLogin(cts, new SessionSnapshot(
                            SessionState.Authenticated, ToProfile(auth.User), null));
                        return;

                    case DeepLinkPollStatus.Denied:
                        FinishLogin(cts, new SessionSnapshot(
                            SessionState.Failed, null, Strings.LoginDenied));
                        return;

                    case DeepLinkPollStatus.Expired:
                        FinishLogin(cts, new SessionSnapshot(
                            SessionState.Expired, null, Strings.LoginLinkExpired));
                        return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Deliberately superseded or left — the newer attempt owns the state.
        }
        catch (Exception ex)
        {
            // Only whether an error happened matters here. The published snapshot carries the
            // generic server-unavailable text.
            error = ex.Message;
        }

        // A cancelled attempt publishes nothing.
        if (error is not null && !ct.IsCancellationRequested)
            FinishLogin(cts, new SessionSnapshot(SessionState.Failed, null, Strings.ServerUnavailable));
    }

    /// <summary>
    /// The source is disposed here only while it is still current. A replaced source is disposed by
    /// BeginLoginAsync or CancelLoginCore instead.
    /// </summary>
    private void FinishLogin(CancellationTokenSource cts, SessionSnapshot snapshot)
    {
        lock (_sync)
        {
            // A login superseded by a newer one must not clobber its publication.
            if (!ReferenceEquals(_loginCts, cts))
                return;
            _loginCts = null;
            PendingLoginUri = null;
        }

        cts.Dispose();
        Publish(snapshot);
    }

    private void CancelLoginCore(bool publish)
    {
        CancellationTokenSource? cts;
        // Swapped out under the lock and cancelled outside it. Unauthorized is published only when
        // a login was actually pending and publish is true.
        lock (_sync)
        {
            cts = _loginCts;
            _loginCts = null;
            PendingLoginUri = null;
        }

        if (cts is null)
            return;

        cts.Cancel();
        cts.Dispose();

        if (publish)
            Publish(SessionSnapshot.Unauthorized);
    }

    // --------------------------------------------------------------- tokens

    private async Task AcceptTokensAsync(
        string access, string refresh, int expiresInSeconds, CancellationToken cancellationToken)
    {
        bool refreshChanged;
        lock (_sync)
        {
            // Used to decide the write below. Example: restore reads R, the server returns the
            // same R, and nothing is saved.
            refreshChanged = _refreshToken != refresh;
            _accessToken = access;
            // With expiresIn 3600, the expiry is now + 3600 s, and IsAccessValid holds until now +
            // 3540 s because of ExpirySkew.
            _accessExpiresAt = _time.GetUtcNow().AddSeconds(expiresInSeconds);
            _refreshToken = refresh;
        }

        // Persist only on change, so a launch does not rewrite the secret on every start.
        if (refreshChanged)
            await _secrets.SaveAsync(RefreshTokenKey, refresh, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears the tokens in memory, deletes the stored secret and marks the restore as done, so
    /// later calls return null without contacting the server.
    /// </summary>
    private async Task ExpireAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
            ClearTokens();

        await _secrets.DeleteAsync(RefreshTokenKey, cancellationToken).ConfigureAwait(false);
        _restored = true;

        Publish(new SessionSnapshot(SessionState.Expired, null, Strings.SessionExpired));
    }

    /// <summary>
    /// Reads the token fields, so callers must hold _sync.
    /// </summary>
    private bool IsAccessValid()
        => _accessToken is not null && _time.GetUtcNow() < _accessExpiresAt - ExpirySkew;

    /// <summary>
    /// Callers must hold _sync. The stored secret is left untouched.
    /// </summary>
    private void ClearTokens()
    {
        _accessToken = null;
        _refreshToken = null;
        _accessExpiresAt = default;
    }

    private void Publish(SessionSnapshot snapshot)
    {
        lock (_sync)
            _current = snapshot;
        // Handlers run outside the lock on the calling thread. An exception thrown by a handler
        // propagates into whichever method published.
        StateChanged?.Invoke(this, snapshot);
    }

    // ----------------------------------------------------------- validation

    [GeneratedRegex(@"^[A-Za-z0-9_-]{16,56}$")]
    private static partial Regex TokenPattern();

    /// <summary>
    /// The deep-link response chooses which bot the user is sent to. Treat it
    /// as hostile.
    /// </summary>
    private void ValidateDeepLink(DeepLinkTokenDto link)
    {
        // The bot name must match the options pattern and, when an expected bot is configured,
        // must equal it case-insensitively.
        if (!BedolagaOptions.BotUsernamePattern().IsMatch(link.BotUsername)
            || (_options.ExpectedBotUsername is not null
                && !string.Equals(_options.ExpectedBotUsername, link.BotUsername, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Unexpected bot in deep link: " + link.BotUsername);
        }

        // The token must be 16–56 characters long and use only letters, digits, underscore or
        // hyphen.
        if (!TokenPattern().IsMatch(link.Token))
            throw new InvalidOperationException("Deep link token has an unexpected format.");
    }

    // --------------------------------------------------------------- mapping

    internal static AccountProfile ToProfile(UserDto user)
        => new(
            FirstNonEmpty(user.FirstName, user.Username)
                ?? (user.TelegramId is { } id ? DisplayFormat.Format(Strings.IdFormat, id) : Strings.UserFallbackName),
            user.TelegramId);

    /// <summary>
    /// API errors count as transient unless auth was rejected, and so do HTTP and JSON errors.
    /// TaskCanceledException counts only when the given token is not cancelled (for example an HTTP
    /// timeout), so a real cancellation propagates.
    /// </summary>
    private static bool IsTransient(Exception ex, CancellationToken cancellationToken)
        => ex is BedolagaApiException api ? !api.IsAuthRejected
                                          : ex is HttpRequestException or JsonException
                                            || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested);

    /// <summary>
    /// Trims each value and returns the first non-empty one: (" ", "bob") gives "bob". All empty
    /// gives null, so ToProfile falls back to the Telegram id or the fallback name.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
        => values.Select(v => v?.Trim()).FirstOrDefault(v => !string.IsNullOrEmpty(v));
}
