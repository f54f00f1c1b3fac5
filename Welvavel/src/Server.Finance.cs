/*
 * Keeps the user's money records in one JSON-backed object and exposes every read and change to
 * it. Transactions, recurring entries, budgets, goals, accounts, holdings and the set of
 * already-sent reminder keys all live together in it. Most mutators take the shared Gate lock,
 * change the data, save the whole file, and return Snapshot(), which first posts any recurring
 * entries that have come due. Alert builders record each message key in Sent so that it is not
 * repeated. The exchange calls sign requests with the stored read-only key and turn balances into
 * USDT totals.
 */
using System.Text.Json;

namespace Welvavel;

// Para takibi: gelir/gider, yinelenen kalemler, bütçeler, hedefler, hesaplar ve borsa portföyü.
internal static class Finance
{
    /// <summary>
    /// Store file name. Load and Save both pass it to Store.
    /// </summary>
    private const string File = "finans.json";
    /// <summary>
    /// Every read or write of data and its lists goes through this lock. Monitor locks are
    /// re-entrant, so the nested locks here (Save inside Mutate, Balance inside CardDueTomorrow) do
    /// not deadlock.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Loaded lazily on first access to Data, then kept in memory. Save writes this same instance
    /// back.
    /// </summary>
    private static FinanceData data;
    /// <summary>
    /// Counter added to the tick value in NewId. Interlocked keeps it unique across threads.
    /// </summary>
    private static long idSeq;

    /// <summary>
    /// The first caller loads from disk. Later callers get the cached instance under the same lock.
    /// </summary>
    public static FinanceData Data { get { lock (Gate) return data ??= Load(); } }

    private static FinanceData Load()
    {
        // When the loaded record has no currency, the region's three-letter ISO code is used. Any
        // other length falls back to "USD".
        var d = Store.Load<FinanceData>(File);
        // Varsayılan birim: bilgisayarın bölgesinin para birimi, bulunamazsa USD
        if (d.Currency.Length == 0)
            d.Currency = System.Globalization.RegionInfo.CurrentRegion.ISOCurrencySymbol is { Length: 3 } c
                ? c : "USD";
        return d;
    }
    /// <summary>
    /// Writes the whole object each time. There are no partial updates, so every mutation pays for
    /// a full file write.
    /// </summary>
    private static void Save() { lock (Gate) Store.Save(File, Data); }

    public static void Mutate(Action<FinanceData> change)
    {
        // Lets callers make a change that is saved atomically with respect to the other locked
        // methods here.
        lock (Gate) { change(Data); Save(); }
    }

    /// <summary>
    /// Title and Body of a nudge. Alerts, DueTomorrow and CardDueTomorrow build these in the
    /// current language through L.N.
    /// </summary>
    public sealed record Alert(string Title, string Body);

    // Önce yinelenen kalemler işlenir, sonra panel için durum toplanır.
    public static object Snapshot()
    {
        // Catchup runs before the lists are read, so items already contain this month's due
        // recurring entries. Because of this, Upcoming only looks at later dates.
        Catchup();
        return new
        {
            currency = Data.Currency,
            tips = Data.Tips,
            remind = Data.Remind,
            items = Data.Items.OrderByDescending(i => i.Date).ThenByDescending(i => i.Id).ToList(),
            recurring = Data.Recurring.OrderBy(r => r.Day).ThenBy(r => r.Type).ToList(),
            budgets = Data.Budgets,
            goals = Data.Goals,
            accounts = Data.Accounts,
            holdings = Data.Holdings,
            alerts = Data.Alerts,
            upcoming = Upcoming(7).Select(u => new
            {
                id = u.R.Id, type = u.R.Type, amount = u.R.Amount, cat = u.R.Cat,
                note = u.R.Note, date = u.On.ToString("yyyy-MM-dd"),
            }),
            exchange = Data.BinanceKey != null ? "binance" : (string)null,
        };
    }

    // Bizim biçim: "1.234,56 ₺" / "$1,234.56"; tam sayılarda ondalık yok.
    public static string Fmt(decimal v)
    {
        decimal a = Math.Abs(v);
        // Whole values get no decimals and fractional ones get two. For example, -1234.5 becomes
        // "1234.50" grouped by L.Culture, and the sign is added separately below.
        var s = a.ToString(v % 1m == 0 ? "N0" : "N2", L.Culture);
        // Codes without a known symbol are shown as the code itself. For example, "CHF" gives "…
        // CHF".
        string sym = Data.Currency switch
        {
            "TRY" => "₺", "USD" => "$", "EUR" => "€", "GBP" => "£",
            "JPY" => "¥", "KRW" => "₩", "CNY" => "¥", "RUB" => "₽", "BRL" => "R$",
            var c => c,
        };
        // Uses the Unicode minus sign rather than a hyphen. Only USD, GBP and BRL put the symbol
        // before the number. For example, -1234.5 in USD gives "−$1,234.50" when L.Culture groups
        // that way.
        return (v < 0 ? "−" : "") + (Data.Currency is "USD" or "GBP" or "BRL" ? sym + s : s + " " + sym);
    }

