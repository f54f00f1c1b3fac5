using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Welvavel;

// What is kept on disk for the rooms, under Dir:
//
//   rooms.json               — the rooms this person belongs to
//   ozel.json                — the rooms kept apart
//   prefs.json               — settings, merged in by SetPrefs
//   <rid>/msgs.jsonl         — the room's messages, one per line
//   <rid>/files/<fid>.<ext>  — attachments
static class RoomStore
{
    /// <summary>
    /// 200L &lt;&lt; 20 is 200 MB, or 209,715,200 bytes. The long literal keeps the shift from
    /// overflowing int.
    /// </summary>
    public const long FileMax = 200L << 20;
    public const long BgMax = 300L << 20;
    public const long ProfileGifMax = 8L << 20;

    static readonly object Gate = new();

    public static string Dir => Paths.Of("rooms");

    /// <summary>
    /// A room id is exactly 22 characters from the URL-safe base64 alphabet. RoomDir refuses
    /// anything else, so no rid can add path parts.
    /// </summary>
    static readonly Regex Rid = new("^[A-Za-z0-9_-]{22}$");
    public static bool ValidRid(string rid) => Rid.IsMatch(rid ?? "");

    /// <summary>
    /// A file id is 32 lowercase hex characters, which is the same form the SHA-256 prefixes below
    /// take.
    /// </summary>
    static readonly Regex Fid = new("^[0-9a-f]{32}$");
    public static bool ValidFid(string fid) => Fid.IsMatch(fid ?? "");

    static readonly Regex Ext = new("^[a-z0-9]{1,5}$");

    static string RoomDir(string rid)
    {
        if (!ValidRid(rid)) throw new ArgumentException("oda");
        return Path.Combine(Dir, rid);
    }

    static string FilesDir(string rid) => Path.Combine(RoomDir(rid), "files");

    // Is there anything to come back to?
    public static bool Any()
    {
        try
        {
            // Both a broken file and an empty or missing list count as nothing to come back to.
            return Load()?["rooms"] is JsonArray a && a.Count > 0;
        }
        catch { return false; }
    }

    public static string PvFile => Path.Combine(Dir, "ozel.json");

    public static JsonNode LoadPv()
    {
        // The main file is tried first and the backup second. Null is returned only when neither
        // exists or neither can be parsed.
        lock (Gate)
            foreach (var f in new[] { PvFile, Path.Combine(Dir, "ozel.yedek.json") })
                if (File.Exists(f))
                    try { return JsonNode.Parse(File.ReadAllText(f)); }
                    catch (Exception e) { Log.Write("odalar", $"özel odalar okunamadı ({Path.GetFileName(f)}): " + e.Message); }
        return null;
    }

    public static void SavePv(JsonElement data)
    {
        WritePv(data.GetRawText());
        CloudSync.Touched("rooms/ozel.json");
    }

