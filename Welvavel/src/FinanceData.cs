namespace Welvavel;

/// <summary>finans.json: kayıtlar, yinelenen kalemler, bütçeler, hedefler, hesaplar, varlıklar ve alarmlar.</summary>
internal sealed class FinanceData
{
    /// <summary>Üç harfli kod; boşsa ilk yüklemede bölgenin para birimi yazılır.</summary>
    public string Currency { get; set; } = "";
    /// <summary>Bütçe/gelir dürtmeleri.</summary>
    public bool Tips { get; set; } = true;
    /// <summary>Yarınki ödeme ve kart son günü hatırlatmaları.</summary>
    public bool Remind { get; set; } = true;
    public List<Money> Items { get; set; } = new();
    public List<Recurring> Recurring { get; set; } = new();
    /// <summary>Kategori → aylık sınır.</summary>
    public Dictionary<string, decimal> Budgets { get; set; } = new();
    public List<Goal> Goals { get; set; } = new();
    public List<FinAccount> Accounts { get; set; } = new();
    public List<Holding> Holdings { get; set; } = new();
    public List<PriceAlert> Alerts { get; set; } = new();
    /// <summary>Söylenmiş dürtmelerin anahtarları ("2025-03:inc:full", "rem:2025-03-14"…).</summary>
    public List<string> Sent { get; set; } = new();
    /// <summary>Secret.Protect ile saklanır; bulut eşitlemesine girmez.</summary>
    public string? BinanceKey { get; set; }
    public string? BinanceSecret { get; set; }
}

/// <summary>Her ay Day gününde yazılan kalem; Last son yazıldığı ay ("yyyy-MM").</summary>
internal sealed class Recurring
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "out";
    public decimal Amount { get; set; }
    public string Cat { get; set; } = "";
    public string Note { get; set; } = "";
    public int Day { get; set; } = 1;
    public string Last { get; set; } = "";
    public string? Account { get; set; }
}

/// <summary>Birikim hedefi; Due "yyyy-MM" ya da boş.</summary>
internal sealed class Goal
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Target { get; set; }
    public decimal Saved { get; set; }
    public string Due { get; set; } = "";
}

/// <summary>Banka, nakit ya da kredi kartı ("bank", "cash", "card"); DueDay yalnız kartta.</summary>
internal sealed class FinAccount
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "bank";
    public decimal Opening { get; set; }
    public int DueDay { get; set; }
}
