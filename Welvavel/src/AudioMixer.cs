using System.Diagnostics;
using System.Runtime.InteropServices;
using CoreAudio;

namespace Welvavel;

/// <summary>
/// Uygulama başına ses: varsayılan hoparlörün ses oturumları (Core Audio), süreç başına bir satır.
/// Bir uygulamanın birden çok oturumu (ör. tarayıcı sekmeleri) tek satırda toplanır; ayar hepsine gider.
/// </summary>
internal static class AudioMixer
{
    internal sealed class App
    {
        /// <summary>The executable's path (lowercased) or "pid:N" when it can't be read; "system" for system sounds.</summary>
        public string Key { get; init; } = "";
        public string Name { get; init; } = "";
        public string? Path { get; init; }
        public float Volume { get; init; }
        public bool Muted { get; init; }
        public float Peak { get; init; }
        public bool System { get; init; }
    }

    const int CLSCTX_ALL = 0x17;
    // Değişikliği kimin yaptığı: Welvavel'in kendi bağlamı (olay dinleyicileri tanısın diye)
    static Guid context = new("6B3C2A1E-58F4-4D2B-9A61-57656C766176");

    /// <summary>Master level and mute of the default speaker, and every app that has a live session on it.</summary>
    public static (float master, bool muted, List<App> apps) Read()
    {
        float master = 0; bool muted = false;
        var en = (IMMDeviceEnumerator)new MMDeviceEnumerator();
        try
        {
            if (en.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia, out var dev) != 0 || dev == null)
                return (0, false, []);
            var iid = typeof(IAudioEndpointVolume).GUID;
            if (dev.Activate(ref iid, CLSCTX_ALL, 0, out var o) == 0 && o is IAudioEndpointVolume ep)
            {
                ep.GetMasterVolumeLevelScalar(out master);
                ep.GetMute(out muted);
                Release(ep);
            }
            Release(dev);
        }
        finally { Release(en); }
        return (master, muted, Sessions().GroupBy(s => s.Key).Select(g => Merge(g.ToList())).OrderBy(a => a.System ? 1 : 0).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList());
    }

    /// <summary>The default speaker's output peak now (0–1).</summary>
    public static float Peak()
    {
        float peak = 0;
        var en = (IMMDeviceEnumerator)new MMDeviceEnumerator();
        try
        {
            if (en.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia, out var dev) != 0 || dev == null) return 0;
            var iid = typeof(IAudioMeterInformation).GUID;
            if (dev.Activate(ref iid, CLSCTX_ALL, 0, out var o) == 0 && o is IAudioMeterInformation meter)
            {
                meter.GetPeakValue(out peak);
                Release(meter);
            }
            Release(dev);
        }
        finally { Release(en); }
        return peak;
    }

    /// <summary>The app by the name people say: its shown name or its program's file name; exact before prefix.</summary>
    public static App? Find(string name)
    {
        var q = Apps.Normalize(name);
        if (q.Length == 0) return null;
        var apps = Read().apps;
        IEnumerable<string> Names(App a) => a.Path == null ? [Apps.Normalize(a.Name)] : [Apps.Normalize(a.Name), Apps.Normalize(global::System.IO.Path.GetFileNameWithoutExtension(a.Path))];
        // "spo" gibi kısa parçalar başka uygulamaya kaymasın: önek için en az 3 harf
        return apps.FirstOrDefault(a => Names(a).Contains(q))
            ?? (q.Length >= 3 ? apps.FirstOrDefault(a => Names(a).Any(n => n.StartsWith(q))) : null);
    }

    /// <summary>Sets the level (0–1) and/or mute of every session of the app; null leaves that part as it is.</summary>
    public static void Set(string key, float? volume = null, bool? mute = null)
    {
        foreach (var s in Sessions())
            try
            {
                if (s.Key == key && s.Control is ISimpleAudioVolume v)
                {
                    if (volume is float f) v.SetMasterVolume(Math.Clamp(f, 0f, 1f), ref context);
                    if (mute is bool m) v.SetMute(m, ref context);
                }
            }
            finally { Release(s.Control); }
    }

    /// <summary>
    /// Windows bir uygulamanın sesini kısık/sessiz hatırlar; Welvavel'in kendi oturumu öyle kaldıysa tama
    /// ve açığa getirilir. true: oturum bulundu (ses çalmış) ve artık duyuluyor.
    /// </summary>
    public static bool HealWelvavel()
    {
        uint me = (uint)Process.GetCurrentProcess().Id;
        bool found = false;
        foreach (var s in Sessions())
            try
            {
                if (s.Pid != me || s.Control is not ISimpleAudioVolume v) continue;
                found = true;
                v.GetMasterVolume(out float level); v.GetMute(out bool muted);
                if (muted) v.SetMute(false, ref context);
                if (level < 1f) v.SetMasterVolume(1f, ref context);
                if (muted || level < 1f) Log.Write("ses", $"Welvavel'in sesi düzeltildi (%{level * 100:0}{(muted ? ", sessiz" : "")})");
            }
            finally { Release(s.Control); }
        return found;
    }

    sealed record Session(IAudioSessionControl2 Control, uint Pid, string Key, string? Path, string Name, bool System);

    /// <summary>Live sessions of the default speaker; each one's control is released by the caller.</summary>
    static List<Session> Sessions()
    {
        var list = new List<Session>();
        var en = (IMMDeviceEnumerator)new MMDeviceEnumerator();
        IMMDevice? dev = null; IAudioSessionManager2? mgr = null; IAudioSessionEnumerator? all = null;
        try
        {
            if (en.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia, out dev) != 0 || dev == null) return list;
            var iid = typeof(IAudioSessionManager2).GUID;
            if (dev.Activate(ref iid, CLSCTX_ALL, 0, out var o) != 0 || (mgr = o as IAudioSessionManager2) == null) return list;
            if (mgr.GetSessionEnumerator(out all) != 0 || all == null) return list;
            all.GetCount(out int n);
            for (int i = 0; i < n; i++)
            {
                if (all.GetSession(i, out var c) != 0 || c == null) continue;
                // Biten (Expired) oturumlar gösterilmez
                if (c.GetState(out var state) != 0 || state == AudioSessionState.Expired) { Release(c); continue; }
                c.GetProcessId(out uint pid);
                bool system = c.IsSystemSoundsSession() == 0;
                string? path = system ? null : ExePath(pid);
                c.GetDisplayName(out string shown);
                // "@%SystemRoot%\…,-202" gibi kaynak adları okunmaz: adı programdan al
                string name = system ? L.T("Sistem sesleri", "System sounds")
                    : shown is { Length: > 0 } && shown[0] != '@' ? shown
                    : path != null ? Apps.NameOf(path) : ProcessName(pid) ?? "pid " + pid;
                list.Add(new Session(c, pid, system ? "system" : path?.ToLowerInvariant() ?? "pid:" + pid, path, name, system));
            }
        }
        catch (Exception e) { Log.Write("ses", "oturumlar okunamadı: " + e.Message); }
        finally { Release(all); Release(mgr); Release(dev); Release(en); }
        return list;
    }

    /// <summary>One row for an app's sessions: the loudest level and peak; muted only when every session is.</summary>
    static App Merge(List<Session> group)
    {
        float vol = 0, peak = 0; bool muted = true;
        foreach (var s in group)
            try
            {
                if (s.Control is ISimpleAudioVolume v && v.GetMasterVolume(out float l) == 0 && v.GetMute(out bool m) == 0)
                { vol = Math.Max(vol, l); muted &= m; }
                if (s.Control is IAudioMeterInformation meter && meter.GetPeakValue(out float p) == 0) peak = Math.Max(peak, p);
            }
            finally { Release(s.Control); }
        var first = group[0];
        return new App { Key = first.Key, Name = first.Name, Path = first.Path, Volume = vol, Muted = muted, Peak = peak, System = first.System };
    }

    static string? ExePath(uint pid)
    {
        // Yetkili süreçlerin modülü okunamaz: o zaman yol yok, ad süreçten
        try { using var p = Process.GetProcessById((int)pid); return p.MainModule?.FileName is { Length: > 0 } f ? f : null; }
        catch { return null; }
    }

    static string? ProcessName(uint pid)
    {
        try { using var p = Process.GetProcessById((int)pid); return p.ProcessName; }
        catch { return null; }
    }

    static void Release(object? o)
    {
        if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
    }
}
