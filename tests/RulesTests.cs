/*
 * Tests the pure rules without a controller or loop: SmartParser line splitting, SmartCommand, hex
 * parsing and test-pattern bytes, loopback packets and statistics, detecting enums from text, and
 * the preferences file with its fallback to defaults.
 */
using System.Text;
using Xunit;

namespace RXQXRemote.Tests;

/// <summary>Die Regeln, auf denen die Jobs des Controllers stehen.</summary>
public class RulesTests
{
    private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

    [Fact]
    public void ParserSplitsLinesAndRecognisesPromptAndValues()
    {
        var parser = new SmartParser();
        // An unfinished line yields nothing until its line end arrives.
        Assert.Empty(parser.Feed(Ascii("\r\nvolu")));
        // The buffered "volu" joins the new bytes; spaces around '=' are dropped, and a lone ">"
        // after a line end is the prompt.
        Assert.Equal([new SmartEvent(SmartEventKind.Value, "volume", "40"), SmartEvent.Prompt],
            parser.Feed(Ascii("me = 40\r\n>")));
        // CR LF is one line, and '>' in the middle of a line is text.
        Assert.Equal([new SmartEvent(SmartEventKind.Text, Value: "a > b")], parser.Feed(Ascii("a > b\r\n")));
        // A leading '#' marks an unsolicited value, and the name comes out lower-case.
        Assert.Equal(new SmartEvent(SmartEventKind.Unsolicited, "mute", "on"), SmartParser.ParseLine("#Mute=on"));
        // A line containing '=' can still be plain text, as this error line shows.
        Assert.Equal(new SmartEvent(SmartEventKind.Text, Value: "error: bad = x"), SmartParser.ParseLine("error: bad = x"));
    }

    [Fact]
    public void CommandParameterAndSetKind()
    {
        Assert.Equal("volume", SmartCommand.Set("volume", "40").Parameter);
        // A step writes the signed delta right after the name.
        Assert.Equal("set volume-5", SmartCommand.Step("volume", -5).Text);
        // Names are lower-cased.
        Assert.Equal("brightness", SmartCommand.Step("Brightness", 1).Parameter);
        Assert.Equal("modelnum", SmartCommand.Get("modelnum").Parameter);
        // Empty text has no parameter.
        Assert.Null(new SmartCommand("").Parameter);
        Assert.True(SmartCommand.Step("volume", 1).IsSet);
        Assert.False(SmartCommand.Get("volume").IsSet);
        // Text starting with "set" is not a set unless it is a set command.
        Assert.False(new SmartCommand("settings").IsSet);
    }

    [Fact]
    public void ParseHexAcceptsItsFormsAndRejectsTheRest()
    {
        Assert.Equal([0x48, 0x61, 0x6C], TestPatterns.ParseHex("48 61 6C"));
        Assert.Equal([0x48, 0x61], TestPatterns.ParseHex("0x48,0x61"));
        // Without separators, digits pair up from the left.
        Assert.Equal([0x48, 0x61, 0x61], TestPatterns.ParseHex("486161"));
        // An odd count pads the first digit: "abc" gives 0A BC.
        Assert.Equal([0x0A, 0xBC], TestPatterns.ParseHex("abc"));
        // An invalid digit or input made only of separators gives null.
        Assert.Null(TestPatterns.ParseHex("4G"));
        Assert.Null(TestPatterns.ParseHex(" , "));
    }

    [Fact]
    public void PatternBytesGetTheirLineEnding()
    {
        var cr = SerialSettings.SmartDefault;
        var lf = cr with { LineEnding = LineEnding.Lf };
        var fox = TestPatterns.Bytes(TestPattern.QuickFox, 1, cr, "", "");
        // SmartDefault ends the pattern with 0D 0A.
        Assert.Equal([0x0D, 0x0A], fox[^2..]);
        Assert.Equal(0x0A, TestPatterns.Bytes(TestPattern.QuickFox, 1, lf, "", "")[^1]);
        // A four-digit counter, baud and frame, and the time of the given date as HH:mm:ss.
        Assert.Equal(Ascii("RX-QX-Remote Test #0007 | 19200 8N1 | 14:03:22\r\n"),
            TestPatterns.Bytes(TestPattern.CounterLine, 7, cr, "", "", new DateTime(2026, 1, 1, 14, 3, 22)));
        // The byte ramp is exactly 256 bytes with no line ending added.
        Assert.Equal(256, TestPatterns.Bytes(TestPattern.ByteRamp, 1, cr, "", "").Length);
        // Custom hex is sent as given.
        Assert.Equal([0x41], TestPatterns.Bytes(TestPattern.CustomHex, 1, cr, "", "41"));
    }

