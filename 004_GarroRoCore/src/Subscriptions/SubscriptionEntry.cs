namespace GarroRo.Core.Subscriptions;

/// <summary>
/// One server read from a subscription feed. EngineProfile is what the engine connects with: an
/// <see cref="XrayJsonProfile"/> or the parser's own link profile. Label is the protocol line shown
/// under the server.
/// </summary>
public sealed record SubscriptionEntry(
    string Remarks,
    string Protocol,
    string Address,
    int Port,
    object EngineProfile,
    string Label);

/// <summary>
/// A parsed feed: the format it turned out to be, and its servers (none for a format that is only
/// recognised).
/// </summary>
public sealed record SubscriptionParseResult(
    SubscriptionFormat Format,
    IReadOnlyList<SubscriptionEntry> Entries);
