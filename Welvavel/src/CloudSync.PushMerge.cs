/*
 * Moves slot data between this machine and the cloud manifest document "yedek/_ozet". A push reads
 * the manifest, uploads a new gzip-chunked version of each slot that is in sync and changed, adds
 * or drops attachment blobs, then commits the manifest with an updateTime precondition; on a
 * conflict it removes the parts it just wrote and tries once more. A check only compares versions
 * to set RemotePending. A merge downloads slots whose remote version differs, three-way merges
 * them against the stored base copy and writes the results locally. Recorded versions, hashes and
 * base copies change only after the cloud has accepted a manifest.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Welvavel;

static partial class CloudSync
{
    static async Task PushAsync(bool force)
    {
        if (!Enabled) return;
        // A zero timeout returns at once when another operation holds the gate; the push is
        // skipped and dirty keeps its value, so a later tick tries again.
        if (!await gate.WaitAsync(0)) return;
        busy = true;
        Changed?.Invoke();
        try
        {
            Load();
            if (state.Uid != SettingsStore.Current.AccountId) Reset(SettingsStore.Current.AccountId);
            // Cleared before the work starts so edits made during the push set it again; the catch
            // block restores it on failure.
            dirty = false;
            // At most two attempts; only a manifest conflict returns "retry", and a second
            // conflict ends the loop without reporting an error.
            for (var attempt = 0; attempt < 2; attempt++)
                if (await PushOnceAsync(force) != "retry") break;
            LastError = null;
        }
        catch (Exception ex)
        {
            dirty = true;
            // CloudException already carries a user-facing message; network failures and timeouts
            // get an offline message, and anything else gets a generic one.
            LastError = ex is CloudException ce ? ce.Message
                : ex is HttpRequestException or TaskCanceledException ? L.T("Buluta ulaşılamadı; internet gelince yeniden denerim.", "Couldn't reach the cloud; I'll try again when you're online.")
                : L.T("Yedeklerken bir sorun oldu; birazdan yeniden denerim.", "Something went wrong while backing up; I'll try again shortly.");
            Log.Write("bulut", "yazılamadı: " + ex.Message);
        }
        finally
        {
            // Set even on failure, so Tick waits the full push interval before retrying unless the
            // user is idle.
            lastPush = Time.NowMs;
            busy = false;
            gate.Release();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Returns "retry" after a manifest conflict and "ok" otherwise; all other failures propagate
    /// to PushAsync.
    /// </summary>
    static async Task<string> PushOnceAsync(bool force)
    {
        var (manifest, updateTime) = await ReadManifestAsync();
        var slots = Map(manifest?["slots"]);
        var blobs = Map(manifest?["blobs"]);
        state.LastCheck = Time.NowMs;
        var now = Time.NowMs;
        var writes = new List<JsonObject>();
        var cleanup = new List<string>();
        var done = new List<(Slot Slot, long V, string Hash, string Sig, JsonNode? Data)>();
        var behind = false;
        var inSync = new HashSet<string>();
        foreach (var s in Active)
        {
            // The manifest no longer has this slot, so its recorded version, hash and signature
            // are dropped and it is treated as new, with remoteV 0.
            if (!slots.ContainsKey(s.Key) && state.V.Remove(s.Key)) { state.H.Remove(s.Key); state.S.Remove(s.Key); }
            var remoteV = slots.TryGetValue(s.Key, out var entry) ? Num(entry["v"]) : 0;
            // A slot whose remote version differs from the recorded one is behind: it is not
            // pushed, and its attachments are left alone because it is not added to inSync.
            if (remoteV != state.V.GetValueOrDefault(s.Key)) { behind = true; continue; }
            inSync.Add(s.Key);
            var data = SafeRead(s);
            // Nothing locally and nothing in the cloud: there is nothing to upload.
            if (data == null && remoteV == 0) continue;
            var json = data?.ToJsonString() ?? "null";
            var hash = Sha(json);
            // Unchanged content that is already in the cloud is skipped.
            if (hash == state.H.GetValueOrDefault(s.Key) && remoteV > 0) continue;
            var sig = Sig(s, data);
            // A change limited to volatile fields, or any change to an all-volatile slot, waits
            // out QuietPush since this slot's last push unless forced. For example, settings where
            // only interactions changed and were pushed two hours ago are held back and dirty
            // stays set; after six hours they go out.
            if ((s.AllVolatile || sig == state.S.GetValueOrDefault(s.Key)) && remoteV > 0 && !force && now - state.Pushed.GetValueOrDefault(s.Key) < QuietPush.TotalMilliseconds)
            {
                dirty = true;
                continue;
            }
            // The new version is one above the remote version, and its parts are named
            // yedek/{key}.{v}.{i}.
            var v = remoteV + 1;
            // The UTF-8 JSON is gzipped and split into PartSize pieces; empty data still yields
            // one empty part.
            var parts = Chunk(Gzip(Encoding.UTF8.GetBytes(json)));
            for (var i = 0; i < parts.Count; i++) writes.Add(Put($"yedek/{s.Key}.{v}.{i}", new JsonObject { ["data"] = Bytes(parts[i]) }));
            // Parts of the replaced version are queued for deletion, which happens only after the
            // new manifest has been committed.
            if (remoteV > 0)
                for (var i = 0; i < Num(entry!["n"]); i++) cleanup.Add(Name($"yedek/{s.Key}.{remoteV}.{i}"));
            // The manifest entry records the version, time, device, part count and a display count
            // used by the sign-in summary.
            slots[s.Key] = new JsonObject { ["v"] = v, ["t"] = now, ["d"] = DeviceName, ["n"] = parts.Count, ["c"] = Count(data) };
            done.Add((s, v, hash, sig, data));
        }
        RemotePending = behind;
        var blobsChanged = await PushBlobsAsync(blobs, inSync, writes, cleanup);
        // With no slot or blob changes nothing is written; saving still persists the new
        // LastCheck.
        if (done.Count == 0 && !blobsChanged)
        {
            Save();
            return "ok";
        }
        // Parts are committed before the manifest, so a manifest never names parts that have not
        // been uploaded.
        foreach (var batch in Batches(writes)) await CommitAsync(batch);
        var manifestWrite = Put("yedek/_ozet", new JsonObject { ["slots"] = Fs(slots), ["blobs"] = Fs(blobs), ["device"] = Fs(DeviceName), ["time"] = Fs(now) });
        // Firestore precondition: with no manifest read, the write only creates it; otherwise it
        // only succeeds if the manifest is unchanged since it was read, and anything else raises a
        // conflict.
        manifestWrite["currentDocument"] = updateTime == null ? new JsonObject { ["exists"] = false } : new JsonObject { ["updateTime"] = updateTime };
        try
        {
            await CommitAsync(new JsonArray(manifestWrite));
        }
        catch (CloudException ex) when (ex.Conflict)
        {
            Log.Write("bulut", "özet aynı anda değişti, yeniden deneniyor");
            // The parts just uploaded are deleted on a best-effort basis before the retry, except
            // names that the manifest now in the cloud references.
            var (current, _) = await ReadManifestAsync();
            var live = Map(current?["slots"]).SelectMany(e => Enumerable.Range(0, (int)Num(e.Value["n"])).Select(i => Name($"yedek/{e.Key}.{Num(e.Value["v"])}.{i}"))).ToHashSet();
            // Only slot parts under /yedek/ are considered, so blob parts written under dosya/ in
            // this attempt stay in place.
            var orphans = writes.Select(w => w["update"]!["name"]!.GetValue<string>()).Where(n => n.Contains("/yedek/") && !live.Contains(n)).ToList();
            foreach (var part in orphans.Chunk(400))
            {
                try { await CommitAsync(new JsonArray(part.Select(n => (JsonNode)new JsonObject { ["delete"] = n }).ToArray())); }
                catch { }
            }
            // No state was changed, so the next attempt re-reads the manifest and recomputes
            // versions from scratch.
            return "retry";
        }
        // Old parts are deleted after the manifest switched away from them; failures are only
        // logged and leave those parts behind.
        foreach (var part in cleanup.Distinct().Chunk(400))
        {
            try { await CommitAsync(new JsonArray(part.Select(n => (JsonNode)new JsonObject { ["delete"] = n }).ToArray())); }
            catch (Exception ex) { Log.Write("bulut", "eski parçalar silinemedi: " + ex.Message); }
        }
        // Versions, hashes and base copies are recorded only now; the base copy is exactly what
        // was pushed and later serves as the common ancestor in Merge.
        foreach (var (slot, v, hash, sig, data) in done)
        {
            state.V[slot.Key] = v;
            state.H[slot.Key] = hash;
            state.S[slot.Key] = sig;
            state.Pushed[slot.Key] = now;
            SaveBase(slot.Key, data);
        }
        state.LastSync = now;
        Save();
        if (done.Count > 0) Log.Write("bulut", "yedeklendi: " + string.Join(", ", done.Select(d => d.Slot.Key)));
        return "ok";
    }

    /// <summary>
    /// Attachments are keyed by relative path in the blobs map and stored by content under
    /// dosya/{sha}.{i}, so identical files share one set of parts. Only slots in inSync are
    /// inspected, and new uploads are appended to writes while parts to delete go to cleanup for
    /// PushOnceAsync to commit.
    /// </summary>
    static async Task<bool> PushBlobsAsync(Dictionary<string, JsonObject> blobs, HashSet<string> inSync, List<JsonObject> writes, List<string> cleanup)
    {
        var changed = false;
        var refs = new HashSet<string>(StringComparer.Ordinal);
        var prefixes = new List<string>();
        foreach (var s in Active.Where(s => s.Cat is "notes" or "clips"))
        {
            if (!inSync.Contains(s.Key)) continue;
            // The prefix marks which paths were inspected, so pruning below only touches those.
            prefixes.Add(s.Cat == "notes" ? "notlar/" : "pano/");
            foreach (var r in BlobRefs(s.Cat, SafeRead(s))) refs.Add(r);
        }
        // The budget is the sum of the recorded sizes (z) of all blob entries in the manifest.
        var used = blobs.Values.Sum(x => Num(x["z"]));
        foreach (var rel in refs)
        {
            if (blobs.ContainsKey(rel)) continue;
            var path = LocalPath(rel);
            if (path == null || !File.Exists(path)) continue;
            var size = new FileInfo(path).Length;
            // For example, with 60 MiB used, a 5 MiB file would reach 65 MiB, above the 64 MiB
            // budget, so it is skipped; a single file over 10 MiB is skipped as well.
            if (size > BlobMax || used + size > BlobBudget) continue;
            var data = await File.ReadAllBytesAsync(path);
            var sha = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
            // The same content is already uploaded under another path, so its part count is reused
            // and nothing new is uploaded.
            var same = blobs.Values.FirstOrDefault(x => Str(x["s"]) == sha);
            var n = same != null ? (int)Num(same["n"]) : 0;
            if (same == null)
            {
                var parts = Chunk(data);
                for (var i = 0; i < parts.Count; i++) writes.Add(Put($"dosya/{sha}.{i}", new JsonObject { ["data"] = Bytes(parts[i]) }));
                n = parts.Count;
            }
            blobs[rel] = new JsonObject { ["s"] = sha, ["n"] = n, ["z"] = size };
            used += size;
            changed = true;
        }
        // Entries under an inspected prefix that no inspected slot still references are dropped;
        // their parts are deleted only when no remaining entry shares the same hash.
        foreach (var rel in blobs.Keys.Where(k => prefixes.Any(k.StartsWith) && !refs.Contains(k)).ToList())
        {
            var entry = blobs[rel];
            blobs.Remove(rel);
            changed = true;
            var sha = Str(entry["s"]);
            if (blobs.Values.Any(x => Str(x["s"]) == sha)) continue;
            for (var i = 0; i < Num(entry["n"]); i++) cleanup.Add(Name($"dosya/{sha}.{i}"));
        }
        return changed;
    }

    static async Task CheckAsync()
    {
        // A check is skipped while any other operation holds the gate; nothing is queued.
        if (!await gate.WaitAsync(0)) return;
        try
        {
            Load();
            var (manifest, _) = await ReadManifestAsync();
            var slots = Map(manifest?["slots"]);
            state.LastCheck = Time.NowMs;
            var was = RemotePending;
            // True when some active slot exists in the manifest at a version other than the
            // recorded one.
            RemotePending = Active.Any(s => (slots.TryGetValue(s.Key, out var e) ? Num(e["v"]) : 0) != state.V.GetValueOrDefault(s.Key) && slots.ContainsKey(s.Key));
            Save();
            if (RemotePending != was)
            {
                Log.Write("bulut", RemotePending ? "başka bilgisayardan değişiklik var" : "bulut eşit");
                Changed?.Invoke();
            }
        }
        catch (Exception ex)
        {
            Log.Write("bulut", "yoklanamadı: " + ex.Message);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Does not take the gate itself. Returns true only when the settings slot was rewritten, which
    /// tells Startup to reload settings.
    /// </summary>
    static async Task<bool> MergeAsync(CancellationToken ct)
    {
        var (manifest, _) = await ReadManifestAsync(ct);
        var slots = Map(manifest?["slots"]);
        var blobs = Map(manifest?["blobs"]);
        state.LastCheck = Time.NowMs;
        // An empty manifest has nothing to merge into this machine.
        if (slots.Count == 0)
        {
            RemotePending = false;
            Save();
            return false;
        }
        var todo = Active.Where(s => slots.TryGetValue(s.Key, out var e) && Num(e["v"]) != state.V.GetValueOrDefault(s.Key)).ToList();
        if (todo.Count == 0)
        {
            RemotePending = false;
            Save();
            // Even when every version matches, attachments that exist in the cloud but are missing
            // locally are fetched.
            MissingBlobs(blobs);
            return false;
        }
        // All parts of all changed slots are fetched together, in batchGet requests of 40 names.
        var docs = await BatchGetAsync(todo.SelectMany(s => Enumerable.Range(0, (int)Num(slots[s.Key]["n"])).Select(i => Name($"yedek/{s.Key}.{Num(slots[s.Key]["v"])}.{i}"))).ToList(), ct);
        var merged = new List<(Slot Slot, JsonNode? Result, JsonNode? Local, JsonNode? Cloud, long V)>();
        foreach (var slot in todo)
        {
            var entry = slots[slot.Key];
            var v = Num(entry["v"]);
            var n = (int)Num(entry["n"]);
            using var ms = new MemoryStream();
            for (var i = 0; i < n; i++)
            {
                // A missing part aborts the whole merge before any local file is written.
                if (!docs.TryGetValue(Name($"yedek/{slot.Key}.{v}.{i}"), out var d)) throw new CloudException(L.T("Buluttaki yedek eksik.", "The cloud backup is incomplete."));
                ms.Write(Convert.FromBase64String(d["data"]!["bytesValue"]!.GetValue<string>()));
            }
            var cloud = JsonNode.Parse(Gunzip(ms.ToArray()));
            // Only a slot synced before has a meaningful base copy; otherwise the merge runs with
            // a null base.
            var known = state.V.ContainsKey(slot.Key);
            var last = known ? LoadBase(slot.Key) : null;
            var local = SafeRead(slot);
            // Local wins ties only when the slot was synced before and the local file was modified
            // after the cloud version's time; for example, a file written at t=2000 against a
            // cloud time of 1500 prefers local values.
            var localWins = known && LocalTime(slot) > Num(entry["t"]);
            var result = Merge(last, local, cloud, localWins);
            // The slot's Fix hook may adjust the merged result using both inputs, as the settings
            // counters do.
            if (result != null) slot.Fix?.Invoke(result, local, cloud);
            merged.Add((slot, result, local, cloud, v));
        }
        // Cancellation is checked after every merge is computed and before the first write, so a
        // timed-out merge changes no local file.
        ct.ThrowIfCancellationRequested();
        var settingsChanged = false;
        foreach (var (slot, result, local, cloud, v) in merged)
        {
            // A slot file is rewritten only when the merged result differs from what is on disk.
            if (!JsonNode.DeepEquals(result, local))
            {
                slot.Write(result);
                if (slot.Key == "ayarlar") settingsChanged = true;
                Log.Write("bulut", "birleştirildi: " + slot.Key);
            }
            // The state records the cloud version, hash and signature and stores the cloud data as
            // the base, so anything the merge kept from the local side is later pushed as a local
            // change, which is why dirty is set afterwards.
            state.V[slot.Key] = v;
            state.H[slot.Key] = Sha(cloud?.ToJsonString() ?? "null");
            state.S[slot.Key] = Sig(slot, cloud);
            SaveBase(slot.Key, cloud);
        }
        RemotePending = false;
        dirty = true;
        Save();
        MissingBlobs(blobs);
        return settingsChanged;
    }

    /// <summary>
    /// Finds attachments that local notes reference, that the manifest lists and whose local file
    /// is missing, and downloads them on a background task without waiting.
    /// </summary>
    static void MissingBlobs(Dictionary<string, JsonObject> blobs)
    {
        var want = Active.Where(s => s.Cat is "notes" or "clips")
            .SelectMany(s => BlobRefs(s.Cat, SafeRead(s)))
            .Where(rel => blobs.ContainsKey(rel) && LocalPath(rel) is { } p && !File.Exists(p))
            .ToList();
        if (want.Count > 0) _ = Task.Run(() => PullBlobsAsync(want, blobs));
    }

    static async Task PullBlobsAsync(List<string> want, Dictionary<string, JsonObject> blobs)
    {
        var got = 0;
        foreach (var rel in want)
        {
            var path = LocalPath(rel);
            // The file is checked again, since it may have appeared after the list was built.
            if (path == null || File.Exists(path) || !blobs.TryGetValue(rel, out var entry)) continue;
            try
            {
                var sha = Str(entry["s"]);
                var n = (int)Num(entry["n"]);
                var docs = await BatchGetAsync(Enumerable.Range(0, n).Select(i => Name($"dosya/{sha}.{i}")).ToList(), CancellationToken.None);
                using var ms = new MemoryStream();
                for (var i = 0; i < n; i++) ms.Write(Convert.FromBase64String(docs[Name($"dosya/{sha}.{i}")]["data"]!["bytesValue"]!.GetValue<string>()));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllBytesAsync(path, ms.ToArray());
                got++;
            }
            catch (Exception ex)
            {
                Log.Write("bulut", "ek indirilemedi (" + rel + "): " + ex.Message);
            }
        }
        if (got > 0) Log.Write("bulut", $"{got} ek indirildi");
    }

    /// <summary>Üç yönlü birleştirme: son eşitlenen hal, yerel hal ve buluttaki hal.</summary>
    internal static JsonNode? Merge(JsonNode? last, JsonNode? local, JsonNode? cloud, bool localWins)
    {
        // Equal sides need no merge; when one side still equals the last synced state, only the
        // other side changed and it is taken whole.
        if (JsonNode.DeepEquals(local, cloud)) return local?.DeepClone();
        if (JsonNode.DeepEquals(last, local)) return cloud?.DeepClone();
        if (JsonNode.DeepEquals(last, cloud)) return local?.DeepClone();
        // Objects merge key by key, and a key whose merge yields null is left out. For example,
        // base {a:1,b:2}, local {a:1}, cloud {a:1,b:2,c:3} gives {a:1,c:3}: b was deleted locally
        // and c was added in the cloud.
        if (local is JsonObject lo && cloud is JsonObject co)
        {
            var bo = last as JsonObject;
            var result = new JsonObject();
            foreach (var k in lo.Select(p => p.Key).Concat(co.Select(p => p.Key)).Distinct().ToList())
                if (Merge(bo?[k], lo[k], co[k], localWins) is { } m) result[k] = m;
            return result;
        }
        if (local is JsonArray la && cloud is JsonArray ca)
        {
            var ba = last as JsonArray;
            // Arrays of objects that all have a string id merge item by item, and arrays of plain
            // values merge as sets; a base of a different shape rules out both.
            if (Keyed(la) && Keyed(ca) && (ba == null || Keyed(ba))) return MergeKeyed(ba, la, ca, localWins);
            if (Flat(la) && Flat(ca) && (ba == null || Flat(ba))) return MergeSet(ba, la, ca, localWins);
        }
        // Anything else is a conflict of whole values, settled by localWins.
        return (localWins ? local : cloud)?.DeepClone();
    }

    static bool Keyed(JsonArray a) => a.All(x => x is JsonObject o && o["id"] is JsonValue v && v.GetValueKind() == JsonValueKind.String);
    static bool Flat(JsonArray a) => a.All(x => x is JsonValue);
    static string IdOf(JsonNode n) => n["id"]!.GetValue<string>();

    /// <summary>
    /// When an id occurs more than once, the first occurrence is kept.
    /// </summary>
    internal static Dictionary<string, JsonNode> ById(JsonArray? a)
    {
        var d = new Dictionary<string, JsonNode>();
        if (a != null)
            foreach (var x in a) d.TryAdd(IdOf(x!), x!);
        return d;
    }

    static JsonArray MergeKeyed(JsonArray? last, JsonArray local, JsonArray cloud, bool localWins)
    {
        var lastById = ById(last);
        var localById = ById(local);
        var cloudById = ById(cloud);
        // Order follows the winning side, then ids that appear only on the other side.
        var (first, second) = localWins ? (local, cloud) : (cloud, local);
        var result = new JsonArray();
        foreach (var id in first.Concat(second).Select(x => IdOf(x!)).Distinct().ToList())
        {
            var b = lastById.GetValueOrDefault(id);
            var l = localById.GetValueOrDefault(id);
            var c = cloudById.GetValueOrDefault(id);
            JsonNode? pick;
            // Per item, the same three-way rule applies: an item missing on one side is deleted if
            // the other side left it unchanged, kept if the other side changed it, and taken from
            // the other side if it is new.
            if (JsonNode.DeepEquals(l, c)) pick = l;
            else if (JsonNode.DeepEquals(b, l)) pick = c;
            else if (JsonNode.DeepEquals(b, c)) pick = l;
            else if (l == null || c == null) pick = l ?? c;
            else
            {
                var lt = ItemTime(l);
                var rt = ItemTime(c);
                // When both sides changed an item, the later updated or time value wins; if either
                // is missing or they are equal, localWins decides.
                pick = lt != rt && lt > 0 && rt > 0 ? (lt > rt ? l : c) : localWins ? l : c;
            }
            if (pick != null) result.Add(pick.DeepClone());
        }
        // If the winning side is ordered by time, updated or created (checked in that order), the
        // result is re-sorted in the same direction, keeping the original order for ties.
        foreach (var key in new[] { "time", "updated", "created" })
        {
            var dir = SortDir(first, key);
            if (dir != 0)
                return new JsonArray(result.Select((x, i) => (x, i)).OrderBy(t => dir * Num(t.x![key])).ThenBy(t => t.i).Select(t => t.x!.DeepClone()).ToArray());
        }
        return result;
    }

    /// <summary>
    /// Returns -1 for non-increasing values, 1 for non-decreasing, and 0 when there are fewer than
    /// two items, any item lacks the key, or the order is mixed; all-equal values give -1.
    /// </summary>
    static int SortDir(JsonArray a, string key)
    {
        if (a.Count < 2 || a.Any(x => x?[key] is not JsonValue)) return 0;
        var values = a.Select(x => Num(x![key])).ToList();
        if (values.Zip(values.Skip(1)).All(p => p.First >= p.Second)) return -1;
        if (values.Zip(values.Skip(1)).All(p => p.First <= p.Second)) return 1;
        return 0;
    }

    static long ItemTime(JsonNode n) => Math.Max(Num(n["updated"]), Num(n["time"]));

    /// <summary>
    /// Values are compared by their JSON text. For example, base [a,b], local [a,b,c] and cloud
    /// [b,d] with localWins false: the cloud list [b,d] gains c, which is new locally; a is not
    /// carried over because the cloud removed it; the result is [b,d,c].
    /// </summary>
    static JsonArray MergeSet(JsonArray? last, JsonArray local, JsonArray cloud, bool localWins)
    {
        var (first, second) = localWins ? (local, cloud) : (cloud, local);
        var baseSet = new HashSet<string>(last?.Select(x => x!.ToJsonString()) ?? Enumerable.Empty<string>());
        var secondSet = new HashSet<string>(second.Select(x => x!.ToJsonString()));
        var list = first.Select(x => x!.ToJsonString()).ToList();
        foreach (var s in second.Select(x => x!.ToJsonString()))
            if (!baseSet.Contains(s) && !list.Contains(s)) list.Add(s);
        list.RemoveAll(x => baseSet.Contains(x) && !secondSet.Contains(x));
        return new JsonArray(list.Select(x => JsonNode.Parse(x)).ToArray());
    }
}
