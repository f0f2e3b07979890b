/*
 * Runs a console shell that turns each line of standard input into a member path plus a value
 * string and applies it by reflection to a DisplayController, or to a static member of an exported
 * type of this assembly. All controller work runs on the main thread through MessageLoop. The
 * stdin reader thread, the /dev watcher and the controller's own dispatch delegate only post work,
 * and Run executes it in post order. End of input posts a Disconnect followed by Complete, so Run
 * returns and Main exits with 0. Log entries are printed as they are added, and a failing command
 * only prints "Fehler: …".
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RXQXRemote;

/// <summary>
/// Konsolen-Shell: beobachtet den <see cref="DisplayController"/> und ruft seine Member auf –
/// eine Zeile der Standardeingabe je Aufruf, etwa „SetVolume 40“ oder „Simulator.State“.
/// </summary>
public static class Program
{
    /// <summary>Enums als Namen, wie in der Einstellungsdatei; Umlaute bleiben lesbar.</summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    public static int Main(string[] args)
    {
        // The optional first argument picks the preferences file; without it
        // Preferences.DefaultPath is used.
        var prefsPath = args.Length > 0 ? args[0] : Preferences.DefaultPath;
        // Der Controller ist einfädig wie ein View-Model: alles läuft auf diesem Thread.
        var loop = new MessageLoop();
        // Installed before the controller is built, so anything that captures
        // SynchronizationContext.Current on this thread posts back to the loop.
        SynchronizationContext.SetSynchronizationContext(loop);
        // The dispatch delegate wraps each action as a posted callback, so work the controller
        // hands over from other threads also runs on the loop, queued behind earlier posts.
        var controller = new DisplayController(action => loop.Post(_ => action(), null), new PlainPortScanner(), prefsPath);
        controller.Log.CollectionChanged += (_, e) =>
        {
            // NewItems is null for actions such as Reset (for example a cleared log), hence the
            // empty fallback.
            foreach (LogEntry entry in e.NewItems ?? Array.Empty<LogEntry>())
            {
                Console.WriteLine($"{entry.Time} {entry.Prefix} {entry.Text}" +
                    (controller.ShowHex && entry.Bytes.Length > 0 ? "  [" + entry.Hex + "]" : ""));
            }
        };
        // Console.ReadLine blocks, so reading happens on a background thread that only posts. Each
        // line becomes one Execute call on the loop, in input order.
        new Thread(() =>
        {
            while (Console.ReadLine() is { } line) { loop.Post(_ => Execute(controller, line), null); }
            // Posted after the last line, so Disconnect runs after every pending command. Complete
            // then lets Run return.
            loop.Post(_ => { controller.Disconnect(); loop.Complete(); }, null);
        }) { IsBackground = true }.Start();
        // Wandler kommen und gehen als Gerätedateien in /dev; unter Windows gibt es kein /dev.
        using var devices = Directory.Exists("/dev") ? new FileSystemWatcher("/dev") : null;
        // Without /dev there is no watcher, and UsbChanged is never triggered from here.
        if (devices is not null)
        {
            // Any file created or deleted in /dev triggers UsbChanged, not only serial devices.
            // The events arrive on a watcher thread, hence the post.
            devices.Created += (_, _) => loop.Post(_ => controller.UsbChanged(), null);
            devices.Deleted += (_, _) => loop.Post(_ => controller.UsbChanged(), null);
            devices.EnableRaisingEvents = true;
        }
        // Blocks until Complete has run on this thread; the using declaration disposes the watcher
        // afterwards.
        loop.Run();
        return 0;
    }

    /// <summary>Eine Zeile: Member-Pfad, dann die Werte.</summary>
    private static void Execute(DisplayController controller, string line)
    {
        // Null separators split on whitespace, and the count of 2 keeps the rest of the line,
        // inner spaces included, as one value string: "SetVolume 40" gives "SetVolume" and "40",
        // while "Simulator.State" gives a single word and empty values.
        var words = line.Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) { return; }
        var values = words.Length > 1 ? words[1] : "";
        try
        {
            var path = words[0].Split('.');
            object? target = controller;
            var type = typeof(DisplayController);
            var first = 0;
            // Lookup ignores case, so "simulator" finds Simulator. If the first segment is no
            // instance member of the controller, it must name an exported type, and the walk then
            // starts at path[1] with a static lookup (target null).
            if (Find(type, path[0], false) is null)
            {
                // Kein Member des Controllers: ein Typ dieses Programms, dann ein statischer Member.
                type = typeof(Program).Assembly.GetExportedTypes()
                    .FirstOrDefault(t => string.Equals(t.Name, path[0], StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException($"„{path[0]}“ gibt es nicht.");
                target = null;
                first = 1;
            }
            for (var i = first; i < path.Length; i++)
            {
                // Static members are searched only while target is null, which is directly after a
                // type name.
                var member = Find(type, path[i], target is null) ?? throw new ArgumentException($"„{path[i]}“ gibt es nicht.");
                var last = i == path.Length - 1;
                switch (member)
                {
                case MethodInfo method:
                    var parameters = method.GetParameters();
                    // Only the last segment receives values; a method inside the path is called
                    // with no text, so its parameters need defaults. The count equal to the
                    // parameter count makes the last parameter take the remaining text: two
                    // parameters and "a b c" give "a" and "b c".
                    var parts = parameters.Length == 0 || !last ? [] : values.Split((char[]?)null, parameters.Length, StringSplitOptions.RemoveEmptyEntries);
                    // Missing trailing arguments take their declared defaults; otherwise "fehlt"
                    // is raised. Too many words cannot occur because of the split count.
                    var arguments = parameters.Select((p, n) => n < parts.Length ? Convert(parts[n], p.ParameterType)
                        : p.HasDefaultValue ? p.DefaultValue : throw new ArgumentException($"„{p.Name}“ fehlt.")).ToArray();
                    // DoNotWrapExceptions lets the member's own exception reach the catch below,
                    // so its message is printed instead of a TargetInvocationException's. A
                    // non-last call's return value becomes the next target.
                    target = method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, arguments, null);
                    // A final void call prints nothing; any other final result is printed below.
                    if (last && method.ReturnType == typeof(void)) { return; }
                    break;
                // A last property with values is a set; without values it falls through to the
                // read case below, so this guarded case must stay before the plain one.
                case PropertyInfo property when last && values.Length > 0:
                    if (property.GetSetMethod() is null) { throw new ArgumentException($"„{property.Name}“ lässt sich nicht setzen."); }
                    property.SetValue(target, Convert(values, property.PropertyType), BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                case PropertyInfo property:
                    target = property.GetValue(target);
                    break;
                case FieldInfo field:
                    target = field.GetValue(target);
                    break;
                }
                // Null inside the path stops with "ist leer"; null at the end is printed as
                // "null".
                if (!last && target is null) { throw new ArgumentException($"„{path[i]}“ ist leer."); }
                // The next lookup uses the runtime type, so members of a derived type are found
                // too.
                if (target is not null) { type = target.GetType(); }
            }
            Console.WriteLine(Show(target));
        }
        catch (Exception e)
        {
            // Only the message is printed; the loop keeps running for the next line.
            Console.WriteLine("Fehler: " + e.Message);
        }
    }

    /// <summary>
    /// Takes the first public method, property or field matching the name case-insensitively,
    /// skipping events and nested types. For overloads, whichever GetMember lists first is used.
    /// </summary>
    private static MemberInfo? Find(Type type, string name, bool isStatic) =>
        type.GetMember(name, BindingFlags.Public | BindingFlags.IgnoreCase |
            (isStatic ? BindingFlags.Static : BindingFlags.Instance))
            .FirstOrDefault(m => m is MethodInfo or PropertyInfo or FieldInfo);

    /// <summary>
    /// Strings pass unchanged, enums parse by name ignoring case, and primitives parse with the
    /// invariant culture, so "37.6" becomes a double. Everything else is read as JSON with enum
    /// names. Nullable targets are converted via their underlying type.
    /// </summary>
    private static object? Convert(string text, Type type)
    {
        var plain = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (plain == typeof(string)) { return text; }
            if (plain.IsEnum) { return Enum.Parse(plain, text, ignoreCase: true); }
            if (plain.IsPrimitive) { return System.Convert.ChangeType(text, plain, CultureInfo.InvariantCulture); }
            return JsonSerializer.Deserialize(text, type, Json);
        }
        catch (Exception e) when (e is FormatException or ArgumentException or OverflowException or JsonException)
        {
            // Parse failures are rethrown as one message naming the text and the target type;
            // other exceptions pass through unchanged.
            throw new ArgumentException($"„{text}“ passt nicht zu {plain.Name}.");
        }
    }

    /// <summary>
    /// Byte arrays print as visible text plus hex, taken from a throwaway Rx LogEntry; remaining
    /// IConvertible values print with the invariant culture; anything else prints as indented JSON.
    /// </summary>
    private static string Show(object? value) => value switch
    {
        null => "null",
        string or Enum or bool => value.ToString()!,
        byte[] bytes => LogEntry.Visible(bytes) + "  [" + new LogEntry(default, LogKind.Rx, "", bytes).Hex + "]",
        IConvertible number => number.ToString(CultureInfo.InvariantCulture),
        _ => JsonSerializer.Serialize(value, value.GetType(), Json),
    };
}

/// <summary>
/// Die Nachrichtenschleife des Hauptthreads: Post reiht ein, Run arbeitet der Reihe nach ab,
/// bis Complete aufgerufen ist.
/// </summary>
public sealed class MessageLoop : SynchronizationContext
{
    /// <summary>
    /// BlockingCollection defaults to a FIFO queue, so Post may be called from any thread and Take
    /// blocks while it is empty.
    /// </summary>
    private readonly BlockingCollection<(SendOrPostCallback Work, object? State)> queue = new();
    /// <summary>
    /// Checked only between callbacks, so callbacks queued after the one that calls Complete never
    /// run.
    /// </summary>
    private bool completed;

    public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

    /// <summary>
    /// Copies are the same instance and share one queue.
    /// </summary>
    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Auf dem Schleifen-Thread aufrufen; danach endet Run.</summary>
    public void Complete() => completed = true;

    public void Run()
    {
        // While the queue is empty, Take blocks and the flag is not rechecked, so Complete has to
        // arrive as a posted callback to end the loop.
        while (!completed)
        {
            var (work, state) = queue.Take();
            // Callbacks run one at a time; an exception thrown by one leaves Run.
            work(state);
        }
    }
}
