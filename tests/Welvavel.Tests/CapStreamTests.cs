namespace Welvavel.Tests;

public class CapStreamTests
{
    [Fact]
    public void Words_queue_in_order_skip_empty_and_reset_once()
    {
        var c = new CapStream();
        c.Add([("bir", false), ("", true), ("iki", true)]);
        Assert.Equal(2, c.Pending);
        Assert.True(c.Take(out var w));
        Assert.Equal(("bir", false), w);
        c.Reset();
        Assert.Equal(0, c.Pending);
        Assert.False(c.Take(out _));
        Assert.True(c.TakeReset());
        Assert.False(c.TakeReset());          // işaret bir kez okunur
    }
}
