namespace GarroRo.Core.Privileged;

/// <summary>
/// A command the service could not carry out, or no service to carry it. The message is shown to
/// the user.
/// </summary>
public sealed class PrivilegedServiceException(string message, Exception? inner = null)
    : Exception(message, inner);
