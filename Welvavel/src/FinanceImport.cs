/*
 * Turns a bank statement file (CSV, TXT or XLSX) into a list of transaction rows, and reads a
 * receipt's amount, date and merchant out of OCR text. Parse picks a reader by extension; each
 * reader yields a plain grid of string cells, and Rows finds the date, amount and description
 * columns from a header row, or from Guess when no header is recognised. ParseDate and ParseNumber
 * are shared by the column search, the row conversion and the receipt reader. Each row is compared
 * against Finance.Data.Items to set its duplicate flag.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Welvavel;

/// <summary>Banka ekstresi okuma — CSV (borç/alacak veya tek tutar sütunlu) ve XLSX; tarihi, tutarı, açıklamayı kendisi çıkarır.</summary>
static class FinanceImport
{
    /// <summary>
    /// Date is always yyyy-MM-dd and Amount is the absolute value rounded to two places; the sign
    /// is carried only by Type, "in" or "out". Dup is true when an existing item has the same date,
    /// amount and type.
    /// </summary>
    public sealed record Row(string Date, decimal Amount, string Type, string Note, string Cat, bool Dup);

    static readonly CultureInfo Tr = new("tr-TR");
    /// <summary>
    /// TryParseExact tries these in order, so an ambiguous "03/04/2024" is read day-first;
    /// "12/31/2023" fails both day-first slash formats and falls through to MM/dd/yyyy.
    /// </summary>
    static readonly string[] DateFormats = { "dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd",
                                             "dd-MM-yyyy", "dd.MM.yy", "dd/MM/yy", "yyyy/MM/dd", "MM/dd/yyyy" };

    public static List<Row> Parse(string path)
    {
        // The extension is lower-cased so ".CSV" and ".Xlsx" take the same branch; any other
        // extension throws before the file is read.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var table = ext switch {
            ".xlsx" => ReadXlsx(path),
            ".csv" or ".txt" => ReadCsv(path),
            ".xls" => throw new Exception(L.T("Eski Excel dosyası (.xls) okunamıyor; dosyayı Excel'de .xlsx ya da .csv olarak kaydedip tekrar dene.", "Old Excel files (.xls) can't be read; save the file as .xlsx or .csv in Excel and try again.")),
            _ => throw new Exception(L.T("Yalnızca CSV ve Excel (.xlsx) ekstreleri okunabiliyor.", "Only CSV and Excel (.xlsx) statements can be read.")),
        };
        var rows = Rows(table);
        // An empty result, from an empty file or from no usable columns, becomes an exception, so
        // callers never receive an empty list.
        if (rows.Count == 0) throw new Exception(L.T("Bu dosyada tarih ve tutar sütunu bulamadım.", "I couldn't find date and amount columns in this file."));
        return rows;
    }

    // ---------------- okuyucular ----------------

    static List<string[]> ReadCsv(string path)
    {
        var bytes = File.ReadAllBytes(path);
        string text;
        // The decoder is built to throw on invalid bytes, which is what triggers the code page
        // 1254 fallback; a lenient decoder would keep broken characters silently.
        try { text = new UTF8Encoding(false, true).GetString(bytes); }          // geçerli UTF-8 mi?
        catch (DecoderFallbackException) { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                                           text = Encoding.GetEncoding(1254).GetString(bytes); }   // değilse Türkçe DOS/Win-1254
        // A UTF-8 BOM survives GetString as U+FEFF and would otherwise stick to the first header
        // cell and stop it matching.
        text = text.TrimStart('\uFEFF');
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
        if (lines.Count == 0) return new();
        var sample = string.Join("\n", lines.Take(20));
        // The separator is whichever candidate occurs most often in the first 20 lines; MaxBy
        // keeps the first on a tie, so ';' wins when no candidate appears. For
        // "01.02.2024;Market;1.234,56" the counts are ';' 2 and ',' 1, giving ';'.
        char sep = new[] { ';', '\t', ',', '|' }.MaxBy(c => sample.Count(x => x == c));
        return lines.Select(l => SplitCsv(l, sep)).ToList();
    }

    /// <summary>
    /// Quotes toggle quoted mode and are not copied into the cell; inside quotes a doubled quote
    /// becomes one literal quote, and the separator is kept as text. Every cell is trimmed.
    /// </summary>
    static string[] SplitCsv(string line, char sep)
    {
        var cols = new List<string>(); var cur = new StringBuilder(); bool q = false;
        for (int i = 0; i < line.Length; i++) {
            char ch = line[i];
            if (ch == '"') {
                if (q && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; } else q = !q;
            } else if (ch == sep && !q) { cols.Add(cur.ToString().Trim()); cur.Clear(); }
            else cur.Append(ch);
        }
        cols.Add(cur.ToString().Trim());
        return cols.ToArray();
    }

    static List<string[]> ReadXlsx(string path)
    {
        // The workbook is read as a zip of XML parts, so only the shared strings, styles and one
        // worksheet are needed.
        using var zip = ZipFile.OpenRead(path);
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        var strings = new List<string>();
        var ssEntry = zip.GetEntry("xl/sharedStrings.xml");
        if (ssEntry != null) {
            using var s = ssEntry.Open();
            var doc = XDocument.Load(s);
            // A shared string with several formatted runs is stored as several t elements; joining
            // them gives the full cell text.
            strings = doc.Root!.Elements(ns + "si")
                         .Select(si => string.Concat(si.Descendants(ns + "t").Select(t => t.Value))).ToList();
        }

        // Tarih biçimli hücreler (aksi halde ham seri sayı, örn. 44927, görünür).
        var dateCells = new HashSet<int>();
        var styles = zip.GetEntry("xl/styles.xml");
        if (styles != null) {
            using var s = styles.Open();
            var doc = XDocument.Load(s);
            // The format code has bracketed sections and quoted literals removed before the d/y
            // test, so only real date tokens count.
            var dateFmts = doc.Root!.Element(ns + "numFmts")?.Elements(ns + "numFmt")
                .Where(f => Regex.IsMatch(Regex.Replace((string?)f.Attribute("formatCode") ?? "", @"\[[^\]]*\]|""[^""]*""", ""), "[dy]", RegexOptions.IgnoreCase))
                .Select(f => (int)f.Attribute("numFmtId")!).ToHashSet() ?? new HashSet<int>();
            int ix = 0;
            // A cell's s attribute is the position of its xf in cellXfs, which is why ix counts
            // elements instead of reading an id.
            foreach (var xf in doc.Root.Element(ns + "cellXfs")?.Elements(ns + "xf") ?? Enumerable.Empty<XElement>()) {
                var id = (int?)xf.Attribute("numFmtId") ?? 0;
                // Built-in number formats 14–22 are the standard date and time formats. Custom
                // formats count as dates if their code contains a d or y outside brackets and
                // quotes, so a colour tag or a currency code with either letter does not match.
                if (id is (>= 14 and <= 22) || dateFmts.Contains(id)) dateCells.Add(ix);
                ix++;
            }
        }

        // Sayfa dosyası: en kısa isimli sayfa (sheet1).
        var sheet = zip.Entries.Where(e => e.FullName.StartsWith("xl/worksheets/sheet") && e.FullName.EndsWith(".xml"))
                               .OrderBy(e => e.FullName.Length).ThenBy(e => e.FullName).FirstOrDefault()
                    ?? throw new Exception(L.T("Excel dosyasında sayfa bulunamadı.", "The Excel file has no sheet."));
        using var sh = sheet.Open();
        var rows = new List<string[]>();
        foreach (var rowEl in XDocument.Load(sh).Descendants(ns + "row")) {
            // Cells are keyed by column index, so empty cells that are missing from the XML still
            // leave their columns in place.
            var cells = new SortedDictionary<int, string>();
            foreach (var c in rowEl.Elements(ns + "c")) {
                int col = ColIndex((string?)c.Attribute("r") ?? "");
                var t = (string?)c.Attribute("t");
                // Inline strings have no v element, so their text comes from the t descendants.
                string v = c.Element(ns + "v")?.Value ?? string.Concat(c.Descendants(ns + "t").Select(x => x.Value));
                // Shared-string cells store an index into strings. A number in a date-styled cell
                // becomes an ISO date only when its serial lies strictly between 20000 and 80000;
                // other values keep their raw text.
                if (t == "s" && int.TryParse(v, out var si) && si < strings.Count) v = strings[si];
                else if ((t == null || t == "n") && c.Attribute("s") is { } st && dateCells.Contains((int)st)
                         && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                         && d > 20000 && d < 80000)
                    v = DateTime.FromOADate(d).ToString("yyyy-MM-dd");
                // A cell without a reference gets the current cell count as its key.
                cells[col < 0 ? cells.Count : col] = v.Trim();
            }
            if (cells.Count == 0) continue;
            // The array runs to the highest column used, and gaps become empty strings, so column
            // indexes match across rows.
            var arr = new string[cells.Keys.Max() + 1];
            for (int i = 0; i < arr.Length; i++) arr[i] = cells.GetValueOrDefault(i, "");
            rows.Add(arr);
        }
        return rows;
    }

    /// <summary>
    /// "AB12" keeps "AB", which gives (1×26+2)−1 = 27; a reference with no leading letters returns
    /// −1.
    /// </summary>
    static int ColIndex(string r)
    {
        var letters = new string(r.TakeWhile(char.IsLetter).ToArray());
        if (letters.Length == 0) return -1;
        return letters.Aggregate(0, (a, ch) => a * 26 + (char.ToUpperInvariant(ch) - 'A' + 1)) - 1;
    }

    // ---------------- satır tablosundan işlemler ----------------

    /// <summary>Sütunları başlıktan bul; yoksa içeriğe bakıp en iyi tahmini yap.</summary>
    static List<Row> Rows(List<string[]> t)
    {
        // −1 means the column was not found; start is the first data row.
        int date = -1, note = -1, amount = -1, debit = -1, credit = -1, bc = -1, start = 0;

        // 1) Başlık satırı ara
        for (int i = 0; i < Math.Min(30, t.Count) && date < 0; i++) {
            // Both lowerings are tried because Turkish casing turns "I" into "ı", so "ISLEM
            // TARIHI" only matches the patterns after invariant lowering, while "İŞLEM" needs the
            // Turkish culture.
            var h = t[i].Select(x => x.ToLower(Tr)).ToArray();
            var hi = t[i].Select(x => x.ToLowerInvariant()).ToArray();
            // Returns the first column whose text matches from its start, or −1.
            int Find(string rx) => Enumerable.Range(0, h.Length).FirstOrDefault(j => Regex.IsMatch(h[j], rx) || Regex.IsMatch(hi[j], rx), -1);
            int d = Find("^(i[şs]lem tarihi|tarih|date|transaction date|posting date|booking date|val[öo]r)");
            int am = Find("^(i[şs]lem tutar|tutar|amount|miktar|toplam|sum)");
            int db = Find("^(bor[çc]|debit|withdrawal|[çc][ıi]k[ıi][şs]|harcama)");
            int cr = Find("^(alacak|credit|deposit|giri[şs]|yat[ıi]r[ıi]lan)");
            // A row counts as the header only if it has a date column and at least one amount-like
            // column; setting date ends the search of the first 30 rows.
            if (d >= 0 && (am >= 0 || db >= 0 || cr >= 0)) {
                date = d; amount = am; debit = db; credit = cr; start = i + 1;
                note = Find("^(a[çc][ıi]klama|description|details?|i[şs]lem a[çc][ıi]klamas|i[şs]lem$|merchant|payee|memo|narrative|referans|i[şs]yeri)");
                // bc is an optional sign column holding markers such as B/A or DR/CR.
                bc = Find("^(b/a|i[şs]aret|cr/dr|dr/cr)$");
            }
        }

        // 2) Başlık yoksa içerikten tahmin: tarih (en çok eşleşen sütun), tutar, açıklama
        if (date < 0) (date, note, amount, start) = Guess(t);

        // Returning an empty list here makes Parse raise its "no columns" error.
        if (date < 0 || (amount < 0 && debit < 0 && credit < 0)) return new();
        // With no description column, the column with the longest average text over the first 50
        // data rows is used, excluding the date and amount columns.
        if (note < 0)
            note = Enumerable.Range(0, t.Skip(start).FirstOrDefault()?.Length ?? 0)
                   .Where(i => i != date && i != amount && i != debit && i != credit)
                   .OrderByDescending(i => t.Skip(start).Take(50).Average(r => i < r.Length ? r[i].Length : 0))
                   .FirstOrDefault(-1);

        // Matching uses exact date, rounded amount and type, the same key each new row builds.
        var existing = Finance.Data.Items.Select(i => (i.Date, i.Amount, i.Type)).ToHashSet();
        var list = new List<Row>();
        foreach (var r in t.Skip(start)) {
            // Rows without a parsable date, such as headers, totals and footers, are dropped.
            var d = ParseDate(Dom(date, r)); if (d == null) continue;
            decimal? amt = amount >= 0 ? ParseNumber(Dom(amount, r)) : null;
            // A zero or missing single amount falls back to the separate debit and credit columns.
            if (amt == null || amt == 0) {                       // borç/alacak ayrı sütunlu ekstreler
                if (debit >= 0 || credit >= 0) {
                    decimal? de = debit < 0 ? null : ParseNumber(Dom(debit, r));
                    decimal? cr = credit < 0 ? null : ParseNumber(Dom(credit, r));
                    // A non-zero debit wins and is made negative; otherwise a non-zero credit is
                    // made positive. Debit "150,00" with an empty credit gives −150.
                    amt = de is { } dv and not 0 ? -Math.Abs(dv) : cr is { } cv and not 0 ? Math.Abs(cv) : null;
                }
            }
            if (amt is not { } av || av == 0) continue;
            // A sign marker of B, D, DR or borç forces the amount negative, whatever sign the
            // number had.
            if (bc >= 0 && Regex.IsMatch(Dom(bc, r), @"^\s*(b|d|dr|bor[çc])\s*$", RegexOptions.IgnoreCase)) av = -Math.Abs(av);
            var note2 = Regex.Replace(Dom(note, r), @"\s+", " ").Trim();
            // Collapsed whitespace plus a 120-character cap keeps notes to a single line of
            // bounded length.
            if (note2.Length > 120) note2 = note2[..120];
            string type = av < 0 ? "out" : "in";
            decimal amtA = Math.Round(Math.Abs(av), 2);
            string nd = d.Value.ToString("yyyy-MM-dd");
            list.Add(new Row(nd, amtA, type, note2, Finance.GuessCategory(note2, type),
                             existing.Contains((nd, amtA, type))));
        }

        // Tek tutar sütunu varsa ve tüm tutarlar pozitifse (bazı bankalar giderleri işaretsiz yazar),
        // hepsi çıkış sayılır.
        if (list.Count > 0 && list.All(x => x.Type == "in") && amount >= 0)
            list = list.Select(x => x with { Type = "out", Cat = Finance.GuessCategory(x.Note, "out"),
                                     Dup = existing.Contains((x.Date, x.Amount, "out")) }).ToList();
        return list;
    }

    /// <summary>Başlık tanınmadı: en çok satırda tarih gibi duran sütun, sayı olan sütun
    /// (tutar), geri kalanlardan en uzun metinli (açıklama).</summary>
    static (int date, int note, int amount, int start) Guess(List<string[]> t)
    {
        // Up to 60 rows are sampled, header rows included, and data is taken from row 0 because no
        // header was found.
        var body = t.Take(60).ToList();
        int cols = body.Count == 0 ? 0 : body.Max(r => r.Length);
        // The share of sampled rows whose cell in column c passes the test; a short row counts as
        // a failure.
        double Score(int c, Func<string, bool> ok) =>
            (double)body.Count(r => c < r.Length && ok(r[c])) / Math.Max(1, body.Count);
        // The date column is the one where more than half the rows parse as dates, highest share
        // first; −1 if none.
        int date = Enumerable.Range(0, cols).Select(c => (c, Score(c, x => ParseDate(x) != null)))
                                 .Where(x => x.Item2 > 0.5).OrderByDescending(x => x.Item2).Select(x => x.c).FirstOrDefault(-1);
        // Values made only of four or more digits, such as years or reference numbers, are not
        // counted as amounts, while "1.234,56" is.
        int amount = Enumerable.Range(0, cols).Where(c => c != date)
                                   .Select(c => (c, Score(c, x => Regex.IsMatch(x, @"\d") && ParseNumber(x) != null && !Regex.IsMatch(x, @"^\d{4,}$"))))
                                   .Where(x => x.Item2 > 0.5).OrderByDescending(x => x.Item2).Select(x => x.c).FirstOrDefault(-1);
        int note = Enumerable.Range(0, cols).Where(c => c != date && c != amount)
                                 .OrderByDescending(c => body.Average(r => c < r.Length ? r[c].Length : 0)).FirstOrDefault(-1);
        return (date, note, amount, 0);
    }

    /// <summary>
    /// An unknown column (−1) or a short row reads as empty text, so callers need no bounds checks.
    /// </summary>
    static string Dom(int i, string[] r) => (i < 0 || i >= r.Length) ? "" : r[i];

    // ---------------- ayrıştırma ----------------

    public static DateTime? ParseDate(string s)
    {
        // Strings shorter than six characters are rejected before any matching.
        s = s.Trim(); if (s.Length < 6) return null;
        // Only the first date-like substring is parsed, so "01.02.2024 14:33" or text around a
        // date still works.
        var m = Regex.Match(s, @"\d{1,4}[./-]\d{1,2}[./-]\d{2,4}");
        if (!m.Success) return null;
        if (DateTime.TryParseExact(m.Value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            if (d.Year is > 1990 and < 2100) return d;  // makul yıl aralığı dışındakiler elenir
        return null;
    }

    /// <summary>Türk (1.234,56) ve İngiliz (1,234.56) biçimleri; parantez ve eksi işareti negatif.</summary>
    public static decimal? ParseNumber(string s)
    {
        // "1.234,56" and "1,234.56" both become 1234.56.
        s = s.Trim(); if (s.Length == 0) return null;
        // A leading or trailing minus, a Unicode minus sign or surrounding parentheses mark a
        // negative; "(45,00)" gives −45.
        bool neg = s.StartsWith('-') || s.StartsWith('−') || s.EndsWith('-') || (s.StartsWith('(') && s.EndsWith(')'));
        // Currency symbols, letters and spaces are removed, leaving only digits and separators.
        var core = Regex.Replace(s, @"[^\d.,]", "");
        if (core.Length == 0 || !Regex.IsMatch(core, @"\d")) return null;
        int lc = core.LastIndexOf(','), ld = core.LastIndexOf('.');
        if (lc >= 0 && ld >= 0) {
            // With both separators present the later one is the decimal point; the other is
            // removed as a thousands separator.
            char dec = lc > ld ? ',' : '.';
            core = core.Replace(dec == ',' ? "." : ",", "").Replace(',', '.');
        } else if (lc >= 0 || ld >= 0) {
            char sep = lc >= 0 ? ',' : '.';
            var parts = core.Split(sep);
            // Birden çok ayırıcı ya da üç haneli son parça = binlik ayırıcı; aksi halde ondalık.
            core = parts.Length > 2 || parts[^1].Length == 3 ? string.Concat(parts) : string.Join('.', parts);
        }
        if (!decimal.TryParse(core, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)) return null;
        return neg ? -v : v;
    }

    /// <summary>OCR metninden toplam tutar, fiş tarihi ve satıcı sezgisi.</summary>
    public sealed record Receipt(decimal? Amount, string? Date, string? Merchant, string Cat, string Text);

    /// <summary>
    /// A total-like line supplies the amount from itself or from the next line, and the largest
    /// such value across all total lines is kept. If none is found, the largest two-decimal number
    /// under one million is used.
    /// </summary>
    public static Receipt ParseReceipt(string text)
    {
        var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        decimal? amount = null;
        // Önce "TOPLAM"/"ÖDENECEK"/"GENEL TOPLAM" satırındaki tutarı al (KDV ayrı satır olduğundan en büyüğü yanlış çıkabilir)
        for (int i = 0; i < lines.Count; i++) {
            var l = lines[i].ToLower(Tr);
            if (Regex.IsMatch(l, @"(genel )?toplam|total|[öo]denecek|tutar|amount due|grand total|sum")
                && !Regex.IsMatch(l, @"kdv|vat|tax|ara toplam|subtotal|indirim|discount|para [üu]st|change")) {
                foreach (var cand in new[] { lines[i], i + 1 < lines.Count ? lines[i + 1] : "" }) {
                    // Only numbers with exactly two decimals match, so quantities and codes are
                    // skipped.
                    var nums = Regex.Matches(cand, @"\d{1,3}(?:[.,]\d{3})*[.,]\d{2}\b|\d+[.,]\d{2}\b")
                                    .Select(m => ParseNumber(m.Value)).Where(v => v > 0).ToList();
                    if (nums.Count > 0) { var mx = nums.Max()!.Value; if (amount == null || mx > amount) amount = mx; break; }
                }
            }
        }
        // Başlık yoksa: en büyük tutar-benzeri sayı
        amount ??= Regex.Matches(text, @"\d{1,3}(?:[.,]\d{3})*[.,]\d{2}\b").Select(m => ParseNumber(m.Value))
                        .Where(v => v is > 0 and < 1_000_000).DefaultIfEmpty(null).Max();
        // The first valid date no later than tomorrow is taken, which skips dates such as expiry
        // dates printed further down.
        DateTime? date = Regex.Matches(text, @"\b\d{1,2}[./-]\d{1,2}[./-]\d{2,4}\b")
                              .Select(m => ParseDate(m.Value)).FirstOrDefault(d => d != null && d <= DateTime.Today.AddDays(1));
        // The merchant is the first line with at least three letters, at most two digits and none
        // of the receipt, date, time, phone or tax keywords.
        string merchant = lines.FirstOrDefault(l => l.Count(char.IsLetter) >= 3 && l.Count(char.IsDigit) <= 2
                                                    && !Regex.IsMatch(l.ToLower(Tr), @"fi[şs]|receipt|tarih|date|saat|time|tel|vergi|tax|mersis")) ?? "";
        merchant = Regex.Replace(merchant, @"\s+", " "); if (merchant.Length > 60) merchant = merchant[..60];
        // The category is guessed from the merchant together with the whole text, always as an
        // outgoing expense.
        return new Receipt(amount, date?.ToString("yyyy-MM-dd"), merchant,
            Finance.GuessCategory(merchant + " " + text, "out"),
            text.Length > 2000 ? text[..2000] : text);   // AI önerisi için özet (token tasarrufu)
    }
}
