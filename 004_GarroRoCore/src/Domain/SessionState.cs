namespace GarroRo.Core.Domain;

/// <summary>Where the account session stands.</summary>
public enum SessionState
{
    /// <summary>
    /// Initial state and the state after sign-out or a cancelled login.
    /// </summary>
    Unauthorized,
    AuthorizationPending,
    Authenticated,
    Expired,
    Failed,
}
