/*
 * Shared option sets for serial framing, flow control, line endings, connection and power status,
 * and log entry kinds. StopBits values equal their bit counts.
 */
namespace RXQXRemote;

public enum Parity { None, Even, Odd }

public enum StopBits { One = 1, Two = 2 }

public enum FlowControl { None, RtsCts, XonXoff }

public enum LineEnding { Cr, Lf, CrLf }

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
