/*
 * Wraps the voice engine's calibration, microphone choice, live chat and one-shot listening, and
 * separately resolves where the user is and what the weather is. Location comes from Windows
 * geolocation, cached for 30 minutes, or from an IP lookup service. Place names can be pulled from
 * spoken or typed text in Turkish, Western, Russian or CJK phrasing and turned into coordinates
 * through the Open-Meteo geocoder. Weather codes become sky descriptions and rain or snow effect
 * levels, and a timer refreshes the effects on a 15-minute period while the setting is on.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welvavel;

sealed partial class WelvavelContext : ApplicationContext
{
    async Task VoiceCalibPrepareAsync()
    {
        // If voice isn't installed yet, VoiceWakeAsync(on: true) runs first, before any engine
        // call.
        if (!Voice.Installed) await VoiceWakeAsync(on: true);
        // The flag stays set after this returns; only VoiceCalibEnd clears it, so prepare and end
        // are meant as a pair.
        voiceCalibrating = true;
        await VoiceEngine().CalibPrepareAsync();
    }

    void VoiceCalibEnd()
    {
        voiceCalibrating = false;
        voice?.CalibEnd();
    }

    async Task<object?> VoiceCalibrateAsync()
    {
        if (!Voice.Installed) await VoiceWakeAsync(on: true);
        // Remembers whether a prepare already raised the flag, so the finally block clears it only
        // when this call raised it. A calibration inside a prepare/end pair keeps the flag on, and
        // a standalone one leaves it off.
        var was = voiceCalibrating;
        voiceCalibrating = true;
        try { return await VoiceEngine().CalibrateAsync(); }
        finally { if (!was) voiceCalibrating = false; }
    }

    object VoiceMics()
    {
        var (inputs, hint) = Voice.Mics();
        // chosen is the stored setting; an empty id stands for the Windows default mic, as the log
        // line below shows.
        return new
        {
            items = inputs.Select(m => new { id = m.Id, name = m.Name }),
            chosen = SettingsStore.Current.VoiceMic,
            hint,
        };
    }

    void SetVoiceMic(string id)
    {
        // The setting is saved before the mic is reopened.
        SettingsStore.Update(s => s.VoiceMic = id);
        voice?.ReopenMic(); // takılı olanı bırak — bundan sonra duyan mikrofon bu
        Log.Write("ses", "mikrofon: " + (id.Length > 0 ? id : "Windows varsayılanı"));
    }

    async Task<object?> VoiceLiveAsync(bool on)
    {
        // Turning live chat on needs both Premium and an installed voice; turning it off has no
        // checks.
        if (on && !Premium.Active) throw new InvalidOperationException(L.T("Canlı sohbet Welvavel Premium'da.", "Live chat is part of Welvavel Premium."));
        if (on && !Voice.Installed) throw new InvalidOperationException(L.T("Önce Ayarlar → Sesli komut'tan sesli komutu aç (bir kez indirilir).", "Turn on voice commands in Settings → Voice first (downloads once)."));
        // Turning off when no engine exists skips creating one, and the result then reports on =
        // false.
        if (on || voice != null)
            await VoiceEngine().SetLiveAsync(on);
        return new { on = voice?.Live ?? false };
    }

    public void VoiceCancel() => voice?.CancelListening();

    Task VoiceListenAsync()
    {
        if (!Voice.Installed) throw new InvalidOperationException(L.T("Önce Ayarlar → Sesli komut'tan sesli komutu aç (bir kez indirilir).", "Turn on voice commands in Settings → Voice first (downloads once)."));
        return VoiceEngine().ListenOnceAsync();
    }

    /// <summary>Konum bilgisinin düzgün olduğu yer — bilgisayarın kendisi yalancı olabilir (VPN bir ülkenin IP'sini verir).</summary>
    static async Task<(double Lat, double Lon)?> SystemLocationAsync()
    {
        // A fix younger than 30 minutes is returned as is, without asking Windows again.
        if (sysPos is (var la, var lo, var at) && DateTime.UtcNow - at < TimeSpan.FromMinutes(30))
            return (la, lo); // her koşuda pencereyi ve araya girmeyi tekrarlama
        try
        {
            // Each await is bounded with WaitAsync; a timeout throws and ends in the catch below,
            // returning null.
            var acc = await Windows.Devices.Geolocation.Geolocator.RequestAccessAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            if (acc != Windows.Devices.Geolocation.GeolocationAccessStatus.Allowed)
            {
                // A denial is logged only once until a later successful fix resets
                // sysPosOffLogged.
                if (!sysPosOffLogged) { sysPosOffLogged = true; Log.Write("hava", "Windows'ta konum kapalı ya da izin yok: " + acc); }
                return null;
            }
            var g = new Windows.Devices.Geolocation.Geolocator { DesiredAccuracy = Windows.Devices.Geolocation.PositionAccuracy.Default };
            // Windows may hand back a cached position up to 30 minutes old; it gets 6 seconds, and
            // the outer wait gives up after 8.
            var pos = await g.GetGeopositionAsync(TimeSpan.FromMinutes(30), TimeSpan.FromSeconds(6)).AsTask().WaitAsync(TimeSpan.FromSeconds(8));
            var c = pos.Coordinate.Point.Position;
            sysPos = (c.Latitude, c.Longitude, DateTime.UtcNow);
            sysPosOffLogged = false;
            return (c.Latitude, c.Longitude);
        }
        catch (Exception e) { Log.Write("hava", "Windows konumu alınamadı: " + e.Message); return null; }
    }

    /// <summary>Türkçe bulunma eki: "Ankara" → "Ankara'da", "Paris" → "Paris'te".</summary>
    static string Loc(string name)
    {
        if (name.Length == 0) return name;
        var low = name.ToLower(TrC);
        // Example: "İzmir" lowers to "izmir", last vowel i, last letter r is soft, giving
        // "İzmir'de". A name with no vowel gets "a".
        var vowel = low.LastOrDefault(ch => "aeıioöuü".Contains(ch));
        var hard = "çfhkpsşt".Contains(low[^1]);
        return name + "'" + (hard ? "t" : "d") + ("eiöü".Contains(vowel) ? "e" : "a");
    }

    /// <summary>Metinden kent adı: "Ankara'da", "in Tokyo", "в Москве"; bulunamazsa CJK önekine bakar.</summary>
    static string? CityFrom(string t)
    {
        // All three matches run up front and are tried in order: a capitalised name with a Turkish
        // locative or için; any word with an apostrophe and a locative or genitive ending; or a
        // preposition before a capitalised name, including Russian в/во.
        foreach (var c in new[]
        {
            Regex.Match(t, @"(?<c>[A-ZÇĞİÖŞÜ][\p{L}]+(?:\s[A-ZÇĞİÖŞÜ][\p{L}]+)?)\s*'?\s*(da|de|ta|te|için|icin)\b"),
            Regex.Match(t, @"(?<c>[\p{L}]+)\s*'\s*(da|de|ta|te|nın|nin|nun|nün|ın|in|un|ün)\b", RegexOptions.IgnoreCase),
            Regex.Match(t, @"\b(in|for|at|en|em|à|de)\s+(?<c>[A-ZÀ-Ý][\p{L}]+(?:\s[A-ZÀ-Ý][\p{L}]+)?)|(?:^|\s)(в|во)\s+(?<c>[А-ЯЁ][\p{L}]+)"),
        })
        {
            if (!c.Success) continue;
            // A leading day word is dropped, e.g. "for Tomorrow Berlin" captures "Tomorrow Berlin"
            // and yields "Berlin".
            var v = Regex.Replace(c.Groups["c"].Value.Trim(), @"^(bugün|bugun|yarın|yarin|today|tomorrow)\s+", "", RegexOptions.IgnoreCase);
            // A capture that is only a filler word such as "hava" or "today" is skipped and the
            // next pattern tried.
            if (!Regex.IsMatch(v, @"^(bugün|bugun|yarın|yarin|hava|today|tomorrow|the|şu|burada|orada|dışarı|dışarıda"
                + @"|météo|wetter|clima|tiempo|tempo|weer|previsão|previsión)$", RegexOptions.IgnoreCase)) return v;
        }
        return CjkCity(t);
    }

    static string? CjkCity(string t)
    {
        // Only text before the first weather keyword is searched for a place.
        var m = Regex.Match(t, @"天気|天候|気温|雨|날씨|기온|비가?\s*(와|올)|天气|气温|下雨");
        if (!m.Success) return null;
        var pre = t[..m.Index];
        // Korean: particles are stripped from each Hangul run, and the last run of two or more
        // syllables that isn't a time word wins, e.g. "서울의 내일 날씨" gives "서울".
        if (Regex.IsMatch(pre, @"\p{IsHangulSyllables}"))
        {
            var stop = new[] { "내일", "오늘", "모레", "이번", "주말", "지금", "현재", "오후", "오전", "아침", "저녁", "밤" };
            return Regex.Matches(pre, @"\p{IsHangulSyllables}+").Select(x => Regex.Replace(x.Value, @"(의|에서|에|은|는|도)$", ""))
                .Where(x => x.Length >= 2 && !stop.Contains(x)).LastOrDefault();
        }
        // Kana in the prefix marks Japanese, e.g. "東京の明日の天気" splits into 東京 and 明日, and 明日 is a
        // stop word, so 東京 is returned.
        if (Regex.IsMatch(pre, @"\p{IsHiragana}|\p{IsKatakana}"))
        {
            var stop = new[] { "明日", "今日", "明後日", "今夜", "今週", "来週", "週末", "午後", "午前", "今朝", "現在" };
            return Regex.Matches(pre, @"[\p{IsCJKUnifiedIdeographs}\p{IsKatakana}ー]+").Select(x => x.Value)
                .Where(x => x.Length >= 2 && !stop.Contains(x)).LastOrDefault();
        }
        // Anything else is treated as Chinese: filler words become spaces, and the last run of two
        // or more ideographs is taken, e.g. "北京明天的天气" gives "北京".
        pre = Regex.Replace(pre, "明天|今天|后天|今晚|周末|这周|下周|现在|请问|你好|告诉我|帮我|查一下|查查|一下|会|的", " ");
        return Regex.Matches(pre, @"\p{IsCJKUnifiedIdeographs}{2,}").Select(x => x.Value).LastOrDefault();
    }

    static (string Name, string Lang)[] CjkVariants(string c)
    {
        // Hangul names get city-suffixed forms first and the bare name last.
        if (Regex.IsMatch(c, @"^\p{IsHangulSyllables}+$")) return new[] { (c + "광역시", "ko"), (c + "특별시", "ko"), (c + "시", "ko"), (c, "ko") };
        if (Regex.IsMatch(c, @"\p{IsKatakana}")) return new[] { (c, "ja") };
        if (!Regex.IsMatch(c, @"^\p{IsCJKUnifiedIdeographs}+$")) return Array.Empty<(string, string)>();
        // For ideographs, Japanese forms come first unless the interface language is Chinese.
        if (L.Code != "zh") return new[] { (c + "市", "ja"), (c + "都", "ja"), (c, "zh"), (c + "市", "zh") };
        return new[] { (c, "zh"), (c + "市", "zh"), (c + "市", "ja"), (c + "都", "ja") };
    }

    /// <summary>Değişken (WELVAVEL_WEATHER_URL, WELVAVEL_ITUNES_URL) doluysa istek aynı yol ve sorguyla oraya gider
    /// (yerel deneme sunucusu); boşsa kendi servisine.</summary>
    static string At(string variable, string url) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } u ? u.TrimEnd('/') + new Uri(url).PathAndQuery : url;

    static async Task<(string Name, double Lat, double Lon)?> GeocodeAsync(string city, string? lang = null)
    {
        // count=1 asks for a single match. HTTP and JSON errors are not caught here and reach the
        // caller.
        lang ??= L.Code;
        var gurl = "https://geocoding-api.open-meteo.com/v1/search?name=" + Uri.EscapeDataString(city) + "&count=1&format=json&language=" + lang;
        using var gj = JsonDocument.Parse(await weatherHttp.GetStringAsync(At("WELVAVEL_WEATHER_URL", gurl)));
        var first = AiCatalog.EnumerateArrayOrEmpty(Json.Obj(gj.RootElement, "results")).FirstOrDefault();
        // With no results the first element is undefined, so the method returns null rather than
        // throwing.
        return first.ValueKind != JsonValueKind.Object ? null
            : (Json.Str(first, "name"), first.GetProperty("latitude").GetDouble(), first.GetProperty("longitude").GetDouble());
    }

    /// <summary>
    /// Codes outside the listed ranges, e.g. 4 or 60, read as "changeable".
    /// </summary>
    static string Sky(int code) => code switch
    {
        0 => L.T("açık", "clear skies"),
        1 or 2 => L.T("parçalı bulutlu", "partly cloudy"),
        3 => L.T("bulutlu", "cloudy"),
        45 or 48 => L.T("sisli", "foggy"),
        >= 51 and <= 57 => L.T("çiseliyor", "drizzle"),
        >= 61 and <= 67 => L.T("yağmurlu", "rainy"),
        >= 71 and <= 77 => L.T("karlı", "snowy"),
        >= 80 and <= 82 => L.T("sağanak yağışlı", "showers"),
        85 or 86 => L.T("kar sağanaklı", "snow showers"),
        >= 95 => L.T("gök gürültülü fırtına", "thunderstorms"),
        _ => L.T("değişken", "changeable"),
    };

    // ---- hava etkileri ---------------------------------

    void WeatherFxSetup()
    {
        // The timer is created once and starts idle; Change reschedules it, so repeated setup
        // calls never add timers.
        wxTimer ??= new System.Threading.Timer(_ => _ = RefreshWeatherAsync(), null, Timeout.Infinite, Timeout.Infinite);
        if (SettingsStore.Current.WeatherFx)
        {
            // The first refresh comes after 3 seconds, then one every 15 minutes.
            wxTimer.Change(TimeSpan.FromSeconds(3), TimeSpan.FromMinutes(15));
        }
        else
        {
            wxTimer.Change(Timeout.Infinite, Timeout.Infinite);
            // Clearing the state and pushing it through the UI thread lets the dock drop any shown
            // effect.
            wx = new WxState("", 0, 0, "", "", 0, "");
            Ui.Post(() => Dock.Push("wx", WxDto()));
        }
    }

    object WxDto() => new { kind = wx.Kind, level = wx.Level, wind = wx.Wind, place = wx.Place, source = wx.Source, at = wx.At, error = wx.Error, on = SettingsStore.Current.WeatherFx };

    static (string, int) WxKind(int code, double rain, double snow, double total)
    {
        // Snow wins over rain when both are present.
        var wet = snow > 0 || code is 71 or 73 or 75 or 77 or 85 or 86;
        var rainy = rain > 0 || code is (>= 51 and <= 67) or (>= 80 and <= 82) or >= 95;
        if (!wet && !rainy) return ("", 0);
        // The code alone gives a floor: heavy variants 3, moderate 2, others 1.
        var lvlCode = code is >= 95 or 55 or 57 or 65 or 67 or 75 or 82 or 86 ? 3
            : code is 53 or 63 or 73 or 81 ? 2 : 1;
        // For snow, its amount is scaled up by 1/0.7 before adding rain. Example: code 71, snow
        // 1.4, rain 0 gives intensity 2.0, level 2, so the result is ("snow", 2).
        var intensity = wet ? (snow / 0.7) + rain : total;
        var lvl = intensity <= 0 ? 1 : intensity < 0.5 ? 1 : intensity < 2.5 ? 2 : 3;
        return (wet ? "snow" : "rain", Math.Max(lvlCode, lvl));
    }

    /// <summary>IP'ye göre yaklaşık konum; sunucu kent adını da verirse onunla.</summary>
    static async Task<(string? City, double Lat, double Lon)?> IpLocationAsync()
    {
        try
        {
            using var j = JsonDocument.Parse(await weatherHttp.GetStringAsync(At("WELVAVEL_WEATHER_URL", "https://geo-service.example/api/where")));
            var r = j.RootElement;
            // Both lat and lon must be JSON numbers, otherwise there is no location.
            if (Json.Obj(r, "lat").ValueKind != JsonValueKind.Number || Json.Obj(r, "lon").ValueKind != JsonValueKind.Number)
                return null;
            var n = Json.Str(r, "city");
            // An empty or missing city becomes null, leaving just the coordinates.
            return (n is { Length: > 0 } ? n : null, Json.Obj(r, "lat").GetDouble(), Json.Obj(r, "lon").GetDouble());
        }
        catch (Exception e) { Log.Write("hava", "yaklaşık konum alınamadı: " + e.Message); return null; }
    }
}
