namespace Welvavel.Tests;

public class SecretTests
{
    [Fact]
    public void Protect_round_trips_and_unreadable_gives_null()
    {
        var c = Secret.Protect("hunter2 ğüş");
        Assert.NotNull(c);
        Assert.DoesNotContain("hunter2", c);
        Assert.Equal("hunter2 ğüş", Secret.Unprotect(c));
        Assert.Null(Secret.Protect(null));
        Assert.Null(Secret.Unprotect(null));
        Assert.Null(Secret.Unprotect("düz metin, base64 değil"));
        Assert.Null(Secret.Unprotect(Convert.ToBase64String(new byte[] { 1, 2, 3, 4 })));
    }
}
