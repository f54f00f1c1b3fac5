using System.Net;
using System.Text;

namespace Welvavel.Tests;

public class FinanceTests
{
    static FinAccount Acc(string name) => Finance.Data.Accounts.Single(a => a.Name == name);

    [Fact]
    public void Entries_accounts_transfers_and_sums_are_saved_with_their_values()
    {
        Finance.AddAccount("Banka-T", "bank", 1000, 5);
        Finance.AddAccount("Kart-T", "card", 0, 40);
        FinAccount bank = Acc("Banka-T"), card = Acc("Kart-T");
        Assert.Equal((0, 31), (bank.DueDay, card.DueDay));                 // vade günü yalnız kartta, en çok 31
        Finance.Add("in", 1000, "Maaş", "maaş", "2001-02-01", bank.Id);
        Finance.Add("out", 200.004m, Finance.GuessCategory("migros alışverişi", "out"), "migros", "2001-02-10", bank.Id);
        Finance.Transfer(bank.Id, card.Id, 300, "2001-02-15", "kart borcu");
        Assert.Throws<Exception>(() => Finance.Transfer(bank.Id, bank.Id, 5, "", ""));
        Assert.Throws<Exception>(() => Finance.Add("out", 0, "Market", "", ""));

        var (inc, spent, cats) = Finance.Sums("2001-02");
        Assert.Equal((1000m, 200m), (inc, spent));                          // transfer gelir/gider değil
        Assert.Equal(200m, cats["Market"]);
        Assert.Equal((1500m, 300m), (Finance.Balance(bank), Finance.Balance(card)));

        var saved = Store.Load<FinanceData>("finans.json");                 // dosyadan: alanlar kaydedilmiş mi
        var m = saved.Items.Single(i => i.Date == "2001-02-10");
        Assert.Equal((200m, "Market", bank.Id), (m.Amount, m.Cat, m.Account));
        Assert.Equal(card.Id, saved.Items.Single(i => i.Type == "move" && i.Date == "2001-02-15").To);
        Assert.Equal(31, saved.Accounts.Single(a => a.Id == card.Id).DueDay);

        var move = saved.Items.Single(i => i.Type == "move" && i.Date == "2001-02-15");
        Finance.Edit(move.Id, "move", 250, "", "kart borcu", "2001-02-15");   // düzeltilen transfer transfer kalır
        Assert.Equal((1550m, 250m, 200m), (Finance.Balance(bank), Finance.Balance(card), Finance.Sums("2001-02").Item2));

        Finance.DeleteAccount(card.Id);                                      // transfer düşer, bakiye geri gelir
        Assert.Equal(1800m, Finance.Balance(bank));
    }

    [Fact]
    public void Recurring_items_book_each_missed_month_once_and_show_as_upcoming()
    {
        Finance.AddRecurring("out", 99.9m, "Abonelik", "Dizi-T", 1);
        var r = Finance.Data.Recurring.Single(x => x.Note == "Dizi-T");
        Finance.Mutate(d => d.Recurring.Add(new Recurring { Id = "eski-T", Type = "out", Amount = 10, Cat = "Kira", Note = "Eski-T", Day = 31,
            Last = DateTime.Today.AddMonths(-3).ToString("yyyy-MM") }));
        Finance.Snapshot(); Finance.Snapshot();
        var first = DateTime.Today.ToString("yyyy-MM") + "-01";
        Assert.Equal([first], Finance.Data.Items.Where(i => i.Rec == r.Id).Select(i => i.Date));
        var old = Finance.Data.Items.Where(i => i.Rec == "eski-T").Select(i => i.Date).ToList();
        // son üç ayın günü 31 (ay kısaysa son günü); bu ayın günü gelmediyse henüz yazılmaz
        var months = Enumerable.Range(-2, 3).Select(k => DateTime.Today.AddMonths(k))
            .Select(x => new DateTime(x.Year, x.Month, DateTime.DaysInMonth(x.Year, x.Month))).Where(x => x <= DateTime.Today);
        Assert.Equal(months.Select(x => x.ToString("yyyy-MM-dd")), old);
        var next = DateTime.Today.AddMonths(1);
        Assert.Contains(Finance.Upcoming(40), u => u.R == r && u.On == new DateTime(next.Year, next.Month, 1));
    }

