/*
 * Runs batch file conversions, resizes and PDF compressions and reports them on the dock, and
 * reads chat text for money talk, either answering from Finance sums or recording a new entry. It
 * also turns finance reminders and price alerts into notes, and offers statement import and
 * receipt OCR behind the Premium check. Finally it drives the game overlay: a WinForms clock calls
 * OverlayTick, which samples the foreground process's FPS, keeps per-process sessions in
 * fpsSessions, and shows rows in one reused OverlayWindow. The overlay fields
 * (overlayPreviewUntil, overlayVals, overlayValsAt, fpsActivePid) and the alertTick counter are
 * shared between calls, and OverlaySetup hooks the clock's Tick before anything starts it.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Net.Mail;
using System.Net.Sockets;
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Velopack;
using SearchOption = System.IO.SearchOption;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace Welvavel;

internal sealed partial class WelvavelContext : ApplicationContext
{
    /// <summary>
    /// Processes the files one by one, builds each output path from the mode, and ends with a
    /// single dock card, or with a toast if every file failed.
    /// </summary>
    internal async Task FilesBatchAsync(List<string> files, string mode, string to, JsonElement opts)
    {
        // Called before the loop, so if it throws, no file is touched and no toast is shown.
        ConvPremium();
        int ok = 0;
        string? last = null;
        var errors = new List<string>();
        // Each file stands alone: an exception is caught per file, recorded as "name: message",
        // and the loop moves on to the next file.
        for (int i = 0; i < files.Count; i++)
        {
            string f = files[i];
            // The "i/n" progress toast is shown only for batches of more than one file.
            if (files.Count > 1) Dock.Push("toast", new { text = $"{(mode == "resize" ? L.T("Boyutlandırılıyor", "Resizing") : mode == "compress" ? L.T("Küçültülüyor", "Compressing") : L.T("Dönüştürülüyor", "Converting"))} {i + 1}/{files.Count}…" });
            try
            {
                string dir = Path.GetDirectoryName(f)!, baseName = Path.GetFileNameWithoutExtension(f);
                string src = ConvNorm(ConvExt(f));
                string dst;
                if (mode == "resize")
                {
                    string preset = Json.Str(opts, "preset");
                    int pw = 0, ph = 0;
                    // If the image can't be opened, pw and ph stay 0 and ResizeLabel falls back to
                    // the preset or typed numbers. "keep" counts as on when the option is absent.
                    try { using var img = Image.FromFile(f); (pw, ph) = ResizeTo(img.Width, img.Height, preset, (int)Json.Dbl(opts, "w"), (int)Json.Dbl(opts, "h"), !Json.Has(opts, "keep") || Json.Bool(opts, "keep")); } catch { }
                    // The source extension is kept, except that a normalized "jpeg" is written
                    // with the shorter "jpg" extension.
                    dst = CrossClip.Unique(Path.Combine(dir, $"{baseName} ({ResizeLabel(preset, (int)Json.Dbl(opts, "w"), (int)Json.Dbl(opts, "h"), (pw, ph))}).{(src == "jpeg" ? "jpg" : src)}"));
                }
                else if (mode == "compress")
                {
                    dst = CrossClip.Unique(Path.Combine(dir, baseName + " " + L.T("küçük", "compressed") + ".pdf"));
                }
                else
                {
                    dst = CrossClip.Unique(Path.Combine(dir, baseName + "." + to));
                }
                // ok and last move only after ConvertAsync returns, so a failed file never becomes
                // the card's action target.
                await ConvertAsync(f, mode, to, dst, opts);
                ok++; last = dst;
            }
            catch (Exception ex) { errors.Add(Path.GetFileName(f) + ": " + ex.Message); }
        }
        // The plural title is the default; the singular form is used only when exactly one file
        // was given and it succeeded.
        string title = mode == "resize" ? L.T("Resimler boyutlandırıldı", "Images resized") : mode == "compress" ? L.T("PDF'ler küçültüldü", "PDFs compressed") : L.T("Dosyalar dönüştürüldü", "Files converted");
        if (files.Count == 1 && ok == 1) title = mode == "resize" ? L.T("Resim boyutlandırıldı", "Image resized") : mode == "compress" ? L.T("PDF küçültüldü", "PDF compressed") : L.T("Dosya dönüştürüldü", "File converted");
        // One file gives its output name; more give "ok/total". With errors the first is appended,
        // e.g. "3/5 · a.pdf: message (+1)" when two failed.
        string detail = files.Count == 1 && last != null ? Path.GetFileName(last) : $"{ok}/{files.Count}";
        if (errors.Count > 0) detail += " · " + errors[0] + (errors.Count > 1 ? $" (+{errors.Count - 1})" : "");
        // With no success, only a toast is shown, carrying the first error. FilesDone is skipped,
        // so nothing is logged or carded.
        if (ok == 0) { Dock.Push("toast", new { text = errors.FirstOrDefault() ?? L.T("Dosya çevrilemedi.", "The file couldn't be converted.") }); return; }
        FilesDone(title, detail, last);
    }

    // The batch is done: a card on the dock; its action opens the last file written.
    private void FilesDone(string title, string detail, string? last)
    {
        Log.Write("dönüştür", $"{title}: {detail}");
        Dock.Push("notify", new Note { Source = L.N("Dönüştürücü", "Converter"), Kind = "files", Title = title, Body = detail, ActionId = last });
    }

    /// <summary>
    /// The size a resize gives. A preset fits the picture inside its box and never enlarges it;
    /// a typed size with keep fits inside w×h (a 0 side follows the other), without keep it is
    /// exactly w×h (a 0 side stays as it was). For example 4000×3000 with "medium" gives 1024×768.
    /// </summary>
    private static (int W, int H) ResizeTo(int w, int h, string preset, int ow, int oh, bool keep)
    {
        // A picture that reports a zero or negative side is returned as-is, raised to at least 1,
        // without scaling.
        if (w <= 0 || h <= 0) return (Math.Max(1, w), Math.Max(1, h));
        double k;
        // With a preset, k is the smaller of the two box ratios, capped at 1. A 4000×3000 picture
        // in an 800×600 box gives k = 0.2, so 800×600.
        if (ResizePresets.TryGetValue(preset ?? "", out var p))
            k = Math.Min(1.0, Math.Min((double)p.Item1 / w, (double)p.Item2 / h));
        else if (ow <= 0 && oh <= 0)
            k = 1;
        else if (!keep)
            return (Math.Clamp(ow > 0 ? ow : w, 1, 16384), Math.Clamp(oh > 0 ? oh : h, 1, 16384));
        else
            k = ow <= 0 ? (double)oh / h : oh <= 0 ? (double)ow / w : Math.Min((double)ow / w, (double)oh / h);
        // The result is rounded and clamped to 1..16384. Typed 1000×0 with keep on 4000×3000 gives
        // k = 0.25, so 1000×750; the same without keep gives 1000×3000.
        return (Math.Clamp((int)Math.Round(w * k), 1, 16384), Math.Clamp((int)Math.Round(h * k), 1, 16384));
    }

    // The part of a resized file's name in brackets: the preset's name and the size it got,
    // e.g. "Medium 1024×768" or "800×600".
    private static string ResizeLabel(string preset, int ow, int oh, (int W, int H) got)
    {
        // The label is the preset's localized name plus either the real size or the typed size.
        var parts = new List<string>();
        if (ResizePresets.TryGetValue(preset ?? "", out var p)) parts.Add(L.T(p.Item3, p.Item4));
        // got is (0,0) when the image couldn't be read. The typed numbers are then used instead,
        // with "?" for a missing side, e.g. "800×?".
        if (got.W > 0 && got.H > 0) parts.Add($"{got.W}×{got.H}");
        else if (ow > 0 || oh > 0) parts.Add($"{(ow > 0 ? ow.ToString() : "?")}×{(oh > 0 ? oh.ToString() : "?")}");
        // With neither a preset nor any size, the generic word is used.
        return parts.Count > 0 ? string.Join(" ", parts) : L.T("boyutlandırılmış", "resized");
    }

    /// <summary>
    /// The template's "{n}" is a literal placeholder, replaced with n formatted in the UI culture.
    /// </summary>
    private static string Count(int n) => n == 1 ? L.T("1 öğe", "1 item") : L.T("{n} öğe", "{n} items").Replace("{n}", n.ToString(L.Culture));
    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches GB. One decimal is shown only
    /// for values under 10 above bytes: 1536 gives "1.5 KB", 15360 gives "15 KB", and 500 gives
    /// "500 B".
    /// </summary>
    private static string SizeText(long n)
    {
        string[] u = ["B", "KB", "MB", "GB"]; double d = n; int i = 0;
        while (d >= 1024 && i < u.Length - 1) { d /= 1024; i++; }
        return d.ToString(d < 10 && i > 0 ? "0.#" : "0", L.Culture) + " " + u[i];
    }

    /// <summary>Chat asked something that's about money. Questions are
    /// intercepted before entries so "50 tl harcadım dün kahve için" records,
    /// while "ne kadar harcadım" answers.</summary>
    private LocalReply? TryFinance(string raw)
    {
        // Lowercases with the Turkish finance culture unless the UI is English, so Turkish dotted
        // and dotless i letters stay correct.
        string t = raw.Trim().ToLower(L.En ? CultureInfo.InvariantCulture : TrFin);
        // Strips any run of leading "hey " or "welvavel," addresses and trailing periods or
        // exclamation marks.
        t = Regex.Replace(t, @"^(hey |welvavel[, ]+)+", "").Trim().TrimEnd('.', '!');
        // Empty text, or text over 120 characters, is not treated as money talk.
        if (t.Length == 0 || t.Length > 120) return null;
        return FinanceQuestion(t) ?? FinanceEntry(t);
    }

    private LocalReply? FinanceQuestion(string t)
    {
        // The patterns are tried in this order and the first match wins, so "how much did i spend
        // last month" becomes "last" before the "spent" pattern can take it.
        string? q =
            Regex.IsMatch(t, @"ge[çc]en ay.*(ne kadar|ka[çc]).*harca|last month.*spen[dt]|spen[dt] last month") ? "last" :
            Regex.IsMatch(t, @"en [çc]ok (neye|nereye|ne i[çc]in|hangi).*(harca|para)|spen[dt] (the )?most on|top (spending )?categor") ? "top" :
            Regex.IsMatch(t, @"(bu ay|bu ayki).*(ne kadar|ka[çc]).*(harca|gitti|para)|(ne kadar|ka[çc] (lira|para|tl)?) harcad[ıi]m|how much (did|have) i spen[dt]|this month'?s spending") ? "spent" :
            Regex.IsMatch(t, @"(ne kadar|ka[çc] (lira|para|tl)?)\s*(param )?kald[ıi]|kalan param|how much (money )?(do i have )?left|money left") ? "left" :
            Regex.IsMatch(t, @"^b[üu]t[çc]e(m|ler|lerim)?\s*(nas[ıi]l|ne durumda|durumu?|ne alemde)|^b[üu]t[çc]e durumu|how (are|is) my budgets?|budget status") ? "budget" :
            Regex.IsMatch(t, @"(yakla[şs]an|gelecek|yakla[sş]an) [öo]deme|yar[ıi]n [öo]deme\w* var m[ıi]|upcoming (payments|bills)|(payments|bills) (due )?(tomorrow|this week)") ? "upcoming" : null;
        if (q == null) return null;
        // Every answer except "last" uses the current month's "yyyy-MM" sums.
        string month = DateTime.Today.ToString("yyyy-MM");
        var (inc, outg, cats) = Finance.Sums(month);
        // "top" gives the largest category's share of all spending: 300 of 1200 is 25%. "budget"
        // shows each budget's spent amount over its limit, using 0 for categories with no
        // spending. The default case ("upcoming") lists only outgoing entries due in the next 7
        // days, named by their note or, failing that, by their category.
        string reply = q switch
        {
            "spent" when inc <= 0 => L.T($"Bu ay {Finance.Fmt(outg)} harcadın.", $"This month you've spent {Finance.Fmt(outg)}."),
            "spent" => L.T($"Bu ay {Finance.Fmt(outg)} harcadın; gelirin {Finance.Fmt(inc)}, kalan {Finance.Fmt(inc - outg)}.", $"This month you've spent {Finance.Fmt(outg)}; income {Finance.Fmt(inc)}, left {Finance.Fmt(inc - outg)}."),
            "left" => L.T($"Bu ay {Finance.Fmt(inc - outg)} kaldı (gelir {Finance.Fmt(inc)}, gider {Finance.Fmt(outg)}).", $"You have {Finance.Fmt(inc - outg)} left this month (income {Finance.Fmt(inc)}, spending {Finance.Fmt(outg)})."),
            "last" => ((Func<string>)(() => { var m = DateTime.Today.AddMonths(-1); var (li, lo, _) = Finance.Sums(m.ToString("yyyy-MM")); return L.T($"Geçen ay {Finance.Fmt(lo)} harcadın; gelirin {Finance.Fmt(li)} idi.", $"Last month you spent {Finance.Fmt(lo)}; your income was {Finance.Fmt(li)}."); }))(),
            "top" when cats.Count == 0 => L.T("Bu ay henüz gider kaydı yok.", "No expenses recorded this month yet."),
            "top" => ((Func<string>)(() => { var m = cats.MaxBy(c => c.Value); int pct = (int)Math.Round(m.Value / outg * 100m); return L.T($"Bu ay en çok {Finance.CatName(m.Key)} için harcadın: {Finance.Fmt(m.Value)} (harcamalarının %{pct}'i).", $"This month you spent the most on {Finance.CatName(m.Key)}: {Finance.Fmt(m.Value)} ({pct}% of your spending)."); }))(),
            "budget" => ((Func<string>)(() => { var b = Finance.Data.Budgets; if (b.Count == 0) return L.T("Henüz bütçe belirlemedin; Finans → Bütçe'den ekleyebilirsin.", "You haven't set any budgets yet; you can add them in Finance → Budget."); return L.T("Bu ayki bütçeler: ", "Budgets this month: ") + string.Join("; ", b.Select(b => $"{Finance.CatName(b.Key)} {Finance.Fmt(cats.GetValueOrDefault(b.Key))} / {Finance.Fmt(b.Value)}")) + "."; }))(),
            _ => ((Func<string>)(() => { var up = Finance.Upcoming(7).Where(u => u.Item1.Type == "out").ToList(); if (up.Count == 0) return L.T("Önümüzdeki 7 günde düzenli ödeme yok.", "No regular payments in the next 7 days."); return L.T("Yaklaşan ödemeler: ", "Upcoming payments: ") + string.Join(", ", up.Select(u => $"{(u.Item1.Note.Length > 0 ? u.Item1.Note : Finance.CatName(u.Item1.Cat))} {u.Item2.ToString("d MMM", L.Culture)}: {Finance.Fmt(u.Item1.Amount)}")) + "."; }))()
        };
        Log.Write("finans", "sohbetten soru: " + q);
        return new(reply, []);
    }

    private LocalReply? FinanceEntry(string t)
    {
        // Text that looks like a timer, a reminder, arithmetic, a conversion, a question or a
        // "left" query is handed back, so other handlers can take it.
        if (Regex.IsMatch(t, @"dakika|saniye|\bdk\b|\bsn\b|saat (sonra|i[çc]inde)|hat[ıi]rlat|zamanlay|alarm|\bka[çc]\b|ne kadar|nedir|\?|[çc]evir|hesapla|minute|second|remind|timer|how much|convert|\bplus\b|\bminus\b|\bart[ıi]\b|\beksi\b|[çc]arp[ıi]|\bb[öo]l[üu]\b|\btimes\b|kald[ıi]|kalan|\bleft\b")) return null;
        // Currency words must stand alone, checked by lookarounds, while currency symbols match
        // anywhere.
        bool cur = Regex.IsMatch(t, @"(?<![\w])(tl|try|lira|₺|usd|dolar|€|eur|euro|avro|£|gbp|sterlin|bucks?)(?![\w])|[$€£₺]");
        bool income = Regex.IsMatch(t, @"maa[şs]\w*\s*(yatt|geldi|ald)|yatt[ıi]|kazand[ıi]m|tahsil|ek gelir|gelir (geldi|girdi|ekle)|har[çc]l[ıi]k (geldi|ald)|para (geldi|yatt)|got paid|earned|received|salary|income|paid me");
        bool expense = Regex.IsMatch(t, @"harcad|[öo]dedim|[öo]deme yapt|verdim|gitti|spent|paid|cost|expense");
        // At least one signal is required: a currency, an income phrase or an expense phrase.
        if (!(cur || income || expense)) return null;
        // The amount after a currency is tried first, and it carries no multiplier. AmountRx is
        // the fallback and may add a "bin", "k", "milyon" or "m" multiplier.
        var am = PreCurRx.Match(t);
        string raw; string? mult = null;
        if (am.Success) raw = am.Groups["n"].Value;
        else { am = AmountRx.Match(t); if (!am.Success) return null; raw = am.Groups["n"].Value; mult = am.Groups["mult"].Value; }
        decimal amount = ParseMoney(raw, mult) ?? 0;
        // An unparsable amount becomes 0 and is rejected along with anything above one billion.
        if (amount is <= 0 or > 1_000_000_000) return null;
        // Income is chosen only when no spending verb also appears. "maaş yattı" is income, but a
        // sentence that also says "ödedim" is an expense.
        string kind = income && !Regex.IsMatch(t, @"harcad|[öo]dedim|verdim|spent|paid for|bought") ? "in" : "out";
        // The matched amount is cut out, then currency, verbs, date words, fillers and symbols are
        // blanked and the spaces collapsed. What remains becomes the note.
        var stripped = Regex.Replace(Regex.Replace(t.Remove(am.Index, am.Length), @"(?<![\w])(tl|try|lira|usd|dolar|eur|euro|avro|gbp|sterlin|bucks?|harcad\w*|[öo]ded\w*|[öo]deme yapt\w*|verdim|gitti|ald[ıi]m|sat[ıi]n|yatt[ıi]|geldi|girdi|kazand[ıi]m|tahsil\w*|ettim|oldu|bug[üu]n|d[üu]n|i[çc]in|için|bir|tane|spent|paid|bought|got|earned|received|on|for|at|the|a|an|i|my|today|yesterday)(?![\w])|[$€£₺,]", " "), @"\s+", " ").Trim();
        string cat = Finance.GuessCategory(t, kind);
        string note = NoteFrom(stripped, cat);
        // "dün" or "yesterday" dates the entry one day back; anything else is today.
        var date = Regex.IsMatch(t, @"\bd[üu]n\b|yesterday") ? DateTime.Today.AddDays(-1) : DateTime.Today;
        Finance.Add(kind, amount, cat, note, date.ToString("yyyy-MM-dd"), AccountFrom(t));
        Log.Write("finans", "sohbetten kayıt: " + kind + " " + cat);
        // The dock is told the data changed, then budget alerts raised by the new entry are
        // delivered.
        Dock.Push("finChanged", new { });
        DeliverFinanceAlerts();
        string reply = kind == "in" ? L.T($"{Finance.Fmt(amount)}, {Finance.CatName(cat)} geliri olarak kaydedildi.", $"Saved {Finance.Fmt(amount)} as income: {Finance.CatName(cat)}.")
            : L.T($"{Finance.Fmt(amount)}, {Finance.CatName(cat)} gideri olarak kaydedildi.", $"Saved {Finance.Fmt(amount)} as an expense: {Finance.CatName(cat)}.");
        // The budget line is added only for expenses in a category that has a budget. Its total is
        // read after Finance.Add has run.
        if (kind == "out" && Finance.Data.Budgets.TryGetValue(cat, out decimal lim))
        {
            decimal spent = Finance.Sums(DateTime.Today.ToString("yyyy-MM")).Spent.GetValueOrDefault(cat);
            reply += " " + L.T($"{Finance.CatName(cat)} bütçesi: {Finance.Fmt(spent)} / {Finance.Fmt(lim)}.", $"{Finance.CatName(cat)} budget: {Finance.Fmt(spent)} / {Finance.Fmt(lim)}.");
        }
        return new(reply, []);
    }

    private static string AccountFrom(string t)
    {
        var accs = Finance.Data.Accounts;
        if (accs.Count == 0) return null!;
        // The first account whose name, lowercased with the Turkish culture, appears in the text
        // wins. One-letter names are skipped, so they can't match by accident.
        var hit = accs.FirstOrDefault(a => a.Name.Length > 1 && t.Contains(a.Name.ToLower(TrFin)));
        if (hit != null) return hit.Id;
        // Without a name match, the words card, cash or bank choose the first account of that
        // kind; otherwise the first account is used.
        string? kind = Regex.IsMatch(t, @"kredi kart|\bkart|card") ? "card" : Regex.IsMatch(t, @"nakit|cash") ? "cash" : Regex.IsMatch(t, @"banka|havale|eft|bank") ? "bank" : null;
        return (kind != null ? accs.FirstOrDefault(a => a.Kind == kind) : null)?.Id ?? accs[0].Id;
    }

    private static decimal? ParseMoney(string s, string? mult)
    {
        // When both separators appear, the one further right is the decimal mark. "1.234,56" drops
        // the dots and turns the comma into a point, giving 1234.56.
        s = s.Replace(" ", "");
        int dC = s.LastIndexOf(','), dD = s.LastIndexOf('.');
        if (dC >= 0 && dD >= 0)
        {
            char dec = dC > dD ? ',' : '.';
            s = s.Replace(dec == ',' ? "." : ",", "").Replace(',', '.');
        }
        else if (dC >= 0 || dD >= 0)
        {
            // With one kind of separator, a last group of exactly three digits, or more than two
            // groups, means thousands: "1.500" gives 1500 and "1.2.3" gives 123. Otherwise it is a
            // decimal point: "1,5" gives 1.5.
            char sep = dC >= 0 ? ',' : '.';
            var parts = s.Split(sep);
            s = parts.Length > 2 || parts[^1].Length == 3 ? string.Concat(parts) : string.Join('.', parts);
        }
        if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v)) return null;
        // "2,5" with "bin" gives 2.5 × 1000 = 2500.
        return mult switch { "bin" or "k" => v * 1000m, "milyon" or "m" => v * 1_000_000m, _ => v };
    }

    /// <summary>Words left over after removing amount/currency/command describe
    /// the entry ("kira ödedim" -> kira, "harcadım yemek" -> yemek). Filler
    /// words carry no meaning and stay out.</summary>
    private static string NoteFrom(string rest, string cat)
    {
        // Words longer than 4 characters lose one trailing case suffix (with its apostrophe, if
        // any), so "kiraya" becomes "kira". One-letter words are then dropped.
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Length > 4 ? Regex.Replace(w, @"'?(ya|ye|ta|te|da|de|dan|den|tan|ten|nın|nin|nun|nün|ın|in|un|ün|a|e|ı|i|u|ü)$", "") : w)
            .Where(w => w.Length > 1).ToList();
        string note = string.Join(' ', words);
        // A note that only repeats the category's key or display name adds nothing, so it is
        // emptied.
        if (note.Length == 0 || string.Equals(note, cat, StringComparison.OrdinalIgnoreCase) || string.Equals(note, Finance.CatName(cat), StringComparison.OrdinalIgnoreCase)) return "";
        if (note.Length > 60) note = note[..60];
        // Capped at 60 characters, then the first letter is capitalized with the Turkish culture.
        return char.ToUpper(note[0], TrFin) + note[1..];
    }

    private void DeliverFinanceAlerts()
    {
        // Each alert that Finance.Alerts yields becomes its own finance note in the hub.
        foreach (var a in Finance.Alerts())
            hub.Deliver(new Note { Source = L.N("Finans", "Finance"), Kind = "finance", Title = a.Title, Body = a.Body });
    }

    private void CheckFinanceReminders()
    {
        if (DateTime.Now.Hour < 9) return;                   // don't nag in the middle of the night
        // The payment reminder and the card-due reminder are checked separately, so both can
        // arrive in the same call.
        var rem = Finance.DueTomorrow();
        if (rem != null) hub.Deliver(new Note { Source = L.N("Finans", "Finance"), Kind = "finance", Title = rem.Title, Body = rem.Body });
        var card = Finance.CardDueTomorrow();
        if (card != null) hub.Deliver(new Note { Source = L.N("Finans", "Finance"), Kind = "finance", Title = card.Title, Body = card.Body });
    }

    /// <summary>
    /// Armed price alerts are checked every fifth minute of the morning clock (the first tick
    /// included); each one that reached its target becomes a note and stays disarmed until re-armed.
    /// </summary>
    private void CheckPriceAlerts()
    {
        // alertTick grows on every call, even when no alert is armed. Because of the
        // post-increment, the call that sees 0 checks, and then every fifth one after it. Nothing
        // runs unless an alert still has Hit == 0.
        if (alertTick++ % 5 != 0 || !Finance.Data.Alerts.Any(a => a.Hit == 0)) return;
        // The price lookups run on a pool thread, so the clock doesn't wait. Failures are only
        // logged.
        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var (a, now) in await FinanceAssets.CheckAlertsAsync())
                {
                    string name = FinanceAssets.AlertName(a), price = FinanceAssets.Money(now, a.Cur), target = FinanceAssets.Money(a.Target, a.Cur);
                    Log.Write("finans", $"fiyat alarmı: {a.Kind}:{a.Code} {a.Dir} {a.Target} {a.Cur}, şu an {now}");
                    // Notes are posted back to the UI thread before the hub delivers them.
                    Ui.Post(() => hub.Deliver(new Note
                    {
                        Source = L.N("Finans", "Finance"), Kind = "priceAlert", ActionId = a.Id,
                        Title = a.Dir == "above" ? L.N($"{name} hedefinin üstünde", $"{name} is above your target") : L.N($"{name} hedefinin altında", $"{name} is below your target"),
                        Body = L.N($"Şu an {price} (hedef {target}).", $"It's {price} right now (target {target})."),
                    }));
                }
            }
            catch (Exception ex) { Log.Write("finans", "fiyat alarmları denetlenemedi: " + ex.Message); }
        });
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so each premium-gated caller throws it
    /// itself.
    /// </summary>
    private static Exception FinancePremiumOnly() => new InvalidOperationException(L.T("Ekstre aktarma, fiş okuma ve varlık takibi Welvavel Premium'a özel.", "Statement import, receipt reading and asset tracking are part of Welvavel Premium."));

    /// <summary>Let the user pick a bank statement and parse it.</summary>
    private object? FinanceImportPick()
    {
        if (!Premium.Active) throw FinancePremiumOnly();
        using var dlg = new OpenFileDialog { Title = L.T("Banka ekstresi seç", "Choose a bank statement"), Filter = L.T("Ekstre (CSV, Excel)", "Statement (CSV, Excel)") + "|*.csv;*.txt;*.xlsx;*.xls" };
        // A cancelled dialog returns null, and nothing is parsed or logged.
        if (ShowModal(dlg) != DialogResult.OK) return null;
        var rows = FinanceImport.Parse(dlg.FileName);
        Log.Write("finans", $"ekstre okundu: {rows.Count} satır");
        // The file name goes back with the parsed rows; nothing is saved here.
        return new { name = Path.GetFileName(dlg.FileName), rows };
    }

    /// <summary>Photo of a receipt: from a file or by dragging a snipping-tool
    /// style rectangle over the screen, then OCR -> amount and date. Nothing is
    /// saved here; the parsed result goes back to the caller.</summary>
    private async Task<object?> ReceiptAsync(string source)
    {
        if (!Premium.Active) throw FinancePremiumOnly();
        Bitmap? bmp;
        if (source == "screen")
        {
            // The screen under the mouse pointer is captured, and the user picks a region on it.
            var screen = Screen.FromPoint(Cursor.Position);
            using var shot = await GrabScreenAsync(screen);
            var region = await RegionPicker.PickAsync(screen.Bounds, shot);
            // A cancelled or tiny pick (3 px or less on a side) returns null.
            if (region is not { Width: > 3, Height: > 3 }) return null;
            // The region is cloned because the full screenshot is disposed at the end of this
            // block.
            bmp = shot.Clone(region.Value, PixelFormat.Format32bppArgb);
        }
        else
        {
            using var dlg = new OpenFileDialog { Title = L.T("Fişin fotoğrafını seç", "Choose a photo of the receipt"), Filter = L.T("Resim", "Image") + "|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff" };
            if (ShowModal(dlg) != DialogResult.OK) return null;
            bmp = new Bitmap(dlg.FileName);
            // Only file photos are turned upright; screen grabs are already upright.
            Upright(bmp);
        }
        // The bitmap from either branch is disposed here, after OCR.
        using (bmp)
        {
            string text = await RecognizeTextAsync(bmp);
            // OCR that finds no text throws with a readable message rather than returning an empty
            // result.
            if (text.Length == 0) throw new Exception(L.T("Fişte okunabilir yazı bulamadım.", "I couldn't find readable text on the receipt."));
            var r = FinanceImport.ParseReceipt(text);
            Log.Write("finans", "fiş okundu: tutar " + (r.Amount != null ? "bulundu" : "yok") + ", tarih " + (r.Date != null ? "bulundu" : "yok"));
            return r;
        }
    }

    /// <summary>Pictures straight from a phone are often stored sideways with
    /// the rotation written in the EXIF tag; OCR reads them as garbage unless
    /// that's undone first.</summary>
    private static void Upright(Bitmap bmp)
    {
        // 0x0112 is the EXIF Orientation tag; without it the picture is left as-is.
        if (!bmp.PropertyIdList.Contains(0x0112)) return;
        int o = bmp.GetPropertyItem(0x0112)?.Value is { Length: > 0 } v ? v[0] : 1;
        // Only the plain rotations (3, 6, 8) are undone; every other value leaves the bitmap
        // unchanged.
        var flip = o switch { 3 => RotateFlipType.Rotate180FlipNone, 6 => RotateFlipType.Rotate90FlipNone, 8 => RotateFlipType.Rotate270FlipNone, _ => RotateFlipType.RotateNoneFlipNone };
        if (flip != RotateFlipType.RotateNoneFlipNone) bmp.RotateFlip(flip);
    }

    private void OverlaySetup()
    {
        // The Tick handler is attached only once; attaching it on every call would run OverlayTick
        // several times per tick.
        if (!overlayHooked)
        {
            overlayHooked = true;
            overlayClock.Tick += (_, _) => OverlayTick();
        }
        // The overlay runs while the setting is on, or while a preview is still running.
        bool on = SettingsStore.Current.GameOverlay || Time.NowMs < overlayPreviewUntil;
        if (on && !overlayClock.Enabled) overlayClock.Start();
        if (!on)
        {
            // The overlay window is only hidden, not closed, so switching
            // back on reuses it.
            overlayClock.Stop();
            overlayWin?.Hide();
            // The FPS helper is released only when no benchmark is using it.
            if (!BenchActive) FpsHelper.Ensure(false);
        }
    }

    /// <summary>
    /// One overlay frame (every 250 ms): the foreground process's FPS, its session min/max and
    /// 1% low, the frame time, and the chosen system readings (read at most once a second).
    /// Outside games the overlay hides unless OverlayOnlyGames is off or a preview runs.
    /// </summary>
    private void OverlayTick()
    {
        var s = SettingsStore.Current;
        bool preview = Time.NowMs < overlayPreviewUntil;
        // The preview ran out with the setting off: OverlaySetup stops the clock and hides.
        if (!s.GameOverlay && !preview) { OverlaySetup(); return; }
        int pid = (int)Native.ForegroundPid();
        // The foreground pid counts as a game only when it is nonzero, not Welvavel's own process,
        // and GameInFront agrees.
        bool game = pid != 0 && pid != Environment.ProcessId && GameInFront();
        if (s.OverlayOnlyGames && !game && !preview) { overlayWin?.Hide(); return; }
        // The FPS helper is kept running only while the sensor helper can't supply FPS.
        FpsHelper.Ensure(!SensorHelper.FpsCapable);
        // The sensor helper's sample is preferred and FpsHelper's is the fallback. An FPS of 0 or
        // less falls back to RTSS.
        var sample = pid == 0 ? null : SensorHelper.Fps(pid) ?? FpsHelper.Sample(pid);
        double? fps = sample is { Fps: > 0 } ? sample.Fps : pid == 0 ? null : Sensors.RtssFps((uint)pid);
        var st = FpsStats(pid, fps, sample?.Hist, game);
        // System readings are refreshed at most once a second and reused by the ticks in between.
        // The CPU temperature is skipped while anti-cheat runs.
        if (Time.NowMs - overlayValsAt >= 1000)
        {
            overlayValsAt = Time.NowMs;
            // As in a benchmark, the CPU temperature is not read while anti-cheat runs.
            var want = Overlay.SysKeys(s.OverlayItems).Where(k => k != "cpuTemp" || !GameDetect.AntiCheatRunning).ToList();
            overlayVals = want.Count == 0 ? new() : SysMon.Read(want).Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value!);
        }
        var vals = new Overlay.Values { Fps = fps, Frames = sample?.Frames, Sys = overlayVals! };
        // Min, max and 1% low are shown only once the session has counted an FPS value (Max > 0).
        if (st.Max > 0) (vals.Min, vals.Max, vals.Low1) = (st.Min, st.Max, OnePercentLow(st));
        // The window is created on first use and then reused.
        overlayWin ??= new OverlayWindow();
        // The overlay sits on the screen of the window in front (the game's).
        var screen = Screen.FromHandle(Native.GetForegroundWindow()).Bounds;
        overlayWin.Show(Overlay.Rows(s.OverlayItems, vals), s.OverlayPos, s.OverlayLayout, s.OverlaySize, s.OverlayBg, screen);
    }

    /// <summary>The facts about who delivers what to the overlay, gathered in
    /// one place.</summary>
    private object OverlayState() => new
    {
        fps = FpsHelper.State,
        rtssRunning = Sensors.RtssRunning,
        statsGroup = FpsHelper.InGroup(),
        statsPending = FpsHelper.Pending(),
        sensorsFps = SensorHelper.FpsCapable,
        sensorsNeedUpdate = SensorHelper.Installed && (!SensorHelper.FpsCapable || SensorHelper.Outdated),
        cpuTempSource = SysMon.CpuTempSource,
        gpuTemp = SysMon.Read(["gpuTemp"])["gpuTemp"] != null,
    };

    /// <summary>
    /// Shows the overlay for 8 seconds, even with the setting off, and draws a frame at once
    /// instead of waiting for the clock.
    /// </summary>
    private void OverlayPreview()
    {
        overlayPreviewUntil = Time.NowMs + 8000;
        OverlaySetup();
        OverlayTick();
    }

    /// <summary>
    /// Any one of these checks counts: exclusive fullscreen D3D, a detected game, or running
    /// anti-cheat.
    /// </summary>
    private static bool GameInFront() => Native.D3DFullscreen || GameDetect.ForegroundIsGame() || GameDetect.AntiCheatRunning;

    /// <summary>Switch the on-screen stats off or on from the hotkey. Saved,
    /// so the choice survives a restart.</summary>
    public void ToggleOverlayHotkey()
    {
        bool on = !SettingsStore.Current.GameOverlay;
        SettingsStore.Update(s => s.GameOverlay = on);
        // Switching off also ends any preview; otherwise OverlaySetup would keep the clock running
        // until the preview ran out.
        if (!on) overlayPreviewUntil = 0;
        OverlaySetup();                         // starts or stops the clock
        if (on) OverlayTick();
        // Hotkeys are registered again, and the new settings are pushed to the dock.
        Dock.RegisterHotkeys();
        Dock.Push("settings", SettingsDto());
        Log.Write("oyun", "gösterge kısayolla " + (on ? "açıldı" : "kapandı"));
    }

    /// <summary>Start the on-screen numbers from zero: the next reading finds
    /// the pid unknown and starts a new session.</summary>
    public void ResetOverlayStats()
    {
        fpsSessions.Clear();
        fpsActivePid = 0;
        Log.Write("oyun", "gösterge değerleri sıfırlandı");
        // A running overlay redraws at once with the cleared numbers.
        if (overlayClock.Enabled) OverlayTick();
    }

    /// <summary>Min/Max and the frame-time histogram for whatever the overlay
    /// is drawing, kept apart per process.</summary>
    private FpsSession FpsStats(int pid, double? fps, int[]? hist, bool game)
    {
        if (!fpsSessions.TryGetValue(pid, out FpsSession? s))
        {
            // A new game clears every other session, so only one game's totals are kept.
            if (game) fpsSessions.Clear();      // one game per session; a stale one would leak its totals
            fpsSessions[pid] = s = new();
        }
        // Switching process clears the previous histogram snapshot and restarts the one-second
        // grace period before min and max are counted.
        if (fpsActivePid != pid) { fpsActivePid = pid; s.Last = null; s.ActiveSince = Time.NowMs; }
        if (fps is > 0 && Time.NowMs - s.ActiveSince >= 1000)   // alt-tab moments and pause-menu frames aren't a game's minimum
        { s.Min = Math.Min(s.Min, (double)fps); s.Max = Math.Max(s.Max, (double)fps); }

        if (hist != null)
        {
            if (s.Last != null)
            {
                // Histograms are cumulative, so only the growth since the last snapshot is added
                // per bucket. If the total shrinks, the new histogram is added whole.
                bool restart = hist.Sum(v => (long)v) < s.Last.Sum(v => (long)v);        // RTSS cleared the buffer
                for (int i = 0; i < hist.Length; i++) s.Hist[i] += restart ? hist[i] : Math.Max(0, hist[i] - s.Last[i]);
            }
            s.Last = hist;
        }

        // Every 10 s, sessions whose process has exited, or can no longer be looked up, are
        // dropped.
        if (Time.NowMs - fpsPrunedAt > 10000)
        {
            fpsPrunedAt = Time.NowMs;
            foreach (int p in fpsSessions.Keys.ToList()) { try { using var proc = Process.GetProcessById(p); if (proc.HasExited) fpsSessions.Remove(p); } catch { fpsSessions.Remove(p); } }
        }
        return s;
    }

    private static double? OnePercentLow(FpsSession s)
    {
        long n = s.Hist.Sum();
        // Below 200 recorded frames there are too few samples for a 1% figure.
        if (n < 200) return null;
        long c = 0;
        // Buckets are walked from index 0 until they hold 1% of all frames. With 1000 frames the
        // threshold is 10; buckets of 4, 3 and 5 reach 12 at i = 2, so BucketFps(2) is returned.
        for (int i = 0; i < s.Hist.Length; i++) if ((c += s.Hist[i]) >= n / 100d) return FpsShared.BucketFps(i);
        return null;
    }

    /// <summary>
    /// A double is rounded and shown with "%"; anything else, including null, shows a dash.
    /// </summary>
    private static string Pct(object? v) => v is double d ? Math.Round(d) + "%" : "—";
}
