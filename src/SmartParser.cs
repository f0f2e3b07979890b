using System.Text;

namespace RXQXRemote;

/// <summary>Art einer Ausgabezeile des Displays.</summary>
public enum SmartEventKind
{
    /// <summary>Der „&gt;“-Prompt: das Display ist bereit für den nächsten Befehl.</summary>
    Prompt,

    /// <summary>Antwort auf eine get-Abfrage.</summary>
    Value,

    /// <summary>Unverlangtes Statusupdate (Wertzeile mit „#“-Präfix).</summary>
    Unsolicited,

    /// <summary>Echo, Banner oder Fehlertext.</summary>
    Text,
}

/// <summary>Eine geparste Ausgabezeile.</summary>
public readonly record struct SmartEvent(SmartEventKind Kind, string Name = "", string Value = "")
{
    public static SmartEvent Prompt => new(SmartEventKind.Prompt);
}

/// <summary>
/// Zerlegt den Bytestrom des Displays in Zeilen und den Prompt.
/// Der Prompt „&gt;“ kommt ohne Zeilenumbruch.
/// </summary>
public sealed class SmartParser
{
    /// <summary>
    /// Holds the unfinished line across Feed calls, because a reply can arrive split over several
    /// reads.
    /// </summary>
    private readonly StringBuilder pending = new();

    /// <summary>Nimmt empfangene Bytes entgegen und liefert fertige Zeilen.</summary>
    public List<SmartEvent> Feed(ReadOnlySpan<byte> bytes)
    {
        var events = new List<SmartEvent>();
        foreach (var b in bytes)
        {
            // With CR LF, the LF flushes an empty buffer, and FlushLine drops empty lines. So each
            // line is reported once.
            if (b is 0x0D or 0x0A)          // CR oder LF schließen die Zeile
            {
                FlushLine(events);
                continue;
            }
            // Der Prompt kommt ohne Zeilenumbruch und zählt nur am Zeilenanfang.
            if (b == '>' && pending.ToString().Trim().Length == 0)
            {
                // Any whitespace buffered before the prompt is discarded. A '>' in the middle of a
                // line stays ordinary text.
                pending.Clear();
                events.Add(SmartEvent.Prompt);
                continue;
            }
            // Other control bytes are dropped. Bytes 0x80 and above are cast directly to char
            // rather than decoded as UTF-8.
            if (b >= 0x20 || b == 0x09)     // druckbare Zeichen und Tab
                pending.Append((char)b);
        }
        return events;
    }

    private void FlushLine(List<SmartEvent> events)
    {
        var line = pending.ToString().Trim();
        pending.Clear();
        if (line.Length > 0)
            events.Add(ParseLine(line));
    }

    /// <summary>Zerlegt eine Zeile; ein `#`-Präfix kennzeichnet unverlangte Wertzeilen.</summary>
    public static SmartEvent ParseLine(string line)
    {
        var text = line;
        var unsolicited = text.StartsWith('#');
        // The '#' is removed before parsing, so unsolicited lines yield the same name and value as
        // normal replies.
        if (unsolicited) text = text[1..];

        // Eine Wertzeile ist `parameter=wert`. Enthält der Teil vor dem „=“
        // ein Leerzeichen, ist die Zeile Text.
        var eq = text.IndexOf('=');
        if (eq >= 0)
        {
            var name = text[..eq].Trim().ToLowerInvariant();
            var value = text[(eq + 1)..].Trim();
            // For example, "Volume = 40" becomes the name "volume" with value "40". "error: bad =
            // x" has a space in the name part, so it stays Text. Text events keep the full line,
            // including any '#'.
            if (name.Length > 0 && !name.Contains(' '))
                return new(unsolicited ? SmartEventKind.Unsolicited : SmartEventKind.Value, name, value);
        }
        return new(SmartEventKind.Text, Value: line);
    }
}