    // Yerleşik kategorilerin İngilizce adları
    private static readonly Dictionary<string, string> CatEn = new()
    {
        ["Market"] = "Groceries", ["Yemek"] = "Food", ["Ulaşım"] = "Transport", ["Kira"] = "Rent",
        ["Faturalar"] = "Bills", ["Abonelik"] = "Subscriptions", ["Alışveriş"] = "Shopping",
        ["Eğlence"] = "Fun", ["Sağlık"] = "Health", ["Eğitim"] = "Education", ["Diğer"] = "Other",
        ["Maaş"] = "Salary", ["Ek gelir"] = "Side income", ["Hediye"] = "Gift",
    };
    /// <summary>
    /// Only built-in categories are translated through L.T. A user-made category name is returned
    /// unchanged.
    /// </summary>
    public static string CatName(string cat) => CatEn.TryGetValue(cat, out var en) ? L.T(cat, en) : cat;

    // Model kategoriyi bildirmediyse (en çok bu), "Diğer"e düşmek yerine notun içinden çıkarır.
    // Önce kullanıcının aynı kelimeyle daha önce ne dediği bakılır; bu sözlük sadece ilk kez için.
    private static readonly (string Cat, string[] Words)[] OutWords =
    {
        ("Kira", new[] { "kira", "aidat", " rent" }),
        ("Faturalar", new[] { "fatura", "elektrik", "doğalgaz", "dogalgaz", "su faturas", "internet",
            "telefon", "turkcell", "vodafone", "türk telekom", "turk telekom", "superonline", "enerjisa",
            "igdaş", "igdas", "iski", "aski", " bill", "electric", "utilit", "water" }),
        ("Abonelik", new[] { "abonelik", "netflix", "spotify", "youtube", "disney", "prime video",
            "amazon prime", "exxen", "blutv", "gain ", "apple.com", "icloud", "google one", "google play",
            "chatgpt", "openai", "claude", "anthropic", "xbox", "playstation", "subscription" }),
        ("Market", new[] { "market", "migros", "a101", " bim ", "bim birle", " şok ", "sok market",
            "carrefour", "file market", "macrocenter", "metro grossmarket", "manav", "kasap", "fırın",
            "firin", "bakkal", "grocer", "supermarket", "tesco", "lidl", "aldi" }),
        ("Yemek", new[] { "yemek", "restoran", "restaurant", "lokanta", "kafe", " cafe", "kahve",
            "starbucks", "getir", "yemeksepeti", "burger", "pizza", "döner", "doner", "kebap", "öğle",
            "akşam yemeğ", "kahvaltı", "lunch", "dinner", "breakfast", "food", "coffee" }),
        ("Ulaşım", new[] { "ulaşım", "ulasim", "benzin", "akaryakıt", "akaryakit", "mazot", "otobüs",
            "otobus", "metro", "marmaray", "taksi", "uber", "bitaksi", "martı", "istanbulkart", "otopark",
            "köprü", "otoyol", " hgs", " ogs", "shell", "opet", "petrol ofisi", " bp ", "total enerji",
            "uçak", "ucak", "thy", "pegasus", "ajet", "fuel", " gas ", "taxi", " bus", "train", "parking",
            "flight" }),
        ("Sağlık", new[] { "eczane", "ilaç", "ilac", "doktor", "hastane", "diş", "sağlık", "saglik",
            "pharmacy", "doctor", "hospital", "medicine", "dentist" }),
        ("Eğitim", new[] { "kurs", "kitap", "okul", "eğitim", "egitim", "udemy", "coursera", "course",
            "book", "school", "tuition" }),
        ("Eğlence", new[] { "sinema", "konser", "tiyatro", "steam", "epic games", "biletix", "passo",
            "eğlence", "eglence", " maç", "cinema", "concert", "movie", "theatre", "game" }),
        ("Alışveriş", new[] { "alışveriş", "alisveris", "trendyol", "hepsiburada", "amazon", " n11",
            "zara", "lcw", "lc waikiki", "koton", "defacto", "h&m", "mavi", "teknosa", "mediamarkt",
            "vatan bilgisayar", "ikea", "kıyafet", "kiyafet", "ayakkabı", "shopping", "clothes", "shoes" }),
    };
    // Gelir kategorileri için anahtar kelimeler
    private static readonly (string Cat, string[] Words)[] InWords =
    {
        ("Maaş", new[] { "maaş", "maas", "salary", "payroll", "ücret ödemesi" }),
        ("Hediye", new[] { "hediye", "harçlık", "harclik", "gift" }),
        ("Ek gelir", new[] { "ek gelir", "freelance", "serbest", "prim", "bonus", "kira geliri",
            "satış", "satis", "sattım", "side income" }),
    };
    /// <summary>
    /// Turkish casing is needed so that "I" lowers to "ı" and "İ" lowers to "i".
    /// </summary>
    private static readonly System.Globalization.CultureInfo TrCulture = new("tr-TR");
    /// <summary>
    /// After Turkish lowering, "ı" is mapped to "i". Spellings with dotted or dotless i then
    /// compare equal, so "MAAŞ" and "maaş" fold alike.
    /// </summary>
    private static string Fold(string s) => s.ToLower(TrCulture).Replace('ı', 'i');

