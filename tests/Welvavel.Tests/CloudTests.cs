using System.Text.Json.Nodes;

namespace Welvavel.Tests;

// Bulut yedeği, pano ve hata bildirimi; bulut CloudDevice.Server (Firestore yerine geçen sunucu).
public class CloudTests
{
    [Fact]
    public void Backup_then_merge_on_a_second_computer_and_back()
    {
        var a = CloudDevice.Open("yedek@example.test", """{"volume":33,"monitorName":"A ekranı"}""");
        a.Write("yapilacaklar.json", """[{"id":"a1","text":"süt al","created":1}]""");
        var att = Path.Combine(a.Dir, "notlar", "n1", "liste.txt");
        a.Write("notlar/n1/liste.txt", "ek dosya");
        a.Write("notlar.json", $$"""[{"id":"n1","text":"not","files":[{"copy":{{JsonValue.Create(att).ToJsonString()}}}]}]""");
        a.BackUp();
        Assert.Null(a.CloudError);

        var b = CloudDevice.Open("yedek@example.test", """{"volume":50,"monitorName":"B ekranı"}""");
        b.Write("yapilacaklar.json", """[{"id":"b1","text":"ekmek al","created":2}]""");
        b.Startup();
        var todos = JsonNode.Parse(b.Read("yapilacaklar.json")!)!.AsArray().Select(x => x!["id"]!.GetValue<string>()).ToList();
        Assert.Equal(["a1", "b1"], todos.OrderBy(x => x));
        Assert.Equal("33", b.Setting("volume"));                 // bulut ayarı gelir
        Assert.Equal("B ekranı", b.Setting("monitorName"));  // bilgisayara özel ayar kalır
        var copy = JsonNode.Parse(b.Read("notlar.json")!)![0]!["files"]![0]!["copy"]!.GetValue<string>();
        Assert.Equal(Path.Combine(b.Dir, "notlar", "n1", "liste.txt"), copy);
        Assert.Equal("ek dosya", b.ReadSoon("notlar/n1/liste.txt"));  // ek, arkadan indirilir

        b.BackUp();
        Assert.Null(b.CloudError);
        a.Startup();
        Assert.Contains("b1", a.Read("yapilacaklar.json"));
    }

    [Fact]
    public void Clipboard_put_on_one_computer_is_read_on_another()
    {
        var a = CloudDevice.Open("pano@example.test");
        var b = CloudDevice.Open("pano@example.test");
        Assert.Null(b.ClipHead());                                // henüz bir şey yok
        var data = Enumerable.Range(0, 2_000_000).Select(i => (byte)(i * 7)).ToArray();
        a.ClipPut("file", "", data);
        var head = JsonNode.Parse(b.ClipHead()!)!;
        Assert.Equal("file", head["kind"]!.GetValue<string>());
        Assert.Equal(3, head["parts"]!.GetValue<long>());
        Assert.Equal(data, b.ClipParts(3));
        Assert.Empty(b.ClipParts(4));                             // eksik parça: dosya hiç yok sayılır
        a.ClipPut("text", "merhaba", null);
        Assert.Equal("merhaba", JsonNode.Parse(b.ClipHead()!)!["text"]!.GetValue<string>());
    }

    [Fact]
    public void Bug_report_waits_in_the_outbox_offline_and_is_sent_later()
    {
        var pc = CloudDevice.Open("hata@example.test");
        var dead = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        dead.Start();
        var port = ((System.Net.IPEndPoint)dead.LocalEndpoint).Port;
        dead.Stop();
        pc.Env("WELVAVEL_REPORT_URL", $"http://127.0.0.1:{port}/macros/s/x/exec");
        Assert.False(pc.Report("dock açılmıyor"));
        Assert.Equal(1, pc.Outbox);
        pc.FlushReports();                                        // hâlâ çevrimdışı: bekler
        Assert.Equal(1, pc.Outbox);

        var before = CloudDevice.Server.Reports.Count;
        pc.Env("WELVAVEL_REPORT_URL", CloudDevice.Server.Url + "macros/s/x/exec");
        pc.FlushReports();
        Assert.Equal(0, pc.Outbox);
        Assert.Contains(CloudDevice.Server.Reports.Skip(before), r => r["text"]!.GetValue<string>() == "dock açılmıyor");
    }
}
