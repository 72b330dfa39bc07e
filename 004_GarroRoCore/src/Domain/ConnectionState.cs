namespace GarroRo.Core.Domain;

/// <summary>One point in the connection lifecycle.</summary>
public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Switching,
    Reconnecting,
    /// <summary>
    /// Entered while returning to the prior server after a failed switch.
    /// </summary>
    RestoringPrevious,
    Failed,
}
