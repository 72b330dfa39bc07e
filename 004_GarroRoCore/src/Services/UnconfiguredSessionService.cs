/*
 * One object acts as both session and account service while no cabinet API is set up. The session
 * is always Unauthorized, and login cannot start.
 */
using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

public sealed class UnconfiguredSessionService : ISessionService, IAccountService
{
    public bool IsAvailable => false;
    public SessionSnapshot Current => SessionSnapshot.Unauthorized;
    public Uri? PendingLoginUri => null;

    public event EventHandler<SessionSnapshot>? StateChanged { add { } remove { } }

    public Task<SessionSnapshot> GetSessionAsync(CancellationToken cancellationToken)
        => Task.FromResult(SessionSnapshot.Unauthorized);

    /// <summary>
    /// Throws synchronously, and the message names the setting that configures the cabinet API.
    /// </summary>
    public Task<Uri> BeginLoginAsync(CancellationToken cancellationToken)
        => throw new NotSupportedException("Cabinet API is not configured (BEDOLAGA_API_BASE_URL).");

    public void CancelLogin()
    {
    }

    /// <summary>
    /// Signing out succeeds as a no-op, like CancelLogin, since there is no session to end.
    /// </summary>
    public Task SignOutAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;
}