    [Fact]
    public void LoopbackPacketCompareAndRecord()
    {
        var packet = LoopbackStats.Packet(1, 12);
        // A six-byte header, CR LF, and 12 - 6 - 2 = 4 payload bytes.
        Assert.Equal(Ascii("<0001>BCDE\r\n"), packet);
        // The counter keeps four digits (10003 → 0003); a length of 4 is below header plus ending,
        // which are still written.
        Assert.Equal(Ascii("<0003>\r\n"), LoopbackStats.Packet(10003, 4));

        Assert.Equal(LoopbackResultKind.Lost, LoopbackStats.Compare(packet, []).Kind);
        // The index is 0-based: '<' matches, and byte 1 differs.
        Assert.Equal(new LoopbackResult(LoopbackResultKind.Corrupt, 1), LoopbackStats.Compare(packet, Ascii("<X")));
        Assert.Equal(LoopbackResultKind.Incomplete, LoopbackStats.Compare(packet, packet[..5]).Kind);
        Assert.Equal(LoopbackResultKind.Extra, LoopbackStats.Compare(packet, [.. packet, 0]).Kind);
        Assert.Equal(LoopbackResultKind.Ok, LoopbackStats.Compare(packet, packet).Kind);

        var stats = new LoopbackStats();
        stats.Record(new(LoopbackResultKind.Ok), 0.2);
        stats.Record(new(LoopbackResultKind.Ok), 0.1);
        // Lost and altered packets are counted, but their times do not enter the latencies.
        stats.Record(new(LoopbackResultKind.Lost), 9);
        stats.Record(new(LoopbackResultKind.Corrupt), 0.01);
        Assert.Equal((4, 2, 1, 1), (stats.Sent, stats.Ok, stats.Lost, stats.Faulty));
        // Only the two Ok times count: minimum 0.1, maximum 0.2, last 0.1.
        Assert.Equal((0.1, 0.2, 0.1), (stats.MinLatency, stats.MaxLatency, stats.LastLatency));
    }

    [Fact]
    public void SeriesAndPowerStateFromText()
    {
        // Detection ignores case.
        Assert.Equal(DisplaySeries.RX, DisplaySeriesInfo.Detect("sbid-rx086"));
        // When both series names occur, QX is detected.
        Assert.Equal(DisplaySeries.QX, DisplaySeriesInfo.Detect("QX-RX"));
        Assert.Null(DisplaySeriesInfo.Detect("SBID-7086"));
        Assert.Equal(PowerState.Standby, PowerStateInfo.Parse("STANDBY"));
        Assert.Equal(PowerState.UpdateOn, PowerStateInfo.Parse("updateon"));
        // Unknown text gives null instead of an exception.
        Assert.Null(PowerStateInfo.Parse("sleeping"));
    }

    [Fact]
    public void PreferencesRoundTripAndFallBackToDefaults()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "sub", "einstellungen.json");
        new Preferences
        {
            Serial = SerialSettings.SmartDefault with { BaudRate = 9600, Parity = Parity.Even },
            Series = DisplaySeries.RX,
            PollingInterval = 3,
            LastPort = "/dev/ttyUSB0",
        }.Save(path);
        // Enums are written by name, and the missing "sub" directory is created.
        Assert.Contains("\"Even\"", File.ReadAllText(path));
        var loaded = Preferences.Load(path);
        Assert.Equal(SerialSettings.SmartDefault with { BaudRate = 9600, Parity = Parity.Even }, loaded.Serial);
        Assert.Equal((DisplaySeries.RX, 3.0, "/dev/ttyUSB0"), (loaded.Series, loaded.PollingInterval, loaded.LastPort));

        // Broken JSON, a null path and a missing file all give the defaults.
        File.WriteAllText(path, "{ kaputt");
        foreach (var defaults in new[] { Preferences.Load(path), Preferences.Load(null), Preferences.Load(Path.Combine(dir, "fehlt.json")) })
        {
            Assert.Equal((SerialSettings.SmartDefault, DisplaySeries.QX, (string?)null),
                (defaults.Serial, defaults.Series, defaults.LastPort));
        }
    }
}
