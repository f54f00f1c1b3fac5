using System.Text.Json;

namespace Welvavel.Tests;

public class JsonTests
{
    static JsonElement Parse(string s) => JsonDocument.Parse(s).RootElement;

    [Fact]
    public void Accessors_tolerate_missing_and_wrong_kinds()
    {
        var e = Parse("""{"s":"a","n":2.9,"neg":-2.9,"b":true,"o":{"x":"y"},"w":5}""");
        Assert.Equal("a", e.Str("s"));
        Assert.Equal("", e.Str("w"));          // sayı, dize değil
        Assert.Equal("", e.Str("yok"));
        Assert.Equal(2, e.Num("n"));           // sıfıra doğru kesilir
        Assert.Equal(-2, e.Num("neg"));
        Assert.Equal(0, e.Num("s"));
        Assert.True(e.Bool("b"));
        Assert.False(e.Bool("s"));
        Assert.Equal("y", e.Obj("o").Str("x"));
        Assert.Equal("", e.Obj("yok").Str("x")); // zincir Undefined üzerinde de boş döner
        Assert.Equal(0, Parse("[1]").Num("n"));
        Assert.False(Parse("[1]").Has("n"));
    }

    [Fact]
    public void Fallback_forms_used_by_settings()
    {
        var e = Parse("""{"n":22.7,"s":"x","e":"","a":[1,2],"o":{}}""");
        Assert.Equal(22, e.Num("n", 15));      // int, kırpılır
        Assert.Equal(15, e.Num("s", 15));      // sayı değil → yedek
        Assert.Equal(15, e.Num("yok", 15));
        Assert.Equal("x", e.Str("s", "claude"));
        Assert.Equal("claude", e.Str("e", "claude")); // boş → yedek
        Assert.Equal("claude", e.Str("n", "claude"));
        Assert.Equal(2, e.Arr("a").Length);
        Assert.Empty(e.Arr("o"));
        Assert.Empty(e.Arr("yok"));
    }

    [Fact]
    public void WellFormed_replaces_only_lone_surrogates()
    {
        var plain = "abc";
        Assert.Same(plain, Json.WellFormed(plain));
        Assert.Equal("a😀b", Json.WellFormed("a😀b"));
        Assert.Equal("a\uFFFDb\uFFFD", Json.WellFormed("a\uD83Db\uDE00"));
        Assert.Equal("\"x\uFFFD\"", JsonSerializer.Serialize("x\uD800", Json.Options).Replace("\\uFFFD", "\uFFFD"));
    }

    [Fact]
    public void WellFormed_element_fixes_escapes_but_keeps_pairs_and_backslashes()
    {
        var e = Json.WellFormed(Parse("""{"a":"\ud800x","b":"\ud83d\ude00","c":"\\ud800"}"""));
        Assert.Equal("\uFFFDx", e.Str("a"));
        Assert.Equal("😀", e.Str("b"));
        Assert.Equal("\\ud800", e.Str("c"));   // kaçırılmış ters eğik çizgi: kaçış değil, metin
    }
}
