namespace Welvavel;

/// <summary>
/// Altyazı kelime akışı: gelen kelimeler kilitli bir kuyrukta bekler,
/// çizen taraf tek tek alır.
/// </summary>
internal sealed class CapStream
{
    private readonly object gate = new();
    /// <summary>
    /// The queue is the only state shared with the producing thread; Words, Lines, LayoutKey and
    /// LastReveal are left unlocked and meant for the drawing side alone.
    /// </summary>
    private readonly Queue<(string, bool)> incoming = new();
    private bool reset;

    public long LastReveal;
    public readonly List<(string, bool)> Words = new();
    public readonly List<string> Lines = new();
    public string LayoutKey = "";

    /// <summary>Boş olmayan kelimeleri kuyruğa ekler.</summary>
    public void Add(IEnumerable<(string, bool)> words)
    {
        lock (gate)
        {
            foreach (var w in words)
                if (w.Item1.Length > 0) incoming.Enqueue(w);
        }
    }

    /// <summary>Kuyruğu boşaltır ve sıfırlama işaretini koyar.</summary>
    public void Reset()
    {
        lock (gate)
        {
            incoming.Clear();
            // The flag lets the drawing side notice a reset that happened between its reads, then
            // call Wipe on its own thread.
            reset = true;
        }
    }

    public int Pending
    {
        get { lock (gate) return incoming.Count; }
    }

    public bool Take(out (string, bool) w)
    {
        lock (gate) return incoming.TryDequeue(out w);
    }

    /// <summary>Sıfırlama işaretini okur ve indirir.</summary>
    public bool TakeReset()
    {
        lock (gate)
        {
            var r = reset;
            reset = false;
            return r;
        }
    }

    /// <summary>Gösterilen kelimeleri ve satırları siler.</summary>
    public void Wipe()
    {
        Words.Clear();
        Lines.Clear();
    }
}
