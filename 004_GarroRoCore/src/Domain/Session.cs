namespace GarroRo.Core.Domain;

/// <summary>
/// The cabinet client's session (remnawave-account's own token — not connection-control's). The UI never
/// touches this token: the core stores it, attaches it to every call and drops it on <see cref="SessionState.Unauthorized"/>.
/// </summary>

/// <summary>What the account's <c>GET cabinet/auth/me</c> returns — just enough to greet the user.</summary>
public sealed record AccountProfile(string? DisplayName, long? TelegramId);

/// <summary>The session core's current answer to "who is logged in".</summary>
public sealed record SessionSnapshot(SessionState State, AccountProfile? Profile = null, string? Error = null)
{
    /// <summary>
    /// One shared instance is safe to hand out because records are immutable; it carries no profile
    /// and no error, so a signed-out state never shows a stale greeting.
    /// </summary>
    public static SessionSnapshot Unauthorized { get; } = new(SessionState.Unauthorized);
}
