namespace Welvavel.Tests;

public class DownloadsTidyTests
{
    [Fact]
    public void Scan_finds_old_installers_copies_and_partials_and_organize_can_be_undone()
    {
        var dir = Path.Combine(Path.GetTempPath(), "wv-indir-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(Path.Combine(dir, "Benim klasörüm"));
        void Make(string name, int size, int daysOld)
        {
            var p = Path.Combine(dir, name);
            File.WriteAllBytes(p, new byte[size]);
            File.SetCreationTime(p, DateTime.Now.AddDays(-daysOld)); File.SetLastWriteTime(p, DateTime.Now.AddDays(-daysOld));
        }
        Make("kurulum.exe", 300, 30); Make("yeni.msi", 100, 1);
        Make("rapor.pdf", 50, 3); Make("rapor (1).pdf", 50, 3); Make("foto (2).png", 7, 3); Make("foto.png", 8, 3);
        Make("film.mp4.crdownload", 10, 5);
        Environment.SetEnvironmentVariable("WELVAVEL_DOWNLOADS_DIR", dir);
        try
        {
            var s = System.Text.Json.JsonSerializer.SerializeToElement(DownloadsTidy.Scan());
            string[] Names(string list) => s.GetProperty(list).EnumerateArray().Select(x => x.Str("name")).ToArray();
            Assert.Equal((7, 1), ((int)s.Num("files"), (int)s.Num("folders")));
            Assert.Equal(["kurulum.exe"], Names("log"));
            Assert.Equal(["rapor (1).pdf"], Names("dups"));                    // farklı boyutlu "foto (2).png" kopya sayılmaz
            Assert.Equal(["film.mp4.crdownload"], Names("partial"));

            Assert.Equal(4, DownloadsTidy.Organize(["image", "document"]));
            Assert.False(File.Exists(Path.Combine(dir, "rapor.pdf")));
            Assert.True(File.Exists(Path.Combine(dir, "kurulum.exe")));
            Assert.True(System.Text.Json.JsonSerializer.SerializeToElement(DownloadsTidy.Scan()).Bool("canUndo"));
            Make("foto.png", 1, 0);                                             // aynı adla yenisi indi: geri alınan yanına gelir
            Assert.Equal(4, DownloadsTidy.Undo());
            Assert.True(File.Exists(Path.Combine(dir, "rapor.pdf")));
            Assert.Equal(1, new FileInfo(Path.Combine(dir, "foto.png")).Length);      // yenisinin üstüne yazılmaz
            Assert.Equal([1L, 7, 8], Directory.GetFiles(dir, "*.png").Select(f => new FileInfo(f).Length).OrderBy(x => x));
            Assert.Equal(["Benim klasörüm"], Directory.GetDirectories(dir).Select(Path.GetFileName));
        }
        finally { Environment.SetEnvironmentVariable("WELVAVEL_DOWNLOADS_DIR", null); Directory.Delete(dir, true); }
    }
}
