namespace Welvavel.Tests;

// Ayarlar tek bir süreç geneli durum; bu sınıfın testleri sırayla koşar (veri: WELVAVEL_DATA_DIR).
public class SettingsTests
{
    [Fact]
    public void SettingsStore_round_trips_and_falls_back_to_backup()
    {
        SettingsStore.Load();
        SettingsStore.Update(s =>
        {
            s.Volume = 33;
            s.ModelCache["gemini"] = [new ModelInfo("gemini-2.5-flash", "Flash")];
            s.QuitApps = [new QuitApp { Exe = "x.exe", Name = "X", Path = @"C:\x.exe" }];
        });
        SettingsStore.Update(s => s.Volume = 44);   // önceki dosya settings.bak.json olur
        SettingsStore.Load();
        Assert.Equal(44, SettingsStore.Current.Volume);
        Assert.Equal("Flash", SettingsStore.Current.ModelCache["gemini"][0].Name);
        Assert.Equal("x.exe", SettingsStore.Current.QuitApps.Single().Exe);

        File.WriteAllText(Paths.Of("settings.json"), "{bozuk");
        SettingsStore.Load();
        Assert.Equal(33, SettingsStore.Current.Volume);
    }

    [Fact]
    public void L_follows_interface_and_spoken_language()
    {
        SettingsStore.Update(s => { s.Language = "tr"; s.SpokenLanguage = "en"; });
        Assert.Equal("evet", L.T("evet", "yes"));
        Assert.Equal("yes", L.N("evet", "yes"));
        SettingsStore.Update(s => { s.Language = "en"; s.SpokenLanguage = null; });
        Assert.Equal("yes", L.T("evet", "yes"));
        Assert.Equal("yes", L.N("evet", "yes"));
        Assert.Equal("Do not disturb", Features.Name(Features.Get("dnd")!));
    }

    [Fact]
    public void Features_match_names_and_actions()
    {
        Assert.Equal("memo", Features.Match("notlarımı", false)?.Id);
        Assert.Equal("audio", Features.Match("ses kaydını", false)?.Id);   // en uzun ad kazanır
        Assert.Equal("clips", Features.Match("the clipboard", true)?.Id);
        Assert.Null(Features.Match("uzay gemisi", false));
        var focus = Features.Get("focus")!;
        Assert.True(Features.TryAction(focus, "start:25", out var q));
        Assert.Equal("start:25", q);
        Assert.True(Features.TryAction(focus, "", out q));
        Assert.Null(q);
        Assert.False(Features.TryAction(focus, "make:x", out _));
        Assert.False(Features.Get("dnd")!.Panel);
    }

    [Fact]
    public void ScreenTime_counts_only_active_ticks()
    {
        SettingsStore.Update(s => s.ScreenTime = true);
        var before = ScreenTime.Totals(1).total;
        ScreenTime.Tick(2, true);
        ScreenTime.Tick(2, false);
        ScreenTime.Tick(2, true);
        ScreenTime.Flush();
        var (total, top, _, _, days) = ScreenTime.Totals(7);
        Assert.Equal(before + 4, total);
        Assert.Equal(1, days);
        Assert.NotEmpty(top);
        SettingsStore.Update(s => s.ScreenTime = false);
        ScreenTime.Tick(2, true);
        Assert.Equal(before + 4, ScreenTime.Totals(1).total);
    }
}
