using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace Welvavel;

internal sealed class Money
{
    /// <summary>
    /// Each new entry gets its own 32-character hex id without dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Date { get; set; } = "";
    public decimal Amount { get; set; }
    /// <summary>
    /// New entries default to "out".
    /// </summary>
    public string Type { get; set; } = "out";
    public string Cat { get; set; } = "";
    public string Note { get; set; } = "";
    /// <summary>Hesap kimliği (transferde kaynak); hesapsızsa null.</summary>
    public string? Account { get; set; }
    /// <summary>Transferin hedef hesabı ("move").</summary>
    public string? To { get; set; }
    /// <summary>Yinelenen kalemden yazıldıysa onun kimliği.</summary>
    public string? Rec { get; set; }
}
