/*
 * Reads a PDF byte array into a lazily parsed object graph, lets callers crop pages and recompress
 * images and streams, and serializes what remains into a new file. Load first follows the
 * cross-reference chain and falls back to a regex scan of the whole file, then rejects files whose
 * trailer has an Encrypt entry or whose Root does not resolve to a dictionary. Objects are parsed
 * on demand through Get and kept in a per-number cache. Crop and Compress edit those cached
 * instances in place, and Save reads the same instances back through Get. Save walks everything
 * reachable from Root and Info, renumbers it from 1 and writes a plain xref table.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Imaging;

namespace Welvavel;

/// <summary>
/// Our own minimal PDF engine, purpose-built for shrinking and cropping scanned
/// documents:
///
///   - the objects reachable from the trailer are written into a fresh file with
///     a classic xref table; everything else is dropped;
///   - photographic images become baseline DCT (JPEG), optionally downscaled;
///     other streams are deflated at maximum compression;
///   - image masks, SMask targets, palette-indexed/CMYK/1-bit images, anything
///     filtered we don't understand, and anything that wouldn't actually shrink
///     are left untouched.
///
/// Encrypted PDFs are rejected; broken cross-reference data is rebuilt by
/// scanning the file for objects.
/// </summary>
sealed class PdfLite
{
    /// <summary>
    /// Base type of the parsed object model; Save and Ser dispatch on the concrete subclasses with
    /// pattern matching.
    /// </summary>
    public abstract class Obj { }
    /// <summary>
    /// Shared singleton; Resolve and Get return it for missing, free or unparsable objects, so
    /// callers can type-test a result without null checks.
    /// </summary>
    public sealed class PNull : Obj { public static readonly PNull I = new(); }
    public sealed class PBool(bool v) : Obj { public readonly bool V = v; }
    public sealed class PNum(double v) : Obj { public readonly double V = v; }
    public sealed class PName(string v) : Obj { public readonly string V = v; }
    public sealed class PStr(byte[] v) : Obj { public readonly byte[] V = v; }
    public sealed class PKw(string v) : Obj { public readonly string V = v; }   // keywords like obj / endobj / R
    public sealed class PArr : Obj { public readonly List<Obj> V = []; }
    /// <summary>
    /// Indirect reference; lookups use only N, and Save rewrites every reference with generation 0.
    /// </summary>
    public sealed class PRef(int n, int g) : Obj { public readonly int N = n, G = g; }
    /// <summary>
    /// Dictionary kept as an ordered list of pairs, so keys are written back in their original
    /// order.
    /// </summary>
    public sealed class PDict : Obj
    {
        /// <summary>
        /// Duplicate keys can exist when parsed input repeats a key; Get and Set then act on the
        /// first occurrence only.
        /// </summary>
        public readonly List<KeyValuePair<string, Obj>> V = [];
        public Obj Get(string k)
        {
            foreach (var kv in V) if (kv.Key == k) return kv.Value;
            return null;
        }
        /// <summary>
        /// Replaces an existing value at its current position, so the key order stays stable across
        /// edits; unknown keys are appended.
        /// </summary>
        public void Set(string k, Obj v)
        {
            for (int i = 0; i < V.Count; i++) if (V[i].Key == k) { V[i] = new(k, v); return; }
            V.Add(new(k, v));
        }
        /// <summary>
        /// Removes every occurrence of the key, including duplicates left by the parser.
        /// </summary>
        public void Remove(string k) => V.RemoveAll(kv => kv.Key == k);
    }
    /// <summary>
    /// Data holds the raw, still-filtered bytes; Decode produces the filtered-off content, and
    /// Compress swaps Data and the dictionary together.
    /// </summary>
    public sealed class PStream(PDict d, byte[] data) : Obj { public PDict D = d; public byte[] Data = data; }

    // ---------------------------------------------------------------
    // Tokenizer / parser
    // ---------------------------------------------------------------
    sealed class Lex(byte[] b, int pos)
    {
        /// <summary>
        /// Cursor into B; callers save and restore it to try a token and back out, as ParseIndirect
        /// and ReadTable do.
        /// </summary>
        public int P = pos;
        private readonly byte[] B = b;
        /// <summary>
        /// PDF white-space bytes: NUL, tab, line feed, form feed, carriage return and space.
        /// </summary>
        public static bool Ws(byte c) => c is 0 or 9 or 10 or 12 or 13 or 32;
        /// <summary>
        /// Bytes that end a bare word; '%' is included so a comment directly after a token is not
        /// swallowed into it.
        /// </summary>
        public static bool Delim(byte c) => c is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

        /// <summary>
        /// Skips white space and '%' comments up to the end of the line; it stops at the first byte
        /// that starts a token or at the end of input.
        /// </summary>
        public void Skip()
        {
            while (P < B.Length)
            {
                if (Ws(B[P])) { P++; continue; }
                if (B[P] == '%') { while (P < B.Length && B[P] != '\n' && B[P] != '\r') P++; continue; }
                break;
            }
        }

        /// <summary>
        /// Returns the next run of regular bytes, or an empty string when the cursor sits on a
        /// delimiter or at the end of input.
        /// </summary>
        public string Word()
        {
            Skip();
            int s = P;
            while (P < B.Length && !Ws(B[P]) && !Delim(B[P])) P++;
            return Encoding.Latin1.GetString(B, s, P - s);
        }

        /// <summary>
        /// The length cap keeps candidates to ten digits at most, which the reference lookahead in
        /// Parse requires before treating a word as an object number.
        /// </summary>
        private static bool IsInt(string w) => w.Length > 0 && w.Length < 11 && w.All(char.IsAsciiDigit);

        /// <summary>
        /// Parses one object at the cursor and leaves P just past it; closing brackets and bare
        /// words come back as PKw, which the array and dictionary loops use as a stop signal.
        /// </summary>
        public Obj Parse(int depth = 0)
        {
            // Nesting guard: arrays and dictionaries recurse with depth + 1, so input nested more
            // than 200 levels throws instead of exhausting the stack.
            if (depth > 200) throw new InvalidDataException("çok derin");
            Skip();
            if (P >= B.Length) throw new EndOfStreamException();
            byte c = B[P];

            if (c == '/')
            {
                P++;
                var sb = new StringBuilder();
                while (P < B.Length && !Ws(B[P]) && !Delim(B[P]))
                {
                    // A '#' followed by two hex digits is decoded as one byte, so "/A#20B" yields
                    // the name "A B"; a lone '#' is kept literally.
                    if (B[P] == '#' && P + 2 < B.Length && Uri.IsHexDigit((char)B[P + 1]) && Uri.IsHexDigit((char)B[P + 2]))
                    { sb.Append((char)Convert.ToByte(Encoding.Latin1.GetString(B, P + 1, 2), 16)); P += 3; }
                    else sb.Append((char)B[P++]);
                }
                return new PName(sb.ToString());
            }

            // Arrays end at ']' or at the end of input; a returned keyword such as a stray
            // "endobj" or ')' also ends the array and is dropped, so truncated or damaged input
            // still yields a partial array.
            if (c == '[')
            {
                P++;
                var arr = new PArr();
                while (true)
                {
                    Skip();
                    if (P >= B.Length) break;                       // truncated
                    if (B[P] == ']') { P++; break; }
                    var e = Parse(depth + 1);
                    if (e is PKw) break;
                    arr.V.Add(e);
                }
                return arr;
            }

            // Dictionaries are read as key/value pairs until ">>"; a key that is not a name is
            // skipped, and a keyword in either position ends the dictionary early.
            if (c == '<' && P + 1 < B.Length && B[P + 1] == '<')
            {
                P += 2;
                var d = new PDict();
                while (true)
                {
                    Skip();
                    if (P >= B.Length) break;
                    if (B[P] == '>' && P + 1 < B.Length && B[P + 1] == '>') { P += 2; break; }
                    var k = Parse(depth + 1);
                    if (k is not PName n) { if (k is PKw) break; continue; }   // skip garbage
                    var v = Parse(depth + 1);
                    if (v is PKw) break;
                    d.V.Add(new(n.V, v));
                }
                return d;
            }

            // Hex string: every non-hex byte up to '>' is ignored, so "<41 4>" collects "414", is
            // padded to "4140" and decodes to 0x41 0x40.
            if (c == '<')
            {
                P++;
                var sb = new StringBuilder();
                while (P < B.Length && B[P] != '>') { if (Uri.IsHexDigit((char)B[P])) sb.Append((char)B[P]); P++; }
                P++; // skip '>'
                if (sb.Length % 2 == 1) sb.Append('0');
                return new PStr(Convert.FromHexString(sb.ToString()));
            }

            // Literal string: depth2 counts unescaped parentheses, so "(a(b)c)" returns "a(b)c"
            // and only the matching ')' ends it.
            if (c == '(')
            {
                P++;
                var list = new List<byte>();
                // Starts at one for the opening parenthesis already consumed.
                int depth2 = 1;
                while (P < B.Length)
                {
                    byte ch = B[P++];
                    if (ch == '\\' && P < B.Length)
                    {
                        byte e = B[P++];
                        switch (e)
                        {
                            case (byte)'n': list.Add((byte)'\n'); break;
                            case (byte)'r': list.Add((byte)'\r'); break;
                            case (byte)'t': list.Add((byte)'\t'); break;
                            case (byte)'b': list.Add((byte)'\b'); break;
                            case (byte)'f': list.Add((byte)'\f'); break;
                            // A backslash before an end-of-line is a line continuation and adds
                            // nothing; after a CR, a following LF is consumed too.
                            case (byte)'\n': break;
                            case (byte)'\r': if (P < B.Length && B[P] == '\n') P++; break;
                            default:
                                // Octal escapes take up to three digits, so "\101" gives 65 and
                                // "\0" gives 0; any other escaped byte, such as '(' or '\', is
                                // kept as is.
                                if (e is >= (byte)'0' and <= (byte)'7')
                                {
                                    int v = e - '0', cnt = 0;
                                    while (cnt < 2 && P < B.Length && B[P] is >= (byte)'0' and <= (byte)'7') { v = v * 8 + (B[P++] - '0'); cnt++; }
                                    list.Add((byte)v);
                                }
                                else list.Add(e);
                                break;
                        }
                        continue;
                    }
                    if (ch == '(') depth2++;
                    else if (ch == ')') { if (--depth2 == 0) break; }
                    list.Add(ch);
                }
                return new PStr([.. list]);
            }

            // Closing brackets and braces are returned as one-character keywords, which the array
            // and dictionary loops recognize as terminators.
            if (c is (byte)')' or (byte)']' or (byte)'}' or (byte)'>' || c == '{')
            {
                P++;
                return new PKw(((char)c).ToString());
            }

            // number or keyword
            string w = Word();
            // Consumes one byte so that callers which skip or stop on keywords always make
            // progress.
            if (w.Length == 0) { P++; return new PKw(""); }
            if (w == "true") return new PBool(true);
            if (w == "false") return new PBool(false);
            if (w == "null") return PNull.I;
            // An integer may begin an indirect reference: "12 0 R" becomes PRef(12, 0); for "3 4
            // 5" the third word is not R, so P is restored and only the number 3 is returned.
            if (IsInt(w))
            {
                int save = P;
                string w2 = Word();
                if (IsInt(w2) && Word() == "R") return new PRef(int.Parse(w), int.Parse(w2));
                P = save;
                return new PNum(double.Parse(w, System.Globalization.CultureInfo.InvariantCulture));
            }
            // Non-integer numbers such as "-1.5" or ".25" are parsed with the invariant culture;
            // anything else, like "obj", "stream" or "R", becomes a keyword.
            if (double.TryParse(w, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dv)) return new PNum(dv);
            return new PKw(w);
        }
    }

    // ---------------------------------------------------------------
    // Document: parse, object access, write
    // ---------------------------------------------------------------
    private readonly byte[] b;
    /// <summary>
    /// Free entries are stored as -1 and entries from a newer section are never overwritten, which
    /// ReadTable and ReadXrefStream rely on.
    /// </summary>
    private readonly Dictionary<int, long> off1 = [];                 // uncompressed: offset
    private readonly Dictionary<int, (int stm, int idx)> off2 = [];   // compressed in object streams
    /// <summary>
    /// Every parsed object by number, including PNull for failures; edits made by Crop and Compress
    /// live on these instances until Save.
    /// </summary>
    private readonly Dictionary<int, Obj> cache = [];
    /// <summary>
    /// Per object stream: its decoded bytes, the First offset and the header pairs of object number
    /// and relative offset.
    /// </summary>
    private readonly Dictionary<int, (byte[] raw, int first, List<(int n, int off)> idx)> stms = [];
    /// <summary>
    /// Trailer of the newest xref section, or the dictionary Rebuild assembles; Root, Info, ID and
    /// Encrypt are read from here.
    /// </summary>
    private PDict trailer = new();

    private PdfLite(byte[] data) => b = data;

    /// <summary>
    /// Any failure while reading xref data discards the partial tables, and Rebuild then runs when
    /// no Root, no entries or no catalog dictionary were found.
    /// </summary>
    public static PdfLite Load(byte[] data)
    {
        var d = new PdfLite(data);
        try { d.ReadXref(); }
        catch { d.off1.Clear(); d.off2.Clear(); }
        // Resolve here also fills the cache; Rebuild clears it before starting over, so nothing
        // parsed from a bad xref offset survives.
        if (d.trailer.Get("Root") == null || (d.off1.Count + d.off2.Count) == 0 || d.Resolve(d.trailer.Get("Root")) is not PDict)
            d.Rebuild();
        if (d.trailer.Get("Encrypt") != null) throw new InvalidOperationException(L.T("Bu PDF şifreli; şifreli PDF'ler düzenlenemiyor.", "This PDF is encrypted; encrypted PDFs can't be edited."));
        if (d.Resolve(d.trailer.Get("Root")) is not PDict) throw new InvalidOperationException(L.T("Bu PDF okunamadı (bozuk olabilir).", "This PDF couldn't be read (it may be damaged)."));
        return d;
    }

    /// <summary>
    /// Non-reference values pass through unchanged and a C# null becomes PNull, so lookups of
    /// absent keys can be type-tested directly.
    /// </summary>
    public Obj Resolve(Obj o) => o is PRef r ? Get(r.N) : o ?? PNull.I;

    /// <summary>
    /// Uncompressed objects win over compressed ones when a number appears in both maps; any
    /// exception during parsing yields PNull instead of propagating.
    /// </summary>
    public Obj Get(int n)
    {
        if (cache.TryGetValue(n, out var hit)) return hit;
        Obj o = PNull.I;
        try
        {
            if (off1.TryGetValue(n, out long at)) o = ParseIndirect(at, n) ?? (Obj)PNull.I;
            else if (off2.TryGetValue(n, out var ix)) o = FromStm(ix.stm, ix.idx, n);
        }
        catch { o = PNull.I; }
        // Failures are cached as well, so a broken object is parsed only once.
        cache[n] = o;
        return o;
    }

    /// <summary>
    /// True even for free entries, since those are stored in off1 with -1.
    /// </summary>
    private bool Exists(int n) => off1.ContainsKey(n) || off2.ContainsKey(n);

    /// <summary>
    /// Parses "num gen obj" at a byte offset; expect = -1 accepts any number, otherwise a mismatch
    /// returns null so a wrong offset never yields an unrelated object.
    /// </summary>
    private Obj ParseIndirect(long at, int expect)
    {
        var lx = new Lex(b, (int)at);
        // A mismatch returns null, which Get turns into PNull.
        if (!int.TryParse(lx.Word(), out int num) || (expect >= 0 && num != expect)) return null;
        lx.Word();                                      // generation
        if (lx.Word() != "obj") return null;
        var o = lx.Parse();
        if (o is not PDict d) return o;
        lx.Skip();
        int save = lx.P;
        // A dictionary not followed by the "stream" keyword is a plain dictionary, and the cursor
        // is put back.
        if (lx.Word() != "stream") { lx.P = save; return d; }
        int s = lx.P;
        // The stream body starts after one CR, one LF or a CRLF that follows the keyword.
        if (s < b.Length && b[s] == '\r') s++;
        if (s < b.Length && b[s] == '\n') s++;
        // Length may be an indirect reference, so it goes through Resolve and can trigger parsing
        // of another object.
        int len = Resolve(d.Get("Length")) is PNum lv ? (int)lv.V : -1;
        // The declared length is used only if "endstream" follows it after optional white space;
        // otherwise the keyword is searched for instead.
        if (len >= 0 && s + len <= b.Length && IsEndStream(s + len))
            return new PStream(d, b.AsSpan(s, len).ToArray());
        // length unusable — scan to the "endstream" keyword, shaving trailing EOLs
        int e = IndexOf("endstream", s);
        if (e < 0) e = b.Length;
        int end = e;
        if (end > s && b[end - 1] == '\n') end--;
        if (end > s && b[end - 1] == '\r') end--;
        return new PStream(d, b.AsSpan(s, end - s).ToArray());
    }

    /// <summary>
    /// Checks for the "endstream" keyword at p after skipping white space.
    /// </summary>
    private bool IsEndStream(int p)
    {
        while (p < b.Length && Lex.Ws(b[p])) p++;
        return p + 9 <= b.Length && Encoding.Latin1.GetString(b, p, 9) == "endstream";
    }

    /// <summary>
    /// Byte search from a start position, returning an absolute index or -1.
    /// </summary>
    private int IndexOf(string s, int from)
    {
        byte[] needle = Encoding.Latin1.GetBytes(s);
        int rel = b.AsSpan(from).IndexOf(needle);
        return rel < 0 ? -1 : from + rel;
    }

    /// <summary>
    /// Loads an object from an object stream; the stream is decoded and its header of N
    /// number/offset pairs is read once and cached in stms.
    /// </summary>
    private Obj FromStm(int stm, int idx, int n)
    {
        if (!stms.TryGetValue(stm, out var st))
        {
            if (Get(stm) is not PStream so) return PNull.I;
            byte[] raw = Decode(so) ?? [];
            // Missing N or First default to zero, which yields an empty index, so every lookup in
            // that stream returns PNull.
            int cnt = Resolve(so.D.Get("N")) is PNum np ? (int)np.V : 0;
            int first = Resolve(so.D.Get("First")) is PNum fp ? (int)fp.V : 0;
            var lx = new Lex(raw, 0);
            var ixs = new List<(int, int)>();
            // Header pairs that fail to parse are skipped, so list positions can drift from the
            // xref indices; the lookup below copes with that.
            for (int k = 0; k < cnt; k++)
                if (int.TryParse(lx.Word(), out int num) && int.TryParse(lx.Word(), out int off))
                    ixs.Add((num, off));
            stms[stm] = st = (raw, first, ixs);
        }
        // The xref index is a fast path only when the pair at that position has the expected
        // number; otherwise the list is searched by number, as Rebuild's calls with idx = -1 do.
        var e = idx >= 0 && idx < st.idx.Count && st.idx[idx].n == n ? st.idx[idx] : st.idx.FirstOrDefault(x => x.n == n);
        if (e == default) return PNull.I;
        return new Lex(st.raw, st.first + e.off).Parse();
    }

    /// <summary>
    /// Reads the newest xref section first and follows Prev links back, so entries already recorded
    /// take precedence over older sections.
    /// </summary>
    private void ReadXref()
    {
        // Only the last 2048 bytes are searched for "startxref", and the last match is used in
        // case a file carries several.
        int tail = Math.Max(0, b.Length - 2048);
        var m = Regex.Matches(Encoding.Latin1.GetString(b, tail, Math.Min(2048, b.Length)), @"startxref\s+(\d+)");
        if (m.Count == 0) throw new InvalidDataException("startxref yok");
        long at = long.Parse(m[^1].Groups[1].Value);
        var seen = new HashSet<long>();
        bool first = true;
        // The seen set stops on offsets already visited, so a Prev cycle cannot loop forever; an
        // offset of zero or past the end ends the chain.
        while (at > 0 && at < b.Length && seen.Add(at))
        {
            var lx = new Lex(b, (int)at);
            int save = lx.P;
            PDict t;
            if (lx.Word() == "xref") { t = ReadTable(lx); }
            else { lx.P = save; t = ReadXrefStream(at); }
            // Only the newest trailer is kept; older ones contribute only xref entries and Prev
            // links.
            if (first) { trailer = t; first = false; }
            // hybrid-reference files keep some objects only in an xref stream
            if (Resolve(t.Get("XRefStm")) is PNum xs) { try { ReadXrefStream((long)xs.V); } catch { } }
            // A section without Prev ends the walk by setting at to zero.
            at = Resolve(t.Get("Prev")) is PNum pv ? (long)pv.V : 0;
        }
    }

    /// <summary>
    /// Reads subsections of "first count" headers followed by count 20-byte entries until the
    /// "trailer" keyword, then parses the trailer dictionary.
    /// </summary>
    private PDict ReadTable(Lex lx)
    {
        while (true)
        {
            int save = lx.P;
            string w = lx.Word();
            // A missing or malformed trailer dictionary gives an empty one, which Load's Root
            // check then sends to Rebuild.
            if (w == "trailer") return lx.Parse() as PDict ?? new PDict();
            // Anything other than a subsection header or "trailer" is malformed and throws, and
            // Load then discards the tables.
            if (!int.TryParse(w, out int first) || !int.TryParse(lx.Word(), out int cnt)) { lx.P = save; throw new InvalidDataException("xref"); }
            for (int k = 0; k < cnt; k++)
            {
                string e = lx.Word();
                lx.Word();
                string kind = lx.Word();
                // Example: subsection "5 2" with entries "0000000017 00000 n" and "0000000000
                // 65535 f" maps object 5 to offset 17 and marks object 6 free; an in-use entry at
                // offset 0 is ignored.
                if (kind == "n" && long.TryParse(e, out long o) && o > 0) off1.TryAdd(first + k, o);
                else if (kind == "f") off1.TryAdd(first + k, -1);
            }
        }
    }

    /// <summary>
    /// Decodes a cross-reference stream whose rows are big-endian fields of the widths in W; its
    /// dictionary doubles as the trailer for that section.
    /// </summary>
    private PDict ReadXrefStream(long at)
    {
        if (ParseIndirect(at, -1) is not PStream s) throw new InvalidDataException("xref akışı");
        byte[] d = Decode(s) ?? throw new InvalidDataException("xref akışı çözülemedi");
        // Each W entry is a byte width; a zero width means the field is absent and get returns the
        // default.
        int[] w = Resolve(s.D.Get("W")) is PArr wa ? wa.V.Select(x => Resolve(x) is PNum n ? (int)n.V : 0).ToArray() : null;
        if (w == null) throw new InvalidDataException("W");
        int size = Resolve(s.D.Get("Size")) is PNum sn ? (int)sn.V : 0;
        // Index lists pairs of first object number and count; without it a single run from 0 to
        // Size is assumed.
        int[] idx = Resolve(s.D.Get("Index")) is PArr ia ? ia.V.Select(x => Resolve(x) is PNum n ? (int)n.V : 0).ToArray() : [0, size];
        int stride = w.Sum();
        int p = 0;

        // Reads len bytes big-endian from the shared cursor p; with W [1 2 1], the row 01 00 1F 00
        // gives type 1, field one 31 and field two 0.
        long get(int len, long def)
        {
            if (len == 0) return def;
            long v = 0;
            for (int k = 0; k < len; k++) v = (v << 8) | d[p++];
            return v;
        }

        // Rows stop early when fewer than stride bytes remain, so a truncated stream yields only
        // its complete rows.
        for (int i = 0; i + 1 < idx.Length; i += 2)
            for (int k = 0; k < idx[i + 1] && p + stride <= d.Length; k++)
            {
                int num = idx[i] + k;
                // A missing type field defaults to 1, an uncompressed object.
                long type = get(w[0], 1), f1 = get(w[1], 0), f2 = get(w[2], 0);
                // Entries already known from a newer section are skipped, except free marks, which
                // an in-use entry replaces; the fields are still read first so the cursor stays
                // aligned with the stride.
                if (off2.ContainsKey(num) || off1.TryGetValue(num, out long known) && (known != -1 || type is not (1 or 2))) continue;
                // Type 1 stores a byte offset; type 2 stores the containing object stream and the
                // index inside it; anything else is recorded as free.
                if (type == 1) off1[num] = f1;
                else if (type == 2) { off1.Remove(num); off2[num] = ((int)f1, (int)f2); }
                else off1[num] = -1;
            }
        return s.D;
    }

    /// <summary>
    /// Recovery path: finds objects by regex, takes the last trailer that names a Root, indexes
    /// objects inside object streams, and finally falls back to searching for a Catalog dictionary.
    /// </summary>
    private void Rebuild()
    {
        off1.Clear(); off2.Clear(); cache.Clear(); stms.Clear();
        string txt = Encoding.Latin1.GetString(b);
        // The lookbehind stops a match from starting mid-number; a later definition of the same
        // number overwrites an earlier one, so the last one in the file wins.
        foreach (Match om in Regex.Matches(txt, @"(?<![\d])(\d{1,7})\s+(\d{1,5})\s+obj\b"))
            off1[int.Parse(om.Groups[1].Value)] = om.Index;
        PDict root = null;
        foreach (Match t in Regex.Matches(txt, @"trailer\s*<<"))
        {
            try
            {
                // Parsing starts seven bytes in, right after the word "trailer", so the lexer
                // begins at the following "<<".
                var d = new Lex(b, t.Index + 7).Parse() as PDict;
                if (d != null && d.Get("Root") != null) root = d;   // keep the LAST trailer
            }
            catch { }
        }
        // Keys are copied because Get on each object can reach FromStm, and the loop adds entries
        // while walking the numbers.
        foreach (int num in off1.Keys.ToList())
        {
            if (Get(num) is not PStream st || Resolve(st.D.Get("Type")) is not PName n || n.V != "ObjStm") continue;
            FromStm(num, -1, -1);
            // Objects inside a stream are added only when no top-level definition exists, since
            // top-level objects were found directly in the file.
            if (stms.TryGetValue(num, out var sm))
                for (int i = 0; i < sm.idx.Count; i++)
                    if (!off1.ContainsKey(sm.idx[i].n)) off2.TryAdd(sm.idx[i].n, (num, i));
        }
        // Without any usable trailer, the first dictionary with /Type /Catalog found is made the
        // Root, with generation 0.
        if (root == null)
        {
            root = new PDict();
            foreach (int num in off1.Keys.Concat(off2.Keys))
                if (Get(num) is PDict d && Resolve(d.Get("Type")) is PName tn && tn.V == "Catalog") { root.Set("Root", new PRef(num, 0)); break; }
        }
        trailer = root;
    }

    /// <summary>
    /// Applies the Filter chain in order, pairing each filter with the DecodeParms entry at the
    /// same position; it returns null as soon as a filter is not one of the supported ones, so the
    /// caller leaves that stream alone.
    /// </summary>
    public byte[] Decode(PStream s)
    {
        // A single name and an array of names both become a list; a non-name entry becomes "" and
        // later hits the default case.
        var filters = Resolve(s.D.Get("Filter")) is PName n ? [n.V] : Resolve(s.D.Get("Filter")) is PArr fa ? fa.V.Select(x => (Resolve(x) as PName)?.V ?? "").ToList() : [];
        // Array entries that are not dictionaries become null and are treated as absent
        // parameters.
        var parms = Resolve(s.D.Get("DecodeParms")) is PDict pd ? [pd] :
                    Resolve(s.D.Get("DecodeParms")) is PArr pa ? pa.V.Select(x => Resolve(x) as PDict).ToList() : [];
        byte[] d = s.Data;
        for (int f = 0; f < filters.Count; f++)
        {
            var p = f < parms.Count ? parms[f] : null;
            switch (filters[f])
            {
                case "FlateDecode" or "Fl":
                    d = Inflate(d);
                    // Unpredict returns null for an unsupported predictor, which is turned into an
                    // exception here rather than passing predicted bytes on as decoded data.
                    byte[] up = Unpredict(d, p);
                    d = up ?? throw new InvalidDataException("öngörü");
                    break;
                case "ASCIIHexDecode" or "AHx":
                    d = AsciiHex(d);
                    break;
                case "ASCII85Decode" or "A85":
                    d = Ascii85(d);
                    break;
                default:
                    return null;                        // losslessly undecodable → untouched
            }
        }
        return d;
    }

    /// <summary>
    /// Tries a zlib-wrapped stream first and falls back to raw deflate past the two-byte header;
    /// whatever was decompressed before an error is returned if it is non-empty.
    /// </summary>
    private static byte[] Inflate(byte[] d)
    {
        // Try zlib-wrapped data first, then raw deflate past the 2-byte header.
        foreach (int skip in new[] { 0, 2 })
        {
            using var o = new MemoryStream();
            try
            {
                // With fewer than two bytes the second pass cannot open its input; the exception
                // is caught and the method ends by throwing InvalidDataException.
                using (var inp = new MemoryStream(d, skip, d.Length - skip))
                using (Stream z = skip == 0 ? new ZLibStream(inp, CompressionMode.Decompress) : new DeflateStream(inp, CompressionMode.Decompress))
                {
                    byte[] buf = new byte[81920];
                    int got;
                    while ((got = z.Read(buf, 0, buf.Length)) > 0) o.Write(buf, 0, got);
                }
                return o.ToArray();
            }
            catch
            {
                if (o.Length > 0) return o.ToArray();   // partial result is still usable
            }
        }
        throw new InvalidDataException("Flate");
    }

    /// <summary>
    /// Reverses PNG row predictors: each row carries a leading filter-type byte, and the decoded
    /// previous row feeds the Up, Average and Paeth filters.
    /// </summary>
    private byte[] Unpredict(byte[] d, PDict p)
    {
        int pred = Resolve(p?.Get("Predictor")) is PNum pr ? (int)pr.V : 1;
        if (pred < 10) return pred == 1 ? d : null;     // only PNG predictors (>= 10) are supported
        int colors = Resolve(p?.Get("Colors")) is PNum c ? (int)c.V : 1;
        int bpc = Resolve(p?.Get("BitsPerComponent")) is PNum bv ? (int)bv.V : 8;
        int cols = Resolve(p?.Get("Columns")) is PNum cv ? (int)cv.V : 1;
        if (colors < 1 || bpc < 1 || cols < 1) return null;
        // Row length in bytes, rounded up: Colors 3, 8 bits and Columns 100 give 300 bytes, so
        // each encoded row is 301 bytes including the filter byte.
        long rowBytes = ((long)colors * bpc * cols + 7) / 8;
        if (rowBytes + 1 > d.Length) return [];           // not even one full row
        // Integer division drops a trailing partial row.
        int rowLen = (int)rowBytes, rows = d.Length / (rowLen + 1);
        // Bytes per pixel, at least 1: for the example above it is 3, and below 8 bits per sample
        // it comes out as 1.
        int bpp = (int)Math.Max(1, Math.Min(rowLen, (long)colors * bpc / 8));
        byte[] outp = new byte[rows * rowLen], prev = new byte[rowLen];
        for (int r = 0; r < rows; r++)
        {
            // Filter types follow PNG: 0 None, 1 Sub, 2 Up, 3 Average, 4 Paeth; any other value
            // leaves the row unchanged.
            byte ft = d[r * (rowLen + 1)];
            var row = outp.AsSpan(r * rowLen, rowLen);
            d.AsSpan(r * (rowLen + 1) + 1, rowLen).CopyTo(row);
            for (int x = 0; x < rowLen; x++)
            {
                // Left and upper-left are zero for the first pixel of each row, and up is zero on
                // the first row because prev starts as zeros.
                int left = x < bpp ? 0 : row[x - bpp], up = prev[x], ul = x < bpp ? 0 : prev[x - bpp];
                row[x] = ft switch
                {
                    1 => (byte)(row[x] + left),
                    2 => (byte)(row[x] + up),
                    3 => (byte)(row[x] + ((left + up) >> 1)),
                    4 => (byte)(row[x] + Paeth(left, up, ul)),
                    _ => row[x],
                };
            }
            row.CopyTo(prev);
        }
        return outp;
    }

    /// <summary>
    /// PNG Paeth predictor: picks whichever of left, up and upper-left is closest to left + up -
    /// upper-left, preferring left, then up, on ties.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        int pp = a + b - c, pa = Math.Abs(pp - a), pb = Math.Abs(pp - b), pc = Math.Abs(pp - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>
    /// Collects hex digits up to '&gt;', ignoring white space and other bytes; an odd count is
    /// padded with '0'.
    /// </summary>
    private static byte[] AsciiHex(byte[] d)
    {
        var sb = new StringBuilder();
        foreach (byte ch in d)
        {
            if (ch == '>') break;
            if (Uri.IsHexDigit((char)ch)) sb.Append((char)ch);
        }
        if (sb.Length % 2 == 1) sb.Append('0');
        return Convert.FromHexString(sb.ToString());
    }

    /// <summary>
    /// Decodes groups of five base-85 digits into four bytes; '~' ends the data and bytes outside
    /// '!'..'u' are ignored.
    /// </summary>
    private static byte[] Ascii85(byte[] d)
    {
        var outp = new List<byte>();
        int[] grp = new int[5];
        int n = 0;
        foreach (byte ch in d)
        {
            if (ch == '~') break;
            // 'z' stands for four zero bytes, but only between groups; inside a group it falls
            // through and is skipped as out of range.
            if (ch == 'z' && n == 0) { outp.AddRange(new byte[4]); continue; }
            if (ch < '!' || ch > 'u') continue;
            grp[n++] = ch - '!';
            if (n == 5)
            {
                uint v = 0;
                foreach (int g in grp) v = v * 85 + (uint)g;
                outp.AddRange([(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v]);
                n = 0;
            }
        }
        // A final partial group of n digits is padded with 'u' (84) and yields n - 1 bytes, so
        // three trailing digits give two bytes; a single leftover digit gives nothing.
        if (n > 1)
        {
            for (int i = n; i < 5; i++) grp[i] = 84;
            uint v = 0;
            foreach (int g in grp) v = v * 85 + (uint)g;
            for (int i = 0; i < n - 1; i++) outp.Add((byte)(v >> (24 - 8 * i)));
        }
        return [.. outp];
    }

    /// <summary>
    /// Compresses into a zlib-wrapped stream, the form FlateDecode readers expect.
    /// </summary>
    private static byte[] Deflate(byte[] d)
    {
        using var ms = new MemoryStream();
        // The ZLibStream must be disposed before ToArray so the final deflate block is flushed;
        // leaveOpen keeps ms usable afterwards.
        using (var z = new ZLibStream(ms, CompressionLevel.SmallestSize, true)) z.Write(d);
        return ms.ToArray();
    }

    // ---------------------------------------------------------------
    // Pages
    // ---------------------------------------------------------------
    public sealed record Page(PDict D, double[] Box, int Rotate);    // Box: [x0,y0,x1,y1]

    /// <summary>
    /// Walks the page tree depth-first with an explicit stack, carrying inherited MediaBox, CropBox
    /// and Rotate down to each leaf.
    /// </summary>
    public List<Page> Pages()
    {
        var list = new List<Page>();
        if (Resolve(trailer.Get("Root")) is not PDict cat || Resolve(cat.Get("Pages")) is not PDict root) return list;
        // Reference equality on dictionaries skips a node reached twice, so a cyclic or shared
        // Kids entry is visited only once.
        var seen = new HashSet<PDict>(ReferenceEqualityComparer.Instance);
        // Each stack entry holds the raw inherited values, which are resolved only when a leaf is
        // reached.
        var st = new Stack<(PDict n, Obj mb, Obj cb, Obj rot)>();
        st.Push((root, null, null, null));
        while (st.Count > 0)
        {
            var (n, mb, cb, rot) = st.Pop();
            if (!seen.Add(n)) continue;
            mb = n.Get("MediaBox") ?? mb;
            cb = n.Get("CropBox") ?? cb;
            rot = n.Get("Rotate") ?? rot;
            if (Resolve(n.Get("Kids")) is PArr kids)
            {
                // Kids are pushed in reverse so they pop in document order and the list matches
                // page order.
                for (int i = kids.V.Count - 1; i >= 0; i--)
                    if (Resolve(kids.V[i]) is PDict kd) st.Push((kd, mb, cb, rot));
            }
            else
            {
                // CropBox wins over MediaBox; with neither usable, a 612 by 792 point box is
                // assumed.
                double[] box = Box(cb) ?? Box(mb) ?? [0, 0, 612, 792];
                // Rotate is normalized into 0..359, so -90 becomes 270 and 450 becomes 90.
                int r = Resolve(rot) is PNum rn ? ((int)rn.V % 360 + 360) % 360 : 0;
                list.Add(new Page(n, box, r));
            }
        }
        return list;
    }

    /// <summary>
    /// Reads the first four numbers of a rectangle array; fewer than four entries or any non-number
    /// gives null.
    /// </summary>
    private double[] Box(Obj o)
    {
        if (Resolve(o) is not PArr a || a.V.Count < 4) return null;
        var v = a.V.Take(4).Select(x => Resolve(x) is PNum n ? n.V : double.NaN).ToArray();
        if (v.Any(double.IsNaN)) return null;
        // Corners are normalized, so [612 792 0 0] becomes [0 0 612 792].
        return [Math.Min(v[0], v[2]), Math.Min(v[1], v[3]), Math.Max(v[0], v[2]), Math.Max(v[1], v[3])];
    }

    /// <summary>
    /// Trim the picture itself: MediaBox/CropBox are rewritten to the chosen window
    /// (page content is never modified), and any TrimBox/BleedBox/ArtBox tied to the
    /// old page size is dropped so viewers and printers use the new one. The window is
    /// in VISUAL coordinates — what the preview shows — so it's converted per the
    /// page's /Rotate.
    /// </summary>
    public int Crop(double x0, double y0, double x1, double y1)
    {
        // Boxes come from Pages, so a page that inherits its boxes gets them written onto its own
        // dictionary, which overrides the inherited value.
        var pages = Pages();
        foreach (var pg in pages)
        {
            // The arguments are fractions of the visual page, with y measured from the top: for
            // Rotate 0, box [0 0 600 800], x 0.1..0.9 and y 0.25..0.5 give X 60..540 and Y
            // 400..600.
            double bx = pg.Box[0], by = pg.Box[1], bx1 = pg.Box[2], by1 = pg.Box[3];
            double w = bx1 - bx, h = by1 - by;
            int rot = pg.Rotate;
            // visual fractions → box fractions, per /Rotate (PDF rotates clockwise)
            (double X0, double X1, double Y0, double Y1) = rot switch
            {
                90 => (bx + y0 * w, bx + y1 * w, by + x0 * h, by + x1 * h),
                180 => (bx1 - x1 * w, bx1 - x0 * w, by + y0 * h, by + y1 * h),
                270 => (bx1 - y1 * w, bx1 - y0 * w, by1 - x1 * h, by1 - x0 * h),
                _ => (bx + x0 * w, bx + x1 * w, by1 - y1 * h, by1 - y0 * h),
            };
            // Builds a fresh array on each call, so MediaBox and CropBox get separate instances;
            // values are rounded to three decimals.
            PArr Rect()
            {
                var a = new PArr();
                foreach (double v in new[] { X0, Y0, X1, Y1 }) a.V.Add(new PNum(Math.Round(v, 3)));
                return a;
            }
            // Only the page dictionary changes; content streams keep their coordinates and the new
            // box just shows a window of them.
            pg.D.Set("MediaBox", Rect());
            pg.D.Set("CropBox", Rect());
            foreach (string k in new[] { "TrimBox", "BleedBox", "ArtBox" }) pg.D.Remove(k);
        }
        return pages.Count;
    }

    // ---------------------------------------------------------------
    // Compression
    // ---------------------------------------------------------------
    public (int images, int streams) Compress(int maxDim, long quality, CancellationToken ct)
    {
        // Counts of images recoded and other streams re-deflated, returned as the result.
        int imgs = 0, re = 0;
        // Free xref entries (-1) are excluded, and numbers present in both maps are deduplicated.
        var nums = off1.Where(kv => kv.Value > 0).Select(kv => kv.Key).Concat(off2.Keys).Distinct().ToList();
        // images used as an SMask stay lossless
        var smaskTargets = new HashSet<int>();
        // Only SMask entries that are direct references are recorded, so those target images skip
        // the lossy path.
        foreach (int num in nums)
            if (Get(num) is PStream sms && sms.D.Get("SMask") is PRef smr) smaskTargets.Add(smr.N);
        // page thumbnails and private app data are pure bloat
        foreach (var pg in Pages()) { pg.D.Remove("Thumb"); pg.D.Remove("PieceInfo"); }
        // Each stream is tried on its own: an exception skips that stream and the loop carries on
        // with the rest.
        foreach (int num in nums)
        {
            ct.ThrowIfCancellationRequested();
            if (Get(num) is not PStream s) continue;
            string type = (Resolve(s.D.Get("Type")) as PName)?.V;
            // Cross-reference and object streams are dropped by Save anyway, and Metadata streams
            // are left as they are.
            if (type is "XRef" or "ObjStm" or "Metadata") continue;
            try
            {
                // Images that Image declines, including SMask targets, still get the lossless
                // Restream pass.
                if ((Resolve(s.D.Get("Subtype")) as PName)?.V == "Image" && !smaskTargets.Contains(num) && Image(s, maxDim, quality)) imgs++;
                else if (Restream(s)) re++;
            }
            catch { }
        }
        return (imgs, re);
    }

    private bool Image(PStream s, int maxDim, long quality)
    {
        // Recodes one image to JPEG; it returns false and leaves the stream unchanged unless every
        // check passes and the result is clearly smaller.
        var d = s.D;
        // Stencil masks, custom Decode arrays and color-key masks depend on exact sample values,
        // so those images are skipped.
        if (Resolve(d.Get("ImageMask")) is PBool im && im.V || d.Get("Decode") != null || Resolve(d.Get("Mask")) is PArr) return false;
        // Only 8-bit samples are handled, which matches the one-byte-per-component layout ToBitmap
        // reads.
        if (Resolve(d.Get("BitsPerComponent")) is not PNum bpc || bpc.V != 8) return false;
        int w = Resolve(d.Get("Width")) is PNum wn ? (int)wn.V : 0, h = Resolve(d.Get("Height")) is PNum hn ? (int)hn.V : 0;
        if (w <= 0 || h <= 0) return false;
        int comps = Components(d.Get("ColorSpace"));
        // Only gray (1) and RGB (3) are recoded; Components returns 0 for everything it does not
        // recognize.
        if (comps is not (1 or 3)) return false;                // indexed / CMYK / separation → skip

        string[] filters = Resolve(d.Get("Filter")) is PName fn ? [fn.V] : Resolve(d.Get("Filter")) is PArr fa ? fa.V.Select(x => (Resolve(x) as PName)?.V ?? "").ToArray() : [];
        Bitmap bmp = null;
        try
        {
            // A lone DCT filter is decoded through System.Drawing; any other filter combination
            // besides none or a lone Flate is declined.
            if (filters is ["DCTDecode"] or ["DCT"])
            {
                using (var ms = new MemoryStream(s.Data))
                using (var img = System.Drawing.Image.FromStream(ms))
                {
                    // the decoded JPEG must match the dictionary's dimensions
                    if (img.Width != w || img.Height != h) return false;
                    bmp = new Bitmap(img);
                }
            }
            else if (filters.Length == 0 || filters is ["FlateDecode"] or ["Fl"])
            {
                // Decode also undoes any PNG predictor, and the length check ensures w * h * comps
                // samples are present before ToBitmap indexes into them.
                var raw = Decode(s);
                if (raw == null || raw.Length < (long)w * h * comps) return false;
                if (!PhotoLike(raw, w, h, comps)) return false;
                bmp = ToBitmap(raw, w, h, comps);
            }
            else return false;

            // Scale never exceeds 1: with w 4000, h 3000 and maxDim 2000 it is 0.5, giving 2000 by
            // 1500; smaller images keep their size.
            double scale = Math.Min(1.0, (double)maxDim / Math.Max(w, h));
            using var small = scale < 1 ? new Bitmap(bmp, Math.Max(1, (int)(w * scale)), Math.Max(1, (int)(h * scale))) : new Bitmap(bmp);
            byte[] jpg = Jpeg(small, quality);
            // The new data must be under 90% of the current stream, so a 100 KB stream needs a
            // JPEG below 90 KB.
            if (jpg.Length >= s.Data.Length * 0.9) return false;

            // Dictionary fields are rewritten together with the data so Width, Height, Filter and
            // color space describe the new JPEG.
            s.Data = jpg;
            d.Set("Filter", new PName("DCTDecode"));
            d.Remove("DecodeParms");
            d.Set("Width", new PNum(small.Width));
            d.Set("Height", new PNum(small.Height));
            d.Set("BitsPerComponent", new PNum(8));
            if (comps == 1) d.Set("ColorSpace", new PName("DeviceRGB"));   // the encoder always writes a three-component JPEG
            d.Remove("Length");
            return true;
        }
        finally { bmp?.Dispose(); }
    }

    /// <summary>
    /// Returns the number of color components for gray, RGB and ICC-based spaces, taking N from the
    /// ICC profile stream; every other space gives 0.
    /// </summary>
    private int Components(Obj cs)
    {
        if (Resolve(cs) is PName n)
            return n.V switch { "DeviceRGB" or "CalRGB" => 3, "DeviceGray" or "CalGray" => 1, _ => 0 };
        if (Resolve(cs) is PArr a && a.V.Count >= 1 && Resolve(a.V[0]) is PName t)
        {
            if (t.V == "ICCBased" && a.V.Count >= 2 && Resolve(a.V[1]) is PStream icc)
                return Resolve(icc.D.Get("N")) is PNum nn ? (int)nn.V : 0;
            if (t.V == "CalRGB") return 3;
            if (t.V == "CalGray") return 1;
        }
        return 0;
    }

    /// <summary>
    /// Samples about 20000 pixels, stepping evenly through the image and stopping once 1500
    /// distinct values are seen.
    /// </summary>
    private static bool PhotoLike(byte[] raw, int w, int h, int comps)
    {
        // Only recode genuinely photographic content: lots of distinct colors.
        // Flat synthetic graphics (logos, solid fills, charts) are left untouched.
        var set = new HashSet<int>();
        // Example: 1000 by 1000 gives step 50, so 20000 pixels are sampled.
        int total = w * h, step = Math.Max(1, total / 20000);
        for (int i = 0; i < total && set.Count < 1500; i += step)
        {
            int o = i * comps;
            set.Add(comps == 3 ? (raw[o] << 16) | (raw[o + 1] << 8) | raw[o + 2] : raw[o]);
        }
        // RGB needs 1500 distinct colors and gray 200 levels, and the image needs at least 40000
        // pixels, such as 200 by 200.
        return set.Count >= (comps == 3 ? 1500 : 200) && (long)w * h >= 40000;
    }

    /// <summary>
    /// Copies packed gray or RGB samples into a 24-bit bitmap, repeating the gray value across all
    /// three channels.
    /// </summary>
    private static Bitmap ToBitmap(byte[] raw, int w, int h, int comps)
    {
        var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        try
        {
            // The row buffer is stride-sized; its padding bytes past w * 3 stay zero.
            var row = new byte[bd.Stride];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int o = (y * w + x) * comps;
                    byte r = raw[o], g = comps == 3 ? raw[o + 1] : r, bb = comps == 3 ? raw[o + 2] : r;
                    // 24-bit GDI+ rows store blue, green, red, so the order is reversed from the
                    // PDF samples.
                    row[x * 3] = bb; row[x * 3 + 1] = g; row[x * 3 + 2] = r;
                }
                // Copies one full stride per row into the locked bitmap memory.
                System.Runtime.InteropServices.Marshal.Copy(row, 0, bd.Scan0 + y * bd.Stride, bd.Stride);
            }
        }
        finally { bmp.UnlockBits(bd); }
        return bmp;
    }

    /// <summary>
    /// Encodes with the system JPEG encoder at quality q, the GDI+ quality parameter on its 0 to
    /// 100 scale.
    /// </summary>
    private static byte[] Jpeg(Bitmap b, long q)
    {
        var enc = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var pars = new EncoderParameters(1);
        pars.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, q);
        using var ms = new MemoryStream();
        b.Save(ms, enc, pars);
        return ms.ToArray();
    }

    /// <summary>Re-deflate plain streams at max compression (and legacy-stream upgrade). Lossless by construction.</summary>
    private bool Restream(PStream s)
    {
        // Unfiltered streams of at least 64 bytes are deflated, and existing Flate streams of at
        // least 1 KB without DecodeParms are re-inflated and deflated again; other filters are
        // left alone.
        var f = Resolve(s.D.Get("Filter"));
        if (f is PNull)
        {
            // Each path needs at least a 5% saving: a 2000-byte stream must shrink below 1900
            // bytes.
            if (s.Data.Length < 64) return false;
            byte[] nd = Deflate(s.Data);
            if (nd.Length >= s.Data.Length * 0.95) return false;
            s.Data = nd;
            s.D.Set("Filter", new PName("FlateDecode"));
            s.D.Remove("DecodeParms");
            return true;
        }
        // Inflate throws on data it cannot read, and Compress catches that and leaves the stream
        // as it was.
        if (f is PName fn && fn.V == "FlateDecode" && s.D.Get("DecodeParms") == null && s.Data.Length >= 1024)
        {
            byte[] nd = Deflate(Inflate(s.Data));
            if (nd.Length >= s.Data.Length * 0.95) return false;
            s.Data = nd;
            return true;
        }
        return false;
    }

    // ---------------------------------------------------------------
    // Serializer
    // ---------------------------------------------------------------
    /// <summary>Garbage-collect: only objects reachable from the trailer survive a save.</summary>
    public byte[] Save()
    {
        // Maps old object numbers to new ones; order lists old numbers in the sequence they are
        // written.
        var used = new Dictionary<int, int>();
        var order = new List<int>();
        var st = new Stack<Obj>();
        // Null entries are skipped, so a trailer without Info adds nothing.
        static void push(Obj o, ref Stack<Obj> st) { if (o != null) st.Push(o); }
        push(trailer.Get("Root"), ref st);
        push(trailer.Get("Info"), ref st);
        while (st.Count > 0)
        {
            var cur = st.Pop();
            switch (cur)
            {
                case PRef r:
                    // Numbers already visited, free entries and unknown numbers are not assigned;
                    // Ser writes unassigned references as null.
                    if (used.ContainsKey(r.N) || !Exists(r.N)) break;        // null refs stay inline as `null`
                    var target = Get(r.N);
                    if (target is PNull) break;                              // missing object → inlined as null
                    // New numbers start at 1 and follow discovery order, so the catalog becomes
                    // object 1.
                    used[r.N] = order.Count + 1;
                    order.Add(r.N);
                    st.Push(target);
                    break;
                case PArr a:
                    // Children are pushed in reverse so they are visited in their written order.
                    for (int i = a.V.Count - 1; i >= 0; i--) st.Push(a.V[i]);
                    break;
                case PDict dd:
                    for (int i = dd.V.Count - 1; i >= 0; i--) st.Push(dd.V[i].Value);
                    break;
                case PStream ss:
                    st.Push(ss.D);
                    break;
            }
        }

        // Writes the header, each object at a recorded offset, the xref table and the trailer into
        // one stream.
        using var o = new MemoryStream();
        void wr(string s)
        {
            byte[] bb = Encoding.Latin1.GetBytes(s);
            o.Write(bb, 0, bb.Length);
        }

        wr("%PDF-1.7\n%");
        o.Write([0xE2, 0xE3, 0xCF, 0xD3, 0x0A]);
        // Slot 0 is left unused for the free-list head entry.
        var offs = new long[order.Count + 1];
        var sb = new StringBuilder();
        for (int i = 0; i < order.Count; i++)
        {
            // Byte offset where this object starts, taken before it is written, for its xref
            // entry.
            offs[i + 1] = o.Position;
            var obj = Get(order[i]);
            sb.Clear();
            sb.Append(i + 1).Append(" 0 obj\n");
            if (obj is PStream ss)
            {
                // Length is recomputed from the current data, because Compress may have replaced
                // it and removed the old entry.
                ss.D.Set("Length", new PNum(ss.Data.Length));
                Ser(sb, ss.D, used);
                sb.Append("\nstream\n");
                wr(sb.ToString());
                o.Write(ss.Data, 0, ss.Data.Length);
                wr("\nendstream\nendobj\n");
            }
            else
            {
                Ser(sb, obj, used);
                sb.Append("\nendobj\n");
                wr(sb.ToString());
            }
        }
        // Offset of the xref table, written after "startxref" so readers can find it.
        long xref = o.Position;
        sb.Clear();
        // Entries are written as one subsection covering objects 0 to order.Count, with object 0
        // as the free head at generation 65535.
        sb.Append("xref\n0 ").Append(order.Count + 1).Append("\n0000000000 65535 f \n");
        // Each entry is a ten-digit offset, a five-digit generation, "n", a space and a line feed:
        // exactly 20 bytes.
        for (int i = 1; i <= order.Count; i++) sb.Append(offs[i].ToString("D10")).Append(" 00000 n \n");
        var td = new PDict();
        td.Set("Size", new PNum(order.Count + 1));
        td.Set("Root", trailer.Get("Root"));
        // Info is kept only when it is a reference that received a new number.
        if (trailer.Get("Info") is PRef ir && used.ContainsKey(ir.N)) td.Set("Info", ir);
        if (Resolve(trailer.Get("ID")) is PArr ida) td.Set("ID", ida);     // the file's fingerprint — keep it
        sb.Append("trailer\n");
        Ser(sb, td, used);
        sb.Append("\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        wr(sb.ToString());
        return o.ToArray();
    }

    /// <summary>
    /// Writes one object as PDF syntax, turning references into new numbers through map.
    /// </summary>
    private static void Ser(StringBuilder sb, Obj o, Dictionary<int, int> map)
    {
        switch (o)
        {
            case PNull: sb.Append("null"); break;
            case PBool bo: sb.Append(bo.V ? "true" : "false"); break;
            case PNum nu:
                // Integral values below 1e15 are written without a decimal point; others get up to
                // six decimals, so 0.5 is "0.5" and 1e-7 is "0".
                if (Math.Abs(nu.V - Math.Round(nu.V)) < 1e-9 && Math.Abs(nu.V) < 1e15) sb.Append((long)Math.Round(nu.V));
                else sb.Append(nu.V.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture));
                break;
            case PName na:
                sb.Append('/');
                foreach (char ch in na.V)
                {
                    // Bytes outside '!'..'~', '#' and delimiters are escaped as #XX, so the name
                    // "A B" is written as "/A#20B".
                    if (ch < '!' || ch > '~' || ch == '#' || Lex.Delim((byte)ch)) sb.Append('#').Append(((int)ch & 0xFF).ToString("X2"));
                    else sb.Append(ch);
                }
                break;
            // Strings are always written in hex, so no escaping of parentheses or backslashes is
            // needed.
            case PStr str: sb.Append('<').Append(Convert.ToHexString(str.V)).Append('>'); break;
            case PArr a:
                sb.Append('[');
                for (int i = 0; i < a.V.Count; i++) { if (i > 0) sb.Append(' '); Ser(sb, a.V[i], map); }
                sb.Append(']');
                break;
            case PDict d:
                sb.Append("<<");
                foreach (var kv in d.V) { Ser(sb, new PName(kv.Key), map); sb.Append(' '); Ser(sb, kv.Value, map); sb.Append(' '); }
                sb.Append(">>");
                break;
            case PRef rr:
                // References whose target was not assigned a number are written as null.
                if (map.TryGetValue(rr.N, out int nn)) sb.Append(nn).Append(" 0 R"); else sb.Append("null");
                break;
            case PStream st: Ser(sb, st.D, map); break;
            case PKw: sb.Append("null"); break;  // can't happen for reachable values, but never emit broken syntax
        }
    }
}
