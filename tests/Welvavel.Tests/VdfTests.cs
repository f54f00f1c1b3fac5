using System.Text;

namespace Welvavel.Tests;

public class VdfTests
{
    [Fact]
    public void Text_vdf_nests_unescapes_and_ignores_case_comments_and_conditions()
    {
        var d = Vdf.Parse("""
            // Steam
            "libraryfolders"
            {
                "0" { "path"  "D:\\Games\\Steam"  "label" "say \"hi\"" }
                "1"
                {
                    "path" "E:\\Lib"     [$WIN32]
                    "apps" { "730" "123" }
                }
                bare value
            }
            """);
        var lf = Vdf.Obj(d, "LibraryFolders")!;
        Assert.Equal(3, lf.Count);
        Assert.Equal(@"D:\Games\Steam", Vdf.Str(Vdf.Obj(lf, "0")!, "PATH"));
        Assert.Equal("say \"hi\"", Vdf.Str(Vdf.Obj(lf, "0")!, "label"));
        Assert.Equal("123", Vdf.Str(Vdf.Obj(Vdf.Obj(lf, "1")!, "apps")!, "730"));
        Assert.Equal("value", Vdf.Str(lf, "bare"));
        Assert.Null(Vdf.Str(lf, "1"));          // bir blok dize değil
        Assert.Null(Vdf.Obj(lf, "bare"));
    }

    // appinfo.vdf: başlık, sonra uygulama kayıtları; 29'da anahtar adları dize tablosundan.
    static byte[] AppInfoFile(uint magic, params (uint Id, string Name, string Type)[] apps)
    {
        var table = new List<string> { "appinfo", "common", "name", "type", "appid" };
        var ms = new MemoryStream(); var w = new BinaryWriter(ms);
        void Str(string s) { w.Write(Encoding.UTF8.GetBytes(s)); w.Write((byte)0); }
        void Key(string k) { if (magic == 0x07564429) w.Write(table.IndexOf(k)); else Str(k); }
        w.Write(magic); w.Write(1u);
        long tablePos = ms.Position; if (magic == 0x07564429) w.Write(0L);
        foreach (var (id, name, type) in apps)
        {
            var body = new MemoryStream(); var bw = w; w = new BinaryWriter(body);
            w.Write(new byte[4 + 4 + 8 + 20 + 4 + (magic == 0x07564427 ? 0 : 20)]);
            w.Write((byte)0); Key("appinfo");
            w.Write((byte)2); Key("appid"); w.Write((int)id);
            w.Write((byte)0); Key("common");
            w.Write((byte)1); Key("name"); Str(name);
            w.Write((byte)1); Key("type"); Str(type);
            w.Write((byte)8); w.Write((byte)8); w.Write((byte)8);
            w = bw; w.Write(id); w.Write((uint)body.Length); w.Write(body.ToArray());
        }
        w.Write(0u);
        if (magic == 0x07564429)
        {
            long at = ms.Position; w.Write((uint)table.Count); foreach (var s in table) Str(s);
            ms.Position = tablePos; w.Write(at);
        }
        return ms.ToArray();
    }

    [Theory]
    [InlineData(0x07564427u)]
    [InlineData(0x07564428u)]
    [InlineData(0x07564429u)]
    public void AppInfo_reads_only_wanted_apps_with_lowercase_type(uint magic)
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, AppInfoFile(magic, (10, "Counter-Strike", "Game"), (20, "Soundtrack", "Music"), (30, "Öyün", "DLC")));
        var info = AppInfo.Read(path, [10, 30, 99]);
        Assert.Equal(2, info.Count);
        Assert.Equal(("Counter-Strike", "game"), info[10]);
        Assert.Equal(("Öyün", "dlc"), info[30]);
        Assert.Empty(AppInfo.Read(path + ".yok", [10]));
        File.Delete(path);
    }
}
