/*
 * Runs the controller through a real serial port: FarEnd opens a pseudo-terminal whose slave is
 * linked at a temporary path named like a USB adapter, the scanner lists it only while the link
 * exists, and Harness connects to it. Pulling the cable means deleting the link and disposing
 * FarEnd, then calling UsbChanged as the /dev watcher would. The tests cover connecting, live
 * settings changes, silence, dropouts with reconnects, the remembered port and a path that cannot
 * be opened.
 */
using System.Diagnostics;
using Xunit;

namespace RXQXRemote.Tests;

/// <summary>
/// Die Jobs am echten seriellen Port: SerialTransport auf einem Pseudo-Terminal, am anderen Ende
/// ein Display-Simulator (braucht den Modemleitungs-Stand-in, stubs/modem-lines).
/// </summary>
public class SerialPortTests
{
    /// <summary>
    /// A fresh temporary directory per test keeps the links apart.
    /// </summary>
    private static string NewLink() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "ttyUSB0");

    /// <summary>Wie ein Plattform-Scanner einen eingesteckten USB-Wandler listet.</summary>
    private static ListScanner Scanner(string link) =>
        new(() => File.Exists(link) ? [new SerialPortInfo(link, "USB-Seriell-Wandler", link, IsUsbAdapter: true)] : []);

    [Fact]
    public void ConnectThroughThePort()
    {
        var link = NewLink();
        using var far = new FarEnd(link);
        // The changed serial number shows that the values come through the pseudo-terminal.
        far.Simulator!.State["serialnum"] = "PTY0000001";
        using var h = new Harness(Scanner(link));
        h.Connect(link);
        Assert.Equal(("SBID-QX286", "PTY0000001", PowerState.On, 30.0, true),
            h.On(c => (c.ModelNumber, c.SerialNumber, c.Power, c.Volume, c.DisplayResponding)));
        h.Do(c => c.SetVolume(40));
        h.Until(_ => far.Simulator.State["volume"] == "40");
        // A successful connection stores the port as LastPort.
        Assert.Equal(link, Preferences.Load(h.PrefsPath).LastPort);
    }

    [Fact]
    public void SettingsChangedWhileConnected()
    {
        var link = NewLink();
        using var far = new FarEnd(link);
        using var h = new Harness(Scanner(link));
        h.Connect(link);
        h.Do(c => c.Settings = c.Settings with { BaudRate = 9600, AssertDtr = false });
        // stty reads the speed of the open port, confirming that the new baud rate applies without
        // reconnecting.
        var stty = Process.Start(new ProcessStartInfo("stty", ["-F", link, "speed"]) { RedirectStandardOutput = true })!;
        Assert.Equal("9600", stty.StandardOutput.ReadToEnd().Trim());
        h.Do(c => c.SetVolume(45));
        h.Until(_ => far.Simulator!.State["volume"] == "45");
        Assert.Equal(ConnectionState.Connected, h.On(c => c.Connection));
    }

    [Fact]
    public void NothingAnswers()
    {
        var link = NewLink();
        using var far = new FarEnd(link, answers: false);
        using var h = new Harness(Scanner(link));
        // A short timeout is set before connecting, and no one answers at the far end.
        h.Do(c => { c.Settings = c.Settings with { ResponseTimeout = 0.2 }; c.SelectedPath = link; c.Connect(); });
        h.Until(c => c.Timeouts >= 2);
        Assert.True(h.Logged(LogKind.Error, "Keine Antwort auf „get modelnum“ nach 0,2 s"));
        // Unanswered queries leave the port connected but mark the display as not responding.
        Assert.Equal((ConnectionState.Connected, false), h.On(c => (c.Connection, c.DisplayResponding)));
    }

    [Fact]
    public void PulledCableAndReconnect()
    {
        var link = NewLink();
        var far = new FarEnd(link);
        using var h = new Harness(Scanner(link));
        h.Connect(link);
        // The link goes first, then the master closes; UsbChanged moves the controller to Waiting
        // with one dropout recorded.
        File.Delete(link);
        far.Dispose();
        h.Do(c => c.UsbChanged());
        h.Until(c => c.Connection == ConnectionState.Waiting);
        Assert.Equal((1, false), h.On(c => (c.Dropouts.Count, c.LooseContactSuspected)));

        // The same link reappearing brings a reconnect.
        far = new FarEnd(link);
        h.Do(c => c.UsbChanged());
        h.Until(c => c.IsConnected && c.DisplayResponding);
        Assert.Equal(1, h.On(c => c.Reconnects));
        File.Delete(link);
        far.Dispose();
        h.Do(c => c.UsbChanged());
        h.Until(c => c.Connection == ConnectionState.Waiting);
        // A second dropout raises the loose-contact suspicion.
        Assert.True(h.On(c => c.LooseContactSuspected));
        // ResetDropouts clears the dropouts, the reconnects and the suspicion together.
        Assert.Equal((0, 0, false), h.On(c => { c.ResetDropouts(); return (c.Dropouts.Count, c.Reconnects, c.LooseContactSuspected); }));

        far = new FarEnd(link);
        // Without auto-reconnect, the next command on the dead port fails with this message.
        h.Do(c => c.AutoReconnect = false);
        h.Connect(link);
        File.Delete(link);
        far.Dispose();
        h.Do(c => c.SetVolume(50));
        h.Until(c => c.Connection == ConnectionState.Failed);
        Assert.Equal("Schnittstelle getrennt", h.On(c => c.FailureMessage));
    }

    [Fact]
    public void StartWithTheRememberedPort()
    {
        var link = NewLink();
        string prefsPath;
        using (var far = new FarEnd(link))
        using (var first = new Harness(Scanner(link)))
        {
            first.Connect(link);
            prefsPath = first.PrefsPath;
        }
        using (var far = new FarEnd(link))
        using (var again = new Harness(Scanner(link), prefsPath))
        {
            // A second Harness with the same preferences file connects by itself.
            again.Until(c => c.IsConnected && c.ModelNumber == "SBID-QX286");
        }

        File.Delete(link);
        using var waiting = new Harness(Scanner(link), prefsPath);
        // If the remembered port is absent at start, the controller waits and connects once it
        // appears.
        Assert.Equal(ConnectionState.Waiting, waiting.On(c => c.Connection));
        using var plugged = new FarEnd(link);
        waiting.Do(c => c.UsbChanged());
        waiting.Until(c => c.IsConnected && c.DisplayResponding);
    }

    [Fact]
    public void PortThatCannotBeOpened()
    {
        using var h = new Harness(new ListScanner(() => []));
        h.Do(c => { c.SelectedPath = "/dev/gibtsnicht"; c.Connect(); });
        var (state, message) = h.On(c => (c.Connection, c.FailureMessage));
        Assert.Equal(ConnectionState.Failed, state);
        Assert.Contains("/dev/gibtsnicht", message);
        // The failure message names the path and is also logged as an error.
        Assert.True(h.Logged(LogKind.Error, message!));
    }
}
