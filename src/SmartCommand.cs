namespace RXQXRemote;

/// <summary>
/// Ein Befehl der SMART-System-CLI.
/// Die CLI kennt genau zwei Formen: <c>get &lt;x&gt;</c> und
/// <c>set &lt;x&gt;=&lt;wert&gt;</c> bzw. <c>set &lt;x&gt;+&lt;n&gt;</c>.
/// </summary>
public sealed record SmartCommand(string Text)
{
    /// <summary>get &lt;parameter&gt;</summary>
    public static SmartCommand Get(string name) => new("get " + name);

    /// <summary>set &lt;parameter&gt;=&lt;wert&gt;</summary>
    public static SmartCommand Set(string name, string value) => new("set " + name + "=" + value);

    /// <summary>set &lt;parameter&gt;+1 / set &lt;parameter&gt;-1</summary>
    public static SmartCommand Step(string name, int delta) =>
        new($"set {name}{(delta >= 0 ? "+" : "-")}{Math.Abs(delta)}");

    /// <summary>Parametername ohne Wert, etwa <c>volume</c> aus <c>set volume+1</c>.</summary>
    public string? Parameter
    {
        get
        {
            // Splits only at the first space, so "set volume+1" gives "set" and "volume+1". A
            // command with no space has no parameter and returns null.
            var parts = Text.Split(' ', 2);
            if (parts.Length != 2) return null;
            var rest = parts[1];
            // Cuts at the first '=', '+' or '-'. For example, "set volume+1" gives "volume". A
            // parameter name that itself contains '-' would be cut short.
            var cut = rest.IndexOfAny(['=', '+', '-']);
            return (cut < 0 ? rest : rest[..cut]).Trim().ToLowerInvariant();
        }
    }

    /// <summary>
    /// The trailing space is part of the prefix, so "settings" does not count as a set command.
    /// Case is ignored.
    /// </summary>
    public bool IsSet => Text.StartsWith("set ", StringComparison.OrdinalIgnoreCase);

    /// <summary>Status abfragen – alles read-only.</summary>
    public static IReadOnlyList<SmartCommand> StatusQueries { get; } =
        new[]
        {
            "powerstate", "input", "volume", "mute", "micmute",
            "brightness", "videofreeze", "screenshade", "statereporting",
        }.Select(Get).ToArray();

    /// <summary>Geräteinfo abfragen (Panel Info).</summary>
    public static IReadOnlyList<SmartCommand> InfoQueries { get; } =
        new[] { "modelnum", "serialnum", "partnum", "fwversion" }.Select(Get).ToArray();
}
