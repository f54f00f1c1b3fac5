// Stand-in for Windows Core Audio's session layer (MMDevice API: IMMDeviceEnumerator, IAudioSessionManager2,
// IAudioSessionControl2, ISimpleAudioVolume, IAudioMeterInformation, IAudioEndpointVolume): this machine has no
// Windows audio engine. The default speaker's sessions are the running processes whose names WELVAVEL_AUDIO_APPS
// lists (comma-separated); volume and mute are kept in memory while this process runs. No sound flows: every peak is 0.
// Calls answer as the COM methods do (HRESULT, 0 = S_OK), so the callers read as they would on Windows.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CoreAudio
{
    public enum EDataFlow { eRender = 0, eCapture = 1 }
    public enum ERole { eConsole = 0, eMultimedia = 1, eCommunications = 2 }
    public enum AudioSessionState { Inactive = 0, Active = 1, Expired = 2 }

    public static class HResult
    {
        public const int S_OK = 0, S_FALSE = 1;
        public const int E_NOINTERFACE = unchecked((int)0x80004002);
        public const int E_NOTFOUND = unchecked((int)0x80070490);       // HRESULT_FROM_WIN32(ERROR_NOT_FOUND)
        public const int E_INVALIDARG = unchecked((int)0x80070057);
    }

    [Guid("A95664D2-9614-4F35-A746-DE8DB63617E6")]
    public interface IMMDeviceEnumerator
    {
        int GetDefaultAudioEndpoint(EDataFlow dataFlow, ERole role, out IMMDevice? device);
    }

    [Guid("D666063F-1587-4E43-81F1-B948E807363F")]
    public interface IMMDevice
    {
        int Activate(ref Guid iid, int clsCtx, nint activationParams, out object? iface);
    }

    [Guid("77AA99A0-1BD6-484F-8BC7-2C654C9A9B6F")]
    public interface IAudioSessionManager2
    {
        int GetSessionEnumerator(out IAudioSessionEnumerator? sessions);
    }

    [Guid("E2F5BB11-0570-40CA-ACDD-3AA01277DEE8")]
    public interface IAudioSessionEnumerator
    {
        int GetCount(out int count);
        int GetSession(int index, out IAudioSessionControl2? session);
    }

    [Guid("BFB7FF88-7239-4FC9-8FA2-07C950BE9C6D")]
    public interface IAudioSessionControl2
    {
        int GetState(out AudioSessionState state);
        int GetDisplayName(out string name);
        int GetSessionInstanceIdentifier(out string id);
        int GetProcessId(out uint pid);
        /// <summary>S_OK: the system sounds session; S_FALSE: any other.</summary>
        int IsSystemSoundsSession();
    }

    [Guid("87CE5498-68D6-44E5-9215-6DA47EF883D8")]
    public interface ISimpleAudioVolume
    {
        int SetMasterVolume(float level, ref Guid eventContext);
        int GetMasterVolume(out float level);
        int SetMute(bool mute, ref Guid eventContext);
        int GetMute(out bool mute);
    }

    [Guid("C02216F6-8C67-4B5B-9D00-D008E73E0064")]
    public interface IAudioMeterInformation
    {
        int GetPeakValue(out float peak);
    }

    [Guid("5CDF2C82-841E-4546-9722-0CF74078229A")]
    public interface IAudioEndpointVolume
    {
        int GetMasterVolumeLevelScalar(out float level);
        int GetMute(out bool mute);
    }

    /// <summary>The device enumerator (CLSID_MMDeviceEnumerator); one speaker, the default render endpoint.</summary>
    public sealed class MMDeviceEnumerator : IMMDeviceEnumerator
    {
        public int GetDefaultAudioEndpoint(EDataFlow dataFlow, ERole role, out IMMDevice? device)
        {
            // Bu makinede mikrofon yok: yalnız hoparlör var.
            device = dataFlow == EDataFlow.eRender ? Speaker.Default : null;
            return device == null ? HResult.E_NOTFOUND : HResult.S_OK;
        }
    }

    sealed class Speaker : IMMDevice, IAudioSessionManager2, IAudioEndpointVolume, IAudioMeterInformation
    {
        internal static readonly Speaker Default = new();
        // Oturumların ses düzeyi ve sessizliği süreç kimliğine göre bellekte
        readonly Dictionary<uint, Session> sessions = new();

        public int Activate(ref Guid iid, int clsCtx, nint activationParams, out object? iface)
        {
            iface = iid == typeof(IAudioSessionManager2).GUID || iid == typeof(IAudioEndpointVolume).GUID || iid == typeof(IAudioMeterInformation).GUID ? this : null;
            return iface == null ? HResult.E_NOINTERFACE : HResult.S_OK;
        }

        public int GetSessionEnumerator(out IAudioSessionEnumerator? list)
        {
            var names = (Environment.GetEnvironmentVariable("WELVAVEL_AUDIO_APPS") ?? "")
                .Split(',').Select(n => n.Trim()).Where(n => n.Length > 0);
            var live = new List<IAudioSessionControl2>();
            lock (sessions)
            {
                foreach (var name in names)
                    foreach (var p in Process.GetProcessesByName(name))
                    {
                        var pid = (uint)p.Id;
                        if (!sessions.TryGetValue(pid, out var s)) sessions[pid] = s = new Session(pid, p.ProcessName);
                        live.Add(s);
                        p.Dispose();
                    }
            }
            list = new SessionList(live);
            return HResult.S_OK;
        }

        // Ana ses: Windows'un varsayılanı gibi tam ve açık
        public int GetMasterVolumeLevelScalar(out float level) { level = 1f; return HResult.S_OK; }
        public int GetMute(out bool mute) { mute = false; return HResult.S_OK; }
        public int GetPeakValue(out float peak) { peak = 0f; return HResult.S_OK; }
    }

    sealed class SessionList(List<IAudioSessionControl2> items) : IAudioSessionEnumerator
    {
        public int GetCount(out int count) { count = items.Count; return HResult.S_OK; }
        public int GetSession(int index, out IAudioSessionControl2? session)
        {
            session = index >= 0 && index < items.Count ? items[index] : null;
            return session == null ? HResult.E_INVALIDARG : HResult.S_OK;
        }
    }

    sealed class Session(uint pid, string name) : IAudioSessionControl2, ISimpleAudioVolume, IAudioMeterInformation
    {
        float volume = 1f;
        bool muted;

        public int GetState(out AudioSessionState state) { state = AudioSessionState.Active; return HResult.S_OK; }
        // Windows çoğu uygulamada boş ad verir; ad süreçten bulunur
        public int GetDisplayName(out string display) { display = ""; return HResult.S_OK; }
        public int GetSessionInstanceIdentifier(out string id) { id = $"{{0.0.0.00000000}}|{name}%b{pid}"; return HResult.S_OK; }
        public int GetProcessId(out uint id) { id = pid; return HResult.S_OK; }
        public int IsSystemSoundsSession() => HResult.S_FALSE;

        public int SetMasterVolume(float level, ref Guid eventContext)
        {
            if (level < 0 || level > 1) return HResult.E_INVALIDARG;
            volume = level;
            return HResult.S_OK;
        }
        public int GetMasterVolume(out float level) { level = volume; return HResult.S_OK; }
        public int SetMute(bool mute, ref Guid eventContext) { muted = mute; return HResult.S_OK; }
        public int GetMute(out bool mute) { mute = muted; return HResult.S_OK; }
        public int GetPeakValue(out float peak) { peak = 0f; return HResult.S_OK; }
    }
}
