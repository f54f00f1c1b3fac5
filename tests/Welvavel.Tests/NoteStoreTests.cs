namespace Welvavel.Tests;

public class NoteStoreTests
{
    [Fact]
    public void Save_keeps_used_attachments_cleans_html_and_delete_removes_files()
    {
        var src = Path.Combine(Path.GetTempPath(), "wv-ek-" + Guid.NewGuid().ToString("N")[..6] + ".txt");
        File.WriteAllText(src, "ek");
        var n = NoteStore.New();
        var f = NoteStore.Attach(n.Id, [src, src + ".yok"]).Single();
        Assert.True(File.Exists(f.Copy));
        File.Delete(src);
        Assert.Equal(f.Copy, NoteStore.PathOf(n.Id, f.Id, out var original));   // asıl dosya gidince kopya
        Assert.False(original);

        NoteStore.Save(n.Id, $"<div>Alışveriş</div><div onclick=\"x()\">süt <span data-file=\"{f.Id}\" data-name=\"ek.txt\"></span></div>"
            + "<script>alert(1)</script><a href=\"javascript:x()\">y</a>");
        var html = NoteStore.Get(n.Id)!.Html;
        Assert.DoesNotContain("script", html);
        Assert.DoesNotContain("onclick", html);
        Assert.DoesNotContain("javascript:", html);
        Assert.Single(NoteStore.Get(n.Id)!.Files);
        Assert.Contains("Alışveriş", NoteStore.ForAi("alışveriş listesi", 500));

        NoteStore.Save(n.Id, "<div>Alışveriş</div>");                       // ek çıkarıldı: kopyası silinir
        Assert.Empty(NoteStore.Get(n.Id)!.Files);
        Assert.False(File.Exists(f.Copy));

        NoteStore.Attach(n.Id, [typeof(NoteStoreTests).Assembly.Location]);
        var dir = Path.GetDirectoryName(f.Copy)!;
        Assert.True(Directory.Exists(dir));
        NoteStore.Delete(n.Id);
        Assert.Null(NoteStore.Get(n.Id));
        Assert.False(Directory.Exists(dir));
    }
}
