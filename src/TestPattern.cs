/*
 * Turns each test pattern into the bytes to send over the line, alongside a German label and hint
 * for it. Bytes picks the line ending from the settings and builds the payload for each pattern.
 * For custom hex input it relies on ParseHex and sends a null result as an empty array.
 */
using System.Globalization;
using System.Text;

namespace RXQXRemote;

/// <summary>Testmuster zum Prüfen einer Leitung.</summary>
public enum TestPattern
{
    CounterLine,
    Alphabet,
    QuickFox,
    UPattern,
    ByteRamp,
    CustomText,
    /// <summary>
    /// Label, Hint and Bytes handle this member in their fallback arm, so any value not matched
    /// explicitly is treated as custom hex.
    /// </summary>
    CustomHex,
}

/// <summary>Die Testmuster und ihre Sendedaten.</summary>
public static class TestPatterns
{
    public static string Label(TestPattern p) => p switch
    {
        TestPattern.CounterLine => "Zählerzeile",
        TestPattern.Alphabet => "Alle druckbaren Zeichen",
        TestPattern.QuickFox => "Pangramm-Satz",
        TestPattern.UPattern => "„UUUU…“ (0x55)",
        TestPattern.ByteRamp => "Byte-Rampe 0x00–0xFF",
        TestPattern.CustomText => "Eigener Text",
        _ => "Eigene Hex-Bytes",
    };

    public static string Hint(TestPattern p) => p switch
    {
        TestPattern.CounterLine => "„RX-QX-Remote Test #0001 | 19200 8N1 | 14:03:22“ – zeigt fehlende Zeilen sofort.",
        TestPattern.Alphabet => "0x20 bis 0x7E: Leerzeichen, Ziffern, A–Z, a–z, Sonderzeichen.",
        TestPattern.QuickFox => "„The quick brown fox jumps over the lazy dog 0123456789“.",
        TestPattern.UPattern => "0x55 = 01010101 – mit dem Oszilloskop lässt sich daran die Baudrate messen.",
        TestPattern.ByteRamp => "Alle 256 Werte; in PuTTY als Sonderzeichen sichtbar, besser mit Hex-Ansicht.",
        TestPattern.CustomText => "Wird so gesendet, wie eingegeben.",
        _ => "z. B. „48 61 6C 6C 6F 0D 0A“ oder „0x48,0x61“.",
    };

    /// <summary>Ein Muster als Sendedaten.</summary>
    /// <param name="index">Laufende Nummer für <see cref="TestPattern.CounterLine"/>.</param>
    public static byte[] Bytes(
        TestPattern p,
        int index,
        SerialSettings settings,
        string customText,
        string customHex,
        DateTime? date = null)
    {
        // A plain CR setting is widened to CR LF for test lines, while LF and CR+LF keep the
        // settings' bytes. The byte ramp and custom hex get no ending at all.
        var ending = settings.LineEnding == LineEnding.Cr
            ? new byte[] { 0x0D, 0x0A }        // bei CR: Testzeilen mit CR LF
            : settings.LineEndingBytes;

        // Index 7 gives "#0007", while 12345 stays "#12345" because D4 only pads. A null date uses
        // the current local time. Range(0x20, 0x5F) yields 95 bytes, 0x20 through 0x7E. Custom
        // text is encoded as UTF-8, so non-ASCII characters take several bytes.
        return p switch
        {
            TestPattern.CounterLine =>
                Encoding.ASCII.GetBytes(
                    $"RX-QX-Remote Test #{index:D4} | {settings.BaudRate} " +
                    $"{settings.DataBits}{SerialSettings.ParityLetter(settings.Parity)}{(int)settings.StopBits} | " +
                    $"{(date ?? DateTime.Now).ToString("HH:mm:ss", CultureInfo.InvariantCulture)}")
                .Concat(ending).ToArray(),

            TestPattern.Alphabet =>
                Enumerable.Range(0x20, 0x5F).Select(i => (byte)i).Concat(ending).ToArray(),

            TestPattern.QuickFox =>
                Encoding.ASCII.GetBytes("The quick brown fox jumps over the lazy dog 0123456789")
                    .Concat(ending).ToArray(),

            TestPattern.UPattern =>
                Enumerable.Repeat((byte)0x55, 64).Concat(ending).ToArray(),

            TestPattern.ByteRamp =>
                Enumerable.Range(0, 256).Select(i => (byte)i).ToArray(),

            TestPattern.CustomText =>
                Encoding.UTF8.GetBytes(customText).Concat(ending).ToArray(),

            // Eigene Hex-Bytes: kein automatisches Zeilenende.
            _ => ParseHex(customHex) ?? Array.Empty<byte>(),
        };
    }

    /// <summary>
    /// „48 61 6C“, „48,61,6C“, „0x48 0x61“ oder „486161“ – Groß-/Kleinschrift
    /// egal, ungerade Länge bekommt eine führende 0. Ungültig oder leer → <c>null</c>.
    /// </summary>
    public static byte[]? ParseHex(string text)
    {
        // Every "0x", in any case, becomes a separator, so "0x48,0x61" splits into "48" and "61".
        var parts = text.Replace("0x", " ", StringComparison.OrdinalIgnoreCase)
            .Split([' ', ',', ';', ':', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries);
        var bytes = new List<byte>();
        foreach (var part in parts)
        {
            // Padding is applied per token: "486" becomes 04 86, while "486161" has even length
            // and yields 48 61 61.
            var normalized = part.Length % 2 == 1 ? "0" + part : part;
            for (var i = 0; i < normalized.Length; i += 2)
            {
                // One invalid pair, such as "4G", discards all input and returns null.
                if (!byte.TryParse(normalized.AsSpan(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
                    return null;
                bytes.Add(b);
            }
        }
        // Input with no tokens, such as only spaces or commas, also returns null.
        return bytes.Count == 0 ? null : bytes.ToArray();
    }
}
