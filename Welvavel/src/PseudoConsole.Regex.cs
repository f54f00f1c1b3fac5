using System.Text.RegularExpressions;

namespace Welvavel;

// net48'de [GeneratedRegex] kaynak üreteci yok: yöntemin gövdesi aynı desenle burada.
sealed partial class PseudoConsole
{
    static readonly Regex controlRun = new(@"\x1b\[[0-9;?<>=]*[ -/]*[@-~]|\x1b\][^\x07\x1b]*(?:\x07|\x1b\\)|\x1b[()][0-9A-Za-z]|\x1b[=>78]", RegexOptions.Compiled);
    private static partial Regex ControlRun() => controlRun;
}
