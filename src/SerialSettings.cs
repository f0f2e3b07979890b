/*
 * Immutable record of serial line parameters whose property initializers define the defaults, so
 * SmartDefault, created with new(), carries exactly those values. Summary, IsSmartLine and
 * LineEndingBytes are computed from the current values on each read. The static label methods and
 * option arrays turn enum and numeric values into display text and choices.
 */
namespace RXQXRemote;

/// <summary>Verbindungseinstellungen.</summary>
public sealed record SerialSettings
{
    public int BaudRate { get; init; } = 19200;

    public int DataBits { get; init; } = 8;

    public Parity Parity { get; init; } = Parity.None;

    public StopBits StopBits { get; init; } = StopBits.One;

    public FlowControl FlowControl { get; init; } = FlowControl.None;

    public LineEnding LineEnding { get; init; } = LineEnding.Cr;

    /// <summary>Wartezeit auf eine Antwort in Sekunden.</summary>
    public double ResponseTimeout { get; init; } = 1.5;

    /// <summary>Pause zwischen zwei Befehlen in Sekunden.</summary>
    public double InterCommandDelay { get; init; } = 0.05;

    /// <summary>DTR-Leitung setzen.</summary>
    public bool AssertDtr { get; init; } = true;

    /// <summary>RTS-Leitung setzen.</summary>
    public bool AssertRts { get; init; } = true;

    /// <summary>Baud/Daten/Parität/Stopp in einer Zeile.</summary>
    public string Summary => $"{BaudRate} · {DataBits}{ParityLetter(Parity)}{(int)StopBits}";

    /// <summary>
    /// Compares only the six framing fields with SmartDefault, so a different response timeout,
    /// inter-command delay, DTR or RTS setting still counts as the default line.
    /// </summary>
    public bool IsSmartLine =>
        BaudRate == SmartDefault.BaudRate
        && DataBits == SmartDefault.DataBits
        && Parity == SmartDefault.Parity
        && StopBits == SmartDefault.StopBits
        && FlowControl == SmartDefault.FlowControl
        && LineEnding == SmartDefault.LineEnding;

    /// <summary>Zeilenende als Bytes.</summary>
    public byte[] LineEndingBytes => LineEnding switch
    {
        LineEnding.Cr => [0x0D],
        LineEnding.Lf => [0x0A],
        _ => [0x0D, 0x0A],
    };

    /// <summary>N/E/O für die Kurzdarstellung.</summary>
    public static string ParityLetter(Parity p) => p switch
    {
        Parity.Even => "E",
        Parity.Odd => "O",
        _ => "N",
    };

    /// <summary>
    /// Any parity other than Even or Odd is labelled "Keine", matching the N that ParityLetter
    /// gives it.
    /// </summary>
    public static string ParityLabel(Parity p) => p switch
    {
        Parity.Even => "Gerade (Even)",
        Parity.Odd => "Ungerade (Odd)",
        _ => "Keine",
    };

    public static string FlowLabel(FlowControl f) => f switch
    {
        FlowControl.RtsCts => "Hardware (RTS/CTS)",
        FlowControl.XonXoff => "Software (XON/XOFF)",
        _ => "Keine",
    };

    /// <summary>
    /// Every value other than Cr and Lf is labelled CR+LF, the same fallback that LineEndingBytes
    /// uses.
    /// </summary>
    public static string LineEndingLabel(LineEnding l) => l switch
    {
        LineEnding.Cr => "CR (\\r)",
        LineEnding.Lf => "LF (\\n)",
        _ => "CR+LF (\\r\\n)",
    };

    /// <summary>
    /// These are choices only; nothing in the record checks BaudRate or DataBits against these
    /// arrays.
    /// </summary>
    public static int[] BaudRates { get; } =
        [1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200, 230400];

    public static int[] DataBitsOptions { get; } = [5, 6, 7, 8];

    /// <summary>Standard: 19200 / 8 / N / 1 / aus / CR / DTR+RTS.</summary>
    public static SerialSettings SmartDefault { get; } = new();
}
