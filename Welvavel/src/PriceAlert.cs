/*
 * Holds one price alert as a plain settable record whose text properties default to non-null
 * values, with Kind starting as crypto and Dir as above.
 */
namespace Welvavel;

using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Velopack;

sealed class PriceAlert
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "crypto";
    public string Code { get; set; } = "";
    public string Dir { get; set; } = "above";
    public decimal Target { get; set; }
    public string Cur { get; set; } = "";
    public long Created { get; set; }
    public long Hit { get; set; }
    public decimal HitPrice { get; set; }
}