    public static string GuessCategory(string text, string type)
    {
        // Spaces are padded on both sides so that keywords with edge spaces, such as " bim ", can
        // match at the very start or end of the note.
        var t = " " + Fold(text) + " ";
        lock (Gate) // kendi ekrandan düzeltmelerin öncelikle: daha önce bu kelimeyi hangi kategoriye koyduysan
        {
            // LastOrDefault picks the most recently added matching entry of the same type. Notes
            // of two characters or fewer are ignored because they would match almost any text.
            var past = Data.Items.LastOrDefault(i => i.Type == type && i.Note.Length > 2 && t.Contains(Fold(i.Note)));
            // A past match that was filed as "Diğer" is skipped, so the keyword tables still get a
            // chance.
            if (past is { Cat: not "Diğer" }) return past.Cat;
        }
        // Tables are checked in order and the first hit wins. For an "out" note like "market
        // alışverişi", "market" matches the Market row before the Alışveriş row is reached.
        foreach (var (cat, words) in type == "in" ? InWords : OutWords)
            if (words.Any(w => t.Contains(Fold(w)))) return cat;
        lock (Gate) // elle girilen kategoriler de anlaşılsın (Fitness, Sigorta...)
        {
            // Collects category names already used on items and recurring entries. Built-in names
            // and names of two characters or fewer are excluded, so only custom categories found
            // in the text count.
            var known = Data.Items.Select(i => i.Cat).Concat(Data.Recurring.Select(r => r.Cat))
                .Distinct().FirstOrDefault(c => c.Length > 2 && !CatEn.ContainsKey(c) && t.Contains(Fold(c)));
            if (known != null) return known;
        }
        // Fallback when no earlier note, keyword or custom category matches.
        return "Diğer";
    }

    // Bu ayın gelir/gider özeti, kategori bazında harcama
    public static (decimal In, decimal Out, Dictionary<string, decimal> Spent) Sums(string month)
    {
        lock (Gate)
        {
            // The month is a "yyyy-MM" prefix matched against "yyyy-MM-dd" date strings. "move"
            // items are counted in neither total.
            var month1 = Data.Items.Where(i => i.Date.StartsWith(month)).ToList();
            // Returns total income, total spending, and spending per category for that month.
            // Categories with no spending are missing from the dictionary rather than zero.
            return (
                month1.Where(i => i.Type == "in").Sum(i => i.Amount),
                month1.Where(i => i.Type == "out").Sum(i => i.Amount),
                month1.Where(i => i.Type == "out").GroupBy(i => i.Cat).ToDictionary(g => g.Key, g => g.Sum(i => i.Amount))
            );
        }
    }

    // Kategori bütçesi (tutar > 0 ise kurar, 0 ise siler)
    public static object SetBudget(string cat, decimal amount)
    {
        lock (Gate)
        {
            // An empty or over-long category name changes nothing. The current snapshot is
            // returned instead.
            if (cat.Length == 0 || cat.Length > 40) return Snapshot();
            // A positive amount is capped at one billion and rounded to cents. Zero or a negative
            // amount removes the budget.
            if (amount <= 0) Data.Budgets.Remove(cat); else Data.Budgets[cat] = decimal.Round(Math.Min(amount, 1_000_000_000m), 2);
            Save();
        }
        return Snapshot();
    }

    // Dürtme kuyruğu. Her uyarı ayda bir kez söylenir; "aştın" uyarısı verildiyse
    // aynı ay için "yaklaştın" artık söylenmez.
    public static List<Alert> Alerts()
    {
        // Returns true only the first time a key is seen and records it. Past 400 keys, the oldest
        // 100 are dropped, so very old month keys can be forgotten.
        bool Once(string key)
        {
            lock (Gate)
            {
                if (Data.Sent.Contains(key)) return false;
                Data.Sent.Add(key);
                if (Data.Sent.Count > 400) Data.Sent.RemoveRange(0, 100);
                return true;
            }
        }
        var list = new List<Alert>();
        // With tips turned off, nothing is checked or recorded.
        if (!Data.Tips) return list;
        string month = DateTime.Today.ToString("yyyy-MM");
        var (inc, outSpent, spent) = Sums(month);
        // Income alerts need some income this month. Without it there is no ratio to compare
        // spending against.
        if (inc > 0)
        {
            if (outSpent >= inc)
            {
                if (Once($"{month}:inc:full")) list.Add(new(L.N("Harcamalar geliri geçti", "Spending passed your income"),
                    L.N("Bu ay harcamaların gelirini aştı. Zorunlu olmayan harcamaları biraz ertelemek iyi gelebilir.", "This month you've spent more than you earned. Putting off non-essential purchases for a while could help.")));
            }
            else if (outSpent >= inc * 0.8m && !Data.Sent.Contains($"{month}:inc:full") && Once($"{month}:inc:near"))
                list.Add(new(L.N("Harcamalar gelire yaklaştı", "Spending is close to your income"),
                    L.N("Bu ay gelirinin %80'ini harcadın; ay sonuna kadar dikkatli gitmekte fayda var.", "You've spent 80% of this month's income; it's worth being careful until the end of the month.")));
        }
        // A copy of the budgets is taken under the lock, so the loop does not iterate the live
        // dictionary.
        Dictionary<string, decimal> budgets; lock (Gate) budgets = new(Data.Budgets);
        foreach (var (cat, amount) in budgets)
        {
            decimal s = spent.GetValueOrDefault(cat); string en = CatName(cat);
            // Rounded percentage used in the "almost used" text. For example, 90 spent against a
            // budget of 100 gives 90.
            int pct = (int)Math.Round(s / amount * 100);
            if (s >= amount)
            {
                if (Once($"{month}:bud:{cat}:full")) list.Add(new(L.N($"{en} bütçesi aşıldı", $"{en} budget exceeded"),
                    L.N($"Bu ay {en} için {Fmt(s)} harcadın; bütçen {Fmt(amount)}.", $"This month you've spent {Fmt(s)} on {en}; your budget is {Fmt(amount)}.")));
            }
            else if (s >= amount * 0.8m && !Data.Sent.Contains($"{month}:bud:{cat}:full") && Once($"{month}:bud:{cat}:near"))
                list.Add(new(L.N($"{en} bütçesi dolmak üzere", $"{en} budget almost used"),
                    L.N($"{en} bütçenin %{pct}'i doldu: {Fmt(s)} / {Fmt(amount)}.", $"You've used {pct}% of your {en} budget: {Fmt(s)} / {Fmt(amount)}.")));
        }
        // Once appends keys to Sent without saving, so the file is written here only when
        // something was actually said.
        if (list.Count > 0) Save();
        return list;
    }

