namespace RXQXRemote;

/// <summary>
/// Die serielle Leitung ist weggefallen; die Verbindung ist damit verloren.
/// </summary>
public sealed class PortLostException(string message, Exception? inner = null)
    : Exception(message, inner);
