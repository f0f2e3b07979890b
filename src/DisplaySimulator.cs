using System.Text;

namespace RXQXRemote;

/// <summary>Virtuelle Anzeige: antwortet auf dem seriellen Protokoll und
/// simuliert Async-Mitteilungen. Im Loopback-Modus spiegelt sie das Empfangene
/// unveraendert zurueck.</summary>
public sealed class DisplaySimulator
{
    public DisplaySeries Series { get; }
    public bool Loopback { get; }    // simulierter Brueckenadapter: spiegelt das Empfangene
    public Dictionary<string, string> State { get; }

    public event Action<byte[]>? Output;       // vom Port aus gesehen: die Anzeige spricht
    private readonly object gate = new();
    private readonly StringBuilder line = new();
    private bool stopped;
    private Task sending = Task.CompletedTask;   // zuletzt eingereihte Ausgabe, nur unter gate gesetzt

    public DisplaySimulator(DisplaySeries series = DisplaySeries.QX, bool loopback = false)
    {
        Series = series;
        Loopback = loopback;
        State = new Dictionary<string, string>
        {
            ["powerstate"]   = "on",
            ["input"]        = "hdmi1",
            ["volume"]       = "30",
            ["mute"]         = "off",
            ["micmute"]      = "off",
            ["brightness"]   = "80",
            ["videofreeze"]  = "off",
            ["screenshade"]  = "off",
            ["statereporting"] = "off",
            ["modelnum"]     = series == DisplaySeries.QX ? "SBID-QX286" : "SBID-RX086",
            ["serialnum"]    = "SIM0000001",
            ["partnum"]      = "1033157 REV A",
            ["fwversion"]    = "1.07.0021",
        };
    }

    public void Stop() { lock (gate) { stopped = true; } }

    /// <summary>Eine Aenderung, die nicht ueber das Kabel kam (Fernbedienung an der
    /// Anzeige): nur mit statereporting gemeldet.</summary>
    public void SimulateLocalChange(string name, string value)
    {
        lock (gate)
        {
            State[name] = value;
            // Changes made at the display only reach the cable while statereporting is on, and
            // carry no prompt.
            if (State["statereporting"] == "on") Send($"\r\n#{name}={value}\r\n");
        }
    }

    /// <summary>Daten vom Rechner an die Anzeige.</summary>
    public void Receive(byte[] bytes)
    {
        lock (gate)
        {
            if (stopped) return;
            // Loopback echoes every byte, terminators included, copied so the caller can reuse its
            // buffer before the delayed send runs.
            if (Loopback) { Emit(bytes.ToArray()); return; }
            foreach (var b in bytes)
            {
                // CR and LF each end a command, so a CRLF pair also hands an empty line to Handle,
                // which answers with a bare prompt. Other control bytes below 0x20 are dropped.
                if (b is (byte)'\r' or (byte)'\n') { Handle(line.ToString().Trim()); line.Clear(); }
                else if (b >= 0x20) line.Append((char)b);
            }
        }
    }

    private void Handle(string raw)
    {
        // Only one pass of replacing double spaces runs, so three spaces still leave two; the get
        // and set branches trim or strip the rest.
        string cmd = raw.ToLowerInvariant().Replace("  ", " ");
        if (cmd.Length == 0) { Send("\r\n>"); return; }

        if (cmd.StartsWith("get "))
        {
            string name = cmd[4..].Trim();
            if (name == "help") { Send("\r\nget/set powerstate input volume mute brightness ...\r\n>"); return; }
            if (State.TryGetValue(name, out var v)) Send($"\r\n{name}={v}\r\n>");
            else Send("\r\ninvalid cmd\r\n>");
            return;
        }
        if (cmd.StartsWith("set "))
        {
            string rest = cmd[4..].Replace(" ", "");
            // The first '=', '+' or '-' splits name from value, so "set volume-5" lowers by five
            // and "set volume=-5" fails to parse and answers invalid val.
            int cut = rest.IndexOfAny(new[] { '=', '+', '-' });
            if (cut < 0) { Send("\r\ninvalid cmd\r\n>"); return; }
            string name = rest[..cut];
            char op = rest[cut];
            string val = rest[(cut + 1)..];
            // The identity fields can be read with get but never changed with set.
            if (!State.ContainsKey(name) || name is "modelnum" or "serialnum" or "partnum" or "fwversion")
            { Send("\r\ninvalid cmd\r\n>"); return; }
            string newValue = val;
            if (name is "volume" or "brightness")
            {
                // A stored value that is not a number counts as zero for relative changes.
                int cur = int.TryParse(State[name], out var c) ? c : 0;
                if (!int.TryParse(val, out var d)) { Send("\r\ninvalid val\r\n>"); return; }
                int result = op switch { '-' => cur - d, '+' => cur + d, _ => d };
                // Results are clamped, e.g. volume 30 with "+90" becomes 100, and "-40" becomes 0.
                newValue = Math.Clamp(result, 0, 100).ToString();
            }
            // Power states are checked after any arithmetic, against the raw names the series
            // allows.
            if (name == "powerstate" &&
                !DisplaySeriesInfo.SettablePowerStates(Series).Select(PowerStateInfo.Raw).Contains(newValue))
            { Send("\r\ninvalid val\r\n>"); return; }
            State[name] = newValue;
            Send($"\r\n{name}={newValue}\r\n>");
            return;
        }
        Send("\r\ninvalid cmd\r\n>");
    }

    private void Send(string text) => Emit(Encoding.ASCII.GetBytes(text));
    /// <summary>
    /// Each reply goes out after a short delay on the thread pool, so Output fires outside the lock
    /// and off the caller's thread; each waits for the one before, so replies keep their order as
    /// on a serial line.
    /// </summary>
    private void Emit(byte[] bytes) => sending = sending.ContinueWith(async _ => { await Task.Delay(2);
        // A Stop between queuing and sending suppresses the reply.
        lock (gate) { if (stopped) return; } Output?.Invoke(bytes); }, TaskScheduler.Default).Unwrap();
}
