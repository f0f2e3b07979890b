using Xunit;

namespace RXQXRemote.Tests;

/// <summary>
/// Der Controller, wie Main ihn erzeugt und betreibt: auf einem eigenen Thread mit der
/// <see cref="MessageLoop"/>; die Tests rufen ihn nur über diese Schleife auf.
/// </summary>
public sealed class Harness : IDisposable
{
    private readonly MessageLoop loop = new();
    private readonly Thread thread;
    private DisplayController controller = null!;

    public string PrefsPath { get; }

    public Harness(IPortScanner? scanner = null, string? prefsPath = null)
    {
        PrefsPath = prefsPath ?? Path.Combine(Directory.CreateTempSubdirectory().FullName, "einstellungen.json");
        thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(loop);
            controller = new DisplayController(action => loop.Post(_ => action(), null), scanner ?? new PlainPortScanner(), PrefsPath);
            loop.Run();
        }) { IsBackground = true };
        thread.Start();
    }

    public T On<T>(Func<DisplayController, T> read)
    {
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        loop.Post(_ =>
        {
            try { result.SetResult(read(controller)); }
            catch (Exception e) { result.SetException(e); }
        }, null);
        return result.Task.WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
    }

    public void Do(Action<DisplayController> action) => On(c => { action(c); return 0; });

    /// <summary>Fragt den Zustand auf der Schleife ab, bis er stimmt oder die Frist um ist.</summary>
    public void Until(Func<DisplayController, bool> condition, double seconds = 5)
    {
        var deadline = DateTime.Now.AddSeconds(seconds);
        while (!On(condition))
        {
            Assert.True(DateTime.Now < deadline, "Zustand nicht rechtzeitig erreicht");
            Thread.Sleep(20);
        }
    }

    public List<LogEntry> Log(LogKind kind) => On(c => c.Log.Where(e => e.Kind == kind).ToList());

    public bool Logged(LogKind kind, string text) => Log(kind).Any(e => e.Text.Contains(text));

    /// <summary>Verbindet und wartet, bis die Abfragen nach dem Verbinden beantwortet sind.</summary>
    public void Connect(string path = DisplayController.SimulatorID)
    {
        var before = On(c => { var count = c.Log.Count; c.SelectedPath = path; c.Connect(); return count; });
        Until(c => c.Log.Skip(before).Any(e => e.Kind == LogKind.Rx && e.Text.Contains("statereporting=")));
    }

    public void Dispose()
    {
        Do(c => c.Disconnect());
        loop.Post(_ => loop.Complete(), null);
        thread.Join(5000);
    }
}

/// <summary>Ein Scanner, dessen Liste der Test bestimmt.</summary>
public sealed class ListScanner(Func<IReadOnlyList<SerialPortInfo>> scan) : IPortScanner
{
    public IReadOnlyList<SerialPortInfo> Scan() => scan();

    public IReadOnlyList<UnboundAdapter> UnboundAdapters() => [];
}
