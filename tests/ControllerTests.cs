/*
 * Exercises DisplayController through Harness on its own loop thread against the built-in
 * simulators. One test instead starts the built program and drives it through standard input and
 * output. Reads go through On and changes through Do, while asynchronous outcomes are awaited with
 * Until, which polls until a condition holds or its deadline passes. Several tests read or write
 * the simulator's State dictionary directly to play the display side.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace RXQXRemote.Tests;

/// <summary>Die Jobs des Controllers, auf den eingebauten Simulatoren.</summary>
public class ControllerTests
{
    private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

    [Fact]
    public void StartRunsTheLinesOfStandardInput()
    {
        // A fresh temporary preferences file keeps settings from other runs out of the child
        // process.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RXQXRemote.dll"));
        start.ArgumentList.Add(Path.Combine(Directory.CreateTempSubdirectory().FullName, "einstellungen.json"));
        using var process = Process.Start(start)!;
        var lines = new BlockingCollection<string>();
        // Output lines are collected on the event thread. Expect consumes them in order,
        // discarding lines that don't match, and fails if no new line arrives within 10 s.
        process.OutputDataReceived += (_, e) => { if (e.Data is { } line) { lines.Add(line); } };
        process.BeginOutputReadLine();
        void Expect(Func<string, bool> match)
        {
            while (lines.TryTake(out var line, 10_000)) { if (match(line)) { return; } }
            Assert.Fail("erwartete Ausgabe fehlt");
        }

        process.StandardInput.WriteLine("SelectedPath simulator://smart");
        process.StandardInput.WriteLine("Connect");
        // Waits until the received state-reporting reply is printed, i.e. the queries after
        // connecting are answered.
        Expect(l => l.Contains("← ␍␊statereporting=off"));
        process.StandardInput.WriteLine("ModelNumber");
        Expect(l => l == "SBID-QX286");
        // "Lautstärke" is neither a controller member nor a type, so the shell prints an error and
        // keeps running.
        process.StandardInput.WriteLine("Lautstärke 3");
        Expect(l => l.StartsWith("Fehler: "));
        // Works in lower case because lookup ignores case; the State dictionary is printed as
        // JSON.
        process.StandardInput.WriteLine("simulator.state");
        Expect(l => l.Contains("\"serialnum\": \"SIM0000001\""));
        // Closing stdin ends the reader loop, which makes the shell disconnect, log it and exit
        // with 0.
        process.StandardInput.Close();
        Expect(l => l.EndsWith("ℹ Verbindung getrennt"));
        Assert.True(process.WaitForExit(10_000));
        Assert.Equal(0, process.ExitCode);
    }

    [Fact]
    public void ConnectFillsInfoAndStatusAndDisconnectEndsIt()
    {
        using var h = new Harness();
        h.Connect();
        // These are the values the simulator reports; the tuple compares them all at once.
        Assert.Equal(("SBID-QX286", "SIM0000001", "1033157 REV A", "1.07.0021"),
            h.On(c => (c.ModelNumber, c.SerialNumber, c.PartNumber, c.Firmware)));
        Assert.Equal((PowerState.On, "hdmi1", 30.0, 80.0, true),
            h.On(c => (c.Power, c.Input, c.Volume, c.Brightness, c.DisplayResponding)));
        h.Do(c => c.Disconnect());
        Assert.Equal((ConnectionState.Disconnected, false), h.On(c => (c.Connection, c.DisplayResponding)));
    }

    [Fact]
    public void ControlsReachTheDisplay()
    {
        using var h = new Harness();
        h.Do(c => c.Series = DisplaySeries.RX);
        h.Connect();
        // State is the simulator's live dictionary, so later reads see what the display side did.
        var state = h.On(c => c.Simulator!.State);
        h.Do(c =>
        {
            c.SetPower(PowerState.Standby);
            c.SetInput("hdmi2");
            // 37.6 reaches the display as "38".
            c.SetVolume(37.6);
            c.SetMute(true);
            c.SetMicMute(true);
            c.SetBrightness(50);
            c.SetVideoFreeze(true);
            c.SetScreenShade(true);
            c.SetStateReporting(true);
        });
        // Waits on the last of the nine sets before the others are checked.
        h.Until(_ => state["statereporting"] == "on");
        Assert.Equal(["standby", "hdmi2", "38", "on", "on", "50", "on", "on"],
            new[] { "powerstate", "input", "volume", "mute", "micmute", "brightness", "videofreeze", "screenshade" }.Select(n => state[n]));
        // From 38 the step of -5 gives 33, and from 50 the step of +10 gives 60.
        h.Do(c => { c.StepVolume(-5); c.StepBrightness(10); });
        h.Until(_ => state["brightness"] == "60");
        Assert.Equal("33", state["volume"]);

        // The simulator rejects Ready with "invalid val", and the power state stays standby.
        h.Do(c => c.SetPower(PowerState.Ready));
        h.Until(c => c.Log.Any(e => e.Text == "Display meldet: invalid val"));
        Assert.Equal("standby", state["powerstate"]);
    }

    [Fact]
    public void ReportFromTheDisplayUpdatesTheValue()
    {
        using var h = new Harness();
        h.Connect();
        h.Do(c => c.SetStateReporting(true));
        h.Until(c => c.Simulator!.State["statereporting"] == "on");
        // An unsolicited report from the display, which the controller logs as Async.
        h.Do(c => c.Simulator!.SimulateLocalChange("volume", "12"));
        h.Until(c => c.Volume == 12);
        Assert.True(h.Logged(LogKind.Async, "Am Gerät geändert: volume=12"));
    }

    [Fact]
    public void PollShowsChangesButNotAVolumeJustSet()
    {
        using var h = new Harness();
        // One poll per second.
        h.Do(c => c.PollingInterval = 1);
        h.Connect();
        var state = h.On(c => c.Simulator!.State);
        // Changed behind the controller's back, so only a poll can pick it up.
        state["input"] = "hdmi3";
        h.Do(c => c.SetVolume(40));
        h.Until(_ => state["volume"] == "40");
        // The poll that sees 55 is logged, yet Volume still shows the 40 just set and reaches 55
        // only later.
        state["volume"] = "55";
        h.Until(c => c.Input == "hdmi3" && c.Log.Any(e => e.Text.Contains("volume=55")));
        Assert.Equal(40, h.On(c => c.Volume));
        h.Until(c => c.Volume == 55);
    }

    [Fact]
    public void FreeLineAndRawMode()
    {
        using var h = new Harness();
        h.Connect();
        // Surrounding spaces are trimmed, and the free line reaches the display as a set.
        h.Do(c => c.SendRaw("  set volume=44 "));
        h.Until(c => c.Volume == 44);

        var sent = h.On(c => c.TxCount);
        h.Do(c =>
        {
            // In raw mode the text goes out with only CR appended and the hex bytes go out as
            // given. SetVolume(10) and the invalid hex produce no Tx entry.
            c.RawMode = true;
            c.SendRaw("get volume");
            c.SendHex("01 ff");
            c.SetVolume(10);
            c.SendHex("zz");
        });
        Assert.Equal([Ascii("get volume\r"), [0x01, 0xFF]], h.Log(LogKind.Tx).TakeLast(2).Select(e => e.Bytes));
        Assert.True(h.Logged(LogKind.Error, "Ungültige Hex-Eingabe: zz"));
        // Gives any late send time to show up in the count.
        Thread.Sleep(300);
        // 13 = the 11 bytes of "get volume\r" plus the 2 hex bytes.
        Assert.Equal(sent + 13, h.On(c => c.TxCount));
        Assert.Equal("44", h.On(c => c.Simulator!.State["volume"]));

        // Mit CR+LF beantwortet die Anzeige jede Zeile und die leere danach – in dieser Reihenfolge.
        var before = h.On(c => c.Log.Count);
        h.Do(c =>
        {
            // Replaces the whole settings record with one whose line ending is CR LF.
            c.Settings = c.Settings with { LineEnding = LineEnding.CrLf };
            for (var i = 0; i < 20; i++) { c.SendRaw("get volume"); }
        });
        // Die erste Zeile beginnt noch mit dem 0xFF von eben.
        var expected = "\r\ninvalid cmd\r\n>\r\n>" + string.Concat(Enumerable.Repeat("\r\nvolume=44\r\n>\r\n>", 19));
        // Joins all received bytes after "before", so how the replies were split into chunks does
        // not matter.
        string Replies(DisplayController c) => Encoding.ASCII.GetString(c.Log.Skip(before).Where(e => e.Kind == LogKind.Rx).SelectMany(e => e.Bytes).ToArray());
        // Waits for enough bytes, then compares exactly, so order and content are both checked.
        h.Until(c => Replies(c).Length >= expected.Length);
        Assert.Equal(expected, h.On(Replies));
    }

    [Fact]
    public void TestOutput()
    {
        using var h = new Harness();
        // Without a connection the send is refused with an error.
        h.Do(c => c.SendTestOnce());
        Assert.True(h.Logged(LogKind.Error, "Erst verbinden"));
        h.Connect();
        var preview = h.On(c => c.TestPreview);
        h.Do(c => c.SendTestOnce());
        Assert.Equal(1, h.On(c => c.TestSentCount));
        // The preview is exactly the bytes that were sent.
        Assert.Equal(preview, h.Log(LogKind.Tx).Last().Bytes);

        // With a 0.1 s interval, four sends arrive quickly.
        h.Do(c => { c.TestInterval = 0.1; c.StartTestOutput(); });
        h.Until(c => c.TestSentCount >= 4);
        h.Do(c => c.StopTestOutput());
        var count = h.On(c => c.TestSentCount);
        // 300 ms covers about three intervals, so any send after stopping would change the count.
        Thread.Sleep(300);
        Assert.Equal((count, false), h.On(c => (c.TestSentCount, c.TestRunning)));

        // The invalid custom hex is rejected when sending.
        h.Do(c => { c.TestPattern = TestPattern.CustomHex; c.TestCustomHex = "xyz"; c.SendTestOnce(); });
        Assert.True(h.Logged(LogKind.Error, "Ungültige Hex-Eingabe."));
    }

    [Fact]
    public void LoopbackTestPassesOnTheBridgeAndFailsOnTheDisplay()
    {
        using var bridge = new Harness();
        // The loopback simulator echoes every packet, so nothing is faulty or lost.
        bridge.Do(c => { c.SelectedPath = DisplayController.LoopbackSimulatorID; c.Connect(); c.StartLoopback(); });
        bridge.Until(c => c.Loopback.Ok >= 3);
        bridge.Do(c => c.StopLoopback());
        Assert.Equal((0, 0), bridge.On(c => (c.Loopback.Faulty, c.Loopback.Lost)));

        using var display = new Harness();
        display.Connect();
        // The display simulator answers with its own text, so the first packet is reported as
        // altered at byte 1 and none passes.
        display.Do(c => c.StartLoopback());
        display.Until(c => c.Loopback.Sent >= 2);
        display.Do(c => c.StopLoopback());
        Assert.Equal(0, display.On(c => c.Loopback.Ok));
        Assert.True(display.Logged(LogKind.Error, "Brückentest #1: Byte 1 verfälscht"));
    }

    [Fact]
    public void FactoryResetNeedsTheSerialNumber()
    {
        using var h = new Harness();
        // Called right after Connect, before the serial number reply has arrived, so the reset is
        // refused. After the reply, the command carries the number.
        h.Do(c => { c.SelectedPath = DisplayController.SimulatorID; c.Connect(); c.FactoryReset(); });
        Assert.True(h.Logged(LogKind.Error, "Werksreset braucht die Seriennummer"));
        h.Until(c => c.SerialNumber.Length > 0);
        h.Do(c => c.FactoryReset());
        h.Until(c => c.Log.Any(e => e.Text == "set factoryreset=SIM0000001"));
    }

    [Fact]
    public void QueueSendsOnlyTheLastPendingSet()
    {
        using var h = new Harness();
        h.Connect();
        // Three sets inside one posted action; only the last one is sent.
        h.Do(c => { c.SetVolume(10); c.SetVolume(20); c.SetVolume(25); });
        h.Until(c => c.Simulator!.State["volume"] == "25");
        Assert.Equal(["set volume=25"], h.Log(LogKind.Tx).Select(e => e.Text).Where(t => t.StartsWith("set")));
    }

    [Fact]
    public void PortListAndSelection()
    {
        // One fixed port and one USB adapter; the two simulators are listed after the scanned
        // ports.
        SerialPortInfo[] listed = [new("/dev/ttyS9", "Serieller Port", ""), new("/dev/ttyUSB7", "USB-Seriell", "", IsUsbAdapter: true)];
        using var h = new Harness(new ListScanner(() => listed));
        Assert.Equal(["/dev/ttyS9", "/dev/ttyUSB7", DisplayController.SimulatorID, DisplayController.LoopbackSimulatorID],
            h.On(c => c.Ports.Select(p => p.Path)));
        // The USB adapter is preselected.
        Assert.Equal("/dev/ttyUSB7", h.On(c => c.SelectedPath));
        // A choice that is still listed survives a refresh.
        Assert.Equal("/dev/ttyS9", h.On(c => { c.SelectedPath = "/dev/ttyS9"; c.RefreshPorts(); return c.SelectedPath; }));
        listed = [listed[0]];
        // A vanished path falls back to the first listed port.
        Assert.Equal("/dev/ttyS9", h.On(c => { c.SelectedPath = "/dev/gone"; c.RefreshPorts(); return c.SelectedPath; }));
        listed = [];
        // With nothing scanned, the selection is empty even though the simulator entries remain.
        Assert.Equal("", h.On(c => { c.RefreshPorts(); return c.SelectedPath; }));

        using var failing = new Harness(new ListScanner(() => throw new IOException("kaputt")));
        // When the scanner throws, the list falls back to PlainPortScanner's; SkipLast(2) drops
        // the simulator entries.
        Assert.Equal(new PlainPortScanner().Scan(), failing.On(c => c.Ports.SkipLast(2)));

        var prefsPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "einstellungen.json");
        new Preferences { LastPort = DisplayController.SimulatorID }.Save(prefsPath);
        // A remembered simulator path is neither selected nor connected at start.
        using var remembered = new Harness(new ListScanner(() => []), prefsPath);
        Assert.Equal((ConnectionState.Disconnected, "", (string?)null),
            remembered.On(c => (c.Connection, c.SelectedPath, c.WantedPath)));
    }

    [Fact]
    public void LogAndSettings()
    {
        using var h = new Harness();
        h.Connect();
        var export = h.On(c => c.ExportLog()).Split(Environment.NewLine);
        // One export line per log entry, with a millisecond timestamp.
        Assert.Equal(h.On(c => c.Log.Count), export.Length);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} ℹ Simulator gestartet: ", export[0]);
        // Sent entries carry their bytes in hex, here "get modelnum" followed by 0D.
        Assert.Contains(export, l => Regex.IsMatch(l, @" → get modelnum  \[67 65 74 20 6D 6F 64 65 6C 6E 75 6D 0D\]$"));
        h.Do(c => c.ClearLog());
        // Clearing also resets the byte and timeout counters.
        Assert.Equal((0, 0, 0, 0), h.On(c => (c.Log.Count, c.TxCount, c.RxCount, c.Timeouts)));

        // A settings change is saved to the preferences file at once.
        h.Do(c => c.Settings = c.Settings with { BaudRate = 9600 });
        Assert.Equal(9600, Preferences.Load(h.PrefsPath).Serial.BaudRate);
        File.Delete(h.PrefsPath);
        var changes = h.On(c =>
        {
            var count = 0;
            c.PropertyChanged += (_, _) => count++;
            // An equal record raises no PropertyChanged and writes no file, so the deleted file
            // stays absent.
            c.Settings = c.Settings with { };
            return count;
        });
        Assert.Equal((0, false), (changes, File.Exists(h.PrefsPath)));
    }
}
