namespace Welvavel;

/// <summary>
/// Ses tanımanın ekran kartı payı. Ollama katman planını yaparken bu kadarını sesli komuta bırakır
/// (ollama.cs GpuLayersAsync): sesli komut açıkken ve tanıma ekran kartında çalışabiliyorken
/// 1000 MB, kapalıyken ya da tanıma işlemciye düştüyse (VoiceGpuFailed) hiç.
/// </summary>
partial class Voice
{
    public static int GpuReserveMb => SettingsStore.Current is { VoiceWake: true, VoiceGpuFailed: false } ? 1000 : 0;
}
