namespace RXQXRemote;

/// <summary>Verbindung zum Software-Display: das Gegenstück, das ein Monitor auf der anderen Seite des Kabels ist.</summary>
public sealed class SimulatorTransport : ITransport
{
    public DisplaySimulator Simulator { get; }
    public event Action<byte[]>? DataReceived;

    /// <summary>Der Simulator läuft nicht weg.</summary>
    public event Action<string>? Closed { add { } remove { } }

    public string Name => Simulator.Loopback ? "Simulator (Brückenstecker)" : "Simulator (virtuelles SMART-Display)";

    public SimulatorTransport(DisplaySimulator simulator)
    {
        Simulator = simulator;
        // DataReceived is read at each call, so handlers added later still get simulator output.
        Simulator.Output += bytes => DataReceived?.Invoke(bytes);
    }

    /// <summary>
    /// Nothing to open, and serial settings have no effect on the simulator.
    /// </summary>
    public void Open() { }

    public void Apply(SerialSettings settings) { }

    public void Write(byte[] bytes)
    {
        Simulator.Receive(bytes);
    }

    public void Dispose()
    {
        Simulator.Stop();
    }
}
