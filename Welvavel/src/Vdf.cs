using System.Text;

namespace Welvavel;

/// <summary>Steam'in metin KeyValues biçimi (libraryfolders.vdf, appmanifest_*.acf, localconfig.vdf,
/// loginusers.vdf). Değer ya dize ya da iç içe sözlüktür; anahtarlar Steam'deki gibi büyük/küçük harf duyarsız.</summary>
static class Vdf
{
    public static Dictionary<string, object?> Parse(string text)
    {
        int i = 0;
        return Block(text, ref i);
    }

    public static Dictionary<string, object?>? Obj(Dictionary<string, object?> d, string key) =>
        d.TryGetValue(key, out var v) ? v as Dictionary<string, object?> : null;

    public static string? Str(Dictionary<string, object?> d, string key) =>
        d.TryGetValue(key, out var v) ? v as string : null;

    // Bir blok: "}" ya da metin sonuna kadar anahtar + (dize | { blok }) çiftleri.
    static Dictionary<string, object?> Block(string s, ref int i)
    {
        var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        while (Token(s, ref i, out var key, out var quoted))
        {
            if (!quoted && key == "}") break;
            if (!Token(s, ref i, out var val, out var vq)) break;
            // Yinelenen anahtarda sonuncusu kalır.
            if (!vq && val == "{") d[key] = Block(s, ref i);
            else d[key] = val;
            // "[$WIN32]" gibi koşul ekleri atlanır.
            Skip(s, ref i);
            if (i < s.Length && s[i] == '[') { var end = s.IndexOf(']', i); i = end < 0 ? s.Length : end + 1; }
        }
        return d;
    }

    static void Skip(string s, ref int i)
    {
        while (i < s.Length)
        {
            if (char.IsWhiteSpace(s[i])) i++;
            else if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '/') { while (i < s.Length && s[i] != '\n') i++; }
            else break;
        }
    }

    static bool Token(string s, ref int i, out string tok, out bool quoted)
    {
        Skip(s, ref i);
        tok = ""; quoted = false;
        if (i >= s.Length) return false;
        if (s[i] is '{' or '}') { tok = s[i++].ToString(); return true; }
        var sb = new StringBuilder();
        if (s[i] == '"')
        {
            quoted = true;
            for (i++; i < s.Length && s[i] != '"'; i++)
            {
                // Kaçışlar: \" \\ \n \t
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    sb.Append(c switch { 'n' => '\n', 't' => '\t', _ => c });
                }
                else sb.Append(s[i]);
            }
            i++;
        }
        else
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] is not ('"' or '{' or '}')) sb.Append(s[i++]);
        tok = sb.ToString();
        return true;
    }
}

/// <summary>Steam'in ikili appcache\appinfo.vdf dosyası: istenen uygulamaların adı ve türü
/// ("game", "dlc", "tool"… küçük harfle). 27, 28 ve 29 (dize tablolu) sürümleri okunur.</summary>
static class AppInfo
{
    public static Dictionary<uint, (string Name, string Type)> Read(string path, HashSet<uint> wanted)
    {
        var result = new Dictionary<uint, (string Name, string Type)>();
        if (!File.Exists(path) || wanted.Count == 0) return result;
        // Steam dosyayı açık tutarken de okunabilsin.
        using var r = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        uint magic = r.ReadUInt32();
        r.ReadUInt32(); // universe
        if (magic is not (0x07564427 or 0x07564428 or 0x07564429))
        {
            Log.Write("oyunlar", $"appinfo.vdf sürümü tanınmadı: {magic:x8}");
            return result;
        }
        // 29: anahtar adları dosya sonundaki dize tablosundan, dizinle okunur.
        string[]? table = null;
        if (magic == 0x07564429)
        {
            long at = r.ReadInt64(), back = r.BaseStream.Position;
            r.BaseStream.Position = at;
            table = new string[r.ReadUInt32()];
            for (int k = 0; k < table.Length; k++) table[k] = CString(r);
            r.BaseStream.Position = back;
        }
        try
        {
            while (result.Count < wanted.Count)
            {
                uint id = r.ReadUInt32();
                if (id == 0) break;
                uint size = r.ReadUInt32();
                long next = r.BaseStream.Position + size;
                if (!wanted.Contains(id)) { r.BaseStream.Position = next; continue; }
                // infoState, lastUpdated, picsToken, sha1, changeNumber; 28'den sonra ikili verinin sha1'i
                r.ReadBytes(4 + 4 + 8 + 20 + 4 + (magic == 0x07564427 ? 0 : 20));
                // Okunamayan bir kayıt yalnız kendisini düşürür; boyutu bilindiğinden sonrakine geçilir.
                try
                {
                    var kv = Binary(r, table);
                    var common = Vdf.Obj(Vdf.Obj(kv, "appinfo") ?? kv, "common");
                    if (common != null)
                        result[id] = (Vdf.Str(common, "name") ?? "", (Vdf.Str(common, "type") ?? "").ToLowerInvariant());
                }
                catch (InvalidDataException) { }
                r.BaseStream.Position = next;
            }
        }
        catch (EndOfStreamException) { Log.Write("oyunlar", "appinfo.vdf yarım: okunanlarla devam"); }
        return result;
    }

    // İkili KeyValues: tür baytı, ad, değer; 0x08 bölümü kapatır.
    static Dictionary<string, object?> Binary(BinaryReader r, string[]? table)
    {
        var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        while (true)
        {
            byte type = r.ReadByte();
            if (type is 0x08 or 0x0B) return d;
            string name = table != null ? table[r.ReadInt32()] : CString(r);
            d[name] = type switch
            {
                0x00 => Binary(r, table),
                0x01 => CString(r),
                0x02 or 0x04 or 0x06 => r.ReadInt32().ToString(),
                0x03 => r.ReadSingle().ToString(System.Globalization.CultureInfo.InvariantCulture),
                0x07 => r.ReadUInt64().ToString(),
                0x0A => r.ReadInt64().ToString(),
                _ => throw new InvalidDataException($"appinfo.vdf: bilinmeyen tür {type}"),
            };
        }
    }

    static string CString(BinaryReader r)
    {
        var bytes = new List<byte>();
        for (byte b; (b = r.ReadByte()) != 0;) bytes.Add(b);
        return Encoding.UTF8.GetString(bytes.ToArray());
    }
}