    public static void WritePv(string json)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Dir);
            var tmp = PvFile + ".tmp";
            // flush(true) before the move — a power cut after a plain File.Move can
            // leave a zero-length ozel.json and lose every secret room.
            WriteDurable(tmp, json);
            // a copy of the last version known good — what LoadPv falls back to when
            // ozel.json is cut off (sync, power)
            try
            {
                var backup = Path.Combine(Dir, "ozel.yedek.json");
                // Refreshed at most once every ten minutes, so a quick run of saves can't fill the
                // backup with a version that went bad moments ago. A file of two bytes or less is
                // never copied over the backup.
                if (File.Exists(PvFile) && new FileInfo(PvFile).Length > 2 && (!File.Exists(backup) || (DateTime.UtcNow - File.GetLastWriteTimeUtc(backup)).TotalMinutes > 10))
                    File.Copy(PvFile, backup, true);
            }
            catch { }
            // The move comes after the backup copy, so the backup is taken from the version being
            // replaced and never from the one being written.
            File.Move(tmp, PvFile, true);
        }
    }

    public static JsonNode Load()
    {
        lock (Gate)
        {
            var path = Path.Combine(Dir, "rooms.json");
            if (!File.Exists(path)) return null;
            try { return JsonNode.Parse(File.ReadAllText(path)); }
            catch (Exception ex)
            {
                // A broken file must not be treated as no file at all: the next save
                // would then write a fresh one and erase every room. So: keep the
                // broken one, fall back to a copy of the last good one, and write that
                // copy back.
                Log.Write("odalar", "rooms.json okunamadı: " + ex.Message);
                // The broken file is kept under a timestamped name, so a later successful save
                // can't destroy the evidence. Two failures within the same second share a name and
                // the second one overwrites the first.
                try { File.Copy(path, Path.Combine(Dir, $"rooms.bozuk-{DateTime.Now:yyyyMMdd-HHmmss}.json"), true); } catch { }

                var backup = Path.Combine(Dir, "rooms.yedek.json");
                try
                {
                    if (!File.Exists(backup)) return null;
                    var text = File.ReadAllText(backup);
                    var node = JsonNode.Parse(text);
                    // Writing the backup text back to rooms.json means the next Load reads it
                    // directly. If this write fails, the returned node is still good.
                    try { File.WriteAllText(path, text); } catch { }
                    Log.Write("odalar", "rooms.json yedekten açıldı");
                    return node;
                }
                catch (Exception e) { Log.Write("odalar", "yedek de okunamadı: " + e.Message); return null; }
            }
        }
    }

    public static void Save(JsonElement data)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Dir);
            var path = Path.Combine(Dir, "rooms.json");
            var tmp  = path + ".tmp";
            // The flushed temp file is moved over rooms.json only after the backup step, so
            // rooms.json is always either the old whole file or the new whole file.
            WriteDurable(tmp, data.GetRawText());
            // the last save known good — picked up by Load if rooms.json is ever
            // cut off (sync, power, a write that never reached the end)
            try
            {
                var backup = Path.Combine(Dir, "rooms.yedek.json");
                // Files of two bytes or less, such as an empty "{}" or "[]", never replace the
                // backup. The ten-minute gap keeps one older copy alive through a burst of saves.
                if (File.Exists(path) && new FileInfo(path).Length > 2)
                    if (!File.Exists(backup) || (DateTime.UtcNow - File.GetLastWriteTimeUtc(backup)).TotalMinutes > 10)
                        File.Copy(path, backup, true);
            }
            catch { }
            File.Move(tmp, path, true);
        }
    }

    // Flush(true) pushes the bytes to disk before the caller moves the file into place.
    static void WriteDurable(string path, string text)
    {
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        var b = new UTF8Encoding(false).GetBytes(text);
        fs.Write(b, 0, b.Length);
        fs.Flush(true);
    }

    public static JsonObject Prefs()
    {
        lock (Gate)
        {
            var path = Path.Combine(Dir, "prefs.json");
            try
            {
                // A missing, unreadable or non-object file all produce an empty object, so
                // SetPrefs starts over from nothing.
                return File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o ? o : new JsonObject();
            }
            catch { return new JsonObject(); }
        }
    }

    // Merges into what is kept, rather than replacing it.
    public static void SetPrefs(JsonElement change)
    {
        lock (Gate)
        {
            var node = Prefs();
            // Top-level keys only. A nested object sent in a change replaces the stored one as a
            // whole instead of merging into it.
            foreach (var p in change.EnumerateObject())
                node[p.Name] = JsonNode.Parse(p.Value.GetRawText());
            Directory.CreateDirectory(Dir);
            var path = Path.Combine(Dir, "prefs.json");
            File.WriteAllText(path + ".tmp", node.ToJsonString());
            File.Move(path + ".tmp", path, true);
        }
    }

    // The room's history, one message per line; a line seen twice (same id) counts once.
    public static List<JsonElement> Messages(string rid)
    {
        var path = Path.Combine(RoomDir(rid), "msgs.jsonl");
        var list = new List<JsonElement>();
        if (!File.Exists(path)) return list;
        var seen = new HashSet<string>();
        lock (Gate)
        {
            foreach (var line in File.ReadLines(path))
            {
                // Lines shorter than two characters can't hold a JSON object, which covers blank
                // lines and stray "\r" characters.
                if (line.Length < 2) continue;
                try
                {
                    // Clone detaches the element from its JsonDocument, so it stays valid after
                    // this loop moves on.
                    var m = JsonDocument.Parse(line).RootElement.Clone();
                    // The first occurrence of an id wins, and later duplicates are dropped.
                    // Messages with no "id" all share whatever Json.Str returns, so only the first
                    // of them is kept.
                    if (seen.Add(Json.Str(m, "id"))) list.Add(m);
                }
                catch { }
            }
        }
        return list;
    }

    public static void Append(string rid, JsonElement msgs)
    {
        if (msgs.ValueKind != JsonValueKind.Array) return;
        var dir = RoomDir(rid);
        var sb = new StringBuilder();
        foreach (var m in msgs.EnumerateArray())
            sb.Append(m.GetRawText().Replace("\n", "")).Append('\n');
        lock (Gate)
        {
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "msgs.jsonl");
            // a last line cut off mid-write must not swallow the first one appended after it
            try
            {
                if (File.Exists(path))
                    using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        if (f.Length > 0)
                        {
                            // Reads only the final byte. If it isn't a newline, the new batch
                            // starts on a fresh line and the cut-off line stays malformed alone,
                            // where Messages skips it.
                            f.Seek(-1, SeekOrigin.End);
                            if (f.ReadByte() != '\n') sb.Insert(0, '\n');
                        }
            }
            catch { }
            File.AppendAllText(path, sb.ToString());
        }
    }

    public static void Forget(string rid)
    {
        var dir = RoomDir(rid);
        if (!Directory.Exists(dir)) return;
        // The folder goes to the Recycle Bin instead of being deleted outright, so a forgotten
        // room can still be recovered.
        try { Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(dir, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin); }
        catch (Exception e) { Log.Write("odalar", "oda klasörü silinemedi: " + e.Message); }
    }

    static IEnumerable<string> RoomFiles(string rid, IEnumerable<string> fids)
    {
        var dir = FilesDir(rid);
        if (!Directory.Exists(dir)) yield break;
        // Invalid or repeated fids are ignored. Each valid fid matches every extension stored
        // under it, including a leftover ".part".
        foreach (var fid in fids.Where(ValidFid).Distinct())
            foreach (var f in Directory.EnumerateFiles(dir, fid + ".*"))
                yield return f;
    }

    public static Dictionary<string, long> Usage(IEnumerable<string> rids)
    {
        var sizes = new Dictionary<string, long>();
        foreach (var rid in rids.Where(ValidRid).Distinct())
        {
            long size = 0;
            var dir = Path.Combine(Dir, rid);
            if (Directory.Exists(dir))
            {
                try
                {
                    // Files that vanish or can't be read add nothing, and an unreadable room
                    // reports 0 rather than failing the whole list.
                    foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                        try { size += new FileInfo(f).Length; } catch { }
                }
                catch { }
            }
            sizes[rid] = size;
        }
        return sizes;
    }

    public static long FilesSize(string rid, IEnumerable<string> fids)
    {
        if (!ValidRid(rid)) return 0;
        long size = 0;
        foreach (var f in RoomFiles(rid, fids))
            try { size += new FileInfo(f).Length; } catch { }
        return size;
    }

    // Drops the given messages (and adds the mark, if any) from the history, then
    // deletes the given files; reports how many bytes and files went.
    public static object Prune(string rid, HashSet<string> ids, IEnumerable<string> fids, JsonElement mark)
    {
        var path = Path.Combine(RoomDir(rid), "msgs.jsonl");
        long freed = 0;
        var removed = 0;
        lock (Gate)
        {
            // An empty id set leaves the history untouched even when a mark is given, so the mark
            // is only written together with a removal.
            if (File.Exists(path) && ids.Count > 0)
            {
                var before = new FileInfo(path).Length;
                var tmp = path + ".tmp";
                using (var w = new StreamWriter(tmp, false, new UTF8Encoding(false)))
                {
                    foreach (var line in File.ReadLines(path))
                    {
                        if (line.Length < 2) continue;
                        string id;
                        // Lines that fail to parse are dropped from the rewritten file, so a prune
                        // also removes corrupt lines.
                        try { id = Json.Str(JsonDocument.Parse(line).RootElement, "id"); }
                        catch { continue; }
                        if (!ids.Contains(id)) w.Write(line + "\n");
                    }
                    // The mark is added after the surviving messages, so it sorts last in file
                    // order.
                    if (mark.ValueKind == JsonValueKind.Object)
                        w.Write(mark.GetRawText().Replace("\n", "") + "\n");
                    w.Flush();
                    (w.BaseStream as FileStream)?.Flush(true);
                }
                File.Move(tmp, path, true);
                // Math.Max keeps the figure at zero or above when the added mark makes the file
                // grow. For example, removing 500 bytes of messages and adding an 800-byte mark
                // counts 0 bytes freed.
                freed += Math.Max(0, before - new FileInfo(path).Length);
            }
        }
        // ToList finishes the directory listing before any deletes begin, so the enumeration is
        // not walking a folder that is changing under it.
        foreach (var f in RoomFiles(rid, fids).ToList())
        {
            try
            {
                var len = new FileInfo(f).Length;
                File.Delete(f);
                freed += len;
                removed++;
            }
            catch (Exception e) { Log.Write("odalar", "temizlikte dosya silinemedi: " + e.Message); }
        }
        return new { Freed = freed, Files = removed };
    }

    public static string FilePath(string rid, string fid)
    {
        if (!ValidRid(rid) || !ValidFid(fid)) return null;
        var dir = FilesDir(rid);
        var found = Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, fid + ".*").FirstOrDefault(p => !p.EndsWith(".part", StringComparison.Ordinal))
            : null;
        return found ?? ProfilePath(fid);
    }

    static string BgDir => Path.Combine(Dir, "bg");
    static readonly Regex BgName = new("^[0-9a-f]{32}\\.(png|jpg|jpeg|gif|webp|bmp|mp4|webm|mov|m4v)$");

    public static string BgPath(string name)
    {
        if (!BgName.IsMatch(name ?? "")) return null;
        var p = Path.Combine(BgDir, name);
        return File.Exists(p) ? p : null;
    }

    static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"]  = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg",
        [".gif"]  = "image/gif", [".webp"] = "image/webp", [".bmp"]  = "image/bmp",
        [".mp4"]  = "video/mp4", [".webm"] = "video/webm", [".mov"]  = "video/mp4",
        [".m4v"]  = "video/mp4", [".mp3"] = "audio/mpeg", [".wav"]  = "audio/wav",
        [".ogg"]  = "audio/ogg", [".weba"] = "audio/webm", [".m4a"] = "audio/mp4",
        [".opus"] = "audio/ogg", [".flac"] = "audio/flac", [".aac"] = "audio/aac",
        [".pdf"]  = "application/pdf", [".txt"] = "text/plain", [".zip"] = "application/zip"
    };

    static readonly Dictionary<string, string> Exts = new()
    {
        ["image/png"] = "png", ["image/jpeg"] = "jpg", ["image/gif"] = "gif",
        ["image/webp"] = "webp", ["image/bmp"] = "bmp", ["video/mp4"] = "mp4", ["video/webm"] = "webm",
        ["audio/mpeg"] = "mp3", ["audio/wav"] = "wav", ["audio/ogg"] = "ogg",
        ["audio/webm"] = "weba", ["audio/mp4"] = "m4a", ["audio/flac"] = "flac", ["audio/aac"] = "aac",
        ["application/pdf"] = "pdf", ["text/plain"] = "txt", ["application/zip"] = "zip"
    };

    // A background the person chose, copied under a name made of its hash — so a
    // "name" of ../ could never point at anything else in the cache.
    public static (string name, string type)? ImportBg(string path, out string error)
    {
        error = "";
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length == 0) { error = L.T("Dosya okunamadı.", "Couldn't read the file."); return null; }
            if (info.Length > BgMax) { error = L.T("Arka plan dosyası en çok 300 MB olabilir.", "The background file can be at most 300 MB."); return null; }
            var ext = Path.GetExtension(path).ToLowerInvariant().TrimStart('.');
            // The extension is checked by running a dummy name of 32 zeros through the same
            // pattern BgPath uses, so an imported background can always be found again by name.
            if (!BgName.IsMatch("".PadLeft(32, '0') + "." + ext)) { error = L.T("Bu dosya türü arka plan olamaz.", "This file type can't be a background."); return null; }

            string name;
            using (var f = File.OpenRead(path))
                name = Convert.ToHexString(SHA256.HashData(f)).Substring(0, 32).ToLowerInvariant();
            Directory.CreateDirectory(BgDir);
            name = name + "." + ext;
            var dst = Path.Combine(BgDir, name);
            // Same content, same name, same bytes — nothing to write twice.
            if (!File.Exists(dst)) { File.Copy(path, dst + ".part", true); File.Move(dst + ".part", dst, true); }
            return (name, TypeOf(dst));
        }
        catch (Exception ex) { error = ex.Message; return null; }
    }

    // The profile GIF, cached under the same 32-hex rule as backgrounds and files.
    static string ProfileDir => Path.Combine(Dir, "profile");

    public static string ProfilePath(string fid)
    {
        if (!ValidFid(fid)) return null;
        var p = Path.Combine(ProfileDir, fid + ".gif");
        return File.Exists(p) ? p : null;
    }

    public record GifInfo(string Fid, string Type, long Size);

    public static GifInfo ProfileGif(string path, out string error)
    {
        error = "";
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length == 0) { error = L.T("Dosya okunamadı.", "Couldn't read the file."); return null; }
            if (info.Length > ProfileGifMax) { error = L.T("GIF en çok 8 MB olabilir.", "The GIF can be at most 8 MB."); return null; }
            if (TypeOf(path) != "image/gif") { error = L.T("Seçilen dosya bir GIF değil.", "The chosen file isn't a GIF."); return null; }

            string name;
            using (var f = File.OpenRead(path))
                name = Convert.ToHexString(SHA256.HashData(f)).Substring(0, 32).ToLowerInvariant();
            Directory.CreateDirectory(ProfileDir);
            var dst = Path.Combine(ProfileDir, name + ".gif");
            // Same content, same name, same bytes — nothing to write twice.
            if (!File.Exists(dst)) { File.Copy(path, dst + ".part", true); File.Move(dst + ".part", dst, true); }
            return new GifInfo(name, "image/gif", info.Length);
        }
        catch (Exception ex) { error = ex.Message; return null; }
    }

    public static void WritePart(string rid, string fid, string ext, long off, bool last, string b64)
    {
        // fid is what names the file, and it reaches here straight from the web
        // window — so it is checked, not trusted.
        if (!ValidFid(fid) || !Ext.IsMatch(ext ?? "")) throw new ArgumentException("dosya");

        var dir = FilesDir(rid);
        Directory.CreateDirectory(dir);
        var tmp = Path.Combine(dir, fid + "." + ext + ".part");
        // A null chunk decodes to zero bytes, so a last call with no data still completes the
        // move.
        var bytes = Convert.FromBase64String(b64 ?? "");

        // FileShare.Read lets the file be read while the rest of it is still
        // arriving, instead of locking it.
        lock (Gate)
        {
            // Offset 0 starts a new part file and truncates any earlier attempt. Any other offset
            // needs the part file to exist already, or the open throws.
            using (var f = new FileStream(tmp, off == 0 ? FileMode.Create : FileMode.Open, FileAccess.Write, FileShare.Read))
            {
                // The size is checked before the write, so an offset plus a chunk that would go
                // past 200 MB never touches the disk. With off = 0 the file has already been
                // created or truncated by this point.
                if (off + bytes.Length > FileMax) throw new InvalidOperationException("too-big");
                f.Position = off;
                f.Write(bytes);
            }
            // Only the last chunk gives the file its real name, so FilePath, which skips ".part"
            // files, never returns a half-received file.
            if (last) File.Move(tmp, Path.Combine(dir, fid + "." + ext), true);
        }
    }

    /// <summary>
    /// The lookup ignores case, and any extension not listed becomes application/octet-stream.
    /// </summary>
    public static string TypeOf(string path) =>
        Types.GetValueOrDefault(Path.GetExtension(path), "application/octet-stream");

    public static string ExtOf(string type) =>
        Exts.GetValueOrDefault(type ?? "", "bin");

    public static (List<object> added, List<string> skipped) Import(string rid, IEnumerable<string> paths, bool gifOnly = false)
    {
        var added = new List<object>();
        var skipped = new List<string>();

        // Paths are compared case-insensitively to match Windows names, and at most 10 are taken
        // per call. Anything beyond the tenth is dropped without being reported as skipped.
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase).Take(10))
        {
            try
            {
                if (Directory.Exists(path))
                {
                    skipped.Add(L.T("\"" + Path.GetFileName(path) + "\" bir klasör; klasör eklenemez.",
                                    "\"" + Path.GetFileName(path) + "\" is a folder; folders can't be attached."));
                    continue;
                }
                var info = new FileInfo(path);
                // A path that no longer exists is dropped without a message, unlike folders and
                // oversized files, which are reported as skipped.
                if (!info.Exists) continue;
                if (info.Length > FileMax) { skipped.Add(L.T($"\"{info.Name}\" çok büyük (en çok 200 MB).", $"\"{info.Name}\" is too large (200 MB max).")); continue; }

                var type = TypeOf(path);
                if (gifOnly && type != "image/gif") { skipped.Add(L.T($"\"{info.Name}\" bir GIF değil.", $"\"{info.Name}\" isn't a GIF.")); continue; }

                string fid;
                using (var f = File.OpenRead(path))
                    fid = Convert.ToHexString(SHA256.HashData(f)).Substring(0, 32).ToLowerInvariant();

                var dir = FilesDir(rid);
                Directory.CreateDirectory(dir);
                // The saved extension comes from the detected type, not the original name, so
                // "a.jpeg" is stored as ".jpg" and an unknown type is stored as ".bin".
                var dst = Path.Combine(dir, fid + "." + ExtOf(type));
                // Copying through ".part" and then moving means a reader never sees a half-copied
                // background under its final name.
                if (!File.Exists(dst)) File.Copy(path, dst + ".part", true);
                // A ".part" left over from an earlier failed import is also completed here. It
                // can't be checked against the hash, but it was written under a name made from
                // that hash.
                if (File.Exists(dst + ".part")) File.Move(dst + ".part", dst, true);

                added.Add(new { Fid = fid, Name = info.Name, Type = type, Size = info.Length });
            }
            catch (Exception ex)
            {
                skipped.Add(L.T($"\"{Path.GetFileName(path)}\" eklenemedi: {ex.Message}",
                                $"Couldn't add \"{Path.GetFileName(path)}\": {ex.Message}"));
            }
        }
        return (added, skipped);
    }

    // A GIF chosen on Tenor: it comes over as bytes rather than a path, and goes
    // into the room's files like any other attachment.
    public static object AddBytes(string rid, byte[] data, string type)
    {
        var fid = Convert.ToHexString(SHA256.HashData(data)).Substring(0, 32).ToLowerInvariant();
        var dir = FilesDir(rid);
        Directory.CreateDirectory(dir);
        // The extension comes from the caller's type string, so an unknown type is stored as
        // ".bin".
        var dst = Path.Combine(dir, fid + "." + ExtOf(type));
        if (!File.Exists(dst)) { File.WriteAllBytes(dst + ".part", data); File.Move(dst + ".part", dst, true); }
        return new { Fid = fid, Name = "tenor.gif", Type = type, Size = data.Length };
    }

    public static string SaveTo(string rid, string fid, string dst)
    {
        var src = FilePath(rid, fid);
        if (src == null) return null;
        File.Copy(src, dst, true);
        // Mark as downloaded from the internet, so Windows treats the saved file
        // the way it treats any other download.
        try { File.WriteAllText(dst + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=https://chat.example/\r\n"); } catch { }
        return dst;
    }

    // Strips the characters a file name can't hold; what is left empty becomes "dosya".
    public static string SafeName(string name) =>
        string.Concat((name ?? "dosya").Split(Path.GetInvalidFileNameChars())).Trim() is { Length: > 0 } n ? n : "dosya";

    // "Save as" on anything (a file, a PDF, or a song in the music player): copies
    // it out with its real name into Downloads, and pops Explorer open with that
    // file already selected.
    public static string SaveToDownloads(string rid, string fid, string name)
    {
        var src = FilePath(rid, fid);
        if (src == null) return null;
        // This produces the same result as SafeName.
        var safe = string.Concat((name ?? "dosya").Split(Path.GetInvalidFileNameChars())).Trim();
        if (safe.Length == 0) safe = "dosya";
        var dir = DownloadsTidy.Folder;
        Directory.CreateDirectory(dir);
        // Same name again makes a second copy named "name (2).ext", "(3)", …
        // never a silent overwrite of a file the person already had.
        var dst = Path.Combine(dir, safe);
        // The loop finds the first free name. For example, "a.pdf" is followed by "a (2).pdf",
        // then "a (3).pdf".
        for (var n = 2; File.Exists(dst); n++)
            dst = Path.Combine(dir, Path.GetFileNameWithoutExtension(safe) + $" ({n})" + Path.GetExtension(safe));
        // The copy does not overwrite, so if another process creates dst after the loop checked
        // it, this throws instead of replacing that file.
        File.Copy(src, dst);
        try { File.WriteAllText(dst + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=https://chat.example/\r\n"); } catch { }
        try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + dst + "\""); } catch { }
        return dst;
    }

    // Stickers are kept apart from attachments, so the shelf does not depend on
    // one room surviving.
    static string StickerDir => Path.Combine(Dir, "stickers");

    public static List<object> Stickers()
    {
        var list = new List<object>();
        if (!Directory.Exists(StickerDir)) return list;
        // by creation time, so it reads as a shelf the person built up
        foreach (var p in Directory.EnumerateFiles(StickerDir).OrderBy(File.GetCreationTimeUtc))
        {
            var name = Path.GetFileName(p);
            // A plain copy is used for stickers, so ".part" files only appear if written
            // elsewhere. This skip keeps any that do appear off the shelf.
            if (name.EndsWith(".part")) continue;
            list.Add(new { Id = name, Name = name, Type = TypeOf(p), Url = "https://roomfiles.chat.example/stk/" + Uri.EscapeDataString(name) });
        }
        return list;
    }

    // The user's own dialogue-box skins, PNGs of at most 400 000 bytes.
    static readonly Regex DimgNamed = new("^[A-Za-z0-9_.\\-]{1,140}\\.png$");
    const int DimgMax = 400_000;
    /// <summary>
    /// The pattern allows dots, so ".." is refused separately to keep names from stepping out of
    /// DimgDir.
    /// </summary>
    static bool DimgName(string n) => DimgNamed.IsMatch(n ?? "") && !n.Contains("..");
    static string DimgDir => Path.Combine(Dir, "dimg");

    public static string[] DimgList()
    {
        try { return Directory.Exists(DimgDir) ? Directory.GetFiles(DimgDir, "*.png").Select(Path.GetFileName).OfType<string>().ToArray() : Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }
    public static string DimgPath(string n) => DimgName(n) ? (File.Exists(Path.Combine(DimgDir, n)) ? Path.Combine(DimgDir, n) : null) : null;
    public static void DimgPut(string n, string dataUrl)
    {
        if (!DimgName(n) || !dataUrl.StartsWith("data:image/png;base64,")) return;
        var bytes = Convert.FromBase64String(dataUrl.Substring("data:image/png;base64,".Length));
        // The limit is checked on the decoded bytes, not on the base64 text. Inputs that are too
        // big or badly named are dropped silently.
        if (bytes.Length > DimgMax) return;
        Directory.CreateDirectory(DimgDir);
        var dst = Path.Combine(DimgDir, n); var tmp = dst + ".tmp";
        File.WriteAllBytes(tmp, bytes); File.Move(tmp, dst, true);
    }

    // Returns only paths under the stickers folder: the id comes from the
    // web window, and must not be able to step out of it.
    public static string StickerPath(string id)
    {
        // The pattern already forbids separators. The ".." test and the full-path prefix check
        // below are further guards that keep the result inside StickerDir.
        if (string.IsNullOrEmpty(id) || !Regex.IsMatch(id, "^[A-Za-z0-9_.\\-]{1,120}$") || id.Contains("..")) return null;
        var full = Path.GetFullPath(Path.Combine(StickerDir, id));
        // The separator is appended so that a folder merely beginning with the same letters, such
        // as "stickers2", can't pass the prefix test.
        return full.StartsWith(Path.GetFullPath(StickerDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && File.Exists(full) ? full : null;
    }

    public static string AddSticker(string path)
    {
        var info = new FileInfo(path);
        // 10 << 20 is 10 MB, or 10,485,760 bytes. A missing path gives Length a
        // FileNotFoundException before this limit is checked.
        if (info.Length > 10 << 20) throw new Exception(L.T("Çıkartma en çok 10 MB olabilir.", "A sticker can be at most 10 MB."));
        var type = TypeOf(path);
        if (!type.StartsWith("image/")) throw new Exception(L.T("Çıkartma bir resim ya da GIF olmalı.", "A sticker must be an image or a GIF."));
        Directory.CreateDirectory(StickerDir);
        string hash;
        // Sticker names use only 16 hex characters, or 64 bits, unlike the 32 used for
        // attachments.
        using (var f = File.OpenRead(path)) hash = Convert.ToHexString(SHA256.HashData(f)).Substring(0, 16).ToLowerInvariant();
        var name = hash + "." + ExtOf(type);
        var dst = Path.Combine(StickerDir, name);
        // An existing sticker with the same hash and extension is kept as it is, and its name is
        // returned.
        if (!File.Exists(dst)) File.Copy(path, dst);
        return name;
    }

    // "Keep as sticker" on something already in a room.
    public static string StickerFromRoom(string rid, string fid)
    {
        var src = FilePath(rid, fid);
        return src != null ? AddSticker(src) : null;
    }

    public static string AddStickerBytes(byte[] data, string type)
    {
        if (data.Length > 10 << 20) throw new Exception(L.T("Çıkartma en çok 10 MB olabilir.", "A sticker can be at most 10 MB."));
        Directory.CreateDirectory(StickerDir);
        var name = Convert.ToHexString(SHA256.HashData(data)).Substring(0, 16).ToLowerInvariant() + "." + ExtOf(type);
        var dst = Path.Combine(StickerDir, name);
        if (!File.Exists(dst)) File.WriteAllBytes(dst, data);
        return name;
    }

    public static void DeleteSticker(string id) { var p = StickerPath(id); if (p != null) { try { Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(p, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin); } catch { } } }
}
