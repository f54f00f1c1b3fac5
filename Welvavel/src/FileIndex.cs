using System.Diagnostics;
using Microsoft.IO.Enumeration; using EnumerationOptions = Microsoft.IO.EnumerationOptions;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;

namespace Welvavel;

/// <summary>
/// A private Everything: every fixed drive is walked into NUL-separated name buffers
/// (a lowercased copy for matching, the original for display) with parent links for
/// full paths. Queries are one substring scan per volume for the longest term plus
/// verification of the rest. After the baseline, FileSystemWatchers keep it current:
/// additions join a small delta list, deletions go to a removed set consulted at read time.
/// </summary>
internal sealed partial class FileIndex : IDisposable {
  // While this returns true (a game is running), scans give way; rescans resume once
  // it has stayed false for the settle period.
  public Func<bool>? Busy;
  private static readonly TimeSpan Settle = TimeSpan.FromMinutes(2);
  public string State { get; private set; } = "empty";
  public long Count => volumes.Sum(v => (long)v.Count) + addedSet.Count;
  public event Action? Changed;

  private volatile Volume[] volumes = [];
  private readonly object deltaGate = new();
  private readonly List<(string Full, string Name, string Lw, bool Dir)> added = [];
  private readonly HashSet<string> addedSet = new(StringComparer.OrdinalIgnoreCase);
  private readonly HashSet<string> removed = new(StringComparer.OrdinalIgnoreCase);
  private HashSet<string>? touched;
  private readonly List<FileSystemWatcher> watchers = [];
  private readonly CancellationTokenSource stop = new();

