using System.Text.Json;

namespace Welvavel.Tests;

/// <summary>Job 5: the notification hub shows a note, or keeps it unseen in the list while do-not-disturb is on.</summary>
[Collection("program")]
public class NotifyTests(DockApp fx)
{
    [Fact]
    public void The_morning_summary_is_shown_or_waits_unseen_while_do_not_disturb_is_on()
    {
        fx.Premium(true);
        try
        {
            fx.Send("dnd", new { on = false });
            Assert.True(Json.Bool(fx.Send("morningNow"), "ok"));
            var shown = fx.Pushed("notify");
            Assert.NotNull(shown);
            Assert.StartsWith("Good ", Json.Str(Json.Obj(shown.Value, "data"), "title"));
            Assert.True(Json.Bool(Json.Obj(Json.Obj(fx.Pushed("noteAdd")!.Value, "data"), "n"), "seen"));

            fx.Send("dnd", new { on = true });
            Assert.True(Json.Bool(fx.Send("morningNow"), "ok"));
            var kept = fx.Pushed("noteAdd");
            Assert.NotNull(kept);
            Assert.False(Json.Bool(Json.Obj(Json.Obj(kept.Value, "data"), "n"), "seen"));
            Assert.Null(fx.Pushed("notify", seconds: 1));
        }
        finally { fx.Send("dnd", new { on = false }); fx.Premium(false); }
    }
}
