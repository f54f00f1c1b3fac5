using System.Text.RegularExpressions;

namespace Welvavel;

// net48'de [GeneratedRegex] kaynak üreteci yok: yöntemin gövdesi aynı desenle burada.
sealed partial class ClaudeService
{
    static readonly Regex actionRegex = new(@"\[\[([a-zA-ZçğıöşüÇĞİÖŞÜ]+)(?:\|(.*?))?\]\]", RegexOptions.Compiled);
    private static partial Regex ActionRegex() => actionRegex;
}
