using System.Windows.Forms;

namespace Welvavel.Tests;

public class ClipHistoryTests
{
    static void Copy(string text)
    {
        Exception? error = null;
        var t = new Thread(() => { try { Clipboard.SetText(text); ClipHistory.Capture(); } catch (Exception e) { error = e; } });
        t.SetApartmentState(ApartmentState.STA); t.Start(); t.Join();
        if (error != null) throw error;
    }
    static List<(string Id, string Text, bool Pinned)> Items() =>
        System.Text.Json.JsonSerializer.SerializeToElement(ClipHistory.List()).GetProperty("items").EnumerateArray()
            .Select(x => (x.Str("Id"), x.Str("text"), x.Bool("Pinned"))).ToList();

    [Fact]
    public void Copies_are_captured_newest_first_pinned_ones_outlive_the_limit()
    {
        Copy("ilk kopya");
        Assert.Equal("ilk kopya", Items()[0].Text);
        ClipHistory.Pin(Items()[0].Id, true);
        for (int i = 0; i < 61; i++) Copy("metin " + i);
        Copy("metin 3");                                                        // yeniden kopya: başa çıkar, iki kez durmaz
        var items = Items();
        Assert.Equal("metin 3", items[0].Text);
        Assert.Single(items, x => x.Text == "metin 3");
        Assert.Equal(61, items.Count);                                          // 60 sabitlenmemiş + 1 sabit
        Assert.Contains(items, x => x.Text == "ilk kopya" && x.Pinned);
        Assert.DoesNotContain(items, x => x.Text == "metin 0");                 // en eskisi düştü
        ClipHistory.Clear(false);
        Assert.Equal(["ilk kopya"], Items().Select(x => x.Text));
    }
}