    // Gelecek ay günü aynı yılda yoksa ayın sonuna yapışır: 31 Ocak → 28/29 Şubat → 31 Mart.
    public static List<(Recurring R, DateTime On)> Upcoming(int days)
    {
        // The window starts after today because Catchup has already posted today's entries.
        DateTime t = DateTime.Today;
        var list = new List<(Recurring R, DateTime On)>();
        lock (Gate)
        {
            foreach (var r in Data.Recurring)
                for (int add = 0; add < 2; add++) // sadece bu ay ve önümüzdeki ay
                {
                    // Each entry is tried in this month, then next month. The first date in the
                    // window is kept and the loop stops.
                    DateTime m = t.AddMonths(add);
                    // The day is clamped to the month length. In a 30-day month, day 31 falls on
                    // the 30th.
                    var d = new DateTime(m.Year, m.Month, Math.Min(r.Day, DateTime.DaysInMonth(m.Year, m.Month)));
                    // For example, if today is the 26th of a 30-day month and Day is 2, this
                    // month's 2nd is past and next month's 2nd is 6 days ahead. With days = 7,
                    // that date is included.
                    if (d > t && d <= t.AddDays(days)) { list.Add((r, d)); break; }
                }
        }
        return list.OrderBy(x => x.On).ToList();
    }

    // Yarınki ödemeler için tek seferlik hatırlatma; söylendiği gün Sent'te işaretlenir,
    // böylece aynı gün için iki kez söylenmez.
    public static Alert DueTomorrow()
    {
        // Turned off by the Remind setting.
        if (!Data.Remind) return null;
        DateTime tomorrow = DateTime.Today.AddDays(1);
        // With a one-day window, Upcoming only returns tomorrow's dates. Only spending entries are
        // reminded.
        var due = Upcoming(1).Where(u => u.R.Type == "out" && u.On == tomorrow).ToList();
        if (due.Count == 0) return null;
        // The key holds tomorrow's date, so each payment day is announced once even across
        // restarts.
        string key = "rem:" + tomorrow.ToString("yyyy-MM-dd");
        lock (Gate)
        {
            if (Data.Sent.Contains(key)) return null;
            Data.Sent.Add(key);
            Save();
        }
        // Each due entry shows its note, or its category name if there is no note, followed by the
        // formatted amount. Entries are joined with " · ".
        string what = string.Join(" · ", due.Select(u => (u.R.Note.Length > 0 ? u.R.Note : CatName(u.R.Cat)) + ": " + Fmt(u.R.Amount)));
        return new(due.Count == 1 ? L.N("Yarın ödeme günü", "Payment due tomorrow") : L.N("Yarın ödemelerin var", "Payments due tomorrow"), what);
    }

    /// <summary>
    /// The id is the hex form of the current UTC ticks plus a rising counter. Two calls in the same
    /// tick still differ.
    /// </summary>
    static string NewId() => (DateTime.UtcNow.Ticks + Interlocked.Increment(ref idSeq)).ToString("x");

