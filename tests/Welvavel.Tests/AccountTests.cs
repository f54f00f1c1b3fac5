namespace Welvavel.Tests;

// Her test kendi "bilgisayarında" (CloudDevice: ayrı AppDomain ve veri klasörü) koşar.
public class AccountTests
{
    [Fact]
    public void Premium_stays_off_with_the_stand_ins_and_follows_only_a_paid_plan()
    {
        var s = CloudDevice.Server;
        // Ayarlarda "premium" yazması, seçili sağlayıcı ve kişilik bir şey açmaz.
        var pc = CloudDevice.Open("premium@example.test", """{"accountPremium":true,"accountPremiumUntil":99999999999999,"aiProvider":"claude","personality":"kanka"}""");
        Assert.False(pc.PremiumAfterRefresh());
        Assert.Equal("ollama", pc.Provider);
        Assert.Equal("standart", pc.Personality);
        Assert.Equal("ollama", pc.AiOrFallback("claude"));
        Assert.Equal("false", pc.Setting("accountPremium"));   // son yanıt ayara yazıldı

        var uid = s.SignIn("premium@example.test").Uid;
        s.SetPlan(uid, "monthly", until: Time.NowMs - 60_000);   // süresi geçmiş abonelik
        Assert.False(pc.PremiumAfterRefresh());

        s.SetPlan(uid, "yearly");
        pc.TrustLocalAuth(false);                                  // WELVAVEL_AUTH_URL'deki bir sunucu plan veremez
        Assert.False(pc.PremiumAfterRefresh());
        pc.TrustLocalAuth(true);
        Assert.True(pc.PremiumAfterRefresh());
        Assert.Equal("claude", pc.Provider);
        Assert.Equal("kanka", pc.Personality);
        Assert.Equal("gemini", pc.AiOrFallback("gemini"));
        Assert.Equal("ollama", pc.AiOrFallback("bilinmeyen"));

        s.SetPlan(uid, "none");
        Assert.False(pc.PremiumAfterRefresh());
    }

    [Fact]
    public void A_refresh_token_the_service_refuses_signs_the_account_out()
    {
        var pc = CloudDevice.Open("cikis@example.test");
        Assert.NotNull(pc.Token());
        pc.Settings(pc.Read("settings.json")!.Replace("\"accountRefresh\":\"r-", "\"accountRefresh\":\"x-"));
        Assert.Null(pc.Token());
        Assert.False(pc.SignedIn);
        Assert.False(pc.PremiumAfterRefresh());
    }

    [Fact]
    public void RoomAccount_key_in_the_account_is_kept_on_each_computer_and_read_back()
    {
        // Mono'da ECDsa.Create(ECCurve) yok: anahtar (RFC 7515 A.3'teki P-256 anahtarı) hesaba önceden yazılır.
        const string id = "test-anahtar-1";
        var key = $$$"""{"id":"{{{id}}}","pk":"AAAA","jwk":{"kty":"EC","crv":"P-256","x":"f83OJ3D2xF1Bg8vub9tLe1gHMzV76e8Tus9uPHvRVEU","y":"x_FEzRu9m36HLN_tue659LNpXW6pCyStikYjKIWI5a0","d":"jpsQnnGQmL-YBIffH1136cspYG6-0iY7X1fCE9-E9LI"}}""";
        var a = CloudDevice.Open("oda@example.test");
        Assert.True(a.WriteAccount("roomKey", key));
        a.RoomSync();                                // hesaptaki anahtar bu bilgisayara alınır
        Assert.Equal(id, a.RoomKeyId());
        Assert.DoesNotContain(id, a.Read("rooms/account.json")!);   // dosyada şifreli

        var b = CloudDevice.Open("oda@example.test");
        b.RoomSync();
        Assert.Equal(id, b.RoomKeyId());
        b.RoomSync();
        Assert.Contains(id, b.RoomKeyInAccount());   // yeniden eşitleme üstüne başka anahtar yazmaz
    }
}
