/*
 * Answers weather questions typed in several languages and sets up voice recognition parts.
 * WeatherAskAsync first decides whether the text is a weather question or a short reply to an
 * earlier "which city?" prompt. It then finds a location, either by geocoding a named city or
 * through a chain of fallbacks. Next it fetches a two-day Open-Meteo forecast and builds a reply.
 * The weatherAsked timestamp is the shared state: it is set only when no location can be found and
 * is cleared once a message passes the filters. VoiceSetupAsync uses the voiceSetup flag to keep
 * only one setup running at a time.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Welvavel;

sealed partial class WelvavelContext : ApplicationContext
{
    // hava durumu: şunu şehre/konuma göre söyle
    async Task<LocalReply?> WeatherAskAsync(string raw)
    {
        // A short reply counts as a follow-up without any weather word. For example, "Bursa" (one
        // word, five characters) sent within three minutes of weatherAsked qualifies.
        var t = raw.Trim();
        // az önce sorulan "hangi şehirdesin?" sorusuna verilen kısa cevap
        bool followUp = DateTime.Now - weatherAsked < TimeSpan.FromMinutes(3) &&
                        t.Length <= 30 && t.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 3;
        // The three patterns cover Turkish, English and other languages; the last one has no word
        // boundaries around the non-Latin scripts.
        bool asksWeather =
            Regex.IsMatch(t, @"\bhava(\s*durumu)?\b|\byağmur\b|\bkaç derece\b|\bderece kaç\b|\bkar yağ", RegexOptions.IgnoreCase) ||
            Regex.IsMatch(t, @"\bweather\b|\bforecast\b|\bwill it rain\b|\bhow (hot|cold) is it\b", RegexOptions.IgnoreCase) ||
            Regex.IsMatch(t, @"\bwetter\b|\bregnet es\b|\bwird es regnen\b|\bmétéo\b|\bquel temps\b|\bva-t-il pleuvoir\b|\bil pleut\b|\bqué tiempo\b|\bel tiempo (hoy|mañana)\b|\bclima\b|\bva a llover\b|\bprevisão do tempo\b|\bcomo está o tempo\b|\bvai chover\b|\bhet weer\b|\bwat voor weer\b|\bweersverwachting\b|\bgaat het regenen\b|\bregent het\b|погода|будет дождь|天気|雨が?降る|날씨|비가? 와|天气|下雨",
                RegexOptions.IgnoreCase);
        // Returning null lets other handlers take the text.
        if (!asksWeather && !followUp)
            return null;
        // Text longer than 80 characters, and compounds where "hava" carries another sense such as
        // hava yolu, are not treated as weather questions.
        if (t.Length > 80 || Regex.IsMatch(t, @"\bhava\s*(yolu|yolları|alanı|kirliliği|basıncı|limanı|kuvvet)", RegexOptions.IgnoreCase))
            return null;

        // If no city is extracted and the text is a bare follow-up, the whole reply becomes the
        // city, with punctuation trimmed: "Ankara!" becomes "Ankara".
        string? city = CityFrom(t);
        // "yarın" soruluyorsa yarınki hava
        bool forTomorrow = Regex.IsMatch(t, @"\byar[ıi]n\b|\btomorrow\b|\bmorgen\b|\bdemain\b|\bmañana\b|\bamanhã\b|завтра|明日|내일|明天", RegexOptions.IgnoreCase);
        // şehir sorusuna verilen cevap doğrudan şehrin adıdır
        bool reading = followUp && !asksWeather;
        if (city == null && reading)
            city = t.Trim('.', '!', '?', ' ');
        // Closing the follow-up window here stops the next short message from being read as a city
        // unless the no-location branch reopens it.
        weatherAsked = DateTime.MinValue;

        try
        {
            (string? Name, double Lat, double Lon)? spot = null;
            if (!string.IsNullOrWhiteSpace(city))
            {
                // CjkVariants may give null, which means no pairs are tried. The first pair that
                // geocodes wins, and the user's own text is kept as the display name.
                foreach (var (a, b) in CjkVariants(city) ?? Array.Empty<(string, string)>())
                {
                    var hit = await GeocodeAsync(a, b);
                    if (hit != null)
                    {
                        spot = (city, hit.Value.Lat, hit.Value.Lon);
                        break;
                    }
                }
            }
            // Rusça hâl ekleri: "Москве" → "Москва"
            if (spot == null && !string.IsNullOrWhiteSpace(city))
            {
                var found = await GeocodeAsync(city);
                // A Cyrillic word ending in е or и is retried with replaced endings. For example,
                // "Москве" tries "Москва", "Москв", "Москвь" and then "Москвя".
                if (found == null && Regex.IsMatch(city, @"\p{IsCyrillic}[еи]$"))
                {
                    foreach (var stem in new[] { city[..^1] + "а", city[..^1], city[..^1] + "ь", city[..^1] + "я" })
                    {
                        found = await GeocodeAsync(stem);
                        if (found != null)
                            break;
                    }
                }
                // The follow-up window stays closed here, so the user's next answer must again
                // contain a weather word or a city.
                if (found == null)
                    return new LocalReply(L.T(
                        $"\"{city}\" diye bir yer bulamadım. Şehrin adını bir daha yazar mısın?",
                        $"I couldn't find a place called \"{city}\". Could you type the city name again?"), new(), null);
                spot = found;
                // şehir sorusuna cevap olarak yazılan yer saklanır
                if (reading)
                    SettingsStore.Update(s => { s.WeatherLat = found.Value.Lat; s.WeatherLon = found.Value.Lon; });
            }
            else if (string.IsNullOrWhiteSpace(city))
            {
                // sırası: kayıtlı yer, Windows konumu, kayıtlı şehir, IP'den bulunan konum
                string? savedPlace = SettingsStore.Current.WeatherPlace;
                // Fallback order: saved place, system location, saved city, IP location. Only the
                // system location leaves the name null.
                if (!string.IsNullOrEmpty(savedPlace) && await GeocodeAsync(savedPlace) is { } stored)
                    spot = stored;
                else if (await SystemLocationAsync() is { } sys)
                    spot = (null, sys.Lat, sys.Lon);
                else if (!string.IsNullOrEmpty(SettingsStore.Current.WeatherCity) && await GeocodeAsync(SettingsStore.Current.WeatherCity!) is { } saved)
                    spot = saved;
                else
                    spot = await IpLocationAsync();
            }
            if (spot == null)
            {
                // hiçbir konum alınamadı
                weatherAsked = DateTime.Now;
                return new LocalReply(L.T(
                    "Konumuna ulaşamadım (Windows'ta konum kapalı olabilir). Hangi şehirdesin? Örneğin: Ankara",
                    "I can't get your location (location may be off in Windows). Which city are you in? For example: London"), new(), null);
            }

            // Invariant formatting keeps a dot as the decimal separator under any culture, so
            // 39.93 is never written as "39,93". With forecast_days=2 and timezone=auto, daily
            // index 0 is today and index 1 is tomorrow.
            var url = FormattableString.Invariant(
                $"https://api.open-meteo.com/v1/forecast?latitude={spot!.Value.Lat}&longitude={spot.Value.Lon}") +
                $"&current=temperature_2m,weather_code&daily=weather_code,temperature_2m_max,temperature_2m_min,precipitation_probability_max" +
                $"&timezone=auto&forecast_days=2";
            using var j = JsonDocument.Parse(await weatherHttp.GetStringAsync(At("WELVAVEL_WEATHER_URL", url)));
            var root = j.RootElement;
            var daily = Json.Obj(root, "daily");
            int idx = forTomorrow ? 1 : 0;
            // The index is clamped to the last element; a missing array or one with fewer than two
            // items yields 0. For tomorrow with a two-item array, a[1] is read.
            double daysDbl(string k) => Json.Arr(daily, k) is { Length: > 1 } a ? a[Math.Min(idx, a.Length - 1)].GetDouble() : 0;
            double max = daysDbl("temperature_2m_max");
            double min = daysDbl("temperature_2m_min");
            double rain = daysDbl("precipitation_probability_max");
            // Tomorrow always uses the daily code. Today prefers the current code and uses the
            // daily one only when the current code is not a number.
            int code = forTomorrow
                ? (int)daysDbl("weather_code")
                : Json.Obj(Json.Obj(root, "current"), "weather_code") is { ValueKind: JsonValueKind.Number } wc
                    ? (int)wc.GetDouble()
                    : (int)daysDbl("weather_code");
            // NaN marks a missing current temperature.
            double now = Json.Obj(Json.Obj(root, "current"), "temperature_2m") is { ValueKind: JsonValueKind.Number } tp ? tp.GetDouble() : double.NaN;
            string sky = Sky(code);
            string? place = spot.Value.Name;
            string reply;
            // A null place means no name is known, so the reply uses "where you are" wording.
            if (place == null)
                reply = forTomorrow
                    ? L.T($"Yarın bulunduğun yerde {sky}; en yüksek {max:0}°C, en düşük {min:0}°C.", $"Tomorrow where you are: {sky}, high {max:0}°C, low {min:0}°C.")
                    : L.T($"Bulunduğun yerde şu an {now:0}°C, {sky}. Bugün en yüksek {max:0}°C, en düşük {min:0}°C.", $"It's {now:0}°C where you are right now, {sky}. Today's high is {max:0}°C, low {min:0}°C.");
            else if (forTomorrow)
                reply = L.T($"Yarın {Loc(place)} {sky}; en yüksek {max:0}°C, en düşük {min:0}°C.", $"Tomorrow in {place}: {sky}, high {max:0}°C, low {min:0}°C.");
            else
                reply = L.T($"{Loc(place)} şu an {now:0}°C, {sky}. Bugün en yüksek {max:0}°C, en düşük {min:0}°C.", $"It's {now:0}°C in {place} right now, {sky}. Today's high is {max:0}°C, low {min:0}°C.");
            // The umbrella line is added at 40% or more; for example, 55 appends "55% chance of
            // rain".
            if (!double.IsNaN(rain) && rain >= 40)
                reply += L.T($" Yağmur ihtimali %{rain:0}, şemsiyeni unutma! ☔", $" {rain:0}% chance of rain, don't forget your umbrella! ☔");
            Log.Write("hava", place ?? "Windows konumu");
            return new LocalReply(reply, new() { "☁ Open-Meteo" }, null);
        }
        catch (Exception ex)
        {
            // Geocoding, HTTP and JSON failures all end here, and weatherAsked stays cleared.
            Log.Write("hava", "alınamadı: " + ex.Message);
            return new LocalReply(L.T("Hava durumuna şu an ulaşamadım; internet bağlantını kontrol eder misin?", "I couldn't get the weather right now; could you check your internet connection?"), new(), null);
        }
    }

    // ses tanıma parçaları eksikse bir kez kurulur
    async Task VoiceSetupAsync()
    {
        // The flag blocks overlapping runs; nothing is done when parts are installed and need no
        // setup.
        if (voiceSetup || (Voice.Installed && !Voice.NeedsSetup))
            return;
        voiceSetup = true;
        try
        {
            // Progress reports are ignored, and the setup cannot be cancelled.
            await Voice.SetupAsync(_ => { }, CancellationToken.None);
            voice?.Refresh();
        }
        catch (Exception ex)
        {
            Log.Write("ses", "ses tanıma parçaları indirilemedi: " + ex.Message);
        }
        finally
        {
            // Clearing the flag in finally lets a failed setup be tried again on a later call.
            voiceSetup = false;
            Ui.Post(() => { });
        }
    }
}
