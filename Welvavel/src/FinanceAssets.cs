/*
 * Fetches live prices for gold, crypto, stocks and currencies from public HTTP services, converts
 * them into a chosen currency, and uses them to value the user's holdings, validate new holdings,
 * write text summaries for the assistant and run price alerts. Item prices come from QuoteAsync,
 * which caches per "kind:code" for 10 minutes by default, and currency rates come from RatesAsync,
 * which caches per base currency for 30 minutes. ConvertAsync, ValuesAsync, HoldingValuesAsync and
 * AlertPriceAsync hold the single gate semaphore while they read and fill these caches. Alerts are
 * stored through Finance.Mutate, and CheckAlertsAsync marks each one whose target the current
 * price has reached.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welvavel;

/// <summary>Varlıklar: altın, kripto (Binance), hisse (Yahoo); kurlar Frankfurter/ECB, yedek open.er-api. Fiyat alarmları da buradadır.</summary>
internal static class FinanceAssets
{
    /// <summary>
    /// One client is shared by every request in this class; a stalled service fails after the
    /// 12-second timeout set in Client, and callers turn that failure into a fallback, a null value
    /// or a user message.
    /// </summary>
    private static readonly HttpClient http = Client();

    /// <summary>WELVAVEL_PRICES_URL doluysa bütün kur/fiyat istekleri aynı yol ve sorguyla oraya gider (yerel deneme sunucusu);
    /// boşsa her istek kendi servisine.</summary>
    internal static string At(string url) =>
        Environment.GetEnvironmentVariable("WELVAVEL_PRICES_URL") is { Length: > 0 } u ? u.TrimEnd('/') + new Uri(url).PathAndQuery : url;

    private static HttpClient Client()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) Welvavel");
        return c;
    }

    /// <summary>Troy onsundaki gram, ayar oranları ve sikkeler (saf altın gramı).</summary>
    private const decimal OzGram = 31.1034768m;
    /// <summary>
    /// Each value is grams of pure gold in one unit of that code, and QuoteAsync multiplies the
    /// per-gram price by it. For example, if PAXG is 3110.34768 USD, a gram is 100 USD and a
    /// "ceyrek" is about 160.67 USD. The keys are also the only gold codes that AddAsync and
    /// AlertAddAsync accept.
    /// </summary>
    public static readonly Dictionary<string, decimal> GoldGrams = new()
    {
        ["gram"] = 1m,            // 24 ayar gram altın
        ["gram22"] = 0.916m,      // 22 ayar
        ["ceyrek"] = 1.606664m,
        ["yarim"] = 3.213328m,
        ["tam"] = 6.426656m,
        ["cumhuriyet"] = 6.609856m, // Cumhuriyet altını
        ["ons"] = 31.1034768m,
    };

    // ---- kurlar ----

    private static readonly Dictionary<string, (Dictionary<string, decimal> rates, DateTime at)> rateCache = new();
    /// <summary>
    /// Returns how much one unit of each currency is worth in cur, by inverting the API's "1 cur =
    /// x other" rates. For example, with cur TRY and a response of USD 0.025, r["USD"] = 40, so one
    /// dollar is 40 lira.
    /// </summary>
    private static async Task<Dictionary<string, decimal>> RatesAsync(string cur, string? need = null)
    {
        // A cached map is reused only while it is under 30 minutes old and, when need is given,
        // only if it already contains that currency; otherwise both sources are asked again.
        if (rateCache.TryGetValue(cur, out var hit) && DateTime.Now - hit.at < TimeSpan.FromMinutes(30)
            && (need == null || hit.rates.ContainsKey(need))) return hit.rates;
        // The base currency is seeded at 1 so a lookup of cur itself succeeds; this seed also
        // counts toward the minimum of 5 entries.
        var r = new Dictionary<string, decimal> { [cur] = 1m };
        try
        {
            using var d = JsonDocument.Parse(await http.GetStringAsync(At($"https://api.frankfurter.app/latest?from={cur}")));
            foreach (var p in d.RootElement.GetProperty("rates").EnumerateObject())
                if (p.Value.GetDecimal() > 0) r[p.Name] = 1m / p.Value.GetDecimal();
        }
        catch { }
        // The second source is used when the first gave too few rates or lacked the needed one;
        // TryAdd keeps any value that the first source already supplied.
        if (r.Count < 5 || (need != null && !r.ContainsKey(need)))
            try
            {
                using var d = JsonDocument.Parse(await http.GetStringAsync(At($"https://open.er-api.com/v6/latest/{cur}")));
                foreach (var p in d.RootElement.GetProperty("rates").EnumerateObject())
                    if (p.Value.GetDecimal() > 0) r.TryAdd(p.Name, 1m / p.Value.GetDecimal());
            }
            catch { }
        // On failure the exception leaves the cache untouched, so the next call tries the network
        // again.
        if (r.Count < 5) throw new Exception(L.T("Döviz kurları alınamadı; internet bağlantısını kontrol et.", "Couldn't get exchange rates; check your internet connection."));
        // The map is cached even when need is still absent; PriceAsync then throws
        // KeyNotFoundException, and a later call asking for that need fetches again.
        rateCache[cur] = (r, DateTime.Now);
        return r;
    }

    // ---- fiyatlar ----

    private static readonly Dictionary<string, (decimal price, string cur, DateTime at)> quotes = new();
    private static readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// Price of one unit of code in cur. A code of the form "kind:code" is quoted through
    /// QuoteAsync, and anything else is treated as a plain currency worth 1 of itself. For example,
    /// "stock:AAPL" quoted at 200 USD with cur TRY and r["USD"] = 40 gives 8000.
    /// </summary>
    private static async Task<decimal> PriceAsync(string code, string cur)
    {
        if (code == cur) return 1m;
        decimal price;
        string pcur;
        var p = code.Split(':');
        if (p.Length == 2) (price, pcur) = await QuoteAsync(p[0], p[1]);
        else
        {
            price = 1m; pcur = code; // düz para birimi: kendi biriminde 1
        }
        if (pcur == cur) return price;
        if (!(await RatesAsync(cur, pcur)).TryGetValue(pcur, out var r)) throw new KeyNotFoundException(pcur);
        return price * r;
    }

    /// <summary>Miktar from biriminden to biriminde. Dönüş (sonuç, from→to katsayısı).</summary>
    public static async Task<(decimal amount, decimal rate)> ConvertAsync(decimal amount, string from, string to)
    {
        // The gate serializes this conversion with the other priced operations that share the
        // caches.
        await gate.WaitAsync();
        try
        {
            // Ortak birim: düz para birimi olan taraf (önce hedef), ikisi de varlıksa USD.
            var cur = !to.Contains(':') ? to : !from.Contains(':') ? from : "USD";
            // Both sides are priced in one common currency, so their ratio is the from→to factor.
            // For example, "gold:gram" to "EUR" uses EUR, where f is the gram price in EUR and t
            // is 1; for "crypto:BTC" to "gold:gram" neither side is a currency, so USD is used.
            var f = await PriceAsync(from, cur);
            var t = await PriceAsync(to, cur);
            var rate = f / t;
            return (amount * rate, rate);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Returns a price together with the currency it is quoted in. A cached entry is reused while
    /// it is younger than maxAge, which defaults to 10 minutes.
    /// </summary>
    private static async Task<(decimal price, string cur)> QuoteAsync(string kind, string code, TimeSpan? maxAge = null)
    {
        string cacheKey = kind + ":" + code;
        if (quotes.TryGetValue(cacheKey, out var c) && DateTime.Now - c.at < (maxAge ?? TimeSpan.FromMinutes(10)))
            return (c.price, c.cur);
        (decimal price, string cur) result;
        switch (kind)
        {
            case "crypto":
                result = (await BinanceUsd(code), "USD");          // kripto fiyatı Binance'tan, USD
                break;
            case "stock":
                using (var d = JsonDocument.Parse(await http.GetStringAsync(At($"https://query1.finance.yahoo.com/v8/finance/chart/{Uri.EscapeDataString(code)}?range=1d&interval=1d"))))
                {
                    var meta = d.RootElement.GetProperty("chart").GetProperty("result")[0].GetProperty("meta");
                    var price = meta.GetProperty("regularMarketPrice").GetDecimal();
                    var pcur = meta.TryGetProperty("currency", out var pc) ? pc.GetString() ?? "USD" : "USD";
                    // Prices quoted in pence ("GBp") are divided by 100 and relabelled as pounds,
                    // so RatesAsync can convert them.
                    if (pcur == "GBp") { price /= 100; pcur = "GBP"; }
                    result = (price, pcur);
                }
                break;
            case "gold":
                // The PAXG price is taken as one troy ounce of gold, divided into grams and
                // multiplied by the coin's pure-gold grams.
                result = ((await BinanceUsd("PAXG")) / OzGram * GoldGrams[code], "USD"); // PAXG ≈ 1 ons altın
                break;
            default:
                // For "fx" and any other kind, the holding is 1 unit of its own code, and the
                // value comes entirely from the currency rates.
                result = (1m, code);
                break;
        }
        // Only successful lookups reach this line; a failed request or parse propagates its
        // exception and leaves no cache entry.
        quotes[cacheKey] = (result.price, result.cur, DateTime.Now);
        return result;
    }

    /// <summary>Kripto sembolünün Binance USDT paritesinden USD fiyatı; stabil coinler 1.</summary>
    private static async Task<decimal> BinanceUsd(string asset)
    {
        // These three stablecoins are fixed at 1 USD without a request; every other asset is
        // priced from its pair against USDT.
        if (asset is "USDT" or "USDC" or "FDUSD") return 1m;
        using var d = JsonDocument.Parse(await http.GetStringAsync(At($"https://api.binance.com/api/v3/ticker/price?symbol={asset}USDT")));
        // Binance returns the price as a string, so it is parsed with the invariant culture to
        // keep the decimal point independent of the user's locale.
        return decimal.Parse(d.RootElement.GetProperty("price").GetString()!, CultureInfo.InvariantCulture);
    }

    /// <summary>Değerleri varlıklar sekmesi için getirir (fiyat bulunamayan kalemler null; sorun olarak toplamda sayılmaz).</summary>
    public static async Task<object> ValuesAsync()
    {
        // The gate is held for the whole valuation, including the Binance portfolio call.
        await gate.WaitAsync();
        try
        {
            var cur = Finance.Data.Currency;
            // Rates are fetched once for all holdings; if they cannot be fetched, the whole call
            // throws instead of returning null rows.
            var r = await RatesAsync(cur);
            var items = new List<object>();
            decimal total = 0;
            // Converts into cur. An unknown currency throws, so that holding is listed with null
            // values and is left out of the total.
            decimal InCur(decimal v, string from) => from == cur ? v : v * (r.TryGetValue(from, out var x) ? x : throw new Exception(from));
            // Iterates over a copy so that changes to the holdings list during the awaits cannot
            // break the loop.
            foreach (var h in Finance.Data.Holdings.ToList())
            {
                try
                {
                    var (p, pcur) = await QuoteAsync(h.Kind, h.Code);
                    // The unit price is rounded to 4 places, then the value to 2, and total adds
                    // the rounded values. For example, a unit price of 2.12347 becomes 2.1235, and
                    // for an amount of 3 the value 6.3705 becomes 6.37.
                    var unit = Math.Round(InCur(p, pcur), 4);
                    var v = Math.Round(unit * h.Amount, 2);
                    total += v;
                    items.Add(new { id = h.Id, h.Kind, h.Code, h.Amount, unit, value = v });
                }
                catch { items.Add(new { id = h.Id, h.Kind, h.Code, h.Amount, unit = (decimal?)null, value = (decimal?)null }); }
            }
            // Para hesapları (banka/nakit/birikim): defterin bakiyesiyle birlikte "toplam varlığın" parçası.
            var accounts = Finance.Data.Accounts.Sum(Finance.Balance);
            // Binance portföyü (API anahtarı varsa) - hata olursa sessizce atlanır.
            decimal? binance = null;
            // The portfolio is asked for only when a key is stored; an exception or a null result
            // leaves binance null, which counts as 0 in grand.
            if (Finance.Data.BinanceKey != null)
                try { if (await Finance.PortfolioUsdAsync() is { } bu) binance = Math.Round(InCur(bu, "USD"), 2); } catch { }
            var grand = total + accounts + (binance ?? 0m);
            return new { currency = cur, fetched = Time.Now, items, total, accounts, binance, grand };
        }
        finally { gate.Release(); }
    }

    // ---- EKLE ----

    public static async Task<object> AddAsync(string kind, string code, decimal amount)
    {
        // Gold codes are matched to GoldGrams keys exactly as trimmed, while fx, crypto and stock
        // codes are upper-cased before their pattern checks.
        code = code.Trim();
        // The accepted amount range is greater than 0 and at most one billion.
        if (amount <= 0 || amount > 1e9m) throw new Exception(L.T("Miktar anlaşılmadı.", "Couldn't understand the amount."));
        // Fiyat yalnızca listede/formatta bilinen kalemlerdeki gibi aranır; serbest kod fiyat servislerine uzanamaz.
        switch (kind)
        {
            case "gold":
                if (!GoldGrams.ContainsKey(code)) throw new Exception(L.T("Altın türü anlaşılmadı.", "Unknown gold type."));
                break;
            case "fx":
                code = code.ToUpperInvariant();
                if (!Regex.IsMatch(code, "^[A-Z]{3}$")) throw new Exception(L.T("Para birimi kodu üç harfli olmalı (ör. USD, EUR).", "Use a three-letter currency code (e.g. USD, EUR)."));
                break;
            case "crypto":
                code = code.ToUpperInvariant();
                if (!Regex.IsMatch(code, @"^[A-Z0-9]{2,10}$")) throw new Exception(L.T("Kripto kodu anlaşılmadı (ör. BTC).", "Unknown crypto code (e.g. BTC)."));
                break;
            case "stock":
                code = code.ToUpperInvariant();
                if (!Regex.IsMatch(code, @"^[A-Z0-9.\-=^]{1,15}$")) throw new Exception(L.T("Hisse kodu anlaşılmadı (ör. THYAO.IS, AAPL).", "Unknown ticker (e.g. AAPL, THYAO.IS)."));
                break;
            default:
                // Any kind other than the four handled ones is rejected before any network call is
                // made.
                throw new Exception("kind");
        }
        try
        {
            // Probes the price before saving. For fx, QuoteAsync returns (1, code) without a
            // request, so the check is that the rate table knows the code; for the other kinds,
            // the quote currency must be the user's currency or convertible to it. Any failure,
            // including the bare throw below, becomes the "no price" message.
            var (_, pcur) = await QuoteAsync(kind, code);
            var r = await RatesAsync(Finance.Data.Currency);
            if (kind == "fx" ? !r.ContainsKey(code) : (pcur != Finance.Data.Currency && !r.ContainsKey(pcur))) throw new Exception();
        }
        catch { throw new Exception(L.T(code + " için fiyat bulamadım; kodu kontrol et (borsa hisselerinde ör. THYAO.IS).", "Couldn't find a price for " + code + "; check the code (for stocks, e.g. AAPL or THYAO.IS).")); }
        // Reached only after the probe succeeds, so a stored holding had a usable price at the
        // time it was added.
        Finance.AddHolding(kind, code, amount);
        return Finance.Snapshot();
    }

    // ---- asistan özetleri ----

    /// <summary>Varlıkların değerleri en çok wait kadar beklenerek; yetişmeyen ya da fiyatı bulunamayan kalemler null.
    /// Dönüş (kalemler, toplam saf altın gramı, hepsi biliniyorsa toplam değer, para birimi).</summary>
    public static async Task<(List<(Holding h, decimal? value)> items, decimal goldGrams, decimal? total, string cur)> HoldingValuesAsync(TimeSpan wait)
    {
        var cur = Finance.Data.Currency;
        var list = Finance.Data.Holdings.ToList();
        // Keyed by holding Id and written by the background task while the caller may be reading,
        // so every access takes a lock on it.
        var values = new Dictionary<string, decimal?>();
        // The work runs as a separate task so the caller can stop waiting after wait while
        // fetching goes on. Results that arrive later are not read, and the gate stays held until
        // the task finishes.
        var work = Task.Run(async () =>
        {
            await gate.WaitAsync();
            try
            {
                var r = await RatesAsync(cur);
                foreach (var h in list)
                {
                    decimal? v = null;
                    try
                    {
                        var (p, pcur) = await QuoteAsync(h.Kind, h.Code);
                        // A holding whose quote currency cannot be converted keeps a null value
                        // rather than failing the others.
                        if (pcur == cur || r.ContainsKey(pcur))
                            v = Math.Round((pcur == cur ? p : p * r[pcur]) * h.Amount, 2);
                    }
                    catch { }
                    lock (values) values[h.Id] = v;
                }
            }
            finally { gate.Release(); }
        });
        // WaitAsync throws on timeout, and a failure inside the task, such as RatesAsync throwing,
        // is also swallowed here; in both cases the missing values read as null.
        try { await work.WaitAsync(wait); } catch { }
        List<(Holding h, decimal? value)> items;
        // Ids that were never written, because of a timeout or failure, come out as null through
        // GetValueOrDefault.
        lock (values) items = list.Select(h => (h, values.GetValueOrDefault(h.Id))).ToList();
        // Gold grams come from the stored amounts alone, so they are known even when prices time
        // out. For example, 2 ceyrek plus 5 gram gives 8.213328, which rounds to 8.21.
        var gold = list.Where(h => h.Kind == "gold" && GoldGrams.ContainsKey(h.Code)).Sum(h => GoldGrams[h.Code] * h.Amount);
        // The total is given only when every holding has a value; an empty list also gives null.
        decimal? total = items.Count > 0 && items.All(x => x.value.HasValue) ? items.Sum(x => x.value!.Value) : null;
        return (items, Math.Round(gold, 2), total, cur);
    }

    /// <summary>
    /// Turkish labels for the assistant text. Any gold code outside the listed ones reads as ounce
    /// gold, and any kind other than gold, fx or stock is labelled as crypto.
    /// </summary>
    private static string KindTr(Holding h) => h.Kind switch
    {
        "gold" => h.Code switch
        {
            "gram" => "gram altın (24 ayar)",
            "gram22" => "22 ayar gram altın",
            "ceyrek" => "çeyrek altın",
            "yarim" => "yarım altın",
            "tam" => "tam altın",
            "cumhuriyet" => "Cumhuriyet altını",
            _ => "ons altın",
        },
        "fx" => h.Code + " döviz",
        "stock" => h.Code + " hissesi",
        _ => h.Code + " (kripto)",
    };

    public static async Task<string> HoldingsForAiAsync(TimeSpan wait)
    {
        // Returns early without any network call when there are no holdings.
        if (Finance.Data.Holdings.Count == 0)
            return "Varlıklar (Finans → Varlıklar): kayıtlı varlık yok (altın, döviz, hisse ya da kripto eklenmemiş).";
        var (items, gold, total, cur) = await HoldingValuesAsync(wait);
        var sb = new StringBuilder();
        sb.AppendLine($"[Kullanıcının Welvavel'deki varlıkları (Finans → Varlıklar), para birimi {cur}. Değerler canlı fiyatla yaklaşık. Yalnızca kendi kaydını söyle; alım-satım ya da yatırım tavsiyesi verme.]");
        foreach (var (h, v) in items)
        {
            var pure = h.Kind == "gold" && GoldGrams.TryGetValue(h.Code, out var g) ? $", {g * h.Amount:0.##} g saf altın" : "";
            var worth = v is { } val ? $" ≈ {val:N2} {cur}" : " (fiyat şu an alınamadı)";
            sb.AppendLine($"- {KindTr(h)}: {h.Amount:0.########}{pure}{worth}");
        }
        if (gold > 0) sb.AppendLine($"Toplam saf altın: {gold:0.##} g.");
        if (total is { } t) sb.AppendLine($"Varlıkların toplam değeri ≈ {t:N2} {cur}.");
        // TrimEnd removes the newline that the last AppendLine added.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Builds the budget summary from stored data only, with no price requests, so it can be called
    /// synchronously.
    /// </summary>
    public static string ContextForAi()
    {
        var data = Finance.Data;
        // Sums is keyed by a "yyyy-MM" month string. Its Item1 and Item2 are printed as income and
        // expense, and Item3 as per-category expenses.
        var thisMonth = Finance.Sums(DateTime.Today.ToString("yyyy-MM"));
        var lastMonth = Finance.Sums(DateTime.Today.AddMonths(-1).ToString("yyyy-MM"));
        var sb = new StringBuilder();
        sb.AppendLine($"[Kullanıcının Welvavel'deki finans özeti, para birimi {data.Currency}. Yalnızca bütçe ve harcama konusunda yardımcı ol; yatırım tavsiyesi verme, belirli bir hisse/coin önerme.]");
        sb.AppendLine($"Bu ay: gelir {thisMonth.Item1:N2}, gider {thisMonth.Item2:N2}, kalan {thisMonth.Item1 - thisMonth.Item2:N2}. Geçen ay: gelir {lastMonth.Item1:N2}, gider {lastMonth.Item2:N2}.");
        // Lists at most the 8 largest expense categories, largest first.
        if (thisMonth.Item3.Count > 0)
            sb.AppendLine("Bu ayki giderler (kategori): " + string.Join(", ", thisMonth.Item3.OrderByDescending(c => c.Value).Take(8).Select(c => $"{c.Key} {c.Value:N2}")));
        // Spending for a budget category with no expenses this month shows as 0.
        if (data.Budgets.Count > 0)
            sb.AppendLine("Bütçeler (harcanan / sınır): " + string.Join(", ", data.Budgets.Select(x => $"{x.Key} {thisMonth.Item3.GetValueOrDefault(x.Key):N2} / {x.Value:N2}")));
        if (data.Goals.Count > 0)
            sb.AppendLine("Birikim hedefleri: " + string.Join(", ", data.Goals.Select(g => $"{g.Name} {g.Saved:N2} / {g.Target:N2}{(g.Due.Length > 0 ? " (" + g.Due + ")" : "")}")));
        if (data.Accounts.Count > 0)
            sb.AppendLine("Hesaplar: " + string.Join(", ", data.Accounts.Select(a => $"{a.Name} ({a.Kind}) {Finance.Balance(a):N2}")));
        // Only recurring items of type "out" due in the next 14 days are listed.
        var upcoming = Finance.Upcoming(14).Where(u => u.Item1.Type == "out").ToList();
        if (upcoming.Count > 0)
            sb.AppendLine("Önümüzdeki 14 günün düzenli ödemeleri: " + string.Join(", ", upcoming.Select(u => $"{(u.Item1.Note.Length > 0 ? u.Item1.Note : u.Item1.Cat)} {u.Item2:dd.MM} {u.Item1.Amount:N2}")));
        if (data.Holdings.Count > 0)
            sb.AppendLine("Varlıklar (miktar): " + string.Join(", ", data.Holdings.Select(h => $"{KindTr(h)} {h.Amount:0.########}")));
        return sb.ToString();
    }

    // ================= UYARI =================

    private static readonly Dictionary<string, (decimal y, DateTime at)> fxLive = new();

    /// <summary>Doğrudan XXXYYY çiftinin canlı kuru (Yahoo, 90 sn önbellek); çalışmazsa kur servisleri üzerinden.</summary>
    private static async Task<decimal> LiveFxAsync(string from, string to)
    {
        // Identical currencies give 1 without a lookup, which AlertPriceAsync relies on when the
        // quote is already in the alert's currency.
        if (from == to) return 1m;
        string key = from + to;
        // The live rate is cached per from+to pair for 90 seconds, which is shorter than the
        // 30-minute rate table.
        if (fxLive.TryGetValue(key, out var cv) && DateTime.Now - cv.at < TimeSpan.FromSeconds(90)) return cv.y;
        decimal rate;
        try
        {
            // Asks Yahoo for the pair symbol "{from}{to}=X", whose price is the value of one from
            // in to.
            using var d = JsonDocument.Parse((await http.GetStringAsync(At($"https://query1.finance.yahoo.com/v8/finance/chart/{from}{to}=X?range=1d&interval=1d"))));
            rate = d.RootElement.GetProperty("chart").GetProperty("result")[0].GetProperty("meta").GetProperty("regularMarketPrice").GetDecimal();
            // A zero or negative price is treated as a failure, so the fallback below is used.
            if (rate <= 0) throw new Exception();
        }
        catch
        {
            // Fallback to the rate table based on to, which gives the same direction. For example,
            // with from USD and to TRY, rs["USD"] = 40.
            var rs = await RatesAsync(to, from);
            if (!rs.TryGetValue(from, out rate)) throw new KeyNotFoundException(from);
        }
        // The result from either source is cached, so a fallback value is also reused for 90
        // seconds.
        fxLive[key] = (rate, DateTime.Now);
        return rate;
    }

    /// <summary>Uyarı kuruluşunda fiyat: alarmın kendi dövizinde, mümkün olduğunca canlı.</summary>
    private static async Task<decimal> AlertPriceAsync(string kind, string code, string cur)
    {
        // Every alert price goes through the gate, including each alert's price in
        // AlertPricesAsync and CheckAlertsAsync.
        await gate.WaitAsync();
        try
        {
            // For fx alerts the price is the value of one unit of code in the alert's currency.
            if (kind == "fx") return await LiveFxAsync(code, cur);
            // The 90-second limit also refreshes the shared quote cache that the valuation paths
            // read.
            var (p, pcur) = await QuoteAsync(kind, code, TimeSpan.FromSeconds(90)); // 10 dk'lık önbellek uyarının vurgularını geciktirirdi
            return p * await LiveFxAsync(pcur, cur);
        }
        finally { gate.Release(); }
    }

    public static async Task<object> AlertAddAsync(string kind, string code, string dir, decimal target, string cur)
    {
        code = code.Trim();
        // An empty or malformed currency falls back to the user's default currency instead of
        // being rejected.
        cur = cur.Trim().ToUpperInvariant();
        if (!Regex.IsMatch(cur, "^[A-Z]{3}$")) cur = Finance.Data.Currency;
        // The accepted target range is greater than 0 and at most 10^12.
        if (target <= 0 || target > 1e12m) throw new Exception(L.T("Hedef fiyatı yaz.", "Enter a target price."));
        switch (kind)
        {
            case "gold":
                if (!GoldGrams.ContainsKey(code)) throw new Exception(L.T("Altın türü anlaşılmadı.", "Unknown gold type."));
                break;
            case "fx":
                code = code.ToUpperInvariant();
                if (!Regex.IsMatch(code, "^[A-Z]{3}$")) throw new Exception(L.T("Para birimi kodu üç harfli olmalı (ör. USD, EUR).", "Use a three-letter currency code (e.g. USD, EUR)."));
                break;
            case "crypto":
                code = code.ToUpperInvariant();
                if (!Regex.IsMatch(code, @"^[A-Z0-9]{2,10}$")) throw new Exception(L.T("Kripto kodu anlaşılmadı (ör. BTC).", "Unknown crypto code (e.g. BTC)."));
                break;
            case "stock":
                code = code.ToUpperInvariant();
                if (!Regex.IsMatch(code, @"^[A-Z0-9.\-=^]{1,15}$")) throw new Exception(L.T("Hisse kodu anlaşılmadı (ör. THYAO.IS, AAPL).", "Unknown ticker (e.g. AAPL, THYAO.IS)."));
                break;
            default:
                throw new Exception("kind");
        }
        // An fx alert in its own currency would always be priced at 1, so it is refused.
        if (kind == "fx" && code == cur) throw new Exception(L.T("Para birimi hedefin para birimiyle aynı olamaz.", "The currency can't be the same as the target's currency."));
        decimal now;
        try { now = await AlertPriceAsync(kind, code, cur); }
        catch { throw new Exception(L.T(code + " için fiyat bulamadım; kodu kontrol et (borsa hisselerinde ör. THYAO.IS).", "Couldn't find a price for " + code + "; check the code (for stocks, e.g. AAPL or THYAO.IS).")); }
        // Any direction other than "below" is treated as "above".
        bool above = dir != "below";
        // Uses the same trigger condition as CheckAlertsAsync, so an alert that would fire on its
        // first check is refused here.
        if (above ? now >= target : now <= target)
            throw new Exception(above ? L.T("Fiyat şu an " + Money(now, cur) + ", zaten hedefin üstünde.", "The price is " + Money(now, cur) + " right now, already above the target.")
                                      : L.T("Fiyat şu an " + Money(now, cur) + ", zaten hedefin altında.", "The price is " + Money(now, cur) + " right now, already below the target."));
        // The 50-alert limit is checked only after the price lookup succeeds.
        if (Finance.Data.Alerts.Count >= 50) throw new Exception(L.T("En fazla 50 alarm kurulabilir.", "You can set up to 50 alerts."));
        // The Id is the first 10 hex characters of a new GUID.
        Finance.Mutate(d => d.Alerts.Add(new PriceAlert
        {
            Id = Guid.NewGuid().ToString("N")[..10], Kind = kind, Code = code, Dir = above ? "above" : "below",
            Target = target, Cur = cur, Created = Time.Now
        }));
        return Finance.Snapshot();
    }

    public static object AlertDelete(string id)
    {
        // Removes every alert with this id; an unknown id changes nothing.
        Finance.Mutate(d => d.Alerts.RemoveAll(x => x.Id == id));
        return Finance.Snapshot();
    }

    /// <summary>Vurulmuş alarmı yeniden kurar; fiyat hâlâ hedefin ötesindeyse anında tekrar vururdu → hata verir.</summary>
    public static async Task<object> AlertRearmAsync(string id)
    {
        // Throws when the id is unknown.
        var al = Finance.Data.Alerts.FirstOrDefault(x => x.Id == id) ?? throw new Exception("id");
        var now = await AlertPriceAsync(al.Kind, al.Code, al.Cur);
        // Refuses to rearm while the target is still met, because the next check would fire it
        // again straight away.
        if (al.Dir == "above" ? now >= al.Target : now <= al.Target) throw new Exception(L.T("Fiyat şu an " + Money(now, al.Cur) + "; hedefi değiştirip yeniden kur.", "The price is " + Money(now, al.Cur) + " right now; change the target and set it again."));
        // A Hit of 0 puts the alert back in the set that CheckAlertsAsync examines.
        Finance.Mutate(_ => { al.Hit = 0; al.HitPrice = 0; });
        return Finance.Snapshot();
    }

    /// <summary>Alarm listesi için her uyarının şu anki fiyatı (birim cur); tek tek, biri hata verirse diğerlerine dokunmadan.</summary>
    public static async Task<Dictionary<string, decimal>> AlertPricesAsync()
    {
        // Alerts whose price cannot be fetched are simply missing from the result.
        var res = new Dictionary<string, decimal>();
        foreach (var a in Finance.Data.Alerts.ToList())
        {
            try { res[a.Id] = await AlertPriceAsync(a.Kind, a.Code, a.Cur); } catch { }
        }
        return res;
    }

    /// <summary>Henüz vurmamış alarmları denetle; vuranların (alarm, şu anki fiyat) listesi.</summary>
    public static async Task<List<(PriceAlert a, decimal now)>> CheckAlertsAsync()
    {
        var hits = new List<(PriceAlert, decimal)>();
        // Only alerts with Hit equal to 0 are checked, so each alert fires once until it is
        // rearmed.
        foreach (var a in Finance.Data.Alerts.Where(x => x.Hit == 0).ToList())
        {
            decimal now;
            // A price failure skips that alert for this round only.
            try { now = await AlertPriceAsync(a.Kind, a.Code, a.Cur); } catch { continue; }
            if (a.Dir == "above" ? now >= a.Target : now <= a.Target)
            {
                // Each hit is saved on its own through Mutate as it is found, with the price
                // rounded to 6 places.
                Finance.Mutate(_ => { a.Hit = Time.Now; a.HitPrice = Math.Round(now, 6); });
                hits.Add((a, now));
            }
        }
        return hits;
    }

    /// <summary>
    /// Localized display names for gold codes, where any unlisted gold code reads as ounce gold;
    /// other kinds show their code as it is.
    /// </summary>
    public static string AlertName(PriceAlert al) => al.Kind switch
    {
        "gold" => al.Code switch
        {
            "gram" => L.T("Gram altın", "Gold (gram)"),
            "gram22" => L.T("22 ayar altın", "22K gold (gram)"),
            "ceyrek" => L.T("Çeyrek altın", "Quarter gold coin"),
            "yarim" => L.T("Yarım altın", "Half gold coin"),
            "tam" => L.T("Tam altın", "Full gold coin"),
            "cumhuriyet" => L.T("Cumhuriyet altını", "Republic gold coin"),
            _ => L.T("Ons altın", "Gold (ounce)"),
        },
        _ => al.Code,
    };

    /// <summary>
    /// The number of decimals depends on magnitude: up to 2 from 1000 upward, up to 4 from 1
    /// upward, and up to 8 below 1, always with at least 2. For example, 1234.5 prints as
    /// "1,234.50" and 0.000123 as "0.000123", with separators from L.Culture.
    /// </summary>
    public static string Money(decimal v, string cur)
    {
        int dp = v >= 1000 ? 2 : v >= 1 ? 4 : 8;
        return v.ToString("#,0.00" + new string('#', dp - 2), L.Culture) + " " + cur;
    }
}
