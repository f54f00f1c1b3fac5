using System.Text.RegularExpressions;

namespace Welvavel;

/// <summary>İnternet hız testi: testi sayfa (Sistem bilgisi → Hız testi) yapar; burada istek
/// tanınır ve son sonuç sohbete verilir.</summary>
static class SpeedTest
{
    const string File = "hiztesti.json";

    public sealed class Result
    {
        public double Down { get; set; }
        public double Up { get; set; }
        public double Ping { get; set; }
        public long At { get; set; }
    }

    static readonly Regex AskRx = new(
        @"^(bir\s+)?(internet\s+)?(h[ıi]z\s+testi|h[ıi]z[ıi]m[ıi]?|ba[ğg]lant[ıi]\s+h[ıi]z[ıi]n?[ıi]?)\s*(yap|ba[şs]lat|[öo]l[çc]|test\s+et)\w*\s*\??$"
        + @"|^(run|start|do)\s+(a\s+|an\s+)?(internet\s+)?speed\s*test$|^(test|check|measure)\s+(my\s+)?(internet|connection)\s+speed$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Metin hız testi başlatma isteği mi ("hız testi yap", "run a speed test").</summary>
    public static bool Asked(string raw) => AskRx.IsMatch(raw.Trim().TrimEnd('.', '!'));

    /// <summary>Sayfada biten testin sonucu, zamanıyla; ForAi bunu okur.</summary>
    public static void Save(double down, double up, double ping)
        => Store.Save(File, new Result { Down = down, Up = up, Ping = ping, At = Time.Now });

    public static string ForAi()
    {
        if (!Store.TryLoad<Result>(File, out var r) || r.At == 0)
            return "İnternet hızı: henüz ölçülmedi; [[ozellik|sysinfo|speed]] ile test başlatılabilir.";
        var when = DateTimeOffset.FromUnixTimeSeconds(r.At).LocalDateTime.ToString("d MMMM HH:mm", L.Culture);
        return $"İnternet hızı (son test {when}): indirme {r.Down:0.#} Mbps, yükleme {r.Up:0.#} Mbps, ping {r.Ping:0} ms.";
    }
}
