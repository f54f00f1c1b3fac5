// Stands in for Ical.Net's serialization layer (Ical.Net.Serialization): reads the content
// lines of ICS text (RFC 5545 §3.1): unfolding, parameters, text unescaping, date values.
using System.Globalization;
using System.Text;
using Ical.Net.DataTypes;

namespace Ical.Net.Serialization;

/// <summary>One unfolded content line: NAME;PARAM=VALUE:value.</summary>
internal sealed class ContentLine(string name, Dictionary<string, string> parameters, string value)
{
    public string Name { get; } = name;
    public Dictionary<string, string> Parameters { get; } = parameters;
    public string Value { get; } = value;
}

internal static class ContentLines
{
    public static IEnumerable<ContentLine> Read(string text)
    {
        var sb = new StringBuilder();
        foreach (var raw in text.Split(["\r\n", "\n", "\r"], StringSplitOptions.None))
        {
            // A line that starts with a space or tab continues the previous one (folding).
            if (raw.Length > 0 && (raw[0] == ' ' || raw[0] == '\t')) { sb.Append(raw, 1, raw.Length - 1); continue; }
            if (sb.Length > 0 && Parse(sb.ToString()) is { } line) yield return line;
            sb.Clear().Append(raw);
        }
        if (sb.Length > 0 && Parse(sb.ToString()) is { } last) yield return last;
    }

    private static ContentLine? Parse(string line)
    {
        // The name ends at the first ';' or ':'; the value starts at the first ':' outside quotes.
        int i = 0;
        while (i < line.Length && line[i] != ';' && line[i] != ':') i++;
        if (i == 0 || i == line.Length) return null;
        var name = line.Substring(0, i).Trim().ToUpperInvariant();
        var ps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (i < line.Length && line[i] == ';')
        {
            int eq = line.IndexOf('=', i);
            if (eq < 0) return null;
            var key = line.Substring(i + 1, eq - i - 1).Trim();
            var val = new StringBuilder();
            bool quoted = false;
            for (i = eq + 1; i < line.Length && (quoted || (line[i] != ';' && line[i] != ':')); i++)
                if (line[i] == '"') quoted = !quoted; else val.Append(line[i]);
            ps[key] = val.ToString();
        }
        return i < line.Length ? new ContentLine(name, ps, line.Substring(i + 1)) : null;
    }

    /// <summary>TEXT values: \n, \, \; \\ escapes.</summary>
    public static string Unescape(string s)
    {
        if (s.IndexOf('\\') < 0) return s;
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
            char c = s[++i];
            sb.Append(c is 'n' or 'N' ? '\n' : c);
        }
        return sb.ToString();
    }

    /// <summary>DATE (yyyyMMdd) or DATE-TIME (yyyyMMddTHHmmss, trailing Z for UTC; TZID names a zone,
    /// none means floating local time).</summary>
    public static CalDateTime Date(string value, string? tzId)
    {
        value = value.Trim();
        if (value.Length == 8)
            return new CalDateTime(DateTime.ParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture), false);
        bool utc = value.EndsWith("Z", StringComparison.OrdinalIgnoreCase);
        var v = DateTime.ParseExact(utc ? value.Substring(0, value.Length - 1) : value, "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
        return new CalDateTime(v, true, utc ? "UTC" : tzId);
    }
}
