using System.Text;

namespace Welvavel;

internal sealed partial class FileIndex {
  sealed partial class Volume {
    /// <summary>
    /// Appends one entry and returns its id: the UTF-8 name plus a NUL to Names, its
    /// <see cref="Lowercase"/> form plus a NUL to Lower, the parent link and the directory flag.
    /// The buffers double when full, so ids stay in LowerStart order (EntryAt relies on it).
    /// </summary>
    public int Add(ReadOnlySpan<char> name, bool isDir, int parent) {
      var id = Count;
      if (id == LowerStart.Length) {
        var n = id * 2;
        Array.Resize(ref LowerStart, n); Array.Resize(ref NameStart, n);
        Array.Resize(ref Parent, n); Array.Resize(ref Flags, n);
      }
      var max = Encoding.UTF8.GetMaxByteCount(name.Length) + 1;
      if (NamesLen + max > Names.Length) Array.Resize(ref Names, Math.Max(Names.Length * 2, NamesLen + max));
      if (LowerLen + max > Lower.Length) Array.Resize(ref Lower, Math.Max(Lower.Length * 2, LowerLen + max));

      NameStart[id] = NamesLen;
      NamesLen += Encoding.UTF8.GetBytes(name, Names.AsSpan(NamesLen));
      Names[NamesLen++] = 0;

      Span<char> lw = name.Length <= 512 ? stackalloc char[name.Length] : new char[name.Length];
      FileIndex.Lowercase(name, lw);
      LowerStart[id] = LowerLen;
      LowerLen += Encoding.UTF8.GetBytes(lw, Lower.AsSpan(LowerLen));
      Lower[LowerLen++] = 0;

      Parent[id] = parent;
      Flags[id] = (byte)(isDir ? 1 : 0);
      Count++;
      return id;
    }
  }
}
