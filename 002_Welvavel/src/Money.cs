using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace Welvavel;

internal sealed class Money
{
    /// <summary>
    /// Each new entry gets its own 32-character hex id without dashes.
    /// </summary>
    public string Id = Guid.NewGuid().ToString("N");
    public string Date = "";
    public decimal Amount;
    /// <summary>
    /// New entries default to "out".
    /// </summary>
    public string Type = "out";
    public string Category = "";
    public string Note = "";
}
