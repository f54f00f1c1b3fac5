namespace Welvavel.Tests;

public class TodosTests
{
    static string Day(int add) => DateTime.Today.AddDays(add).ToString("yyyy-MM-dd");

    [Fact]
    public void Phrases_in_Turkish_and_English_become_dated_todos()
    {
        Assert.Equal(("Dişçiyi ara", Day(1), "15:30"), Todos.Parse("yarın saat 15:30'da dişçiyi ara"));
        Assert.Equal(("Call mom", Day(2), "09:00"), Todos.Parse("call mom in 2 days at 9am"));
        Assert.Equal(("Rapor gönder", Day(2), "20:00"), Todos.Parse("öbür gün akşam 8'de rapor gönder"));
        var (text, due, at) = Todos.Parse("faturayı öde");
        var t = Todos.Add(text, due, at);
        Assert.Equal(("Faturayı öde", null, null), (t.Text, t.Due, t.At));
        Assert.Throws<InvalidOperationException>(() => Todos.Add("  ", null, null));
    }

    [Fact]
    public void Due_items_remind_once_snooze_rearms_and_done_leaves_the_list()
    {
        var t = Todos.Add("Sabah işi", Day(0), "00:00");
        var late = Todos.Add("Dünkü iş", Day(-1), "bozuk");              // geçersiz saat: yalnız tarih
        Assert.Null(late.At);
        Assert.Contains(Todos.TakeDueNow(), x => x.Id == t.Id);
        Assert.DoesNotContain(Todos.TakeDueNow(), x => x.Id == t.Id);  // bir kez hatırlatılır
        Assert.Contains(Todos.DueToday(), x => x.Id == late.Id);         // gecikmiş olan da bugün listesinde

        var before = DateTime.Now.AddMinutes(60);
        Todos.Snooze(t.Id, 60);
        var after = DateTime.Now.AddMinutes(60);                          // dakika arada dönebilir
        Assert.Contains((t.Due, t.At), new[] { before, after }.Select(m => ((string?)m.ToString("yyyy-MM-dd"), (string?)m.ToString("HH:mm"))));
        Assert.DoesNotContain(Todos.TakeDueNow(), x => x.Id == t.Id);

        int done = Todos.DoneCount;
        Todos.SetDone(late.Id, true);
        Assert.Equal(done + 1, Todos.DoneCount);
        Assert.DoesNotContain(Todos.DueToday(), x => x.Id == late.Id);
        Assert.Contains("Sabah işi", Todos.ForAi(10));
    }
}
