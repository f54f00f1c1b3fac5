// Stand-in for Windows' named kernel objects (the Local\… mutex and events) that two starts of the
// program share: Mono keeps named handles inside one process. Here a name is a lock file in the temp
// folder (one set per data folder): the mutex is an fcntl lock on it, and an event's Set from another
// process appends a byte to the event's file, which its owner watches and turns into a real Set.
using System.Security.Cryptography;
using System.Text;

namespace Welvavel;

static class NamedHandles
{
    static string? dir;

    /// <summary>The file that stands for a name (per data folder, so side instances stay apart).</summary>
    public static string PathOf(string name, string ext)
    {
        if (dir == null)
        {
            using var sha = SHA256.Create();
            var id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Paths.Data))).Replace("-", "")[..12];
            dir = Path.Combine(Path.GetTempPath(), "welvavel-handles-" + id);
            Directory.CreateDirectory(dir);
        }
        return Path.Combine(dir, name.Replace('\\', '_').Replace('/', '_') + ext);
    }

    /// <summary>Takes the fcntl lock of a file: the stream that holds it, or null while another process does.</summary>
    public static FileStream? TryLock(string path)
    {
        var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
        try { fs.Lock(0, 1); return fs; }
        catch (IOException) { fs.Dispose(); return null; }
    }
}

/// <summary>A named mutex shared with other processes.</summary>
sealed class Mutex : IDisposable
{
    readonly string path;
    FileStream? held;

    public Mutex(bool initiallyOwned, string name)
    {
        path = NamedHandles.PathOf(name, ".lock");
        if (initiallyOwned) held = NamedHandles.TryLock(path);
    }

    public bool WaitOne(TimeSpan timeout)
    {
        if (held != null) return true;
        var until = DateTime.UtcNow + timeout;
        while ((held = NamedHandles.TryLock(path)) == null)
        {
            if (DateTime.UtcNow >= until) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    /// <summary>True while some process holds the mutex.</summary>
    public static bool TryOpenExisting(string name, out Mutex? result)
    {
        var m = new Mutex(false, name);
        if (NamedHandles.TryLock(m.path) is { } free) { free.Dispose(); result = null; return false; }
        result = m;
        return true;
    }

    public void Dispose() { held?.Dispose(); held = null; }
}

/// <summary>A named event shared with other processes: the owner's is a real event that another process's Set reaches.</summary>
sealed class EventWaitHandle : System.Threading.EventWaitHandle
{
    readonly string signals;
    readonly FileStream? owner;
    readonly Thread? watch;
    volatile bool closed;

    public EventWaitHandle(bool initialState, EventResetMode mode, string name) : base(initialState, mode)
    {
        signals = NamedHandles.PathOf(name, ".event");
        owner = NamedHandles.TryLock(NamedHandles.PathOf(name, ".owner"));
        if (owner == null) return;
        File.WriteAllBytes(signals, []);
        watch = new Thread(Watch) { IsBackground = true, Name = "named event " + name };
        watch.Start();
    }

    EventWaitHandle(string signals) : base(false, EventResetMode.AutoReset) => this.signals = signals;

    /// <summary>The event another process made; throws as Windows does when no process has it.</summary>
    public static new EventWaitHandle OpenExisting(string name)
    {
        if (NamedHandles.TryLock(NamedHandles.PathOf(name, ".owner")) is { } free)
        {
            free.Dispose();
            throw new WaitHandleCannotBeOpenedException(name);
        }
        return new EventWaitHandle(NamedHandles.PathOf(name, ".event"));
    }

    public new bool Set()
    {
        if (owner != null || closed) return base.Set();
        using var fs = new FileStream(signals, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        fs.WriteByte(1);
        return true;
    }

    void Watch()
    {
        long seen = 0;
        while (!closed)
        {
            Thread.Sleep(200);
            long now;
            try { now = new FileInfo(signals).Length; } catch (IOException) { continue; }
            for (; seen < now; seen++) base.Set();
        }
    }

    protected override void Dispose(bool explicitDisposing)
    {
        closed = true;
        owner?.Dispose();
        base.Dispose(explicitDisposing);
    }
}
