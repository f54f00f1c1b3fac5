using System.Text.Json;

namespace Welvavel.Tests;

public class MeetStoreTests
{
    static MeetNote Note(string title, params string[] lines) => MeetStore.Add(new MeetNote
    {
        Title = title, Started = Time.Now, Minutes = 30, App = "Zoom",
        Summary = "## Özet\n- Bütçe konuşuldu\n## Kararlar\n- Yayın tarihi\n## Yapılacaklar\n- Sunumu hazırla ve paylaş\n- ok",
        Lines = lines.Select((t, i) => new MeetLine { At = i * 10, Text = t }).ToList(),
    });

    [Fact]
    public void Folders_fold_names_and_deleting_one_moves_notes_to_the_top()
    {
        var f = MeetStore.FolderAdd("  \"Oyun toplantısı\" ");
        Assert.Equal("Oyun toplantısı", f.Name);
        Assert.Same(f, MeetStore.FolderAdd("OYUN TOPLANTISI"));
        Assert.Same(f, MeetStore.FolderByName("oyun toplantisi"));
        var n = Note("Haftalık", "merhaba");
        MeetStore.Update(n.Id, x => x.Folder = f.Id);
        MeetStore.FolderDelete(f.Id);
        Assert.Null(MeetStore.FolderByName("Oyun toplantısı"));
        Assert.Equal("", MeetStore.Get(n.Id)!.Folder);
        Assert.Equal(["Sunumu hazırla ve paylaş"], MeetStore.TodosOf(n.Summary));   // son başlığın maddeleri, kısalar hariç
    }

    static IEnumerable<JsonElement> Rows(List<object> list) => list.Select(x => JsonSerializer.SerializeToElement(x));

    [Fact]
    public void Search_matches_all_words_without_diacritics_and_points_at_the_best_line()
    {
        var n = Note("Ürün günü", "giriş", "proje fikri hakkında konuştuk", "Proje bütçesi ve FİKRİ netleşti", "kapanış");
        var hit = Rows(MeetStore.Search("proje fikri butcesi")).Single(x => x.Str("id") == n.Id);
        Assert.Equal("Proje bütçesi ve FİKRİ netleşti", hit.Str("match"));
        Assert.Equal(20.0, hit.Dbl("at"));
        Assert.DoesNotContain(Rows(MeetStore.Search("proje uzay")), x => x.Str("id") == n.Id);
    }

    [Fact]
    public void Transcript_excerpt_keeps_lines_around_the_question_within_budget()
    {
        var lines = Enumerable.Range(0, 40).Select(i => $"satır {i} " + new string('x', 40)).ToList();
        lines[20] = "sunucu maliyeti ayda iki bin";
        var n = Note("Uzun", [.. lines]);
        Assert.Equal(40, MeetStore.Transcript(n, "ne", 100_000).Split('\n').Length);   // sığıyorsa hepsi
        var part = MeetStore.Transcript(n, "sunucu maliyeti", 400);
        Assert.Contains("[03:20] sunucu maliyeti ayda iki bin", part);
        Assert.Contains("[03:00] satır 18", part);                                   // iki satır öncesi bağlam
        Assert.Contains("…", part);
        Assert.True(part.Length <= 400);
        Assert.Contains("kimlik " + n.Id, MeetStore.ContextForAi("sunucu maliyeti neydi", 24_000));
    }
}
