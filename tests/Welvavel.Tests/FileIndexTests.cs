using System.Reflection;

namespace Welvavel.Tests;

public class FileIndexTests
{
    [Fact]
    public void Scan_then_search_finds_names_by_prefix_and_part()
    {
        var root = Path.Combine(Path.GetTempPath(), "wv-fi-" + Guid.NewGuid().ToString("N")[..8]) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(Path.Combine(root, "Proje", "İçerik"));
        File.WriteAllText(Path.Combine(root, "Proje", "İçerik", "Ice Journal.txt"), "x");
        File.WriteAllText(Path.Combine(root, "Proje", "notlar-ice.md"), "x");
        using var fi = new FileIndex();
        var scan = typeof(FileIndex).GetMethod("Scan", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var vol = scan.Invoke(fi, [root, false])!;
        vol.GetType().GetMethod("Trim")!.Invoke(vol, null);
        var arr = Array.CreateInstance(vol.GetType(), 1); arr.SetValue(vol, 0);
        typeof(FileIndex).GetField("volumes", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(fi, arr);

        Assert.Equal(5, fi.Count);                                   // kök + 2 klasör + 2 dosya
        var (hits, matched) = fi.Search("ICE");
        Assert.Equal(2, matched);
        Assert.Equal("Ice Journal.txt", hits[0].Name);               // baştan eşleşen önce
        Assert.Equal("notlar-ice.md", hits[1].Name);
        Assert.EndsWith("Proje\\İçerik\\Ice Journal.txt", hits[0].Path);
        // dotted İ folds to i: "içerik" finds the folder, and a second term narrows the hits
        Assert.True(fi.Search("içerik").Hits.Single().Dir);
        Assert.Equal("notlar-ice.md", fi.Search("ice md").Hits.Single().Name);
        Assert.Empty(fi.Search("yok-böyle").Hits);
        Directory.Delete(root, true);
    }
}
