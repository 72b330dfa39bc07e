/*
 * Immutable connection state with optional server, start time, error and drop flag.
 */
using System;
namespace GarroRo.Core.Domain;

public sealed record ConnectionSnapshot(
    ConnectionState State,
    VpnServer? Server = null,
    DateTimeOffset? ConnectedSince = null,
    string? Error = null,
    bool Dropped = false)
{
    /// <summary>
    /// One shared instance with every optional member left at its default.
    /// </summary>
    public static ConnectionSnapshot Disconnected { get; } = new(ConnectionState.Disconnected);
}
