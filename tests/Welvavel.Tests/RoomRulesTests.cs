using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welvavel.Tests;

/// <summary>The rules the rooms rest on: invite links, the room store's files and the private rooms' cloud part.</summary>
[Collection("rooms")]
public class RoomRulesTests
{
    static string NewRid() => Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static JsonElement J(string json) => JsonDocument.Parse(json).RootElement.Clone();

    [Fact]
    public void Invite_link_gives_the_room_code_only_for_the_rooms_scheme_and_is_handed_over_once()
    {
        const string code = "Abc123_-~xyz0";
        Assert.Equal(code, InviteLink.RoomPart("heydave://r/" + code));
        Assert.Equal(code, InviteLink.RoomPart(" HEYDAVE:r/" + code + "/ "));
        Assert.Null(InviteLink.RoomPart("heydave://r/short"));                 // en az 12 karakter
        Assert.Null(InviteLink.RoomPart("heydave://r/" + code + "/extra"));
        Assert.Null(InviteLink.RoomPart("https://r/" + code));
        Assert.Null(InviteLink.RoomPart("heydave://r/abc def ghi jkl"));
        Assert.Equal("heydave://r/" + code, InviteLink.FromArgs(["--tray", "heydave://r/" + code]));

        // A second start leaves the link for the running one, which takes it once.
        InviteLink.Leave("heydave://r/" + code);
        Assert.Equal("heydave://r/" + code, InviteLink.Take());
        Assert.Null(InviteLink.Take());
    }

    [Fact]
    public void Broken_rooms_file_is_kept_aside_and_the_last_good_copy_comes_back()
    {
        var path = Path.Combine(RoomStore.Dir, "rooms.json");
        Directory.CreateDirectory(RoomStore.Dir);
        foreach (var f in Directory.GetFiles(RoomStore.Dir, "rooms*.json")) File.Delete(f);

        RoomStore.Save(J("""{"rooms":[{"id":"a"}]}"""));
        Assert.True(RoomStore.Any());
        RoomStore.Save(J("""{"rooms":[{"id":"a"},{"id":"b"}]}"""));       // the first becomes the backup
        File.WriteAllText(path, """{"rooms":[{"id":"a"},""");                // cut off mid-write

        var back = RoomStore.Load();
        Assert.Equal("a", back!["rooms"]![0]!["id"]!.GetValue<string>());
        Assert.Single(back["rooms"]!.AsArray());
        Assert.Single(Directory.GetFiles(RoomStore.Dir, "rooms.bozuk-*.json"));
        Assert.NotNull(JsonNode.Parse(File.ReadAllText(path)));              // written back

        File.WriteAllText(path, "{\"rooms\":[]}");
        Assert.False(RoomStore.Any());
    }

    [Fact]
    public void Messages_count_an_id_once_and_an_append_after_a_cut_line_starts_a_new_one()
    {
        var rid = NewRid();
        RoomStore.Append(rid, J("""[{"id":"1","t":"a"},{"id":"2","t":"b"}]"""));
        File.AppendAllText(Path.Combine(RoomStore.Dir, rid, "msgs.jsonl"), "{\"id\":\"3\",\"t\":");   // cut off
        RoomStore.Append(rid, J("""[{"id":"4","t":"d"},{"id":"1","t":"again"}]"""));

        var msgs = RoomStore.Messages(rid);
        Assert.Equal(["1", "2", "4"], msgs.Select(m => m.Str("id")));
        Assert.Equal("a", msgs[0].Str("t"));                                  // the first of an id wins
        Assert.Throws<ArgumentException>(() => RoomStore.Messages("../" + rid[3..]));
    }

    [Fact]
    public void Prune_drops_messages_and_files_adds_the_mark_and_reports_what_went()
    {
        var rid = NewRid();
        RoomStore.Append(rid, J("""[{"id":"1","t":"aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa"},{"id":"2","t":"b"},{"id":"3","t":"c"}]"""));
        var fid = new string('a', 32);
        RoomStore.WritePart(rid, fid, "txt", 0, true, Convert.ToBase64String(new byte[100]));

        var none = JsonSerializer.SerializeToElement(RoomStore.Prune(rid, [], [], J("""{"id":"m","mark":true}""")));
        Assert.Equal(3, RoomStore.Messages(rid).Count);                      // no ids: history and mark untouched
        Assert.Equal(0, none.GetProperty("Freed").GetInt64());

        var r = JsonSerializer.SerializeToElement(RoomStore.Prune(rid, ["1", "3"], [fid, "../x"], J("""{"id":"m","mark":true}""")));
        Assert.Equal(["2", "m"], RoomStore.Messages(rid).Select(m => m.Str("id")));
        Assert.Equal(1, r.GetProperty("Files").GetInt32());
        Assert.True(r.GetProperty("Freed").GetInt64() > 100);
        Assert.Null(RoomStore.FilePath(rid, fid));
    }

