namespace RXQXRemote;

/// <summary>
/// Keeps port discovery behind an interface, so callers don't depend on how ports are found.
/// </summary>
public interface IPortScanner
{
    IReadOnlyList<SerialPortInfo> Scan();

    /// <summary>Adapter, die Windows kennt, auf denen aber nichts läuft (nicht angesteckt / Kabel ohne Gegenstelle).</summary>
    IReadOnlyList<UnboundAdapter> UnboundAdapters();
}
