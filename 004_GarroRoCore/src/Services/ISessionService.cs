/*
 * Adds session state to the account contract: a current snapshot, a change event, a pending login
 * address, and login start, cancel and sign-out.
 */
using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

public interface ISessionService : IAccountService
{
    bool IsAvailable { get; }
    SessionSnapshot Current { get; }
    Uri? PendingLoginUri { get; }
    event EventHandler<SessionSnapshot> StateChanged;
    
    Task<Uri> BeginLoginAsync(CancellationToken cancellationToken);
    void CancelLogin();
    Task SignOutAsync(CancellationToken cancellationToken);
}