    [Fact]
    public void A_file_arrives_in_parts_gets_its_name_on_the_last_and_names_from_the_page_are_checked()
    {
        var rid = NewRid();
        var fid = new string('b', 32);
        RoomStore.WritePart(rid, fid, "txt", 0, false, Convert.ToBase64String("merha"u8.ToArray()));
        Assert.Null(RoomStore.FilePath(rid, fid));                            // half a file isn't given out
        RoomStore.WritePart(rid, fid, "txt", 5, true, Convert.ToBase64String("ba"u8.ToArray()));
        Assert.Equal("merhaba", File.ReadAllText(RoomStore.FilePath(rid, fid)!));
        Assert.Equal(7, RoomStore.FilesSize(rid, [fid, fid]));

        var big = new string('c', 32);
        RoomStore.WritePart(rid, big, "bin", 0, false, "");
        var ex = Assert.Throws<InvalidOperationException>(() => RoomStore.WritePart(rid, big, "bin", RoomStore.FileMax - 1, true, "AAA="));
        Assert.Equal("too-big", ex.Message);
        Assert.Equal(0, new FileInfo(Path.Combine(RoomStore.Dir, rid, "files", big + ".bin.part")).Length);

        Assert.Throws<ArgumentException>(() => RoomStore.WritePart(rid, "../../x", "txt", 0, true, ""));
        Assert.Throws<ArgumentException>(() => RoomStore.WritePart(rid, fid, "t/xt", 0, true, ""));
        Assert.Throws<ArgumentException>(() => RoomStore.WritePart("nope", fid, "txt", 0, true, ""));
        Assert.Null(RoomStore.StickerPath("../rooms.json"));
        Assert.Null(RoomStore.StickerPath("a/b.png"));
        Assert.Null(RoomStore.BgPath("../" + new string('0', 32) + ".png"));

        RoomStore.DimgPut("skin.png", "data:image/png;base64," + Convert.ToBase64String(new byte[10]));
        RoomStore.DimgPut("big.png", "data:image/png;base64," + Convert.ToBase64String(new byte[400_001]));
        RoomStore.DimgPut("..png", "data:image/png;base64," + Convert.ToBase64String(new byte[10]));
        Assert.Contains("skin.png", RoomStore.DimgList());
        Assert.DoesNotContain("big.png", RoomStore.DimgList());
        Assert.Null(RoomStore.DimgPath("..png"));
    }

    [Fact]
    public void Only_synced_private_rooms_go_to_the_cloud_and_local_ones_survive_what_comes_back()
    {
        var pv = Path.Combine(RoomStore.Dir, "ozel.json");
        RoomStore.WritePv("""
            {"v":1,"rooms":[{"id":"a","sync":true},{"id":"b","sync":"true"}],
             "pages":[{"id":"p1","room":"a"},{"id":"p2","room":"b"}],
             "msgs":[{"id":"m1","room":"a"},{"id":"m2","room":"b"}]}
            """);
        var cloud = CloudSync.PvCloud(JsonNode.Parse(File.ReadAllText(pv)))!;
        Assert.Equal(["a"], cloud["rooms"]!.AsArray().Select(x => x!["id"]!.GetValue<string>()));
        Assert.Equal(["m1"], cloud["msgs"]!.AsArray().Select(x => x!["id"]!.GetValue<string>()));
        Assert.Equal(["p1"], cloud["pages"]!.AsArray().Select(x => x!["id"]!.GetValue<string>()));

        CloudSync.PvWrite(JsonNode.Parse("""
            {"rooms":[{"id":"a","sync":true,"name":"yeni"},{"id":"c","sync":true}],
             "pages":[],"msgs":[{"id":"m3","room":"c"},{"id":"m4","room":"b"}]}
            """));
        var merged = JsonNode.Parse(File.ReadAllText(pv))!;
        Assert.Equal(["b", "a", "c"], merged["rooms"]!.AsArray().Select(x => x!["id"]!.GetValue<string>()));
        Assert.Equal("yeni", merged["rooms"]![1]!["name"]!.GetValue<string>());
        Assert.Equal(["m2", "m3"], merged["msgs"]!.AsArray().Select(x => x!["id"]!.GetValue<string>()));
        Assert.Equal(["p2"], merged["pages"]!.AsArray().Select(x => x!["id"]!.GetValue<string>()));
    }
    [Fact]
    public async Task Steam_search_keeps_games_once_mends_mis_decoded_names_and_takes_images_only_from_steam()
    {
        var asked = new List<string>();
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/"); http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
                try
                {
                    var c = await http.GetContextAsync();
                    lock (asked) asked.Add(c.Request.Url!.PathAndQuery);
                    var b = Encoding.UTF8.GetBytes("""
                        {"items":[
                          {"type":"app","id":10,"name":"CafÃ©","tiny_image":"https://shared.akamai.steamstatic.com/store_item_assets/steam/apps/10/capsule.jpg"},
                          {"type":"dlc","id":11,"name":"Pack"},
                          {"type":"app","id":12,"name":"café"},
                          {"id":13,"name":"Other","tiny_image":"https://evil.example/x.jpg"},
                          {"type":"app","id":10,"name":"Again"}]}
                        """);
                    c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
                }
                catch { }
        });
        Environment.SetEnvironmentVariable("WELVAVEL_STEAM_URL", $"http://127.0.0.1:{port}");
        try
        {
            Assert.Empty(await RoomGame.SearchAsync(" a "));                   // too short: nothing is asked
            Assert.Empty(asked);
            var found = JsonSerializer.SerializeToElement(await RoomGame.SearchAsync("cafe")).EnumerateArray().ToList();
            Assert.Equal(["Café", "Other"], found.Select(x => x.Str("name")));
            Assert.Equal([10L, 13L], found.Select(x => x.Num("app")));
            Assert.StartsWith("https://shared.akamai.steamstatic.com/", found[0].Str("img"));
            Assert.Equal(JsonValueKind.Null, found[1].GetProperty("img").ValueKind);
            Assert.StartsWith("/api/storesearch/?term=cafe&", Assert.Single(asked));
        }
        finally { http.Stop(); Environment.SetEnvironmentVariable("WELVAVEL_STEAM_URL", null); }
    }
}