  bool WaitIdle(TimeSpan max, TimeSpan settle = default) {
    var sw = Stopwatch.StartNew();
    Stopwatch? quiet = null;
    while (!stop.IsCancellationRequested) {
      // Each busy sighting restarts the quiet clock; the call returns true only after Busy has
      // stayed false for the whole settle time.
      if (Busy?.Invoke() == true) quiet = Stopwatch.StartNew();
      else if (quiet == null || quiet.Elapsed >= settle) return true;
      if (sw.Elapsed > max) return false;
      // Waiting on the cancel handle lets Dispose end the 5 s poll early.
      stop.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(5));
    }
    return false;
  }
  static void Compact() {
    GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
    GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
  }

  /// <summary>
  /// Lowercase one char per char. 'I', dotted 'İ' and dotless 'ı' all fold to plain 'i'
  /// (a search for "icej" must find "Ice Journal.txt" whatever the name's culture);
  /// everything else is the invariant lowercase, so the output is as long as the input.
  /// </summary>
  public static void Lowercase(ReadOnlySpan<char> s, Span<char> dst) {
    for (var i = 0; i < s.Length; i++)
      dst[i] = s[i] switch {
        'I' or 'İ' or 'ı' => 'i',
        _ => char.ToLowerInvariant(s[i])
      };
  }

  static string Lower(string s) {
    var buf = new char[s.Length];
    Lowercase(s, buf);
    return new string(buf);
  }

  public void Start() => new Thread(() => {
    try {
      State = "loading";
      Changed?.Invoke();
      var loaded = LoadAll();
      if (loaded.Length > 0) {
        // Instant search from the previous run's file while the rescan happens in the
        // background.
        volumes = loaded;
        State = "ready";
        Changed?.Invoke();
        Log.Write("dosya bulucu", $"kayıtlı dizin yüklendi: {Count:N0} girdi");
      }
      Watch();                                                   // changes accumulate in the delta immediately
      // A loaded index is already usable: give startup 45 s before the disk-heavy rescan.
      if (loaded.Length > 0) stop.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(45));
      while (!stop.IsCancellationRequested) {
        var baseline = true;
        try {
          // A rescan only starts once nothing has been busy for the settle period.
          if (volumes.Length > 0) WaitIdle(TimeSpan.MaxValue, Settle);
          if (stop.IsCancellationRequested) break;
          baseline = Rescan();
          // Compaction waits for idle too, since a blocking full GC would stall a running game; if
          // 30 min pass busy, it is skipped.
          if (baseline && WaitIdle(TimeSpan.FromMinutes(30)))
            Compact();                                           // hand the scan's large buffers back
        } catch (Exception e) { Log.Write("dosya bulucu", "hata: " + e.Message); }
        // 3 h after a baseline; a pass that gave way retries once the machine is idle again.
        if (baseline) stop.Token.WaitHandle.WaitOne(TimeSpan.FromHours(3));
      }
    } catch (Exception e) { Log.Write("dosya bulucu", "hata: " + e.Message); }
  }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "Welvavel dosya dizini" }.Start();

  static IEnumerable<DriveInfo> Drives() =>
    DriveInfo.GetDrives().Where(d => { try { return d.DriveType == DriveType.Fixed && d.IsReady; } catch { return false; } });

  /// <summary>Run the rescan now.</summary>
  public void ScanNow() => Rescan();

  bool Rescan() {
    if (State != "ready") { State = "scanning"; Changed?.Invoke(); }
    var sw = Stopwatch.StartNew();
    lock (deltaGate) touched = new(StringComparer.OrdinalIgnoreCase);
    var drives = Drives().ToList();
    var result = new Volume?[drives.Count];
    // With no index yet, nothing would be searchable, so the first pass never hands over to a
    // game.
    var yieldToGame = volumes.Length > 0;                          // the first baseline runs through; later passes give way to a game
    Parallel.For(0, drives.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, drives.Count) }, i => {
      try { result[i] = Scan(drives[i].RootDirectory.FullName, yieldToGame); }
      catch (Exception e) { Log.Write("dosya bulucu", drives[i].Name + " taranamadı: " + e.Message); result[i] = new Volume { Root = drives[i].Name, Count = 1 }; }
    });
    if (stop.IsCancellationRequested) return false;
    // A pass that gave way to a game must NOT install a partial index as if it were a
    // baseline: keep the previous index (or none) and let the retry do its job.
    if (result.Any(v => v == null)) {
      lock (deltaGate) touched = null;
      Log.Write("dosya bulucu", "oyun başladı: tarama oyundan sonraya kaldı");
      return false;
    }
    // Deltas from before the walk are cleared before the swap; paths changed during the walk
    // stay, since the walk may have enumerated their directory before the change.
    lock (deltaGate) {                                         // baseline absorbs the earlier deltas
      var keep = touched ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      added.RemoveAll(a => !keep.Contains(a.Full)); addedSet.IntersectWith(keep); removed.IntersectWith(keep);
      touched = null;
    }
    var nv = result.Select(v => v!).ToArray();
    // Trim shrinks the arrays to their used lengths; SaveAll and EntryAt rely on Count and the
    // lengths matching the data.
    foreach (var v in nv) v.Trim();                            // drop the growth tail
    volumes = nv;                                              // reference swap = atomic for searches
    State = "ready"; Changed?.Invoke();
    Log.Write("dosya bulucu", $"tarandı: {Count:N0} girdi, {sw.Elapsed.TotalSeconds:0.0} sn");
    // Persist: next launch boots from this file instead of crawling.
    try { SaveAll(nv); } catch (Exception e) { Log.Write("dosya bulucu", "kaydedilemedi: " + e.Message); }
    return true;
  }

  // system folders that are never worth indexing
  static readonly string[] SkipDirs = ["$recycle.bin", "system volume information", "$winreagent"];
  /// <summary>state shared with the enumeration transform: the volume being built and
  /// the current directory's subdirectories</summary>
  sealed class Walk { public Volume v = null!; public List<(int, string)> subdirs = null!; }

  Volume? Scan(string root, bool yieldToGame) {
    var w = new Walk { v = new Volume { Root = root } };
    w.v.Add("", true, 0);
    // Explicit stack instead of recursion: deep trees can't overflow the thread's stack.
    var pending = new Stack<(int Parent, string Dir)>();
    pending.Push((0, root));
    // One enumeration config for the whole walk, with 64 KB kernel buffers.
    var options = new EnumerationOptions {
      IgnoreInaccessible = true, RecurseSubdirectories = false,
      AttributesToSkip = FileAttributes.None, BufferSize = 64 * 1024, ReturnSpecialDirectories = false };
    w.subdirs = [];
    var visited = 0;
    while (pending.Count > 0 && !stop.IsCancellationRequested) {
      // the game owns the disk: every 512 dirs, bail with null so Rescan keeps the old index
      if (yieldToGame && (++visited & 511) == 0 && (Busy?.Invoke() ?? false)) return null;
      var (parent, dir) = pending.Pop();
      w.subdirs.Clear();
      try {
        foreach (var _ in new FileSystemEnumerable<int>(dir, (ref FileSystemEntry e) => {
          var isDir = e.IsDirectory;
          var id = w.v.Add(e.FileName, isDir, parent);
          if (isDir && (e.Attributes & FileAttributes.ReparsePoint) == 0)
            w.subdirs.Add((id, e.ToFullPath()));                // junctions would loop; their target is indexed where it lives
          return id;
        }, options)) { }
      } catch { }                                              // keep whatever was enumerated before the failure
      foreach (var (id, sub) in w.subdirs) {
        var name = Path.GetFileName(sub).ToLowerInvariant();
        if (!SkipDirs.Contains(name)
            && !(name == "winsxs" && sub.EndsWith(@"\Windows\WinSxS", StringComparison.OrdinalIgnoreCase)))
          pending.Push((id, sub));
      }
    }
    return w.v;
  }

  // ---- cache ----
  // Saved after every baseline, loaded at start: the second-and-later launches pay
  // for a file read instead of a scan. The huge arrays are written as raw bytes -
  // no per-node serializer overhead.
  static readonly string Dir = Path.Combine(Paths.Local, "dizin");
  /// <summary>
  /// A root such as C:\ becomes file name C.dizin; the Linux root / becomes .dizin in the same folder.
  /// </summary>
  static string FileFor(string root) => Path.Combine(Dir, root.TrimEnd('\\', ':', '/') + ".dizin");
  const int Magic = 0x44415645, FormatVersion = 1;

  static void SaveAll(Volume[] vols) {
    Directory.CreateDirectory(Dir);
    foreach (var v in vols) {
      var path = FileFor(v.Root);
      var tmp = path + ".tmp";
      using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
      using (var w = new BinaryWriter(f)) {
        w.Write(Magic); w.Write(FormatVersion);
        w.Write(v.Root);
        w.Write(v.Count); w.Write(v.LowerLen); w.Write(v.NamesLen);
        w.Write(v.Lower, 0, v.LowerLen); w.Write(v.Names, 0, v.NamesLen);
        WriteInts(w, v.LowerStart, v.Count); WriteInts(w, v.NameStart, v.Count);
        WriteInts(w, v.Parent, v.Count); w.Write(v.Flags, 0, v.Count);
      }
      // Written to a temp file then moved over, so a crash mid-write leaves the previous cache
      // intact.
      File.Move(tmp, path, true);
    }
  }

  static Volume[] LoadAll() {
    if (!Directory.Exists(Dir)) return [];
    var drives = Drives().Select(d => d.RootDirectory.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase);
    var list = new List<Volume>();
    foreach (var path in Directory.EnumerateFiles(Dir, "*.dizin")) {
      try {
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        using var r = new BinaryReader(f);
        // Files with a different magic or format are skipped silently rather than logged.
        if (r.ReadInt32() != Magic || r.ReadInt32() != FormatVersion) continue;
        var v = new Volume { Root = r.ReadString() };
        // Root is read before the arrays, so a cache for an absent drive is skipped without
        // loading its data.
        if (!drives.Contains(v.Root)) continue;            // drive gone: next scan rebuilds it anyway
        v.Count = r.ReadInt32(); v.LowerLen = r.ReadInt32(); v.NamesLen = r.ReadInt32();
        v.Lower = r.ReadBytes(v.LowerLen); v.Names = r.ReadBytes(v.NamesLen);
        v.LowerStart = ReadInts(r, v.Count); v.NameStart = ReadInts(r, v.Count);
        v.Parent = ReadInts(r, v.Count); v.Flags = r.ReadBytes(v.Count);
        list.Add(v);
      } catch (Exception e) { Log.Write("dosya bulucu", Path.GetFileName(path) + " okunamadı: " + e.Message); }
    }
    return [.. list];
  }

  static void WriteInts(BinaryWriter w, int[] a, int n) => w.Write(MemoryMarshal.AsBytes(a.AsSpan(0, n)));
  static int[] ReadInts(BinaryReader r, int n) {
    var a = new int[n];
    r.BaseStream.ReadExactly(MemoryMarshal.AsBytes(a.AsSpan()));   // one read for the array, not n of them
    return a;
  }

  // ---- watchers / delta ----
  void Watch() {
    foreach (var d in Drives()) {
      try {
        var w = new FileSystemWatcher(d.RootDirectory.FullName) {
          IncludeSubdirectories = true,
          NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
          InternalBufferSize = 64 * 1024
        };
        w.Created += (_, e) => OnAdded(e.FullPath);
        w.Deleted += (_, e) => OnRemoved(e.FullPath);
        // A rename is a removal of the old path plus an addition of the new one, so renamed
        // folders hide their old subtree through the ancestor check.
        w.Renamed += (_, e) => { OnRemoved(e.OldFullPath); OnAdded(e.FullPath); };
        w.Error += (_, e) => Log.Write("dosya bulucu", "izleme taştı (bir sonraki taramada düzelir): " + e.GetException().Message);
        w.EnableRaisingEvents = true;
        watchers.Add(w);
      } catch (Exception e) { Log.Write("dosya bulucu", d.Name + " izlenemiyor: " + e.Message); }
    }
  }

  static readonly string[] Noisy = ["\\$Recycle.Bin\\", "\\AppData\\Local\\Temp\\", "\\Windows\\Temp\\", "\\Windows\\Prefetch\\", "\\Windows\\SoftwareDistribution\\"];
  static bool IsNoisy(string path) => Noisy.Any(n => path.Contains(n, StringComparison.OrdinalIgnoreCase));

  void OnAdded(string path) {
    if (IsNoisy(path)) return;
    var name = Path.GetFileName(path);
    bool dir;
    try { dir = Directory.Exists(path); } catch { dir = false; }
    lock (deltaGate) {
      // A path recreated after deletion must stop counting as removed, or IsRemoved would hide its
      // new entry.
      removed.Remove(path);
      touched?.Add(path);
      if (addedSet.Count < 200_000 && addedSet.Add(path))      // capped: a copy bomb mustn't eat RAM (next baseline absorbs the rest)
        added.Add((path, name, Lower(name), dir));
    }
  }

  void OnRemoved(string path) {
    if (IsNoisy(path)) return;
    lock (deltaGate) {
      addedSet.Remove(path);
      touched?.Add(path);
      // Compaction only runs once dead rows clearly outnumber live ones, keeping repeated
      // deletions from costing a full list pass each time.
      if (added.Count > 2 * addedSet.Count + 1000)             // compact undone entries so queries don't scan dead rows
        added.RemoveAll(a => !addedSet.Contains(a.Full));
      if (removed.Count < 200_000) removed.Add(path);
    }
  }

  /// <summary>Path or any ancestor known-deleted (cheap: only walks up when there are deletions).</summary>
  bool IsRemoved(string path) {
    lock (deltaGate) {
      if (removed.Count == 0) return false;
      if (removed.Contains(path)) return true;
      for (var d = Path.GetDirectoryName(path); d != null; d = Path.GetDirectoryName(d))
        if (removed.Contains(d)) return true;
      return false;
    }
  }

  public sealed record Hit(string Name, string Path, bool Dir, int Rank);

  /// <summary>Results + how many candidates matched (total, before the cap).</summary>
  public (List<Hit> Hits, int Matched) Search(string query, int max = 60) {
    var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
      .Select(Lower).Distinct().ToArray();
    if (terms.Length == 0) return ([], 0);
    var primary = terms.OrderByDescending(t => t.Length).First();
    // Terms equal to primary are dropped here; Distinct above already removed duplicates, so only
    // the scanned term is left out.
    var others = terms.Where(t => t != primary).Select(t => Encoding.UTF8.GetBytes(t)).ToArray();

    // the longest term alone feeds the scan, the rest are verified per candidate;
    // NUL + term matches names that start with it (the buffer is NUL-separated)
    var needle = Encoding.UTF8.GetBytes(primary);
    // Byte 0 of prefix stays zero, making the pattern NUL followed by the term.
    var prefix = new byte[needle.Length + 1];
    needle.CopyTo(prefix, 1);

    // Captured once so a concurrent baseline swap can't mix volumes mid-query; vi indices stay
    // valid for this array.
    var vols = volumes;
    var perVol = new List<(int V, int E, int Rank)>?[vols.Length];
    Parallel.For(0, vols.Length, vi => {
      var v = vols[vi];
      var list = new List<(int V, int E, int Rank)>();
      var seen = new HashSet<int>();
      // startswith candidates first, then matches anywhere in the name; the caps
      // bound the scanning too
      Collect(v, vi, prefix, offset: 1, cap: 3000, startsWith: true, needle.Length, others, list, seen);
      Collect(v, vi, needle, offset: 0, cap: 6000, startsWith: false, needle.Length, others, list, seen);
      perVol[vi] = list;
    });
    var candidates = perVol.Where(x => x != null).SelectMany(x => x!).ToList();
    // Counts candidates before deleted paths are filtered out, so Matched can exceed what is
    // actually shown.
    var matched = candidates.Count;
    var hits = new List<Hit>();
    // best rank first, skipping paths deleted since the baseline
    foreach (var (vi, e, rank) in candidates.OrderBy(c => c.Rank)) {
      var v = vols[vi];
      var fp = v.FullPath(e);
      if (IsRemoved(fp)) continue;
      hits.Add(new Hit(v.Name(e), fp, v.Flags[e] == 1, rank));
      if (hits.Count >= max) break;
    }
    // live deltas (files created since the last baseline)
    List<(string Full, string Name, string Lw, bool Dir)> dl;
    lock (deltaGate)
      dl = [.. added.Where(a => addedSet.Contains(a.Full) && terms.All(t => a.Lw.Contains(t))).Take(max)];
    dl.RemoveAll(a => IsRemoved(a.Full));                    // a file created then deleted: both deltas must agree
    // A path changed during the last walk may also stand in the baseline; it is listed once.
    dl.RemoveAll(a => hits.Any(h => h.Path.Equals(a.Full, StringComparison.OrdinalIgnoreCase)));
    foreach (var a in dl) {
      var ld = a.Lw == primary ? 0 : a.Lw.StartsWith(primary) ? 1 : 2;
      hits.Add(new Hit(a.Name, a.Full, a.Dir, ld * 100_000 + a.Lw.Length * 10));
    }
    // Only re-sorted when deltas were appended; otherwise hits are already in rank order and
    // within max.
    if (dl.Count > 0) hits = [.. hits.OrderBy(h => h.Rank).Take(max)];
    return (hits, matched + dl.Count);
  }

  static void Collect(Volume v, int vi, byte[] pattern, int offset, int cap, bool startsWith, int needleLen,
      byte[][] others, List<(int, int, int)> list, HashSet<int> seen) {
    var h = v.Lower.AsSpan(0, v.LowerLen);
    var start = 0;
    while (list.Count < cap) {
      // The pattern is searched from start onward, so a hit that straddles a terminator into the
      // next name is still resolved to the entry holding its first matched byte via EntryAt.
      var pos = h[start..].IndexOf(pattern);
      if (pos < 0) break;
      var p = start + pos + offset;
      var e = v.EntryAt(p);
      var a = v.LowerStart[e];
      var b = h[a..].IndexOf((byte)0) + a;
      // start moves to this name's terminator, so the prefix pattern (NUL + term) can match the
      // very next name; each name yields at most one candidate per pass.
      start = b;                                             // resume after this name's terminator
      // Entry 0 is the root with an empty name; seen stops the anywhere-pass from re-adding names
      // already taken by the startswith pass.
      if (e == 0 || !seen.Add(e)) continue;
      var full = h[a..b];
      foreach (var o in others) if (full.IndexOf(o) < 0) { full = default; break; }
      if (full.Length == 0) continue;
      // Rank = class * 100000 + length score: an exact name is class 0, a prefix match 1,
      // elsewhere 2. Example: "ice journal.txt" (15 chars, file) found by prefix gives 100000 +
      // 150 + 5 = 100155; the min keeps the length part below the next class.
      var ld = full.Length == needleLen ? 0 : (startsWith ? 1 : 2);
      list.Add((vi, e, ld * 100_000 + Math.Min(99_999, full.Length * 10 + (v.Flags[e] == 1 ? 0 : 5))));
    }
  }

  /// <summary>Best-ranked folder whose name contains the given terms (shortest path on ties).</summary>
  public string? FindFolder(string name) => Search(name, 200).Hits
    .Where(h => h.Dir).OrderBy(h => h.Rank).ThenBy(h => h.Path.Length).Select(h => h.Path).FirstOrDefault();

  public void Dispose() {
    stop.Cancel();
    foreach (var w in watchers) w.Dispose();
  }

  /// <summary>One drive's names: NUL-separated lowercase and display buffers, with
  /// per-entry offsets, parent ids and a directory flag. Entry 0 is the root.</summary>
  sealed partial class Volume {
    public string Root = "";
    public byte[] Lower = new byte[1 << 20];
    public byte[] Names = new byte[1 << 20];
    /// <summary>
    /// Length starts at 1, leaving offset 0 free so the buffer opens with a NUL and a NUL + term
    /// match can hit the first name too.
    /// </summary>
    public int LowerLen = 1, NamesLen = 1;
    public int Count;
    public int[] LowerStart = new int[1 << 16];
    public int[] NameStart = new int[1 << 16];
    public int[] Parent = new int[1 << 16];
    public byte[] Flags = new byte[1 << 16];

    public void Trim() {
      Array.Resize(ref Lower, LowerLen);
      Array.Resize(ref Names, NamesLen);
      Array.Resize(ref LowerStart, Count);
      Array.Resize(ref NameStart, Count);
      Array.Resize(ref Parent, Count);
      Array.Resize(ref Flags, Count);
    }

    public string Name(int i) {
      var start = NameStart[i];
      // The display buffer is NUL-terminated per name, so the end of an entry is the next zero
      // byte after its start.
      var end = Array.IndexOf(Names, (byte)0, start);
      return Encoding.UTF8.GetString(Names, start, end - start);
    }

    public string FullPath(int i) {
      var parts = new List<string>();
      // Walks parent links up to, but not including, entry 0; the root string already carries its
      // own trailing separator.
      for (var e = i; e > 0; e = Parent[e]) parts.Add(Name(e));
      parts.Reverse();
      return Root + string.Join('\\', parts);
    }

    /// <summary>The entry whose lowercase name holds the given buffer offset.</summary>
    public int EntryAt(int pos) {
      // Relies on LowerStart increasing with entry id, which holds because Add appends names in id
      // order.
      int lo = 0, hi = Count - 1;
      while (lo < hi) {
        // Rounding mid up keeps lo advancing when lo = mid; with lo = 0, hi = 1 and LowerStart[1]
        // <= pos, mid is 1 rather than 0.
        var mid = (lo + hi + 1) >> 1;
        if (LowerStart[mid] <= pos) lo = mid; else hi = mid - 1;
      }
      return lo;
    }
  }
}
