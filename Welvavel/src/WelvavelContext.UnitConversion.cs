/*
 * Parses short typed requests such as "5 miles in km" or "100 usd to turkish lira" and answers
 * them locally, converting units by fixed factors and money through FinanceAssets. The rest of
 * this part tracks docked time, gifts outfits at hour thresholds and sends a once-a-year birthday
 * note. TryConvertAsync normalises the text and tries each ConvertRx pattern in turn. It reads the
 * amount with ParseAmount, resolves unit words with UnitOf against the Units lookup, and picks a
 * same-dimension pair with Pair. ConvertReplyAsync then formats the result.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welvavel;

internal sealed partial class WelvavelContext : ApplicationContext
{
    // ── Local converter: "5 miles in km", "100 usd to turkish lira",
    //    "42 kg to pounds", "30c in f", "2 hours in seconds" ─────────────
    static Dictionary<string, List<Unit>> BuildUnits()
    {
        // Each folded name maps to a list because one word can mean several units: "pound" is
        // registered as lb (mass) and as GBP (money), and Pair picks between them later.
        Dictionary<string, List<Unit>> d = [];
        // Creates the list on first use and skips a unit the list already holds, so repeated
        // aliases don't add duplicates.
        void Put(string k, Unit u) { if (!d.TryGetValue(k, out var l)) d[k] = l = []; if (!l.Contains(u)) l.Add(u); }
        void U(Unit u, string names)
        {
            foreach (var n in names.Split('|'))
            {
                // Aliases are stored in UFold's folded form, so lookups must fold their input the
                // same way.
                var k = UFold(n);
                Put(k, u);
                // For a multi-word alias ending in a suffix such as si/su/i/u, the stem is
                // registered too. The final word must keep at least two characters, so an alias
                // ending "larisi" also registers the same text ending "lari".
                if (k.Contains(' '))
                    if (Regex.Match(k, @"^(.+ \S{2,}?)(si|su|i|u)$") is { Success: true } m)
                        Put(m.Groups[1].Value, u);
            }
        }
        // Money units carry factor 0 because their value comes from live rates, not a fixed
        // factor. The lower-case ISO code is always added as an alias.
        void M(string code, string names) => U(new(Dim.Money, code, 0, code), code.ToLowerInvariant() + "|" + names);
        // The gold code gets a "gold:" prefix, the English label becomes the unit's name, and the
        // Turkish label is passed alongside. The bare code is not added as an alias.
        void G(string code, string tr, string en, string names) => U(new(Dim.Money, en, 0, "gold:" + code, tr), names);
        // The "crypto:" prefix, like "gold:", makes ConvertReplyAsync credit the rate to Binance
        // instead of ECB.
        void C(string code, string names) => U(new(Dim.Money, code, 0, "crypto:" + code), code.ToLowerInvariant() + "|" + names);
        const decimal K2 = 1000m, K3 = 1e-3m;
        // Factors are relative to one base per dimension: metre, kilogram, litre, m/s, m², byte
        // and second.
        U(new(Dim.Length, "km", K2), "km|kilometre|kilometer|kilometers|kilometres");
        U(new(Dim.Length, "m", 1), "m|metre|meter|meters|metres");
        U(new(Dim.Length, "cm", 0.01m), "cm|santim|santimetre|centimeter|centimeters|centimetre|centimetres");
        U(new(Dim.Length, "mm", K3), "mm|milimetre|millimeter|millimeters|millimetre|millimetres");
        U(new(Dim.Length, "mi", 1609.344m), "mi|mil|mile|miles");
        U(new(Dim.Length, "nmi", 1852), "nmi|deniz mili|nautical mile|nautical miles");
        U(new(Dim.Length, "yd", 0.9144m), "yd|yard|yards|yarda");
        U(new(Dim.Length, "ft", 0.3048m), "ft|feet|foot|ayak|fit");
        U(new(Dim.Length, "in", 0.0254m), "inç|inch|inches|inc|\""); // bare "in" = preposition
        U(new(Dim.Mass, "t", K2), "ton|tons|tonne|tonnes");
        U(new(Dim.Mass, "kg", 1), "kg|kilo|kilogram|kilogramme|kilograms|kilos");
        U(new(Dim.Mass, "g", K3), "g|gr|gram|grams|gramme|grammes");
        U(new(Dim.Mass, "mg", K3 / 1000), "mg|miligram|milligram|milligrams");
        U(new(Dim.Mass, "lb", 0.45359237m), "lb|lbs|pound|pounds|libre|pao");
        U(new(Dim.Mass, "oz", 28.349523125m / 1000), "oz|ounce|ounces|ons");
        U(new(Dim.Mass, "st", 6.35029318m), "stone|stones");
        // Temperature factors are unused because ConvertReplyAsync converts temperatures by offset
        // formulas. A bare "°", "derece" or "degree" means Celsius.
        U(new(Dim.Temp, "°C", 0), "c|°c|°|celsius|santigrat|santigrad|derece|degree|degrees|degrees celsius|derece celsius|derece santigrat");
        U(new(Dim.Temp, "°F", 0), "f|°f|fahrenheit|degrees fahrenheit|derece fahrenheit");
        U(new(Dim.Temp, "K", 0), "kelvin|°k");
        U(new(Dim.Volume, "L", 1), "l|lt|litre|liter|liters|litres");
        U(new(Dim.Volume, "mL", K3), "ml|mililitre|milliliter|milliliters|millilitre|millilitres|cc");
        U(new(Dim.Volume, "cL", 0.01m), "cl|santilitre|centiliter|centilitre");
        // 1 m³ = 1000 L, hence K2 in litre units.
        U(new(Dim.Volume, "m³", K2), "m3|m³|metreküp|metre küp|cubic meter|cubic meters|cubic metre|cubic metres");
        U(new(Dim.Volume, "gal", 3.785411784m), "gal|galon|gallon|gallons");
        U(new(Dim.Volume, "qt", 0.946352946m), "qt|quart|quarts");
        U(new(Dim.Volume, "pt", 0.473176473m), "pt|pint|pints");
        U(new(Dim.Volume, "fl oz", 0.0295735295625m), "fl oz|fluid ounce|fluid ounces|sıvı ons");
        U(new(Dim.Volume, "cup", 0.2365882365m), "cup|cups");
        U(new(Dim.Volume, "tbsp", 0.01478676478125m), "tbsp|tablespoon|tablespoons|yemek kaşığı");
        U(new(Dim.Volume, "tsp", 0.00492892159375m), "tsp|teaspoon|teaspoons|çay kaşığı");
        // 1 km/h = 1000 m / 3600 s ≈ 0.2778 m/s.
        U(new(Dim.Speed, "km/h", 1000m / 3600m), "km/h|km/sa|kmh|kph|km/saat|kilometre/saat|km saat|kilometers per hour|kilometres per hour");
        U(new(Dim.Speed, "mph", 0.44704m), "mph|mil/saat|miles per hour|mile per hour");
        U(new(Dim.Speed, "m/s", 1), "m/s|m/sn|metre/saniye|meters per second|metres per second");
        U(new(Dim.Speed, "kn", 1852m / 3600), "kn|kt|knot|knots|deniz mili/saat");
        U(new(Dim.Area, "m²", 1), "m2|m²|metrekare|metre kare|square meter|square meters|square metre|square metres|sq m|sqm");
        U(new(Dim.Area, "km²", K2 * K2), "km2|km²|kilometrekare|kilometre kare|square kilometer|square kilometers|square kilometre|square kilometres|sq km");
        U(new(Dim.Area, "cm²", 0.0001m), "cm2|cm²|santimetrekare|santimetre kare|square centimeter|square centimeters");
        U(new(Dim.Area, "ha", 10000), "ha|hektar|hectare|hectares");
        U(new(Dim.Area, "dönüm", 1000), "dönüm|dunam|dunams");
        U(new(Dim.Area, "acre", 4046.8564224m), "acre|acres|akre");
        U(new(Dim.Area, "ft²", 0.09290304m), "ft2|ft²|sq ft|sqft|square foot|square feet|feet kare|fit kare");
        U(new(Dim.Area, "mi²", 2589988.110336m), "mi2|mi²|sq mi|square mile|square miles|mil kare");
        // Data sizes use binary multiples: 1 KB = 1024 B.
        U(new(Dim.Data, "B", 1), "byte|bytes|bayt");
        U(new(Dim.Data, "KB", 1024), "kb|kilobyte|kilobytes|kilobayt");
        U(new(Dim.Data, "MB", 1024 * 1024), "mb|megabyte|megabytes|megabayt");
        U(new(Dim.Data, "GB", 1024L * 1024 * 1024), "gb|gigabyte|gigabytes|gigabayt|giga");
        // The long literal keeps 1024⁴ = 1,099,511,627,776 out of int arithmetic, where it would
        // overflow.
        U(new(Dim.Data, "TB", 1024L * 1024 * 1024 * 1024), "tb|terabyte|terabytes|terabayt|tera");
        U(new(Dim.Time, "s", 1, Tr: "saniye"), "sn|saniye|sec|secs|second|seconds");
        U(new(Dim.Time, "min", 60, Tr: "dakika"), "dk|dakika|min|mins|minute|minutes");
        U(new(Dim.Time, "h", 3600, Tr: "saat"), "sa|saat|hr|hrs|hour|hours");
        U(new(Dim.Time, "d", 86400, Tr: "gün"), "gün|day|days");
        U(new(Dim.Time, "wk", 86400 * 7, Tr: "hafta"), "hafta|week|weeks");
        // 31,556,952 s is a 365.2425-day year, so a month is that divided by 12 = 2,629,746 s.
        U(new(Dim.Time, "mo", 31556952m / 12, Tr: "ay"), "ay|month|months");
        U(new(Dim.Time, "yr", 31556952, Tr: "yıl"), "yıl|sene|year|years");
        M("USD", "$|dolar|dollar|dollars|amerikan doları|abd doları|us dollar|us dollars|buck|bucks");
        M("EUR", "€|euro|euros|avro");
        M("TRY", "tl|₺|lira|liras|türk lirası|türk lira|turkish lira|turkish liras");
        // "pound"/"pounds" are also lb aliases, and Pair resolves the clash by the other unit's
        // dimension.
        M("GBP", "£|sterlin|pound|pounds|ingiliz sterlini|ingiliz poundu|british pound|british pounds|pound sterling|sterling");
        M("JPY", "¥|yen|japon yeni|japanese yen");
        M("CHF", "frank|isviçre frangı|swiss franc|swiss francs|franc|francs");
        M("CNY", "yuan|çin yuanı|chinese yuan|renminbi|rmb");
        M("RUB", "ruble|rubles|rouble|roubles|rus rublesi|russian ruble|russian rubles");
        M("KRW", "won|kore wonu|korean won");
        M("CAD", "kanada doları|canadian dollar|canadian dollars");
        M("AUD", "avustralya doları|australian dollar|australian dollars");
        M("INR", "rupi|rupee|rupees|hint rupisi|indian rupee|indian rupees");
        M("BRL", "real|reais|brezilya reali|brazilian real");
        M("SAR", "riyal|suudi riyali|saudi riyal|saudi riyals");
        M("AED", "dirhem|dirham|dirhams|bae dirhemi");
        M("AZN", "manat|azerbaycan manatı");
        M("PLN", "zloti|zloty|polonya zlotisi");
        M("SEK", "isveç kronu|swedish krona");
        M("NOK", "norveç kronu|norwegian krone");
        M("DKK", "danimarka kronu|danish krone");
        M("MXN", "meksika pesosu|mexican peso|mexican pesos");
        M("UAH", "grivna|hryvnia");
        M("GEL", "lari|gürcü larisi");
        M("KZT", "tenge");
        M("EGP", "mısır poundu|egyptian pound");
        // These currencies get only their lower-case code as an alias.
        foreach (var c in "ZAR HKD SGD NZD THB IDR MYR PHP CZK HUF RON BGN ILS ISK QAR KWD BHD OMR JOD".Split(' '))
            M(c, c.ToLowerInvariant());
        // Turkish/English gold units
        G("gram", "gram altın", "Gold, gram (24k)", "gram altın|altın|gr altın|has altın|24 ayar altın|gram gold|gram of gold|gold gram");
        G("gram22", "22 ayar altın", "Gold, gram (22k)", "22 ayar|22 ayar altın|22 ayar gram altın|bilezik");
        G("ceyrek", "çeyrek altın", "Quarter gold coin", "çeyrek|çeyrek altın|quarter gold|quarter gold coin");
        G("yarim", "yarım altın", "Half gold coin", "yarım altın|half gold coin");
        G("tam", "tam altın", "Full gold coin", "tam altın|ziynet altın|full gold coin");
        G("cumhuriyet", "Cumhuriyet altını", "Republic gold coin", "cumhuriyet altını|cumhuriyet|ata altın|republic gold coin");
        // A bare "gold" resolves to the troy ounce, not the gram.
        G("ons", "ons altın", "Gold, troy ounce", "ons altın|altın ons|ons altını|gold|ounce of gold|gold ounce|troy ounce|xau|oz gold");
        // crypto coins
        C("BTC", "bitcoin|bitcoins");
        C("ETH", "ethereum|ether");
        C("SOL", "solana");
        C("XRP", "ripple");
        C("DOGE", "dogecoin");
        C("BNB", "binance coin");
        C("ADA", "cardano");
        C("USDT", "tether");
        C("AVAX", "avalanche");
        C("TRX", "tron");
        C("LTC", "litecoin");
        C("DOT", "polkadot");
        return d;
    }

    static List<Unit>? UnitOf(string s)
    {
        // Drops one leading article such as "a", "the" or "bir", so "a mile" looks up "mile".
        // Input is expected to be folded already, as TryConvertAsync does.
        s = Regex.Replace(s.Trim(), @"^(a|an|one|the|bir)\s+", "").Trim();
        if (s.Length == 0 || s.Length > 30) return null;
        List<string> cand = [s]; // "santigrat'a" also matches "santigrat"
        // The text before an apostrophe is tried as a second candidate, so suffixed forms like
        // "km'ye" can still match.
        int ap = s.IndexOf('\'');
        if (ap > 0) cand.Add(s[..ap]);
        // Exact matches on any candidate win before suffix stripping is tried.
        foreach (var c in cand)
            if (Units.TryGetValue(c, out var hit)) return hit;
        foreach (var c in cand)
            foreach (var suf in UnitSuffixes)
                if (c.Length > suf.Length + 1 && c.EndsWith(suf) && Units.TryGetValue(c[..^suf.Length], out var h)) return h;
        return null;
    }

    static async Task<LocalReply?> TryConvertAsync(string raw)
    {
        // The prefix regex repeats, so several greetings or name mentions at the start are all
        // removed.
        var p0 = UFold(raw.Trim());
        // Greeting and name prefixes are removed repeatedly, so "hey welvavel, " is stripped entirely.
        var q = Regex.Replace(p0, @"^(hey |welvavel[, ]+)+", "");
        // Collapsing whitespace first lets the later patterns assume single spaces. Trailing ?, !,
        // . are dropped.
        q = Regex.Replace(q, @"\s+", " ").Trim().TrimEnd('?', '!', '.', ' ');
        q = Regex.Replace(q, @"^(lutfen|please)\s+|\s+(lutfen|please)$", "");
        // Trailing verbs like "eder", "tutar" or "is" are removed, so "5 km kac mil eder" reduces
        // to its units.
        q = Regex.Replace(q, @"\s+(eder|eder mi|yapar|ediyor|ediyo|tutar|olur|oluyor|oldu|olmus|equals?|is)$", "");
        // Requires a letter or currency symbol, so a bare number is never treated as a conversion.
        if (q.Length < 3 || q.Length > 70 || !Regex.IsMatch(q, @"\p{L}|[$€£₺¥°]")) return null;
        q = Regex.Replace(q, "^([$€£₺¥])\\s*(\\d[\\d.,]*)", "$2 $1"); // "$100" → "100 $"
        foreach (var rx in ConvertRx)
        {
            var m = rx.Match(q);
            if (!m.Success) continue;
            decimal amount = 1;
            // A regex without an "n" group means an amount of 1. An unparsable amount skips to the
            // next pattern instead of failing.
            if (m.Groups["n"].Success) { if (ParseAmount(m.Groups["n"].Value) is not { } v) continue; amount = v; }
            (Unit A, Unit B)? pair = null;
            if (m.Groups["ab"].Success)
            {
                // no preposition: try each split of the words into the from and to units
                var w = m.Groups["ab"].Value.Split(' ');
                // Tries splits left to right until one yields a pair. For "turkish lira euro",
                // split 1 tries "turkish" (no unit), then split 2 tries "turkish lira" and "euro".
                for (int split = 1; split < w.Length && pair is null; split++)
                    pair = Pair(UnitOf(string.Join(' ', w[..split])), string.Join(' ', w[split..]));
            }
            else
                pair = Pair(UnitOf(m.Groups["a"].Value), m.Groups["b"].Success ? m.Groups["b"].Value : null);
            // Amounts over 1e12 in magnitude are rejected, and negatives only pass for
            // temperature. Either case moves on to the next pattern.
            if (pair is not (var ft, var tt) || Math.Abs(amount) > 1e12m || (amount < 0 && ft.Dim != Dim.Temp)) continue;
            try { return await ConvertReplyAsync(amount, ft, tt); }
            catch (KeyNotFoundException) { return new LocalReply(L.T("Bu para biriminin kurunu bulamadım.", "I couldn't find a rate for this currency.")); }
            catch (Exception e) when (ft.Dim == Dim.Money)
            {
                Log.Write("çevir", e.Message);
                // Network and timeout errors get a connectivity hint; any other money error shows
                // its own message.
                return new LocalReply(e is HttpRequestException or TaskCanceledException
                    ? L.T("Kurlara şu an ulaşamadım; internet bağlantısını kontrol eder misin?", "I can't reach the exchange rates right now; could you check your internet connection?")
                    : e.Message);
            }
        }
        // Null when no pattern produced both a usable amount and a unit pair.
        return null;
    }

    static (Unit, Unit)? Pair(List<Unit>? a, string? b)
    {
        if (a is null) return null;
        // Only a money unit qualifies here; a lone "5 km" returns null.
        if (b is null) // "100 euro ne kadar": a currency alone converts to the user's currency (or USD/EUR)
        {
            var m = a.FirstOrDefault(u => u.Dim == Dim.Money);
            if (m is null) return null;
            // The preferred code must be exactly three characters, or USD is used.
            var pref = Finance.Data.Currency is { Length: 3 } p ? p : "USD";
            // Converting a currency to itself is avoided: "100 usd" with preference USD becomes
            // USD→EUR.
            if (m.Code == pref) pref = pref == "USD" ? "EUR" : "USD";
            return (m, new Unit(Dim.Money, pref, 0, pref));
        }
        var bb = UnitOf(b);
        if (bb is null) return null;
        // Returns the first same-dimension pair in list order. BuildUnits registers lb before GBP,
        // so "10 pounds in kg" gives lb→kg, while "10 pounds in euro" only matches GBP→EUR.
        foreach (var x in a)
            foreach (var y in bb)
                if (x.Dim == y.Dim) return (x, y);
        return null;
    }

    static decimal? ParseAmount(string s)
    {
        s = s.Trim();
        // Multiple leading minus signs count as a single negation, since TrimStart removes them
        // all.
        bool neg = s.StartsWith('-');
        // The optional word after the digits can be any letters; only the listed scale words
        // change the value, so "5km" reads as 5.
        var m = Regex.Match(s.TrimStart('-'), @"^(?<n>[\d.,]+)\s*(?<m>\p{L}+)?$");
        if (!m.Success || ParseMoney(m.Groups["n"].Value, null) is not { } v) return null;
        // Example: "2 milyon" gives 2 × 1e6 = 2,000,000.
        decimal mult = m.Groups["m"].Value switch
        {
            "bin" or "thousand" => 1e3m,
            "milyon" or "million" => 1e6m,
            "milyar" or "billion" => 1e9m,
            _ => 1m,
        };
        v *= mult;
        return neg ? -v : v;
    }

    static async Task<LocalReply> ConvertReplyAsync(decimal amount, Unit a, Unit b)
    {
        // One NumberStyle is shared by ref across every FormatQuantity/FormatNumber call in this
        // reply.
        var c = new NumberStyle { culture = L.Culture };
        decimal result;
        if (a.Dim == Dim.Money)
        {
            // ConvertAsync returns both the converted amount and the per-unit rate shown after it.
            var (r, rate) = await FinanceAssets.ConvertAsync(amount, a.Code, b.Code);
            var text = $"{FormatQuantity(amount, a, 3, ref c)} ≈ {FormatQuantity(r, b, 2, ref c)}";
            // The per-unit rate is added only when it differs from the main line, that is when the
            // amount isn't 1.
            if (amount != 1) text += $" (1 {a.Name} ≈ {FormatNumber(rate, 4, ref c)} {b.Name})";
            // The "gold:" and "crypto:" prefixes are the only codes with ':', so they select the
            // Binance label.
            var src = a.Code.Contains(':') || b.Code.Contains(':') ? "Binance" : "ECB";
            Log.Write("çevir", $"{amount} {a.Code} → {b.Code}");
            return new LocalReply(text, ["💱 " + src]);
        }
        if (a.Dim == Dim.Temp)
        {
            // Temperatures go through Celsius first: 212°F → (212 − 32) × 5 / 9 = 100 °C, then to
            // K gives 373.15.
            var c0 = a.Sym switch { "°F" => (amount - 32) * 5 / 9, "K" => amount - 273.15m, _ => amount };
            result = b.Sym switch { "°F" => c0 * 9 / 5 + 32, "K" => c0 + 273.15m, _ => c0 };
        }
        else result = amount * a.Factor / b.Factor;
        Log.Write("çevir", $"{amount} {a.Sym} → {b.Sym}");
        return new LocalReply(FormatQuantity(amount, a, 3, ref c) + " = " + FormatQuantity(result, b, 3, ref c), []);
    }

    // live web search for the chat service
    void WireSearch() => ollama.Search ??= q => WebSearch.SearchAsync(Dock, q);

    public bool InMeeting { get; private set; }

    // ── costumes gifted after cumulative dock/visible time ────────────────
    public static bool IsCostume(string? id)
        => Array.IndexOf(Costumes, id) >= 0
        || Regex.IsMatch(id ?? "", @"^flag-[A-Z]{2}$");

    public MediaWatcher Media => media;

    void AddDockTime(int seconds)
    {
        // Zero or negative intervals add nothing and skip the settings push.
        if (seconds <= 0) return;
        var before = SettingsStore.Current.DockSeconds;
        // Each call adds at most 120 seconds, so a long gap between calls can't jump the total far
        // ahead.
        SettingsStore.Update(s => s.DockSeconds += Math.Min(seconds, 120));
        var after = SettingsStore.Current.DockSeconds;
        foreach (var (id, hours, tr, en) in Gifts)
        {
            long mark = (long)hours * 3600;
            // A gift fires only when this call crosses its mark: for 5 hours the mark is 18000,
            // and 17950 → 18070 triggers it once.
            if (before < mark && after >= mark)
            {
                Log.Write("kostüm", $"hediye açıldı: {tr} ({hours} saat)");
                hub.Deliver(new Note
                {
                    Source = "Welvavel", Kind = "gift", ActionId = id,
                    Title = L.N("Yeni kostüm kazandın! 🎁", "You unlocked a new outfit! 🎁"),
                    Body = L.N($"Benimle {hours} saat geçirdin; teşekkür hediyem: {tr}. Giymemi ister misin?",
                               $"We've spent {hours} hours together; here's a thank-you gift: {en}. Want me to wear it?"),
                });
            }
        }
        // Settings are pushed to the dock after every positive call, gift or not, so the shown
        // total stays current.
        Dock.Push("settings", SettingsDto());
    }

    // ── birthday ─────────────────────────────────────────────────────────
    void CheckBirthday()
    {
        var s = SettingsStore.Current;
        // Birthday is compared as "MM-dd" with today, and BirthdayYear stops a second greeting in
        // the same year.
        if (string.IsNullOrEmpty(s.Birthday) || s.Birthday != DateTime.Now.ToString("MM-dd") || s.BirthdayYear == DateTime.Now.Year) return;
        // During do-not-disturb, after more than two minutes idle, or when the hub refuses
        // display, the year is not marked, so a later call can still greet.
        if (s.Dnd || Native.IdleTime > TimeSpan.FromMinutes(2) || hub.CanShowNow?.Invoke() == false) return;
        // The year is stored before delivery, so the note goes out at most once even if delivery
        // is slow.
        SettingsStore.Update(x => x.BirthdayYear = DateTime.Now.Year);
        // The nickname is preceded by a space, so the title reads "Happy birthday" when none is
        // set.
        var who = string.IsNullOrWhiteSpace(s.Nickname) ? "" : " " + s.Nickname.Trim();
        Log.Write("kostüm", "doğum günü kutlandı");
        hub.Deliver(new Note
        {
            Source = "Welvavel", Kind = "birthday",
            Title = L.N("İyi ki doğdun" + who + "! 🎂", "Happy birthday" + who + "! 🎂"),
            Body = L.N("Bugün senin günün! Parti şapkamı taktım, bütün gün seninle kutluyorum. Nice mutlu yıllara! 🥳",
                       "It's your day! I put on my party hat and I'm celebrating with you all day. Many happy returns! 🥳"),
        });
    }

    public bool Exiting { get; private set; }
    public bool DevTools { get; init; }
    public bool Demo { get; init; }
    public bool StartInTray { get; init; }
}
