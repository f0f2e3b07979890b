/*
 * Holds the plain data types behind the log and the loopback probe. A log entry renders its bytes
 * as hex, a millisecond timestamp, a printable form and a direction symbol. The probe runs through
 * Packet, which builds a numbered test packet; Compare, which classifies what came back against
 * what was sent; Record, which tallies the result and the latency range; and Text, which turns a
 * result into a message. Port records carry what the UI shows for each port.
 */
using System.Text;

namespace RXQXRemote;

/// <summary>Ein Eintrag des Protokolls – fremde Mitteilungen (Async,
/// Fehler, Ankommendes) sind hier sichtbar.</summary>
public sealed record LogEntry(DateTime Date, LogKind Kind, string Text, byte[] Bytes)
{
    /// <summary>
    /// Two uppercase hex digits per byte, space separated: CR LF gives "0D 0A".
    /// </summary>
    public string Hex => string.Join(" ", Bytes.Select(b => b.ToString("X2")));
    public string Time => Date.ToString("HH:mm:ss.fff");

    /// <summary>Control-Zeichen gefahrlos darstellen: CR und LF bekommen eigene
    /// Symbole, damit eine Zeile nie wie zwei aussieht.</summary>
    public static string Visible(IEnumerable<byte> bytes)
    {
        var sb = new StringBuilder();
        // Each byte yields exactly one character: printable ASCII as itself, CR and LF as control
        // pictures, everything else, including tab and bytes above 0x7E, as a middle dot.
        foreach (var b in bytes)
            sb.Append(b switch
            {
                >= 0x20 and <= 0x7E => ((char)b).ToString(),
                (byte)'\r' => "␍",
                (byte)'\n' => "␊",
                _ => "·",
            });
        return sb.ToString();
    }

    /// <summary>
    /// Any kind other than the four listed shows the warning sign.
    /// </summary>
    public string Prefix => Kind switch
    {
        LogKind.Tx => "→",
        LogKind.Rx => "←",
        LogKind.Async => "⚡",
        LogKind.Info => "ℹ",
        _ => "⚠",
    };
}

/// <summary>Ergebnis eines zurueckgespiegelten Loopback-Pakets.</summary>
public enum LoopbackResultKind { Ok, Lost, Incomplete, Extra, Corrupt }

public readonly record struct LoopbackResult(LoopbackResultKind Kind, int At = 0)
{
    /// <summary>
    /// At is zero-based, so it is printed plus one: At 4 reads "Byte 5". Extra falls to the last
    /// arm.
    /// </summary>
    public string Text(int expected, int got) => Kind switch
    {
        LoopbackResultKind.Ok => "in Ordnung",
        LoopbackResultKind.Lost => "nichts zurück – Brücke/Kabel/Adapter prüfen",
        LoopbackResultKind.Incomplete => $"nur {got} von {expected} Bytes zurück",
        LoopbackResultKind.Corrupt => $"Byte {At + 1} verfälscht – Baudrate/Parität/Masse prüfen",
        _ => $"{got} statt {expected} Bytes zurück",
    };
}

/// <summary>Statistik der Loopback-Probe: in Ordnung, fehlerhaft, verloren.</summary>
public sealed class LoopbackStats
{
    public int Sent { get; private set; }
    public int Ok { get; private set; }
    public int Lost { get; private set; }
    public int Faulty { get; private set; }
    /// <summary>
    /// Record never touches the byte counters, which is why they have public setters.
    /// </summary>
    public int BytesSent { get; set; }
    public int BytesReceived { get; set; }
    public double? LastLatency { get; private set; }
    public double? MinLatency { get; private set; }
    public double? MaxLatency { get; private set; }
    public LoopbackResult? LastResult { get; private set; }

    /// <summary>
    /// Zero before the first packet avoids dividing by zero; 3 of 4 in order gives 0.75.
    /// </summary>
    public double SuccessRate => Sent == 0 ? 0 : (double)Ok / Sent;

    public string Summary => $"{Sent} Pakete, {Ok} in Ordnung, {Faulty} fehlerhaft, {Lost} verloren";

    /// <summary>
    /// Only Ok results update latency; the first one seeds both Min and Max through the null
    /// fallback.
    /// </summary>
    public void Record(LoopbackResult r, double latency)
    {
        Sent++;
        LastResult = r;
        switch (r.Kind)
        {
            case LoopbackResultKind.Ok:
                Ok++;
                LastLatency = latency;
                MinLatency = Math.Min(MinLatency ?? latency, latency);
                MaxLatency = Math.Max(MaxLatency ?? latency, latency);
                break;
            case LoopbackResultKind.Lost: Lost++; break;
            // Covers Incomplete, Extra and Corrupt.
            default: Faulty++; break;
        }
    }

    /// <summary>Nummer rein zum Wiedererkennen – die Pruefung vergleicht alle
    /// Bytes, nicht nur die Nummer.</summary>
    public static byte[] Packet(int index, int size)
    {
        // The number wraps at 10000 and pads to four digits, so 12345 gives "<2345>"; for
        // non-negative indexes the head is always six bytes.
        byte[] head = Encoding.ASCII.GetBytes($"<{index % 10000:D4}>");
        byte[] alphabet = Encoding.ASCII.GetBytes("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789");
        // Filler is the size minus head and CR LF; below 8 there is none and the packet exceeds
        // size. Index 1, size 16 gives "<0001>BCDEFGHI" plus CR LF.
        int filler = Math.Max(0, size - head.Length - 2);
        var body = Enumerable.Range(0, filler).Select(i => alphabet[(i + index) % alphabet.Length]);
        return head.Concat(body).Concat(new byte[] { (byte)'\r', (byte)'\n' }).ToArray();
    }

    public static LoopbackResult Compare(byte[] sent, IReadOnlyList<byte> received)
    {
        // A mismatch in the shared prefix counts as Corrupt even when lengths also differ; only a
        // clean prefix is judged by length, so 10 matching of 16 bytes is Incomplete.
        if (received.Count == 0) return new(LoopbackResultKind.Lost);
        for (int i = 0; i < Math.Min(sent.Length, received.Count); i++)
            if (sent[i] != received[i]) return new(LoopbackResultKind.Corrupt, i);
        if (received.Count < sent.Length) return new(LoopbackResultKind.Incomplete);
        if (received.Count > sent.Length) return new(LoopbackResultKind.Extra);
        return new(LoopbackResultKind.Ok);
    }
}

/// <summary>Ein serieller Port der Umgebung oder der Simulator.</summary>
public sealed record SerialPortInfo(
    string Path, string Name, string Detail,
    bool IsSimulator = false, bool IsUsbAdapter = false)
{
    /// <summary>
    /// The simulator shows only its name; real ports show path and name.
    /// </summary>
    public string Display => IsSimulator ? Name : $"{Path} – {Name}";
}

/// <summary>Ein USB-Seriell-Chip ohne gebundenen Treiber.</summary>
public sealed record UnboundAdapter(string Name, string Chip, string Explanation);
