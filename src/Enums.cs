namespace RXQXRemote;

/// <summary>
/// None comes first, so a default Parity is no parity.
/// </summary>
public enum Parity { None, Even, Odd }

/// <summary>
/// The values equal the number of stop bits; Configure treats anything but Two as one.
/// </summary>
public enum StopBits { One = 1, Two = 2 }

/// <summary>
/// None comes first, so a default FlowControl means no handshake.
/// </summary>
public enum FlowControl { None, RtsCts, XonXoff }

public enum DisplaySeries
{
    QX,
    RX,
}

public enum LineEnding { Cr, Lf, CrLf }

/// <summary>Geprüfte Muster des Loopback-Selbsttests (Sender und Prüfer bauen dieselbe Folge).</summary>
public enum TestPattern
{
    CounterLine,    // RXQX0001…, durchnummeriert – so findet der Prüfer verlorene Zeilen
    Alphabet,       // ABCDE… abcde… 01234 …, zeilenweise rollierend
    QuickFox,
    UPattern,       // der klassische RXRX-"u"-Test
    ByteRamp,       // 0x00…0xFF – deckt jedes Byte (und damit Stufe 234 "Send all 0–255") ab
    CustomText,
    CustomHex,
}

public enum LoopbackResultKind
{
    Ok,
    Lost,       // fehlende Zeilen – direkt in der Übertragung
    Incomplete, // Send received-Nachweis: das Gerät hat weniger bestätigt
    Corrupt,    // Zeile kommt durcheinander/vermischt zurück
    Extra,      // mehr zurück als gesendet – das sollte die Brücke nicht können
}

/// <summary>Herkunft einer Prompt-Meldung – bestimmt Stil und Nachlesen zweifelhafter Werte.</summary>
public enum SmartEventKind
{
    Prompt, // @PROMPT:"…"
    Value,  // @PROMPT:Wert (z.B. @PROMPT:ID1=320)
    Async,  // @ASYNC:Meldung
    Text,   // reklamierter Rohtext – kein Trennzeichen, lässt sich nicht lesen
}

/// <summary>
/// Disconnected comes first, so a default ConnectionState means no connection.
/// </summary>
public enum ConnectionState { Disconnected, Connecting, Connected, Waiting, Failed }

public enum PowerState
{
    On,
    Ready,
    Standby,
    Powersave,
    Off,
    UpdateOn,
    UpdateReady,
}

public enum LogKind
{
    Tx,
    Rx,
    Info,
    Error,
    Async,
}