    [Fact]
    public void Budget_warns_near_then_over_once_each_and_goals_never_go_below_zero()
    {
        string today = DateTime.Today.ToString("yyyy-MM-dd"), month = today[..7];
        Finance.Settings(null, true);
        Finance.SetBudget("Kırtasiye-T", 1000);
        Finance.Add("out", 850, "Kırtasiye-T", "defter", today);
        int Mine() => Finance.Alerts().Count(a => a.Title.Contains("Kırtasiye-T"));
        Assert.Equal(1, Mine());
        Assert.Equal(0, Mine());
        Finance.Add("out", 200, "Kırtasiye-T", "kalem", today);
        Assert.Equal(1, Mine());
        Assert.Contains($"{month}:bud:Kırtasiye-T:full", Finance.Data.Sent);
        Finance.SetBudget("Kırtasiye-T", 0);
        Assert.False(Finance.Data.Budgets.ContainsKey("Kırtasiye-T"));

        Finance.AddGoal("Tatil-T", 5000, "2030-06");
        Finance.AddGoal("Araba-T", 100, "yakında");
        var g = Finance.Data.Goals.Single(x => x.Name == "Tatil-T");
        Finance.GoalDeposit(g.Id, 1200.555m);
        Assert.Equal(1200.56m, g.Saved);
        Finance.GoalDeposit(g.Id, -2000);
        Assert.Equal(0m, g.Saved);
        Assert.Equal("", Finance.Data.Goals.Single(x => x.Name == "Araba-T").Due);
    }

    [Fact]
    public void Statement_csv_is_read_by_header_or_guess_in_any_encoding_and_flags_duplicates()
    {
        Finance.Add("out", 149.99m, "Abonelik", "netflix", "2001-03-13");
        var dir = Path.Combine(Path.GetTempPath(), "wv-ekstre-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(dir);
        var csv = Path.Combine(dir, "ekstre.csv");
        // Windows-1254: Ş = 0xDE, UTF-8 olarak geçersiz
        var text = "Hesap Özeti\r\nTarih;Açıklama;Tutar;Bakiye\r\n10.03.2001;MIGROS ATASEHIR;-200,00;1.000,00\r\n"
                 + "12.03.2001;MAAŞ ÖDEMESİ;15.000,50;16.000,50\r\n13.03.2001;NETFLIX.COM;-149,99;15.850,51\r\n";
        File.WriteAllBytes(csv, text.Select(c => c switch { 'Ş' => (byte)0xDE, 'Ö' => (byte)0xD6, 'Ç' => (byte)0xC7, 'ç' => (byte)0xE7, 'ı' => (byte)0xFD, 'İ' => (byte)0xDD, _ => (byte)c }).ToArray());
        var rows = FinanceImport.Parse(csv);
        Assert.Equal([
            new FinanceImport.Row("2001-03-10", 200m, "out", "MIGROS ATASEHIR", "Market", false),
            new FinanceImport.Row("2001-03-12", 15000.50m, "in", "MAAŞ ÖDEMESİ", "Maaş", false),
            new FinanceImport.Row("2001-03-13", 149.99m, "out", "NETFLIX.COM", "Abonelik", true)], rows);

        var plain = Path.Combine(dir, "liste.csv");                          // başlıksız: içerikten tahmin; hepsi pozitif → gider
        File.WriteAllText(plain, "20/03/2001,\"KITAP EVI\",\"45,90\"\n21/03/2001,\"MARKET\",\"12,00\"\n");
        Assert.Equal(("2001-03-20", 45.90m, "out", "Eğitim"), rows2(plain)[0]);
        var upper = Path.Combine(dir, "statement.csv");                    // büyük harfli İngilizce başlık
        File.WriteAllText(upper, "DATE;DESCRIPTION;DEBIT;CREDIT\r\n22.03.2001;BOOK SHOP;45,90;\r\n23.03.2001;REFUND;;12,00\r\n");
        Assert.Equal([("2001-03-22", 45.90m, "out", "BOOK SHOP"), ("2001-03-23", 12m, "in", "REFUND")],
            FinanceImport.Parse(upper).Select(r => (r.Date, r.Amount, r.Type, r.Note)));
        Assert.Throws<Exception>(() => FinanceImport.Parse(Path.Combine(dir, "x.pdf")));
        Directory.Delete(dir, true);

        static List<(string, decimal, string, string)> rows2(string p) => FinanceImport.Parse(p).Select(r => (r.Date, r.Amount, r.Type, r.Cat)).ToList();
    }

    // ---- varlıklar ve fiyat alarmları: fiyatlar WELVAVEL_PRICES_URL ile yerel bir sunucudan ----

    sealed class Prices : IDisposable
    {
        readonly HttpListener http = new();
        public readonly Dictionary<string, string> Binance = new() { ["PAXG"] = "31.1034768", ["BTC"] = "60000", ["ETH"] = "50" };
        public Prices()
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            http.Prefixes.Add($"http://127.0.0.1:{port}/"); http.Start();
            Environment.SetEnvironmentVariable("WELVAVEL_PRICES_URL", $"http://127.0.0.1:{port}");
            Task.Run(async () => { while (http.IsListening) try { Answer(await http.GetContextAsync()); } catch { } });
        }
        void Answer(HttpListenerContext c)
        {
            var q = c.Request.QueryString; var path = c.Request.Url!.AbsolutePath;
            string? body = path switch
            {
                "/latest" when q["from"] == "TRY" => """{"rates":{"USD":0.025,"EUR":0.02,"GBP":0.0125,"CHF":0.02}}""",
                "/api/v3/ticker/price" when Binance.TryGetValue(q["symbol"]!.Replace("USDT", ""), out var p) => $$"""{"price":"{{p}}"}""",
                "/v8/finance/chart/USDTRY=X" => """{"chart":{"result":[{"meta":{"regularMarketPrice":40}}]}}""",
                _ => null,
            };
            c.Response.StatusCode = body == null ? 404 : 200;
            var b = Encoding.UTF8.GetBytes(body ?? "{}");
            c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
        }
        public void Dispose() => http.Stop();
    }

