/*
 * Entry points the host calls around the sync engine: sign-in in the Rooms flavor, the startup
 * merge, the periodic tick, a flush, restart throttling, a status snapshot and a full remote wipe.
 * Several of them first call Load and, when the stored Uid differs from the current account,
 * Reset, so slot versions recorded for one account never carry over to another. Cloud work goes
 * through PushAsync, CheckAsync or MergeAsync, which share the gate semaphore and the busy and
 * dirty flags. Changed is raised whenever busy or pending state may have moved.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welvavel;

static partial class CloudSync
{
    /// <summary>
    /// Every condition must hold; setting the environment variable to exactly "1" turns sync off
    /// regardless of the user setting.
    /// </summary>
    public static bool Enabled => !Flavor.Test && Account.SignedIn && Account.Ready && SettingsStore.Current.CloudSync && Environment.GetEnvironmentVariable("WELVAVEL_NO_CLOUD") != "1";
    public static string DeviceName => Environment.MachineName;
    /// <summary>
    /// Computed on first use and then cached for the process.
    /// </summary>
    static string DeviceId => deviceId ??= MachineId();

    public static async Task OnRoomsSignedInAsync()
    {
        if (!Enabled) return;
        Load();
        if (state.Uid != SettingsStore.Current.AccountId) Reset(SettingsStore.Current.AccountId);
        var (remote, _) = await ReadManifestAsync();
        var slots = Map(remote?["slots"]);
        // Pending only counts slots the manifest already has: for example, remote v 5 against a
        // recorded 4 makes it true, while a slot absent from the manifest does not.
        RemotePending = Active.Any(s => slots.TryGetValue(s.Key, out var e) && Num(e["v"]) != state.V.GetValueOrDefault(s.Key));
        Save();
        // A forced push runs only when nothing is behind, so a fresh sign-in does not race ahead
        // of cloud versions the user has not merged yet.
        if (!RemotePending) await PushAsync(true);
        Changed?.Invoke();
    }

    public static void Touched(string file)
    {
        // Names starting with "bulut", the prefix of the sync's own folder, are ignored so the
        // sync's own writes do not mark data dirty.
        if (file.StartsWith("bulut", StringComparison.OrdinalIgnoreCase)) return;
        dirty = true;
    }

    public static object State()
    {
        Load();
        return new
        {
            SignedIn = Account.SignedIn,
            Enabled = SettingsStore.Current.CloudSync,
            Busy = busy,
            Pending = RemotePending,
            Error = LastError,
            LastSync = state.LastSync,
            Skip = SettingsStore.Current.CloudSkip,
            Categories,
            Device = DeviceName,
        };
    }

    public static void Startup()
    {
        if (!Enabled) return;
        Load();
        if (state.Uid != SettingsStore.Current.AccountId) Reset(SettingsStore.Current.AccountId);
        // The token cancels the merge at the limit; the outer wait allows two more seconds for it
        // to stop.
        var wait = Flavor.Rooms ? 3 : 10;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(wait));
        var sw = Stopwatch.StartNew();
        try
        {
            var task = Task.Run(() => MergeAsync(cts.Token));
            // Startup is not held longer: RemotePending is set so the merge can be offered later.
            if (!task.Wait(TimeSpan.FromSeconds(wait + 2)))
            {
                Log.Write("bulut", "açılışta yetişmedi: birleştirme sonraya kaldı");
                RemotePending = true;
                return;
            }
            // A true result means the settings slot was rewritten on disk, so the in-memory
            // settings are reloaded.
            if (task.Result) SettingsStore.Load();
            Log.Write("bulut", $"açılış eşitlemesi {sw.ElapsedMilliseconds} ms");
        }
        catch (Exception ex)
        {
            // Task.Wait wraps failures in an AggregateException, so the inner one is logged
            // together with the first stack line that mentions CloudSync.
            var e = ex.InnerException ?? ex;
            Log.Write("bulut", "açılışta eşitlenemedi: " + e.Message + " @ " + e.StackTrace?.Split('\n').FirstOrDefault(l => l.Contains("CloudSync"))?.Trim());
        }
    }

    public static void Tick()
    {
        if (!Enabled || busy) return;
        var now = Time.NowMs;
        var idle = Native.IdleTime >= TimeSpan.FromMinutes(2);
        // For example, with dirty set and the last push three minutes ago, a push starts only if
        // the user has been idle for two minutes; otherwise it waits until five minutes have
        // passed.
        if (dirty && (now - lastPush >= PushEvery.TotalMilliseconds || idle))
        {
            _ = Task.Run(() => PushAsync(false));
            return;
        }
        // LastCheck is also updated by pushes and merges, so any of them postpones the next check.
        if (now - state.LastCheck >= CheckEvery.TotalMilliseconds) _ = Task.Run(CheckAsync);
    }

    public static void Flush()
    {
        // Skips only when nothing is dirty and a push already happened this session; lastPush 0
        // means none yet, so one forced push still runs. The push gets at most four seconds and
        // its errors are ignored.
        if (!Enabled || !dirty && lastPush != 0) return;
        try { Task.Run(() => PushAsync(true)).Wait(TimeSpan.FromSeconds(4)); } catch { }
    }

    public static bool MayRestart
    {
        get
        {
            Load();
            // The restart time is stored in the persisted state, so the six-hour spacing holds
            // across runs.
            return Time.NowMs - state.Restarted >= TimeSpan.FromHours(6).TotalMilliseconds;
        }
    }

    public static void Restarting()
    {
        Load();
        state.Restarted = Time.NowMs;
        Save();
    }

    public static Task NowAsync() => Flavor.Test ? Task.CompletedTask : PushAsync(true);

    public static async Task DeleteAllAsync()
    {
        if (Flavor.Test) return;
        // Unlike PushAsync, this waits for the gate instead of giving up, so it runs after any
        // operation already in progress.
        await gate.WaitAsync();
        busy = true;
        Changed?.Invoke();
        try
        {
            var uid = SettingsStore.Current.AccountId ?? throw new InvalidOperationException(L.T("Önce hesabına giriş yap.", "Sign in to your account first."));
            var names = new List<string>();
            // Lists every document in the three collections, then deletes them in commits of 400
            // writes; afterwards sync is turned off and local versions and base copies are
            // cleared.
            foreach (var col in new[] { "yedek", "dosya", "pano" }) names.AddRange(await ListAsync(uid, col));
            foreach (var part in names.Chunk(400))
                await CommitAsync(new JsonArray(part.Select(n => (JsonNode)new JsonObject { ["delete"] = n }).ToArray()));
            SettingsStore.Update(s => s.CloudSync = false);
            Reset(uid);
            RemotePending = false;
            LastError = null;
            Log.Write("bulut", $"buluttaki yedek silindi ({names.Count} belge)");
        }
        finally
        {
            busy = false;
            gate.Release();
            Changed?.Invoke();
        }
    }
}