    // Son işlenen aydan bu aya kadar yinelenen her kalemi (eksik aylar dahil) kaydet
    private static void Catchup()
    {
        DateTime t = DateTime.Today;
        lock (Gate)
        {
            bool changed = false;
            foreach (var r in Data.Recurring)
            {
                // Starts from the month after Last. If Last is missing or not in "yyyy-MM" form,
                // only the current month is considered.
                DateTime next = DateTime.TryParseExact(r.Last, "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.None, out var last) ? last.AddMonths(1)
                                    : new DateTime(t.Year, t.Month, 1);
                // En fazla 2 yıllık borcu tek atışta yaz: bilgisayar aylarca kapalıysa da sınırı aşma.
                for (int safety = 0; next <= t && safety < 24; next = next.AddMonths(1), safety++)
                {
                    // Posting day is clamped to the month length, as in Upcoming.
                    var when = new DateTime(next.Year, next.Month, Math.Min(r.Day, DateTime.DaysInMonth(next.Year, next.Month)));
                    // This month's day has not arrived yet. Last stays unchanged so the entry is
                    // posted on the first call on or after that day.
                    if (when > t) break; // gelecek aydaki için zaman vaktinde işlenir
                    // The posted item keeps the recurring id in Rec. The account link is dropped
                    // if that account no longer exists.
                    Data.Items.Add(new Money { Id = NewId(), Type = r.Type, Amount = r.Amount, Cat = r.Cat,
                        Note = r.Note, Date = when.ToString("yyyy-MM-dd"), Rec = r.Id, Account = AccountOrNull(r.Account) });
                    // Last records the month just written, so the next pass never posts it twice.
                    r.Last = next.ToString("yyyy-MM"); changed = true;
                }
            }
            if (changed) Save();
        }
    }

    public static object AddRecurring(string type, decimal amount, string cat, string note, int day, string account = null)
    {
        // Rejects zero, negative and amounts above one billion before anything is stored.
        if (amount <= 0 || amount > 1_000_000_000m) throw new Exception(L.T("Tutar anlaşılmadı.", "Couldn't understand the amount."));
        // Type becomes "out" unless exactly "in". Day is clamped to 1–31, and category and note
        // are cut to 40 and 120 characters.
        lock (Gate) Data.Recurring.Add(new Recurring
        {
            Id = NewId(), Type = type == "in" ? "in" : "out",
            Amount = decimal.Round(amount, 2), Day = Math.Clamp(day, 1, 31),
            Cat = cat.Length > 40 ? cat[..40] : cat, Note = note.Length > 120 ? note[..120] : note,
            Last = DateTime.Today.AddMonths(-1).ToString("yyyy-MM"),
            Account = AccountOrNull(account),
        });
        Save();
        return Snapshot();
    }

    public static object DeleteRecurring(string id)
    {
        // An unknown id removes nothing. Items already posted from this entry stay in Items.
        lock (Gate) Data.Recurring.RemoveAll(r => r.Id == id);
        Save();
        return Snapshot();
    }

    public static object Add(string type, decimal amount, string cat, string note, string date, string account = null)
    {
        if (amount <= 0 || amount > 1_000_000_000m) throw new Exception(L.T("Tutar anlaşılmadı.", "Couldn't understand the amount."));
        // An invalid or missing date quietly becomes today instead of failing.
        if (!DateTime.TryParseExact(date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out _)) date = DateTime.Today.ToString("yyyy-MM-dd");
        lock (Gate) Data.Items.Add(new Money
        {
            Id = NewId(), Type = type == "in" ? "in" : "out", Amount = decimal.Round(amount, 2),
            Cat = cat.Length > 40 ? cat[..40] : cat, Note = note.Length > 120 ? note[..120] : note,
            Date = date, Account = AccountOrNull(account),
        });
        Save();
        Achievements.Hit("fin", null);
        return Snapshot();
    }
    /// <summary>
    /// Any id that is empty or not among the accounts becomes null, so items never point at a
    /// missing account.
    /// </summary>
    private static string AccountOrNull(string id) =>
        id is { Length: > 0 } && Data.Accounts.Any(a => a.Id == id) ? id : null;

    // Aynı birim zaten varsa miktar eklenir
    public static void AddHolding(string kind, string code, decimal amount)
    {
        lock (Gate)
        {
            var existing = Data.Holdings.FirstOrDefault(h => h.Kind == kind && h.Code == code);
            // Holdings are merged by Kind and Code, and quantities are kept to six decimals.
            if (existing != null) existing.Amount = decimal.Round(existing.Amount + amount, 6);
            else Data.Holdings.Add(new Holding { Id = NewId(), Kind = kind, Code = code, Amount = decimal.Round(amount, 6) });
            Save();
        }
    }
    public static object DeleteHolding(string id)
    {
        lock (Gate) Data.Holdings.RemoveAll(h => h.Id == id);
        Save();
        return Snapshot();
    }

    // Ekstre içe aktarımı: geçersiz tutar ya da tarihli satırlar atlanır, geri kalanı tek kayıtla yazılır.
    public static object ImportRows(IEnumerable<(string Date, decimal Amount, string Type, string Note, string Cat)> rows, string account)
    {
        // The account is resolved once for the whole import.
        string a = AccountOrNull(account);
        int n = 0;
        lock (Gate)
        {
            foreach (var r in rows)
            {
                // Rows with out-of-range amounts or bad dates are skipped and not counted in n.
                if (r.Amount <= 0 || r.Amount > 1_000_000_000m) continue;
                if (!DateTime.TryParseExact(r.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out _)) continue;
                Data.Items.Add(new Money { Id = NewId(), Type = r.Type == "in" ? "in" : "out",
                    Amount = decimal.Round(r.Amount, 2), Cat = r.Cat.Length > 40 ? r.Cat[..40] : r.Cat,
                    Note = r.Note.Length > 120 ? r.Note[..120] : r.Note, Date = r.Date, Account = a });
                n++;
            }
            // Saved once after the loop rather than once per row.
            Save();
        }
        Log.Write("finans", $"ekstreden {n} kayıt eklendi");
        return Snapshot();
    }

    // Birikim hedefleri — yatırılan tutar Saved'de birikir
    public static object AddGoal(string name, decimal target, string due)
    {
        name = name.Trim();
        if (name.Length == 0) throw new Exception(L.T("Hedefe bir ad ver.", "Give the goal a name."));
        if (target <= 0 || target > 1_000_000_000m) throw new Exception(L.T("Tutar anlaşılmadı.", "Couldn't understand the amount."));
        // Due is kept only if it has the "yyyy-MM" shape. Otherwise it is stored as an empty
        // string.
        lock (Gate) Data.Goals.Add(new Goal { Id = NewId(), Name = name.Length > 60 ? name[..60] : name,
            Target = decimal.Round(target, 2),
            Due = System.Text.RegularExpressions.Regex.IsMatch(due, @"^\d{4}-\d{2}$") ? due : "" });
        Save();
        return Snapshot();
    }
    public static object GoalDeposit(string id, decimal amount)
    {
        lock (Gate)
        {
            var g = Data.Goals.FirstOrDefault(x => x.Id == id) ?? throw new Exception(L.T("Hedef bulunamadı.", "Couldn't find that goal."));
            // A negative amount withdraws, and Saved is floored at zero. For example, Saved 50
            // with -80 becomes 0.
            g.Saved = Math.Max(0, decimal.Round(g.Saved + amount, 2));
            Save();
        }
        return Snapshot();
    }
    public static object DeleteGoal(string id)
    {
        lock (Gate) Data.Goals.RemoveAll(g => g.Id == id);
        Save();
        return Snapshot();
    }

    // Hesaplar — banka, nakit, kredi kartı. Kredi kartında son ödeme günü tutulur.
    public static object AddAccount(string name, string kind, decimal opening, int dueDay)
    {
        name = name.Trim();
        if (name.Length == 0) throw new Exception(L.T("Hesaba bir ad ver.", "Give the account a name."));
        // Any kind other than "cash" or "card" becomes "bank". Only cards keep a due day (0–31); 0
        // means no card reminder.
        lock (Gate) Data.Accounts.Add(new FinAccount { Id = NewId(),
            Name = name.Length > 40 ? name[..40] : name,
            Kind = kind is "cash" or "card" ? kind : "bank", Opening = decimal.Round(opening, 2),
            DueDay = kind == "card" ? Math.Clamp(dueDay, 0, 31) : 0 });
        Save();
        return Snapshot();
    }
    public static object DeleteAccount(string id)
    {
        lock (Gate)
        {
            // Removes the account itself. Items that referred to it are handled below.
            Data.Accounts.RemoveAll(a => a.Id == id);
            // Hesabı silinen transferler düşer; diğer kayıtların hesap bağı kopar ama geçmişi kalır.
            Data.Items.RemoveAll(i => i.Type == "move" && (i.Account == id || i.To == id));
            // Runs after the transfer removal, so only income and spending items remain here to
            // unlink.
            foreach (var i in Data.Items.Where(i => i.Account == id)) i.Account = null;
            Save();
        }
        return Snapshot();
    }
    // Para transferi — gelir/gider değil, yalnızca iki hesap arasında yer değiştirme
    public static object Transfer(string from, string to, decimal amount, string date, string note)
    {
        if (amount <= 0 || amount > 1_000_000_000m) throw new Exception(L.T("Tutar anlaşılmadı.", "Couldn't understand the amount."));
        lock (Gate)
        {
            // Both ids must be different existing accounts. This is checked under the lock, so an
            // account cannot be deleted in between.
            if (from == to || AccountOrNull(from) == null || AccountOrNull(to) == null)
                throw new Exception(L.T("İki farklı hesap seç.", "Pick two different accounts."));
            if (!DateTime.TryParseExact(date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _)) date = DateTime.Today.ToString("yyyy-MM-dd");
            // Stored as type "move" with a source Account and a target To. Sums ignores it, and
            // Balance applies it to both accounts.
            Data.Items.Add(new Money { Id = NewId(), Type = "move", Amount = decimal.Round(amount, 2),
                Account = from, To = to, Date = date,
                Note = note.Length > 120 ? note[..120] : note });
            Save();
        }
        return Snapshot();
    }
    public static decimal Balance(FinAccount a)
    {
        // Opening amount plus income, minus spending, minus outgoing transfers, plus incoming
        // transfers. For example, opening 100, in 50, out 30 and a 20 move out give 100.
        lock (Gate) return a.Opening
            + Data.Items.Sum(i => i.Type == "in" && i.Account == a.Id ? i.Amount
                : i.Type == "out" && i.Account == a.Id ? -i.Amount
                : i.Type == "move" && i.Account == a.Id ? -i.Amount
                : i.Type == "move" && i.To == a.Id ? i.Amount : 0m);
    }

    // Kart borcu için tek seferlik dürtme — söylendiği gün Sent'te işaretlenir, bu yüzden
    // uygulama kapatılıp açılsa bile aynı gün iki kez söylenmez.
    public static Alert CardDueTomorrow()
    {
        if (!Data.Remind) return null;
        DateTime tomorrow = DateTime.Today.AddDays(1); string key, what;
        List<(FinAccount A, decimal Debt)> due;
        // Matches cards whose due day, clamped to tomorrow's month length, equals tomorrow. Debt
        // is the negated balance, so only cards with a negative balance are listed.
        lock (Gate) due = Data.Accounts.Where(a => a.Kind == "card" && a.DueDay > 0
            && Math.Min(a.DueDay, DateTime.DaysInMonth(tomorrow.Year, tomorrow.Month)) == tomorrow.Day)
            .Select(a => (A: a, Debt: -Balance(a))).Where(x => x.Debt > 0).ToList();
        if (due.Count == 0) return null;
        // Same once-per-day key scheme as DueTomorrow, under its own "card:" prefix.
        key = "card:" + tomorrow.ToString("yyyy-MM-dd");
        lock (Gate)
        {
            if (Data.Sent.Contains(key)) return null;
            Data.Sent.Add(key); Save();
        }
        what = string.Join(" · ", due.Select(d => d.A.Name + ": " + Fmt(d.Debt)));
        return new(L.N("Yarın kart son ödeme günü", "Card payment due tomorrow"), what);
    }

    // Sil, düzelt, ayar
    public static object Delete(string id)
    {
        // Deleting a posted recurring item does not roll back Last, so Catchup will not post that
        // month again.
        lock (Gate) Data.Items.RemoveAll(i => i.Id == id);
        Save();
        return Snapshot();
    }
    public static object Edit(string id, string type, decimal amount, string cat, string note, string date, string account = null)
    {
        if (amount <= 0 || amount > 1_000_000_000m) throw new Exception(L.T("Tutar anlaşılmadı.", "Couldn't understand the amount."));
        lock (Gate)
        {
            var it = Data.Items.FirstOrDefault(x => x.Id == id) ?? throw new Exception(L.T("Kayıt bulunamadı.", "Couldn't find that entry."));
            // Transfers keep their accounts. Other items get the new account, or null if it is
            // unknown.
            if (it.Type != "move") it.Account = AccountOrNull(account);
            // A transfer can never change type, and other items cannot become transfers.
            it.Type = it.Type == "move" ? "move" : type == "in" ? "in" : "out"; it.Amount = decimal.Round(amount, 2);
            it.Cat = cat.Length > 40 ? cat[..40] : cat; it.Note = note.Length > 120 ? note[..120] : note;
            // Unlike Add, an invalid date here keeps the old date rather than switching to today.
            if (DateTime.TryParseExact(date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _)) it.Date = date;
            Save();
        }
        return Snapshot();
    }
    public static object Settings(string currency, bool? tips, bool? remind = null)
    {
        lock (Gate)
        {
            // Only a three-character code is accepted, and it is upper-cased. Fmt then uses it for
            // the symbol.
            if (currency is { Length: 3 }) Data.Currency = currency.ToUpperInvariant();
            if (tips.HasValue) Data.Tips = tips.Value;
            if (remind.HasValue) Data.Remind = remind.Value;
            Save();
        }
        return Snapshot();
    }

    // Binance — anahtar şifreli saklanır ve yalnızca salt okunur anahtar kabul edilir:
    // işlem, çekim ya da transfer izni olan anahtar reddedilir.
    private static readonly System.Net.Http.HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Appends recvWindow and a millisecond timestamp to the query. It then signs the whole query
    /// string with HMAC-SHA256 using the secret, as lowercase hex, which is the exchange's
    /// documented scheme for signed endpoints.
    /// </summary>
    private static async Task<JsonDocument> Signed(string path, string key, string secret, string query = "")
    {
        string q = (query.Length > 0 ? query + "&" : "") + "recvWindow=10000&timestamp="
            + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var sig = Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(secret), System.Text.Encoding.UTF8.GetBytes(q))).ToLowerInvariant();
        using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get,
            FinanceAssets.At($"{BinanceApi}{path}?{q}&signature={sig}"));
        // The API key travels in this header. The secret only ever contributes to the signature.
        req.Headers.Add("X-MBX-APIKEY", key);
        using var res = await http.SendAsync(req);
        string body = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
        {
            // Uses the exchange's "msg" field when the error body is JSON. Otherwise the HTTP
            // status is shown.
            string msg; try { msg = Json.Str(JsonDocument.Parse(body).RootElement, "msg"); } catch { msg = ""; }
            throw new Exception(L.T("Binance anahtarı kabul etmedi: ", "Binance rejected the key: ") + (msg.Length > 0 ? msg : res.StatusCode.ToString()));
        }
        return JsonDocument.Parse(body);
    }

    const string BinanceApi = "https://api.binance.com";

    public static async Task<object> ConnectBinanceAsync(string key, string secret)
    {
        // Keys shorter than 20 characters after trimming are rejected before any network call.
        key = key.Trim(); secret = secret.Trim();
        if (key.Length < 20 || secret.Length < 20)
            throw new Exception(L.T("API anahtarı ve gizli anahtar eksik görünüyor.", "The API key and secret look incomplete."));
        // Queries the key's restrictions before any account data is requested.
        using var r = await Signed("/sapi/v1/account/apiRestrictions", key, secret); // önce işlem değil, anahtarın yetkisi sorulur
        var root = r.RootElement;
        // A flag counts as enabled only if it is present and literally true. A missing flag counts
        // as off.
        bool on(string n) => root.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
        var risky = new[] { "enableSpotAndMarginTrading", "enableWithdrawals", "enableInternalTransfer",
            "enableMargin", "enableFutures", "permitsUniversalTransfer", "enableVanillaOptions",
            "enablePortfolioMarginTrading", "enableFixApiTrade" }.Where(on).ToList();
        // Reading must be allowed, and every flag in the risky list must be off. Otherwise the key
        // is not stored.
        if (!on("enableReading"))
            throw new Exception(L.T("Bu anahtarın okuma izni yok.", "This key can't read your account."));
        if (risky.Count > 0)
            throw new Exception(L.T("Bu anahtarın işlem/çekim/transfer izni var; güvenlik için kabul etmiyorum. Binance'te yalnızca \"Okumayı etkinleştir\" seçili yeni bir anahtar oluştur.",
                "This key can trade, withdraw or transfer; for your safety I won't accept it. Create a new key on Binance with only \"Enable Reading\" checked."));
        // The key and secret are stored only in the form that Secret.Protect returns.
        lock (Gate) { Data.BinanceKey = Secret.Protect(key); Data.BinanceSecret = Secret.Protect(secret); Save(); }
        Log.Write("finans", "Binance bağlandı (salt okunur)");
        return Snapshot();
    }
    public static object RemoveExchange()
    {
        // Once the key is null, Snapshot reports no exchange and PortfolioAsync returns null.
        lock (Gate) { Data.BinanceKey = null; Data.BinanceSecret = null; Save(); }
        Log.Write("finans", "borsa bağlantısı kaldırıldı");
        return Snapshot();
    }
    // Portföy (USDT karşılığı) — son toplam ana sayfa için saklanır.
    static decimal lastPortfolioUsd;
    /// <summary>
    /// Stablecoins count as 1. Other assets use a direct USDT pair, or else the BTC pair times
    /// BTCUSDT, or else 0. For example, 0.002 BTC at 30000 gives 60.
    /// </summary>
    static decimal ValueIn(Dictionary<string, decimal> price, string asset) =>
        asset is "USDT" or "USDC" or "FDUSD" or "BUSD" ? 1
            : price.TryGetValue(asset + "USDT", out var p) ? p
            : price.TryGetValue(asset + "BTC", out var pb) && price.TryGetValue("BTCUSDT", out var btc) ? pb * btc : 0m;

    public static async Task<object> PortfolioAsync()
    {
        // If either value cannot be unprotected, the portfolio is treated as not connected.
        string key = Secret.Unprotect(Data.BinanceKey), sec = Secret.Unprotect(Data.BinanceSecret);
        if (key == null || sec == null) return null;
        using var acc = await Signed("/api/v3/account", key, sec, "omitZeroBalances=true");
        // Free and locked amounts are added per asset, and assets with a zero total are dropped.
        var balances = Json.Obj(acc.RootElement, "balances").EnumerateArrayOrEmpty()
            .Select(b => (Asset: Json.Str(b, "asset"),
                Amount: decimal.Parse(Json.Str(b, "free"), System.Globalization.CultureInfo.InvariantCulture)
                      + decimal.Parse(Json.Str(b, "locked"), System.Globalization.CultureInfo.InvariantCulture)))
            .Where(b => b.Amount > 0).ToList();
        // One public request fetches every symbol's price into a lookup keyed by pair name.
        using var t = JsonDocument.Parse(await http.GetStringAsync(FinanceAssets.At(BinanceApi + "/api/v3/ticker/price")));
        var price = t.RootElement.EnumerateArray().ToDictionary(x => Json.Str(x, "symbol"),
            x => decimal.Parse(Json.Str(x, "price"), System.Globalization.CultureInfo.InvariantCulture));
        // Each asset is valued in USDT to two decimals, largest first.
        var rows = balances.Select(b => new { asset = b.Asset, amount = b.Amount,
            usdt = Math.Round(b.Amount * ValueIn(price, b.Asset), 2) }).OrderByDescending(x => x.usdt).ToList();
        // The total covers all assets, even though only the top 12 are returned for display.
        lastPortfolioUsd = rows.Sum(x => x.usdt);
        return new { total = lastPortfolioUsd, assets = rows.Take(12), at = Time.Now };
    }

    // Ana sayfa halkası için — yalnız toplam rakamı, bağlı değilse ya da anahtar artık çözülmüyorsa null.
    public static async Task<decimal?> PortfolioUsdAsync()
    {
        // Runs the full fetch, which refreshes lastPortfolioUsd, then returns that stored total.
        if (await PortfolioAsync() == null) return null;
        return lastPortfolioUsd;
    }
}
