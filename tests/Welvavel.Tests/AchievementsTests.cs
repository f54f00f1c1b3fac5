namespace Welvavel.Tests;

public class AchievementsTests
{
    [Fact]
    public void Counters_and_distinct_sets_unlock_once_and_are_saved()
    {
        var got = new List<string>();
        Action<string> on = got.Add;
        Achievements.Unlocked += on;
        try
        {
            for (int i = 0; i < 6; i++) Achievements.Hit("panels", "panel" + (i % 5));   // 5 farklı: henüz değil
            Assert.False(Achievements.Has("explorer"));
            Achievements.Hit("panels", "  ");
            Achievements.Hit("panels", "panel5");
            Achievements.Hit("panels", "panel6");
            for (int i = 0; i < 10; i++) Achievements.Hit("focus");
            // focus1 may have opened already: the program's tests finish focus rounds in this process.
            Assert.Equal(["explorer", "focus10"], got.Where(x => x is "explorer" or "focus10"));
            Assert.True(Achievements.Has("focus1"));
        }
        finally { Achievements.Unlocked -= on; }
        var file = File.ReadAllText(Paths.Of("basarimlar.json"));
        Assert.Contains("\"focus10\"", file);                                // açılanlar dosyaya yazılır
        Assert.Contains("\"panel6\"", file);
        Assert.Contains("Derin odak", Achievements.ForAi());
    }
}
