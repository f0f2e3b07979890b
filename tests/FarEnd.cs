using System.Runtime.InteropServices;

namespace RXQXRemote.Tests;

/// <summary>
/// Das andere Ende des Kabels: ein Pseudo-Terminal, dessen Slave als serieller Port geöffnet wird,
/// mit einem <see cref="DisplaySimulator"/> (oder niemandem) am Master. Der Link steht für den
/// Gerätenamen, den ein eingesteckter Wandler bekäme.
/// </summary>
public sealed class FarEnd : IDisposable
{
    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc")] private static extern int grantpt(int fd);
    [DllImport("libc")] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc")] private static extern int close(int fd);
    [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern int poll(ref PollFd fd, nuint count, int timeout);

    private struct PollFd { public int Fd; public short Events; public short Revents; }

    private const int ReadWrite = 2, NoControllingTerminal = 0x100, PollIn = 1;

    private readonly int master;
    private readonly Thread? reader;
    private volatile bool stopped;

    public DisplaySimulator? Simulator { get; }

    /// <param name="link">Symbolischer Link, der auf den Slave zeigt.</param>
    /// <param name="answers">Ein Display am Master – sonst antwortet niemand.</param>
    public FarEnd(string link, bool answers = true)
    {
        master = posix_openpt(ReadWrite | NoControllingTerminal);
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) { throw new IOException("Kein Pseudo-Terminal"); }
        File.Delete(link);
        File.CreateSymbolicLink(link, Marshal.PtrToStringAnsi(ptsname(master))!);
        if (!answers) { return; }
        Simulator = new DisplaySimulator();
        Simulator.Output += bytes => write(master, bytes, bytes.Length);
        reader = new Thread(() =>
        {
            var buffer = new byte[4096];
            var fd = new PollFd { Fd = master, Events = PollIn };
            while (!stopped)
            {
                if (poll(ref fd, 1, 20) <= 0 || (fd.Revents & PollIn) == 0) { Thread.Sleep(20); continue; }
                var n = read(master, buffer, buffer.Length);
                if (n > 0) { Simulator.Receive(buffer[..(int)n]); }
            }
        }) { IsBackground = true };
        reader.Start();
    }

    /// <summary>Das Kabel ziehen: der Master geht zu.</summary>
    public void Dispose()
    {
        stopped = true;
        reader?.Join();
        Simulator?.Stop();
        close(master);
    }
}