    [Fact]
    public async Task Holdings_are_valued_in_the_home_currency_and_alerts_fire_once()
    {
        using var prices = new Prices();
        Finance.Settings("try", null);
        await FinanceAssets.AddAsync("gold", "ceyrek", 2);
        await FinanceAssets.AddAsync("crypto", "btc", 0.5m);
        await Assert.ThrowsAsync<Exception>(() => FinanceAssets.AddAsync("crypto", "YOKCOIN", 1));
        var (items, gold, total, cur) = await FinanceAssets.HoldingValuesAsync(TimeSpan.FromSeconds(20));
        // PAXG = 1 ons → 1 USD/gram; çeyrek 1.606664 g; 1 USD = 40 TRY
        Assert.Equal("TRY", cur);
        Assert.Equal(128.53m, items.Single(x => x.h.Code == "ceyrek").value);
        Assert.Equal(1_200_000m, items.Single(x => x.h.Code == "BTC").value);
        Assert.Equal((3.21m, 1_200_128.53m), (gold, total));

        await Assert.ThrowsAsync<Exception>(() => FinanceAssets.AlertAddAsync("crypto", "BTC", "above", 50_000, "USD"));   // zaten üstünde
        await FinanceAssets.AlertAddAsync("crypto", "BTC", "above", 70_000, "usd");
        Finance.Mutate(d => d.Alerts.Add(new PriceAlert { Id = "eth-T", Kind = "crypto", Code = "ETH", Dir = "below", Target = 3000, Cur = "TRY" }));
        var hits = await FinanceAssets.CheckAlertsAsync();
        Assert.Equal([("eth-T", 2000m)], hits.Select(h => (h.a.Id, h.now)));                    // 50 USD × 40
        Assert.NotEqual(0, Finance.Data.Alerts.Single(a => a.Id == "eth-T").Hit);
        Assert.Empty(await FinanceAssets.CheckAlertsAsync());                                   // vuran alarm susar
        await Assert.ThrowsAsync<Exception>(() => FinanceAssets.AlertRearmAsync("eth-T"));     // fiyat hâlâ hedefin altında
    }
}
