/*
 * Lists the machine's serial ports and keeps user settings between sessions as indented JSON. The
 * scanner takes the port names the system reports, drops duplicates, sorts shorter names first and
 * then alphabetically, and wraps each as a plain port entry; it never reports unbound adapters.
 * Preferences start from the property defaults, are read from and written to a given path, and
 * fall back to defaults on any failure.
 */
using System.IO.Ports;
using System.Text.Json;

namespace RXQXRemote;

/// <summary>Listet die seriellen Ports der Umgebung auf, ohne Doppelte,
/// kuerzere Namen zuerst.</summary>
public sealed class PlainPortScanner : IPortScanner
{
    public IReadOnlyList<SerialPortInfo> Scan()
        => SerialPort.GetPortNames()
            .Distinct()
            .OrderBy(p => p.Length)
            .ThenBy(p => p)
            .Select(p => new SerialPortInfo(p, "Serieller Port", p))
            .ToArray();

    // Ungebundene Adapter werden hier nicht erkannt.
    public IReadOnlyList<UnboundAdapter> UnboundAdapters() => Array.Empty<UnboundAdapter>();
}

/// <summary>Einstellungen zwischen Sitzungen.</summary>
public sealed class Preferences
{
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    public SerialSettings Serial { get; set; } = SerialSettings.SmartDefault;
    public bool PollingEnabled { get; set; } = true;
    public double PollingInterval { get; set; } = 5;
    public bool AutoReconnect { get; set; } = true;
    public DisplaySeries Series { get; set; } = DisplaySeries.QX;
    public bool TerminalVisible { get; set; } = true;
    public bool LoopbackVisible { get; set; } = false;
    public string? LastPort { get; set; }

    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "RX-QX-Remote", "einstellungen.json");

    public static Preferences Load(string? path)
    {
        // Properties missing from the file keep their initializer defaults; a null path, a missing
        // file, a JSON null or any read or parse error gives a fresh default object.
        if (path is null || !File.Exists(path)) return new();
        try
        {
            return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path), Options) ?? new();
        }
        catch { return new(); }
    }

    public void Save(string? path)
    {
        if (path is null) return;
        try
        {
            // The folder is created before writing; every failure is swallowed, so Save never
            // throws.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this, Options));
        }
        catch { /* Einstellungen sind nie ein Grund, Unterricht abzubrechen */ }
    }
}
