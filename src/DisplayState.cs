namespace RXQXRemote;

/// <summary>Welche Baureihe erkannt wurde.</summary>
public enum DisplaySeries
{
    QX,
    RX,
}

/// <summary>Befehlsumfang je Baureihe.</summary>
public static class DisplaySeriesInfo
{
    /// <summary>
    /// Welche Zustände als Sollwert einstellbar sind: RX drei, QX fünf.
    /// </summary>
    public static PowerState[] SettablePowerStates(DisplaySeries s) => s switch
    {
        DisplaySeries.RX => [PowerState.On, PowerState.Standby, PowerState.Off],
        _ => [PowerState.On, PowerState.Ready, PowerState.Standby, PowerState.Powersave, PowerState.Off],
    };

    /// <summary>Baureihe aus der Modellkennung.</summary>
    public static DisplaySeries? Detect(string model)
    {
        // The match ignores case and looks anywhere in the string. QX is tested first, so a model
        // string containing both "QX" and "RX" is detected as QX. A string with neither gives
        // null, which the caller must handle.
        var m = model.ToUpperInvariant();
        if (m.Contains("QX")) return DisplaySeries.QX;
        if (m.Contains("RX")) return DisplaySeries.RX;
        return null;
    }
}

/// <summary>Rohwerte, Bezeichnungen und Hinweise zu den Betriebszuständen.</summary>
public static class PowerStateInfo
{
    /// <summary>Roh-Wert, wie er auf der Leitung steht.</summary>
    public static string Raw(PowerState p) => p.ToString().ToLowerInvariant();

    /// <summary>
    /// Comparison ignores case and uses the lowercase enum name, the same form Raw produces.
    /// Casting to nullable makes an unknown string return null instead of the first enum value.
    /// </summary>
    public static PowerState? Parse(string raw) =>
        Enum.GetValues<PowerState>().Cast<PowerState?>().FirstOrDefault(p => Raw(p.Value) == raw.ToLowerInvariant());

    /// <summary>
    /// The discard arm catches every state not listed, so any state added to the enum later gets
    /// the "firmware update, screen off" label.
    /// </summary>
    public static string Label(PowerState p) => p switch
    {
        PowerState.On => "Ein",
        PowerState.Ready => "Bereit",
        PowerState.Standby => "Standby (Netzwerk)",
        PowerState.Powersave => "Energiesparen",
        PowerState.Off => "Aus",
        PowerState.UpdateOn => "Firmware-Update",
        _ => "Firmware-Update (Bild aus)",
    };

    /// <summary>Hinweis bei Zuständen, die RS-232 nicht mehr weckt.</summary>
    public static string? Warning(PowerState p) => p switch
    {
        PowerState.Powersave => "Aus „Energiesparen“ weckt nur der Netzschalter am Gerät – nicht RS-232.",
        PowerState.Off => "Aus „Aus“ lässt sich das Display nur am Netzschalter des Geräts wieder einschalten.",
        _ => null,
    };
}

/// <summary>Eine wählbare Quelle (input).</summary>
public sealed record InputSource(string Id, string Label)
{
    /// <summary>Alle direkt wählbaren Quellen.</summary>
    public static IReadOnlyList<InputSource> All { get; } =
    [
        new("hdmi1", "HDMI 1"), new("hdmi2", "HDMI 2"), new("hdmi3", "HDMI 3"),
        new("hdmi4", "HDMI 4"), new("usbc1", "USB-C 1"), new("usbc2", "USB-C 2"),
        new("vga1", "VGA"), new("ops1", "OPS"), new("android", "iQ / Android"),
    ];

    /// <summary>
    /// An id not in All is shown as the raw id. The one exception is "none", which reads "Kein
    /// Signal".
    /// </summary>
    public static string LabelFor(string id) =>
        All.FirstOrDefault(s => s.Id == id)?.Label
        ?? (id == "none" ? "Kein Signal" : id);
}
