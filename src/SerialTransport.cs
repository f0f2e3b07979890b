/*
 * Wraps a System.IO.Ports SerialPort as an ITransport. The constructor sets the framing and hooks
 * the receive handler. Open opens the port, drives DTR/RTS and drops stale input, and Apply can
 * reconfigure the port later. Port failures surface as IOException, PortLostException or the
 * Closed event rather than as raw exceptions.
 */
namespace RXQXRemote;

using System.IO.Ports;

/// <summary>Echter COM-/USB-Port. Empfangen kommt aus dem DataReceived-Event (Port-Hintergrundthread).</summary>
public sealed class SerialTransport : ITransport
{
    private readonly SerialPort port;
    /// <summary>
    /// Kept alongside the port because ApplyLines reads the DTR/RTS flags from it, and the framing
    /// properties do not carry them.
    /// </summary>
    private SerialSettings settings;
    public event Action<byte[]>? DataReceived;

    /// <summary>Port-Handle tot (USB gezogen, Treiber weg). Eine Meldung, dann Ruhe – der Nutzer räumt auf.</summary>
    public event Action<string>? Closed;

    public string Name => port.PortName;

    public SerialTransport(string portName, SerialSettings settings)
    {
        this.settings = settings;
        port = new SerialPort(portName)
        {
            ReadTimeout = 500,           // der Lesethread kann so anhalten, statt hart abzubrechen
            WriteTimeout = 2_000,
            ReadBufferSize = 64 * 1024,
        };
        // Framing is set before opening, so Open starts with the chosen settings. OnData then runs
        // on the port's background thread.
        Configure(settings);
        port.DataReceived += OnData;
    }

    public void Open()
    {
        try
        {
            port.Open();
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new IOException($"{port.PortName} ist belegt – ein anderes Programm (PuTTY, Treiber-Tool, Parallels) hat den Port offen.", ex);
        }
        catch (FileNotFoundException ex)
        {
            throw new IOException($"{port.PortName} gibt es nicht (mehr) – Wandler angesteckt?", ex);
        }
        // Line states are set only after the port is open. Discarding the input afterwards drops
        // bytes that arrived before that point.
        ApplyLines();
        port.DiscardInBuffer();
    }

    public void Apply(SerialSettings s)
    {
        settings = s;
        // While closed, only the framing properties are set. ApplyLines then runs at the next
        // Open.
        if (!port.IsOpen)
        {
            Configure(s);
            return;
        }
        try
        {
            Configure(s);
            ApplyLines();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        {
            // Windows nimmt nicht jede Einstellung zur Laufzeit.
        }
    }

    private void Configure(SerialSettings s)
    {
        port.BaudRate = s.BaudRate;
        port.DataBits = s.DataBits;
        port.Parity = s.Parity switch { Parity.Even => System.IO.Ports.Parity.Even, Parity.Odd => System.IO.Ports.Parity.Odd, _ => System.IO.Ports.Parity.None };
        port.StopBits = s.StopBits == StopBits.Two ? System.IO.Ports.StopBits.Two : System.IO.Ports.StopBits.One;
        port.Handshake = s.FlowControl switch { FlowControl.RtsCts => Handshake.RequestToSend, FlowControl.XonXoff => Handshake.XOnXOff, _ => Handshake.None };
    }

    private void ApplyLines()
    {
        port.DtrEnable = settings.AssertDtr;
        // With RTS/CTS handshaking the port drives RTS itself, and SerialPort rejects manual
        // RtsEnable changes in that mode. AssertRts therefore applies only to the other
        // flow-control modes.
        if (settings.FlowControl != FlowControl.RtsCts) port.RtsEnable = settings.AssertRts;
    }

    public void Write(byte[] bytes)
    {
        try
        {
            port.Write(bytes, 0, bytes.Length);
        }
        catch (TimeoutException)
        {
            throw new IOException("Senden hängt – bei RTS/CTS fehlt vermutlich CTS (Brücke 7↔8 oder Gegenstelle).");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Port tot (USB gezogen, Treiber weg) – die ViewModel-Schicht meldet das, statt zu schweigen.
            throw new PortLostException(ex.Message, ex);
        }
    }

    private void OnData(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            // Reads only what is already buffered, so one event never waits. For example, 5
            // waiting bytes give a 5-byte array.
            int n = port.BytesToRead;
            if (n <= 0) return;
            var buf = new byte[n];
            int read = port.Read(buf, 0, n);
            // If Read returns fewer bytes than announced, only the filled prefix is passed on. For
            // example, read 3 of n 5 sends buf[..3].
            if (read > 0) DataReceived?.Invoke(read == n ? buf : buf[..read]);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Port beim Lesen verschwunden (USB gezogen): melden, dann still – die Verbindung ist tot.
            Closed?.Invoke(ex.Message);
        }
        catch (TimeoutException)
        {
        }
    }

    public void Dispose()
    {
        // Unhooks first so no handler call arrives while closing. Close errors are swallowed so
        // port.Dispose still runs.
        port.DataReceived -= OnData;
        try
        {
            if (port.IsOpen) port.Close();
        }
        catch
        {
        }
        port.Dispose();
    }
}
