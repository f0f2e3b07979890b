/*
 * Drives a serial-attached display: it opens a serial or simulated transport, sends text commands
 * one at a time and waits for the device's prompt before sending the next, turns replies into
 * displayed state, and records every byte in a bounded log. Each Connect starts a numbered
 * session, and the transport's receive and close events come back through the supplied post
 * action; they are dropped once the session number has moved on. PumpAsync drains the command
 * queue through ExecuteAsync, which parks on a TaskCompletionSource that Receive completes on a
 * prompt or a timer completes on timeout, while PollAsync feeds periodic queries into the same
 * queue. Raw mode, test output and the loopback test bypass the queue and write bytes directly.
 * Every change is announced through one PropertyChanged with an empty property name, and
 * preference setters write the preferences file immediately.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;

namespace RXQXRemote;

/// <summary>
/// The brain: owns the transport, the SMART command queue and all state, and publishes one
/// <see cref="PropertyChanged"/> whenever something a screen shows has changed. Platform shells
/// only observe and call its methods.
///
/// State discipline:
///  * values read from the device are shown, never written back unless the user asked;
///  * a value explicitly set by the user wins over the next poll (`suppressPollUntil`);
///  * input/timeout problems change the UI state instead of disappearing into the log.
/// </summary>
public sealed class DisplayController : INotifyPropertyChanged
{
    /// <summary>
    /// Scheduler for callbacks: the startup connect and every transport DataReceived/Closed event
    /// are handed to it instead of running on the transport's own thread.
    /// </summary>
    private readonly Action<Action> post;
    private readonly IPortScanner scanner;
    /// <summary>
    /// File path used both by Preferences.Load in the constructor and by every SavePrefs call.
    /// </summary>
    private readonly string prefsPath;
    private readonly Preferences prefs;
    private SerialSettings settings;
    /// <summary>
    /// Non-null while a ScheduleReconnect loop runs; it doubles as the guard that stops a second
    /// loop from starting, and cancelling it ends the running loop at its next sleep.
    /// </summary>
    private CancellationTokenSource? reconnectCts;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string SelectedPath
    {
        get => selectedPath;
        // Null is stored as an empty string, so the Length == 0 checks in Connect and RefreshPorts
        // cover "nothing selected".
        set => Set(ref selectedPath, value ?? "");
    }
    private string selectedPath = "";

    public SerialPortInfo? SelectedPortInfo
    {
        // Recomputed from Ports on every read, so it is null whenever the stored path is not in
        // the latest scan.
        get => Ports.FirstOrDefault(p => p.Path == selectedPath);
        // Assigning null is ignored, so the selection cannot be cleared through this property.
        set { if (value is not null) { SelectedPath = value.Path; } }
    }

    /// <summary>Serial settings; changing them while connected re-applies them to the port.</summary>
    public SerialSettings Settings
    {
        get => settings;
        set
        {
            // Equal settings return early, skipping the disk write and the re-apply to an open
            // port.
            if (value == settings) { return; }
            settings = value;
            prefs.Serial = value;
            SavePrefs();
            // With no transport (disconnected) the settings are only stored; the next Connect
            // passes them to SerialTransport.
            transport?.Apply(value);
            Changed();
        }
    }

    public ConnectionState Connection { get; private set; } = ConnectionState.Disconnected;
    public string? FailureMessage { get; private set; }

    public bool IsConnected => Connection == ConnectionState.Connected;

    /// <summary>The serial ports shells offer (including the two simulators).</summary>
    public IReadOnlyList<SerialPortInfo> Ports { get; private set; } = Array.Empty<SerialPortInfo>();

    /// <summary>Adapters without a driver – plugged in, but Windows has no COM port for them.</summary>
    public IReadOnlyList<UnboundAdapter> UnboundAdapters { get; private set; } = Array.Empty<UnboundAdapter>();

    /// <summary>True while the device answers. False (while connected) shows as a note, not an
    /// error – a powered-off display simply does not reply.</summary>
    public bool DisplayResponding { get; private set; }
    public DateTime? LastReply { get; private set; }

    // MARK: - Adapter-kabel-Watcher (Verbindungsverlust)

    /// <summary>Times of recently aborted connections – "lose contact" shows at 2.</summary>
    public List<DateTime> Dropouts { get; } = new();
    /// <summary>
    /// Der Wandler kam zurück und wurde automatisch neu verbunden – sichtbar machen, bevor es
    /// untergeht.
    /// </summary>
    public int Reconnects { get; private set; }

    /// <summary>
    /// Evaluated against the clock at read time, e.g. dropouts 3 and 8 minutes ago give 2 and true;
    /// once the older one is more than 10 minutes old the count drops to 1 and the result turns
    /// false without any Changed call.
    /// </summary>
    public bool LooseContactSuspected => Dropouts.Count(d => d > DateTime.Now.AddMinutes(-10)) >= 2;

    public bool AutoReconnect
    {
        get => prefs.AutoReconnect;
        // Turning this off does not cancel a reconnect loop that is already running; it only
        // affects the next PortClosed.
        set { prefs.AutoReconnect = value; SavePrefs(); Changed(); }
    }

    /// <summary>
    /// The port the user wants connected. Remembered across a pulled cable (and across app starts,
    /// so a plugged-in adapter is picked up again).
    /// </summary>
    public string? WantedPath { get; private set; }

    // MARK: - Display state

    public DisplaySeries Series
    {
        get => prefs.Series;
        set { prefs.Series = value; SavePrefs(); Changed(); }
    }

    /// <summary>
    /// Stays null until a powerstate value has been parsed; SetPower does not set it
    /// optimistically, unlike the other setters.
    /// </summary>
    public PowerState? Power { get; private set; }
    public string? Input { get; private set; }
    public double Volume { get; private set; }
    public bool Mute { get; private set; }
    public bool MicMute { get; private set; }
    public double Brightness { get; private set; }
    public bool VideoFreeze { get; private set; }
    public bool ScreenShade { get; private set; }
    public bool StateReporting { get; private set; }

    public string ModelNumber { get; private set; } = "";
    public string SerialNumber { get; private set; } = "";
    public string PartNumber { get; private set; } = "";
    public string Firmware { get; private set; } = "";

    public bool PollingEnabled
    {
        get => prefs.PollingEnabled;
        set { prefs.PollingEnabled = value; SavePrefs(); Changed(); }
    }

    public double PollingInterval
    {
        get => prefs.PollingInterval;
        // Clamped to 1–60 seconds, e.g. 0.5 is stored as 1 and 90 as 60; PollAsync applies a 1 s
        // floor again when sleeping.
        set { prefs.PollingInterval = Math.Clamp(value, 1, 60); SavePrefs(); Changed(); }
    }

    // MARK: - Log

    public ObservableCollection<LogEntry> Log { get; } = new();

    public bool ShowHex
    {
        get => showHex;
        set => Set(ref showHex, value);
    }
    private bool showHex;

    public int TxCount { get; private set; }
    public int RxCount { get; private set; }
    public int Timeouts { get; private set; }

    // MARK: - Testausgabe (prompt raw bytes to a target)

    public TestPattern TestPattern
    {
        get => testPattern;
        set => Set(ref testPattern, value);
    }
    private TestPattern testPattern = TestPattern.Alphabet;

    public string TestCustomText
    {
        get => testCustomText;
        set => Set(ref testCustomText, value ?? "");
    }
    private string testCustomText = "Hallo PuTTY – RX-QX-Remote";

    public string TestCustomHex
    {
        get => testCustomHex;
        set => Set(ref testCustomHex, value ?? "");
    }
    private string testCustomHex = "48 61 6C 6C 6F 0D 0A";

    public bool TestRepeat
    {
        get => testRepeat;
        set => Set(ref testRepeat, value);
    }
    private bool testRepeat;

    public double TestInterval
    {
        get => testInterval;
        // Clamped to 0.1–10 seconds between test packets.
        set => Set(ref testInterval, Math.Clamp(value, 0.1, 10));
    }
    private double testInterval = 1;

    public bool TestRunning { get; private set; }
    public int TestSentCount { get; private set; }

    private CancellationTokenSource? testCts;

    // MARK: - Rohdaten-Modus (what appears here is what goes out, nothing else)

    public bool RawMode
    {
        get => rawMode;
        set
        {
            // Setting the same value does nothing, so no info line is logged twice.
            if (rawMode == value) { return; }
            rawMode = value;
            // Entering raw mode drops all queued commands and the in-flight one, then wakes the
            // pump so it is not left waiting for a prompt that raw traffic will never be parsed
            // for; leaving raw mode re-queries nothing.
            if (rawMode)
            {
                queue.Clear();
                current = null;
                ResumePromptWaiter();
            }
            AddInfo(rawMode
                ? "Rohdaten-Modus: Eingaben gehen ungefiltert hinaus, keine SMART-Abfragen"
                : "SMART-Modus: Befehle warten auf den Prompt „>“");
            Changed();
        }
    }
    private bool rawMode;

    // MARK: - Brückentest ("Device Not Attached" angreifen)

    /// <summary>
    /// Schickt ein eindeutiges Paket hinaus und prüft, dass genau diese Bytes zurückkommen.
    /// Bestehen = Sende- und Empfangsleitung sind am Display angeschlossen.
    /// </summary>
    public bool LoopbackRunning { get; private set; }
    /// <summary>
    /// Replaced with a fresh instance at the start of each loopback run, so statistics cover one
    /// run only.
    /// </summary>
    public LoopbackStats Loopback { get; private set; } = new();

    public int LoopbackPacketSize
    {
        get => loopbackPacketSize;
        // Clamped to 8–512 bytes per packet.
        set => Set(ref loopbackPacketSize, Math.Clamp(value, 8, 512));
    }
    private int loopbackPacketSize = 32;
    /// <summary>
    /// Not clamped here; StartLoopback applies a 0.02 s floor when sleeping.
    /// </summary>
    public double LoopbackInterval { get; set; } = 0.2;

    private CancellationTokenSource? loopbackCts;
    /// <summary>
    /// Filled by Receive while LoopbackRunning is true and cleared by LoopbackRound right before
    /// each packet is written.
    /// </summary>
    private readonly List<byte> loopbackReceived = new();

    // MARK: - Simulator

    public const string SimulatorID = "simulator://smart";
    public const string LoopbackSimulatorID = "simulator://loopback";

    /// <summary>
    /// The simulated display while a simulator is the selected port – lets the UI show how the
    /// sockets light up without a device on the desk.
    /// </summary>
    public DisplaySimulator? Simulator { get; private set; }

    // MARK: - Engine

    private ITransport? transport;
    /// <summary>
    /// Replaced on every Disconnect so a partly received line from an old session is not joined to
    /// the next session's bytes.
    /// </summary>
    private SmartParser parser = new();
    /// <summary>
    /// FIFO of commands for the pump; Enqueue may overwrite a pending set command in place instead
    /// of appending.
    /// </summary>
    private readonly List<SmartCommand> queue = new();
    private CancellationTokenSource? sessionCts;
    /// <summary>
    /// Bumped by Connect and Disconnect; event handlers capture the value at subscription and
    /// ignore callbacks once it differs.
    /// </summary>
    private int session;
    /// <summary>
    /// The command waiting for its prompt; null means nothing is in flight. ExecuteAsync reads a
    /// still-set value after its wait as a timeout.
    /// </summary>
    private SmartCommand? current;
    /// <summary>
    /// Only one waiter exists at a time; each WaitForPrompt replaces it, and ResumePromptWaiter
    /// completes and clears it.
    /// </summary>
    private TaskCompletionSource? promptWaiter;
    /// <summary>
    /// Lets a stale timeout timer see that its waiter has been superseded.
    /// </summary>
    private int waiterGeneration;
    /// <summary>
    /// MinValue means no suppression; UserAction pushes it 2 s into the future.
    /// </summary>
    private DateTime suppressPollUntil = DateTime.MinValue;

    public DisplayController(
        Action<Action> post,
        IPortScanner scanner,
        string prefsPath,
        bool autoConnectOnStart = true)
    {
        this.post = post;
        this.scanner = scanner;
        this.prefsPath = prefsPath;

        prefs = Preferences.Load(prefsPath);
        settings = prefs.Serial;
        // A remembered simulator is never restored as the selection, so a start never lands on a
        // simulator.
        if (prefs.LastPort is { } last && !last.StartsWith("simulator://"))
        {
            selectedPath = last;
        }

        // May overwrite the restored selection when that port is not in the scan, falling back to
        // the first USB adapter.
        RefreshPorts();

        if (autoConnectOnStart && AutoReconnect && prefs.LastPort is { } remembered &&
            !remembered.StartsWith("simulator://"))
        {
            // Set even when the port is absent, so a later UsbChanged can notice the adapter and
            // reconnect.
            WantedPath = remembered;
            if (Ports.Any(p => p.Path == remembered))
            {
                selectedPath = remembered;
                // Connect is handed to post instead of being called inline from the constructor.
                this.post(Connect);
            }
            else
            {
                // No reconnect loop is started here; UsbChanged starts one once the remembered
                // port shows up in a scan.
                Connection = ConnectionState.Waiting;
            }
        }
    }

    public Preferences Prefs => prefs;
    public void SavePrefs() => prefs.Save(prefsPath);

    public void RefreshPorts()
    {
        var list = new List<SerialPortInfo>();
        // If the injected scanner throws, the plain scanner's result is used instead.
        try { list.AddRange(scanner.Scan()); }
        catch { list.AddRange(new PlainPortScanner().Scan()); }
        // Both simulator entries are always appended after the hardware ports, so Ports is never
        // empty.
        list.Add(new SerialPortInfo(SimulatorID,
            "Simulator (virtuelles SMART-Display)",
            "Ohne Hardware – antwortet wie ein QX/RX", IsSimulator: true));
        list.Add(new SerialPortInfo(LoopbackSimulatorID,
            "Simulator (Brückenstecker)",
            "Ohne Hardware – schickt jedes Byte zurück wie Pin 2↔3", IsSimulator: true));
        Ports = list;

        // Adapter ohne Treiber sind keine Schnittstelle – aber als Hinweis anzeigen.
        try { UnboundAdapters = scanner.UnboundAdapters(); }
        catch { UnboundAdapters = Array.Empty<UnboundAdapter>(); }

        // Fallback order, e.g. scan [COM3 plain, COM5 USB] with a selection that vanished: COM5 is
        // chosen; with no USB adapter, COM3; with only simulators, "" and Connect then does
        // nothing.
        if (selectedPath.Length == 0 || Ports.All(p => p.Path != selectedPath))
        {
            selectedPath = Ports.FirstOrDefault(p => p.IsUsbAdapter)?.Path
                ?? Ports.FirstOrDefault(p => !p.IsSimulator)?.Path ?? "";
        }
        Changed();
    }

    public bool HasUsbAdapter => Ports.Any(p => p.IsUsbAdapter);

    // MARK: - Connection

    public void Connect() => Connect(automatic: false);

    /// <summary>
    /// automatic is true only from ScheduleReconnect; it keeps reconnectCts alive so the running
    /// loop is not cancelled by its own connect attempt.
    /// </summary>
    private void Connect(bool automatic)
    {
        // Nothing selected means nothing happens, not even a state change.
        if (selectedPath.Length == 0) { return; }
        // The silent variant tears down any old session but keeps WantedPath and the reconnect
        // loop.
        Disconnect(silent: true);
        if (!automatic)
        {
            reconnectCts?.Cancel();
            reconnectCts = null;
        }
        // Simulators are never wanted, so losing one never triggers auto-reconnect.
        WantedPath = selectedPath.StartsWith("simulator://") ? null : selectedPath;
        Connection = ConnectionState.Connecting;
        FailureMessage = null;
        Changed();

        try
        {
            ITransport made;
            if (selectedPath == SimulatorID || selectedPath == LoopbackSimulatorID)
            {
                // Switching to raw mode here also empties the queue before any SMART query could
                // be queued.
                var loop = selectedPath == LoopbackSimulatorID;
                // Der Brückenstecker antwortet nicht wie ein Display, er schickt jedes Byte zurück –
                // für SMART-Abfragen taugt das nicht, also direkt in den Rohdaten-Modus.
                if (loop) { RawMode = true; }
                Simulator = new DisplaySimulator(Series, loopback: loop);
                made = new SimulatorTransport(Simulator);
                AddInfo("Simulator gestartet: " + made.Name);
            }
            else
            {
                made = new SerialTransport(selectedPath, settings);
            }

            // The new session number is captured so handlers registered on an earlier transport
            // are ignored once this one starts.
            session++;
            var mySession = session;
            // Die Weiterleitung wird festgehalten und jedes Mal geprüft, ob sie noch zur
            // aktiven Sitzung gehört.
            made.DataReceived += bytes => post(() => { if (session == mySession) { Receive(bytes); } });
            made.Closed += reason => post(() => { if (session == mySession) { PortClosed(reason); } });

            // A failed Open disposes the half-built transport and rethrows to the outer catch; the
            // transport field stays null.
            try { made.Open(); }
            catch { made.Dispose(); throw; }

            // Assigned only after Open succeeded, so a non-null transport always means an open
            // session.
            transport = made;
            sessionCts = new CancellationTokenSource();
            // Only real ports are remembered; a simulator never becomes LastPort.
            Connection = ConnectionState.Connected;
            if (!selectedPath.StartsWith("simulator://"))
            {
                prefs.LastPort = selectedPath;
                SavePrefs();
            }
            AddInfo($"Verbunden mit {selectedPath} · {settings.Summary} · " +
                    $"Flusssteuerung {SerialSettings.FlowLabel(settings.FlowControl)}");

            // The pump is started without awaiting; it idles in WaitForPrompt until Enqueue wakes
            // it.
            _ = PumpAsync(sessionCts.Token);
            if (rawMode) { AddInfo("Rohdaten-Modus aktiv – keine Abfragen an das Display"); }
            // Ein leeres Zeilenende fordert den Prompt des Displays an.
            Enqueue(new SmartCommand(""));
            foreach (var query in SmartCommand.InfoQueries) { Enqueue(query); }
            foreach (var query in SmartCommand.StatusQueries) { Enqueue(query); }
            // The poll loop shares sessionCts with the pump, so one Cancel in Disconnect ends
            // both.
            _ = PollAsync(sessionCts.Token);
        }
        catch (Exception e)
        {
            // On failure the state becomes Failed with the exception text shown and logged.
            Simulator = null;
            Connection = ConnectionState.Failed;
            FailureMessage = e.Message;
            AddError(e.Message);
        }
        Changed();
    }

    /// <summary>
    /// Runs as async void; it does nothing if a loop is already active or nothing is wanted, and
    /// otherwise tries up to six times, the first after 0.4 s and the rest 0.8 s apart, about 4.4 s
    /// in total.
    /// </summary>
    private async void ScheduleReconnect()
    {
        if (reconnectCts is not null || WantedPath is not { } wanted) { return; }
        var cts = new CancellationTokenSource();
        reconnectCts = cts;
        for (var attempt = 1; attempt <= 6; attempt++)
        {
            // Ends early if cancelled by a manual Connect or Disconnect, or if WantedPath changed
            // meanwhile.
            if (!await Sleep(attempt == 1 ? 0.4 : 0.8, cts.Token) || WantedPath != wanted)
            {
                return;
            }
            RefreshPorts();
            if (Ports.Any(p => p.Path == wanted))
            {
                selectedPath = wanted;
                Connect(automatic: true);
                // Not connected here means Open threw and Connect set Failed; the state is reset
                // to Waiting so the next attempt still runs.
                if (IsConnected)
                {
                    reconnectCts = null;
                    Reconnects++;
                    AddInfo($"Wandler wieder da – automatisch neu verbunden (Versuch {attempt})");
                    Changed();
                    return;
                }
                Connection = ConnectionState.Waiting;
                Changed();
            }
        }
        // Cleared only if the field still holds this loop's source, so a newer loop is left alone.
        if (reconnectCts == cts) { reconnectCts = null; }
        // Der Wandler ist da, scheitert aber beim Öffnen: meist belegt ein anderes Programm den Port.
        if (Connection == ConnectionState.Waiting)
        {
            AddError("Wandler ist da, lässt sich aber nicht öffnen – belegt ein anderes Programm den Port?");
        }
    }

    /// <summary>The USB context changed from outside – re-check whether the watched port is back.</summary>
    public void UsbChanged()
    {
        RefreshPorts();
        // Connected but the wanted port vanished from the scan: handled exactly like a closed
        // port.
        if (IsConnected && WantedPath is { } wanted && Ports.All(p => p.Path != wanted))
        {
            PortClosed("Wandler vom USB getrennt");
            return;
        }
        // Waiting and the wanted port is back: start the retry loop, which is itself a no-op if
        // already running.
        if (Connection == ConnectionState.Waiting &&
            WantedPath is { } w && Ports.Any(p => p.Path == w))
        {
            ScheduleReconnect();
        }
    }

    public void Disconnect() => Disconnect(silent: false);

    private void Disconnect(bool silent)
    {
        // Test output and loopback write through the transport, so they are stopped before it is
        // disposed.
        StopTestOutput();
        StopLoopback();
        sessionCts?.Cancel();
        sessionCts = null;
        session++; // akzeptiert keine Nachzügler mehr von der alten Verbindung
        // Wakes a pump that is waiting for a prompt; its loop then sees the cancelled token and
        // exits.
        ResumePromptWaiter();
        queue.Clear();
        current = null;
        if (transport is not null && !silent) { AddInfo("Verbindung getrennt"); }
        transport?.Dispose();
        transport = null;
        Simulator = null;
        parser = new SmartParser();
        DisplayResponding = false;
        // Only a user disconnect forgets the wanted port and stops reconnecting.
        if (!silent)
        {
            WantedPath = null;
            reconnectCts?.Cancel();
            reconnectCts = null;
        }
        // A silent disconnect keeps Connecting or Waiting as set by the caller, e.g. PortClosed
        // sets Waiting right afterwards.
        if (!silent || Connection is ConnectionState.Connected or ConnectionState.Failed)
        {
            Connection = ConnectionState.Disconnected;
        }
        Changed();
    }

    private void PortClosed(string reason)
    {
        // Once the transport is gone a further close report is ignored, so one loss is counted
        // once.
        if (transport is null) { return; }
        Dropouts.Add(DateTime.Now);
        // Keeps at most the 50 most recent dropouts.
        if (Dropouts.Count > 50) { Dropouts.RemoveAt(0); }
        AddError("Verbindung zum Wandler abgerissen: " + (reason ?? "unbekannt"));
        Disconnect(silent: true);
        RefreshPorts();
        if (AutoReconnect && WantedPath is not null)
        {
            Connection = ConnectionState.Waiting;
            AddInfo("Warte auf den Wandler – verbindet sich selbst, sobald er wieder da ist");
            // If the port is still listed, retry now; otherwise stay Waiting until UsbChanged sees
            // it return.
            if (Ports.Any(p => p.Path == WantedPath))
            {
                ScheduleReconnect();
            }
        }
        else
        {
            Connection = ConnectionState.Failed;
            FailureMessage = "Schnittstelle getrennt";
        }
        Changed();
    }

    /// <summary>
    /// Sendefehler: weg ist weg und zählt als Abriss; alles andere (verstopfter Puffer,
    /// ausgefallene Flusssteuerung) ist ein meldbarer Fehler der laufenden Verbindung.
    /// </summary>
    private void HandleWriteError(Exception error)
    {
        // Only PortLostException tears the connection down; any other write error is just logged
        // and the session stays up.
        if (error is PortLostException) { PortClosed(error.Message); }
        else { AddError(error.Message); }
    }

    public void ResetDropouts()
    {
        Dropouts.Clear();
        Reconnects = 0;
        Changed();
    }

    // MARK: - Sending commands

    /// <summary>
    /// Queues a command. Set/step commands replace a pending one for the same parameter, so a
    /// dragged volume slider does not build up a long backlog.
    /// </summary>
    public void Enqueue(SmartCommand command)
    {
        // Commands are silently dropped while disconnected or in raw mode.
        if (!IsConnected || rawMode) { return; }
        // Example: queue [get volume, set volume 30] plus a new set volume 40 becomes [get volume,
        // set volume 40]; a get never matches because only entries with IsSet are replaced.
        var replaceable = command.IsSet && command.Parameter is { } p
            ? queue.FindLastIndex(q => q.IsSet && q.Parameter == p)
            : -1;
        if (replaceable >= 0) { queue[replaceable] = command; }
        else { queue.Add(command); }
        // Wartet die Pumpe gerade im Leerlauf, wecken – sonst hinge die erste Eingabe dort fest.
        ResumePromptWaiter(onlyIfIdle: true);
    }

    /// <summary>Eine freie SMART-Zeile senden (z. B. „get modelnum“).</summary>
    public void SendRaw(string text)
    {
        if (rawMode)
        {
            // In raw mode the text goes out untrimmed with the configured line ending and without
            // queuing.
            WriteDirect(Encoding.UTF8.GetBytes(text).Concat(settings.LineEndingBytes).ToArray(), text);
            return;
        }
        // In SMART mode surrounding whitespace is trimmed before queuing.
        Enqueue(new SmartCommand(text.Trim()));
    }

    /// <summary>Sendet Bytes unmittelbar – nur im Rohdaten-Modus, am Display vorbei.</summary>
    public void WriteDirect(byte[] bytes, string? label = null)
    {
        // Writes whenever a transport exists; the byte counter and log entry follow only a
        // successful write.
        if (transport is null)
        {
            AddError("Nicht verbunden.");
            return;
        }
        try
        {
            transport.Write(bytes);
            TxCount += bytes.Length;
            Append(new LogEntry(DateTime.Now, LogKind.Tx, label ?? LogEntry.Visible(bytes), bytes));
        }
        catch (Exception e)
        {
            HandleWriteError(e);
        }
    }

    public void SendHex(string text)
    {
        // A null result from ParseHex means the input was not valid hex; nothing is written then.
        if (TestPatterns.ParseHex(text) is not { } bytes)
        {
            AddError("Ungültige Hex-Eingabe: " + text);
            return;
        }
        WriteDirect(bytes);
    }

    // MARK: - Convenience wrappers matching the display's known values

    private static string OnOff(bool on) => on ? "on" : "off";

    /// <summary>
    /// Each user setter first suppresses poll results for 2 s, then updates the shown value, then
    /// queues the command.
    /// </summary>
    public void SetPower(PowerState s) { UserAction(); Enqueue(SmartCommand.Set("powerstate", PowerStateInfo.Raw(s))); }
    public void SetInput(string id) { UserAction(); Input = id; Enqueue(SmartCommand.Set("input", id)); Changed(); }
    /// <summary>
    /// Rounded before sending, e.g. 42.6 is shown as 43 and sent as "43".
    /// </summary>
    public void SetVolume(double v) { UserAction(); Volume = Math.Round(v); Enqueue(SmartCommand.Set("volume", ((int)Volume).ToString())); Changed(); }
    /// <summary>
    /// The local value is clamped to 0–100, e.g. 98 + 5 shows 100, while the device receives a step
    /// of 5 and reports its own result later.
    /// </summary>
    public void StepVolume(int d) { UserAction(); Volume = Math.Clamp(Volume + d, 0, 100); Enqueue(SmartCommand.Step("volume", d)); Changed(); }
    public void SetMute(bool on) { UserAction(); Mute = on; Enqueue(SmartCommand.Set("mute", OnOff(on))); Changed(); }
    public void SetMicMute(bool on) { UserAction(); MicMute = on; Enqueue(SmartCommand.Set("micmute", OnOff(on))); Changed(); }
    public void SetBrightness(double v) { UserAction(); Brightness = Math.Round(v); Enqueue(SmartCommand.Set("brightness", ((int)Brightness).ToString())); Changed(); }
    public void StepBrightness(int d) { UserAction(); Brightness = Math.Clamp(Brightness + d, 0, 100); Enqueue(SmartCommand.Step("brightness", d)); Changed(); }
    public void SetVideoFreeze(bool on) { UserAction(); VideoFreeze = on; Enqueue(SmartCommand.Set("videofreeze", OnOff(on))); Changed(); }
    public void SetScreenShade(bool on) { UserAction(); ScreenShade = on; Enqueue(SmartCommand.Set("screenshade", OnOff(on))); Changed(); }
    public void SetStateReporting(bool on) { UserAction(); StateReporting = on; Enqueue(SmartCommand.Set("statereporting", OnOff(on))); Changed(); }

    public void FactoryReset()
    {
        // The serial number is sent as the reset value, so an info query must have filled it
        // first.
        if (SerialNumber.Length == 0)
        {
            AddError("Werksreset braucht die Seriennummer – erst „Geräteinfo abfragen“.");
            return;
        }
        Enqueue(SmartCommand.Set("factoryreset", SerialNumber));
    }

    public void RequestHelp() => Enqueue(SmartCommand.Get("help"));

    public void RequestInfo()
    {
        foreach (var query in SmartCommand.InfoQueries) { Enqueue(query); }
    }

    public void RefreshAll()
    {
        foreach (var query in SmartCommand.InfoQueries) { Enqueue(query); }
        foreach (var query in SmartCommand.StatusQueries) { Enqueue(query); }
    }

    /// <summary>
    /// Marks the next 2 s as user time; Apply ignores polled volume and brightness until then.
    /// </summary>
    private void UserAction() => suppressPollUntil = DateTime.Now.AddSeconds(2);

    // MARK: - Command pump (one command in flight; the display answers in order)

    private async Task PumpAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (queue.Count == 0)
            {
                // Idle wait of up to an hour; Enqueue, Disconnect or raw mode wake it earlier, and
                // the loop simply re-checks the queue.
                await WaitForPrompt(timeout: 3600); // idle until something is queued
                continue;
            }
            // Strict FIFO, one command in flight at a time.
            var next = queue[0];
            queue.RemoveAt(0);
            await ExecuteAsync(next);
            if (settings.InterCommandDelay > 0)
            {
                // A cancelled delay returns false, which is ignored here; the loop condition then
                // stops the pump.
                await Sleep(settings.InterCommandDelay, ct);
            }
        }
    }

    private async Task ExecuteAsync(SmartCommand cmd)
    {
        if (transport is null) { return; }
        current = cmd;
        // The command text encoded as UTF-8 with the configured line ending appended; an empty
        // text sends only the line ending.
        var bytes = Encoding.UTF8.GetBytes(cmd.Text).Concat(settings.LineEndingBytes).ToArray();
        try
        {
            transport.Write(bytes);
            TxCount += bytes.Length;
            Append(new LogEntry(DateTime.Now, LogKind.Tx,
                cmd.Text.Length == 0 ? "(Zeilenende – Prompt anfordern)" : cmd.Text, bytes));
        }
        catch (Exception e)
        {
            // Cleared before error handling so the pump moves on instead of waiting for a prompt.
            current = null;
            HandleWriteError(e);
            return;
        }

        await WaitForPrompt(settings.ResponseTimeout);
        // Receive clears current when a prompt arrives; still set after the wait means the timeout
        // fired first.
        if (current is not null)
        {
            // Timeout – meist falsche Baudrate oder falsches Kabel.
            Timeouts++;
            AddError($"Keine Antwort auf „{(cmd.Text.Length == 0 ? "⏎" : cmd.Text)}“ nach " +
                     $"{settings.ResponseTimeout.ToString("0.##", De)} s – " +
                     $"Kabel (kein Nullmodem!), Baudrate, Raumsteuerung prüfen.");
            current = null;
            Changed();
        }
    }

    private Task WaitForPrompt(double timeout)
    {
        // Each call bumps the generation, e.g. the idle waiter is generation 5 with a 3600 s
        // timer; Enqueue wakes it and the next wait becomes 6, so when the generation-5 timer
        // fires it leaves waiter 6 alone.
        waiterGeneration++;
        var generation = waiterGeneration;
        // Continuations run asynchronously, so TrySetResult inside Receive returns before the pump
        // resumes and writes the next command.
        var waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        promptWaiter = waiter;
        // The timer is never cancelled; the generation check alone makes a late one harmless.
        _ = ResumeAfterTimeout();
        return waiter.Task;

        async Task ResumeAfterTimeout()
        {
            await Task.Delay(TimeSpan.FromSeconds(timeout));
            if (waiterGeneration == generation)
            {
                ResumePromptWaiter();
            }
        }
    }

    private void ResumePromptWaiter(bool onlyIfIdle = false)
    {
        if (onlyIfIdle && current is not null) { return; }
        var waiter = promptWaiter;
        // The field is cleared before completion, so a waiter created by the resumed continuation
        // is not wiped afterwards.
        promptWaiter = null;
        waiter?.TrySetResult();
    }

    private void Receive(byte[] bytes)
    {
        RxCount += bytes.Length;
        // Any received byte counts as the display responding, parsed or not.
        DisplayResponding = true;
        LastReply = DateTime.Now;
        Append(new LogEntry(DateTime.Now, LogKind.Rx, LogEntry.Visible(bytes), bytes));
        // Raw bytes are collected for the loopback comparison before any mode decision.
        if (LoopbackRunning) { loopbackReceived.AddRange(bytes); }

        // In raw mode bytes are only logged and counted, never parsed.
        if (rawMode)
        {
            Changed();
            return;
        }

        foreach (var ev in parser.Feed(bytes))
        {
            switch (ev.Kind)
            {
            case SmartEventKind.Prompt:
                // A prompt with nothing in flight, such as an idle one, is ignored.
                if (current is not null)
                {
                    current = null;
                    ResumePromptWaiter();
                }
                break;
            case SmartEventKind.Value:
                // A value counts as polled only while a get is in flight; values arriving during a
                // set are applied even in the suppression window.
                Apply(ev.Name!, ev.Value!, fromPoll: current is { IsSet: false });
                break;
            case SmartEventKind.Unsolicited:
                Append(new LogEntry(DateTime.Now, LogKind.Async,
                    "Am Gerät geändert: " + ev.Name + "=" + ev.Value,
                    Array.Empty<byte>()));
                // Changes reported unsolicited by the device are never suppressed.
                Apply(ev.Name!, ev.Value!, fromPoll: false);
                break;
            case SmartEventKind.Text:
                var lower = ev.Value!.ToLowerInvariant();
                // Free text containing invalid, error or unknown, in any case, is surfaced as an
                // error line.
                if (lower.Contains("invalid") || lower.Contains("error") || lower.Contains("unknown"))
                {
                    AddError("Display meldet: " + ev.Value);
                }
                break;
            default:
                break;
            }
        }
        // One Changed for the whole batch of parsed events.
        Changed();
    }

    private void Apply(string name, string value, bool fromPoll)
    {
        // Only volume and brightness are held back during the 2 s window; every other attribute
        // applies at once.
        if (fromPoll && DateTime.Now < suppressPollUntil &&
            name is "volume" or "brightness")
        {
            return; // user set this value just now – the device may still report the old one
        }
        // Lower-cased for comparisons, while the device info fields below keep the original text.
        var lower = value.ToLowerInvariant();
        switch (name)
        {
        case "powerstate": Power = PowerStateInfo.Parse(lower); break;
        case "input": Input = lower; break;
        // A non-numeric value fails the guard, falls to default and leaves Volume unchanged; the
        // same holds for brightness.
        case "volume" when double.TryParse(lower, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var volume): Volume = volume; break;
        case "brightness" when double.TryParse(lower, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var brightness): Brightness = brightness; break;
        // Any value other than "on" reads as off.
        case "mute": Mute = lower == "on"; break;
        case "micmute": MicMute = lower == "on"; break;
        case "videofreeze": VideoFreeze = lower == "on"; break;
        case "screenshade": ScreenShade = lower == "on"; break;
        case "statereporting": StateReporting = lower == "on"; break;
        case "modelnum":
            ModelNumber = value;
            // Reihe aus der Modellnummer ableiten.
            if (DisplaySeriesInfo.Detect(value) is { } detected && detected != Series)
            {
                // Goes through the Series setter, so the detected series is also saved to
                // preferences.
                Series = detected;
                AddInfo($"Reihe automatisch erkannt: SMART {detected}");
            }
            break;
        case "serialnum": SerialNumber = value; break;
        case "partnum": PartNumber = value; break;
        case "fwversion": Firmware = value; break;
        default: break;
        }
    }

    // MARK: - Polling

    private async Task PollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Sleeps first with a 1 s floor, so the queries queued at connect go out before the
            // first poll.
            if (!await Sleep(Math.Max(1, PollingInterval), ct)) { return; }
            // A round is skipped, not postponed, while anything is queued or in flight, so polls
            // never pile up behind user commands.
            if (!PollingEnabled || !IsConnected || TestRunning || rawMode || queue.Count > 0 || current is not null)
            {
                continue;
            }
            foreach (var attribute in new[] { "powerstate", "input", "volume", "mute", "brightness" })
            {
                Enqueue(SmartCommand.Get(attribute));
            }
        }
    }

    // MARK: - Testausgabe

    /// <summary>
    /// Die nächsten Bytes, wie sie gerade rausgehen würden – Vorschau in der UI und exakt die
    /// Quelle von <see cref="SendTestOnce"/>, damit Vorschau und Ausgabe nicht auseinanderlaufen.
    /// </summary>
    public byte[] TestPreview => TestPatterns.Bytes(
        testPattern, TestSentCount + 1, settings,
        testCustomText, testCustomHex,
        date: null);

    /// <summary>Ein Testpaket schicken – die Zeilenenden laufen dabei nie hinten dran.</summary>
    public void SendTestOnce()
    {
        if (transport is null)
        {
            AddError("Erst verbinden – Testbytes gehen auf die gewählte Schnittstelle.");
            return;
        }
        var bytes = TestPreview;
        // An empty result is reported as invalid hex input.
        if (bytes.Length == 0)
        {
            AddError("Ungültige Hex-Eingabe.");
            return;
        }
        try
        {
            transport.Write(bytes);
            // Counters move only after a successful write.
            TestSentCount++;
            TxCount += bytes.Length;
            Append(new LogEntry(DateTime.Now, LogKind.Tx,
                $"Test #{TestSentCount}: {LogEntry.Visible(bytes)}", bytes));
        }
        catch (Exception e)
        {
            // A write error ends a repeating run before the error is handled.
            StopTestOutput();
            HandleWriteError(e);
        }
        Changed();
    }

    public async void StartTestOutput()
    {
        if (!IsConnected)
        {
            AddError("Erst verbinden – Testbytes gehen auf die gewählte Schnittstelle.");
            return;
        }
        // Stops a previous run first, so only one test loop runs at a time.
        StopTestOutput();
        TestRunning = true;
        AddInfo($"Testausgabe läuft: {TestPatterns.Label(testPattern)}, alle " +
                $"{testInterval.ToString("0.##", De)} s");
        var cts = new CancellationTokenSource();
        testCts = cts;
        Changed();
        // Ends when its own token is cancelled, making Sleep return false, or when a failed send
        // clears TestRunning.
        while (!cts.IsCancellationRequested && TestRunning)
        {
            SendTestOnce();
            if (!await Sleep(Math.Max(0.05, testInterval), cts.Token)) { return; }
        }
    }

    public void StopTestOutput()
    {
        testCts?.Cancel();
        testCts = null;
        // Logs the stop only if a run was actually active.
        if (TestRunning) { AddInfo($"Testausgabe gestoppt nach {TestSentCount} Paketen"); }
        TestRunning = false;
        Changed();
    }

    public void ResetTestCounter()
    {
        TestSentCount = 0;
        Changed();
    }

    // MARK: - Brückentest

    /// <summary>
    /// Schickt in Schleife ein fortlaufend nummeriertes Paket. Mit Brückenstecker an Pin 2↔3
    /// müssen alle Bytes identisch zurückkommen – bleibt das Zurücklesen leer, ist die
    /// Empfangsleitung an diesem Anschluss tot.
    /// </summary>
    public async void StartLoopback()
    {
        if (!IsConnected) { AddError("Erst verbinden."); return; }
        StopTestOutput();
        StopLoopback();
        // Raw mode empties the SMART queue so no commands are mixed between loopback bytes.
        RawMode = true; // kein SMART-Geplänkel zwischen die Bytes mischen
        Loopback = new LoopbackStats();
        LoopbackRunning = true;
        AddInfo($"Brückentest läuft: {loopbackPacketSize} Bytes je Paket, {settings.Summary}. " +
                "Erwartet: jedes Byte kommt identisch zurück.");
        var cts = new CancellationTokenSource();
        loopbackCts = cts;
        Changed();
        var index = 0;
        while (!cts.IsCancellationRequested && LoopbackRunning)
        {
            index++;
            // Each round waits for its echo or deadline before the pause, so packets never
            // overlap.
            await LoopbackRound(index);
            if (!await Sleep(Math.Max(0.02, LoopbackInterval), cts.Token)) { return; }
        }
    }

    public void StopLoopback()
    {
        loopbackCts?.Cancel();
        loopbackCts = null;
        if (LoopbackRunning) { AddInfo("Brückentest beendet: " + Loopback.Summary); }
        LoopbackRunning = false;
        Changed();
    }

    private async Task LoopbackRound(int index)
    {
        // A vanished transport ends the run.
        if (transport is null) { StopLoopback(); return; }
        var packet = LoopbackStats.Packet(index, loopbackPacketSize);
        // Cleared before writing so the comparison covers bytes received after this packet went
        // out.
        loopbackReceived.Clear();
        var start = DateTime.Now;
        try { transport.Write(packet); }
        catch (Exception e)
        {
            StopLoopback();
            HandleWriteError(e);
            return;
        }
        TxCount += packet.Length;
        Append(new LogEntry(DateTime.Now, LogKind.Tx, $"Brückentest #{index}: {LogEntry.Visible(packet)}", packet));
        Loopback.BytesSent += packet.Length;

        // Uhr des Empfangs aus der Baudrate, dazu Puffer für USB-Wandler-Latenz.
        var onWire = packet.Length * 10.0 / settings.BaudRate;
        var deadline = start.AddSeconds(Math.Max(0.3, onWire * 3 + 0.2));
        // Checks every 5 ms until all bytes are back, the deadline passes or the run is stopped.
        while (loopbackReceived.Count < packet.Length && DateTime.Now < deadline && LoopbackRunning)
        {
            await Task.Delay(5);
        }
        var got = loopbackReceived.ToArray();
        Loopback.BytesReceived += got.Length;
        // A round cut short by a stop with incomplete data is not recorded as a failure.
        if (!LoopbackRunning && got.Length < packet.Length) { return; } // vom Stop abgeschossen
        var result = LoopbackStats.Compare(packet, got);
        Loopback.Record(result, (DateTime.Now - start).TotalSeconds);
        if (result.Kind != LoopbackResultKind.Ok)
        {
            AddError($"Brückentest #{index}: {result.Text(packet.Length, got.Length)}");
        }
        Changed();
    }

    // MARK: - Diagnostics

    public void ClearLog()
    {
        Log.Clear();
        // Dropout and reconnect counters are kept; only the traffic counters reset.
        TxCount = RxCount = Timeouts = 0;
        Changed();
    }

    /// <summary>
    /// One line per entry: millisecond timestamp, kind prefix, text, and the hex dump when the
    /// entry carries bytes.
    /// </summary>
    public string ExportLog() => string.Join(Environment.NewLine, Log.Select(
        e => $"{e.Date:yyyy-MM-dd HH:mm:ss.fff} {e.Prefix} {e.Text}" +
             (e.Bytes.Length == 0 ? "" : "  [" + e.Hex + "]")));

    /// <summary>
    /// German culture for the decimal comma in the durations shown in log text.
    /// </summary>
    private static readonly System.Globalization.CultureInfo De =
        System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    private void AddInfo(string t) => Append(new LogEntry(DateTime.Now, LogKind.Info, t, Array.Empty<byte>()));
    private void AddError(string t) => Append(new LogEntry(DateTime.Now, LogKind.Error, t, Array.Empty<byte>()));

    private void Append(LogEntry e)
    {
        Log.Add(e);
        // Caps the log at 2000 entries by dropping the oldest.
        while (Log.Count > 2000) { Log.RemoveAt(0); }
    }

    // MARK: - Plumbing

    private static async Task<bool> Sleep(double seconds, CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(seconds), ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values return without notifying.
        if (EqualityComparer<T>.Default.Equals(field, value)) { return; }
        field = value;
        Changed();
    }

    /// <summary>
    /// An empty property name tells binding clients that every property may have changed.
    /// </summary>
    private void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
