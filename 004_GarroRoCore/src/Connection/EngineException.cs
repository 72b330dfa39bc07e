namespace GarroRo.Core.Connection;

/// <summary>
/// Raised when a core (sing-box/Xray) fails to start or exits with an error.
/// Caught by <see cref="EngineConnectionManager"/> and reported as a
/// <c>ConnectionState.Failed</c> snapshot.
/// </summary>
public sealed class EngineException(string message, Exception? inner = null)
    : Exception(message, inner);
