namespace RXQXRemote;

/// <summary>Roher Kanal zum RXQX-Gerät: ein COM-Port oder die Software-Simulation – der Rest der App merkt den Unterschied nicht.</summary>
public interface ITransport : IDisposable
{
    /// <summary>
    /// SerialTransport raises this on the port's background thread, not the caller's.
    /// </summary>
    event Action<byte[]> DataReceived;

    /// <summary>Die Verbindung ist weggebrochen (USB gezogen, Port verschwunden) – anders als von uns getrennt. Erzeugt nicht jeder Anschluss (Simulator: nie).</summary>
    event Action<string> Closed;

    string Name { get; }
    void Open();
    void Apply(SerialSettings settings);
    /// <summary>
    /// SerialTransport throws IOException when the send hangs and PortLostException when the port
    /// is gone.
    /// </summary>
    void Write(byte[] bytes);
}
