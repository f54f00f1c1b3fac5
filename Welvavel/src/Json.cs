/*
 * Provides the shared serializer options and tolerant readers for JsonElement. The options use the
 * Web defaults, omit null properties, write compact output, and pass every written string through
 * WellFormed. One WellFormed overload fixes a .NET string. The other works on a parsed element by
 * rewriting escapes in its raw text with two regexes, then re-parsing. The extension readers
 * return an empty string, zero, false, a fallback or an empty array instead of throwing when a
 * property is missing or has the wrong kind.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Welvavel;

static class Json
{
    // Yazılan her dize tek kalmış vekil karakterlerden arındırılır.
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        Converters = { new WellFormedString() },
    };

    /// <summary>
    /// Strings are read unchanged; only writing replaces unpaired surrogates.
    /// </summary>
    sealed class WellFormedString : JsonConverter<string>
    {
        public override string? Read(ref Utf8JsonReader reader, Type t, JsonSerializerOptions o) => reader.GetString();
        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions o) => writer.WriteStringValue(WellFormed(value));
    }

    /// <summary>Tek başına kalmış vekil karakterler U+FFFD ile değiştirilir; geçerli
    /// eşler olduğu gibi kalır.</summary>
    public static string WellFormed(string s)
    {
        // Vekil karakter yoksa dize olduğu gibi döner.
        int first = 0;
        while (first < s.Length && !char.IsSurrogate(s[first])) first++;
        if (first == s.Length) return s;
        var sb = new System.Text.StringBuilder(s.Length);
        // Characters before the first surrogate are copied in one call.
        sb.Append(s, 0, first);
        for (; first < s.Length; first++)
        {
            char c = s[first];
            if (char.IsHighSurrogate(c) && first + 1 < s.Length && char.IsLowSurrogate(s[first + 1]))
                sb.Append(c).Append(s[++first]);
            else
                sb.Append(char.IsSurrogate(c) ? '\uFFFD' : c);
        }
        return sb.ToString();
    }

    /// <summary>JSON metnindeki tek kalmış \uD800–\uDFFF kaçışlarını \ufffd ile değiştirir;
    /// geçerli eşlere ve kaçırılmış ters eğik çizgilere dokunmaz.</summary>
    public static JsonElement WellFormed(JsonElement e)
    {
        var raw = e.GetRawText();
        // Lone highs are replaced first. That way, any high escape left before a low escape is
        // part of a real pair when LoneLow checks it.
        var fixedText = LoneLow.Replace(LoneHigh.Replace(raw, @"\ufffd"), @"\ufffd");
        // Even when nothing changed, the element is cloned so the result does not depend on the
        // caller's document.
        if (ReferenceEquals(fixedText, raw) || fixedText == raw) return e.Clone();
        using var doc = JsonDocument.Parse(fixedText);
        // The clone outlives the disposed document.
        return doc.RootElement.Clone();
    }

    static readonly Regex LoneHigh = new(@"(?<=(?:^|[^\\])(?:\\\\)*)\\u[dD][89abAB][0-9a-fA-F]{2}(?!\\u[dD][c-fC-F][0-9a-fA-F]{2})");
    static readonly Regex LoneLow = new(@"(?<=(?:^|[^\\])(?:\\\\)*)(?<!\\u[dD][89abAB][0-9a-fA-F]{2})\\u[dD][c-fC-F][0-9a-fA-F]{2}");

    public static string Str(this JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// The number is read as a double and cast, which truncates toward zero: 2.9 gives 2 and -2.9
    /// gives -2. A missing value gives 0.
    /// </summary>
    public static long Num(this JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? (long)v.GetDouble() : 0;
    /// <summary>Eksik ya da sayı olmayan değerde <paramref name="fallback"/>; kesirli değer sıfıra doğru kırpılır.</summary>
    public static int Num(this JsonElement e, string name, int fallback) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : fallback;
    /// <summary>Eksik, dize olmayan ya da boş değerde <paramref name="fallback"/>.</summary>
    public static string Str(this JsonElement e, string name, string fallback) => e.Str(name) is { Length: > 0 } v ? v : fallback;
    /// <summary>Dizinin elemanları; eksik ya da dizi olmayan değerde boş dizi.</summary>
    public static JsonElement[] Arr(this JsonElement e, string name) => e.Obj(name) is { ValueKind: JsonValueKind.Array } v ? v.EnumerateArray().ToArray() : [];
    public static double Dbl(this JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
    /// <summary>
    /// True only for a JSON true; the string "true" gives false.
    /// </summary>
    public static bool Bool(this JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    public static bool Has(this JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out _);
    /// <summary>
    /// A missing property yields the default element (Undefined). Further Str, Num or Arr calls on
    /// it then return their empty defaults.
    /// </summary>
    public static JsonElement Obj(this JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;
}
