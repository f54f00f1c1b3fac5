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
            Assert.Equal(["explorer", "focus1", "focus10"], got.Where(x => x is "explorer" or "focus1" or "focus10"));
        }
        finally { Achievements.Unlocked -= on; }
        var file = File.ReadAllText(Paths.Of("basarimlar.json"));
        Assert.Contains("\"focus10\"", file);                                // açılanlar dosyaya yazılır
        Assert.Contains("\"panel6\"", file);
        Assert.Contains("Derin odak", Achievements.ForAi());
    }
}
