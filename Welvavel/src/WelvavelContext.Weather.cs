/*
 * Resolves a location, fetches Open-Meteo's current readings for it and stores the resulting
 * precipitation effect in the shared wx state. Sources are tried in order: the hand-entered place,
 * the Windows location, the IP location, then the settings city. The wxBusy flag lets only one
 * refresh run at a time. Every exit path clears the flag and posts wx to the dock on the UI
 * thread.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Welvavel;

sealed partial class WelvavelContext : ApplicationContext
{
    enum Dim { Money, Length, Mass, Temp, Volume, Speed, Area, Data, Time }

    #region Hava (efektler için)

    /// <summary>
    /// Konumu çözümler (elle girilen yer → Windows konumu → IP konumu → ayar şehri)
    /// ve Open-Meteo'nun anlık verisinden yağış efektini günceller.
    /// </summary>
    internal async Task RefreshWeatherAsync()
    {
        if (!SettingsStore.Current.WeatherFx) return;
        // A call made while another refresh is running returns at once. The flag is reset in the
        // finally block.
        if (Interlocked.Exchange(ref wxBusy, 1) == 1) return;
        try
        {
            var s = SettingsStore.Current;
            (string? how, double lat, double lon)? loc = null;
            string src = "";
            string? loc_place = s.WeatherPlace;   // el ile yer adı verilmişse al
            if (!string.IsNullOrEmpty(loc_place))
            {
                var g = await GeocodeAsync(loc_place);
                // An unresolvable hand-entered place ends the search here, without falling back to
                // the other sources.
                if (g is null) { wx = wx with { Kind = "", Level = 0, Place = loc_place, Source = "city", At = Time.Now, Error = "notfound" }; return; }
                loc = g;
                src = "city";
            }
            else if (await SystemLocationAsync() is { } sys) { loc = ((string?)null, sys.Lat, sys.Lon); src = "windows"; }
            else if (await IpLocationAsync() is { } ip) { loc = ip; src = "ip"; }
            else if (!string.IsNullOrEmpty(s.WeatherCity))
            {
                var g = await GeocodeAsync(s.WeatherCity);
                if (g is not null) { loc = g; src = "city"; }
            }
            if (loc is null) { wx = wx with { Kind = "", Level = 0, Place = "", Source = "", At = Time.Now, Error = "noplace" }; return; }

            // Invariant formatting keeps the dot decimal separator in any culture, and 0.### trims
            // the value: 41.01234 becomes "41.012".
            string url = FormattableString.Invariant(
                $"https://api.open-meteo.com/v1/forecast?latitude={loc.Value.lat:0.###}&longitude={loc.Value.lon:0.###}") +
                $"&current=precipitation,rain,showers,snowfall,weather_code,wind_speed_10m&timezone=auto";
            string txt = await weatherHttp.GetStringAsync(At("WELVAVEL_WEATHER_URL", url));
            using var doc = JsonDocument.Parse(txt);
            var cur = Json.Obj(doc.RootElement, "current");
            int kod = (int)Reading("weather_code");
            var (kind, level) = WxKind(kod,
                Reading("rain") + Reading("showers"), Reading("snowfall"), Reading("precipitation"));
            // Place comes from the geocoded name, so it is empty for Windows and IP sources. Wind
            // is rounded, so 12.34 becomes 12.3.
            wx = new WxState(kind, level,
                Math.Round(Reading("wind_speed_10m"), 1),
                loc.Value.how ?? "", src, Time.Now, "");
            Log.Write("hava", $"efekt: {(kind.Length > 0 ? kind + " " + level : "yağış yok")} (kod {kod}, {src})");
            double Reading(string key) => Json.Dbl(cur, key);
        }
        catch (Exception x)
        {
            Log.Write("hava", "efekt için alınamadı: " + x.Message);
            // Kind and Level keep their previous values; only the time and the error change.
            wx = wx with { At = Time.Now, Error = "net" };
        }
        finally
        {
            Interlocked.Exchange(ref wxBusy, 0);
            Ui.Post(() => Dock.Push("wx", WxDto()));
        }
    }
    #endregion
}
