/*
 * Mixes up to two buffered float sample streams into one clamped output under a lock, and declares
 * immutable records for bilingual text lines, songs and weather state.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Buffers;
using System.Drawing.Imaging;
using System.Media;
using System.Windows.Forms;
using ZXing;
using ZXing.Common;

namespace Welvavel;

sealed partial class WelvavelContext : ApplicationContext
{
    sealed partial class PcmMix
    {
        readonly List<float> a = [], b = [];
        readonly object gate = new();
        /// <summary>Reads are asymmetric — you get all of one stream, up to as much of the
        /// other — so an unmatched gap grows forever. Past 2 sec, pair whatever is there.</summary>
        public float[] Take()
        {
            lock (gate)
            {
                if (!Two)
                {
                    var m = a.ToArray(); a.Clear();
                    return m;
                }
                // Normally only the paired prefix is mixed and the excess waits; e.g. a=40000,
                // b=5000 exceeds the 32000 gap, so n=40000 and b's missing samples count as zero.
                var n = Math.Min(a.Count, b.Count);
                if (Math.Max(a.Count, b.Count) - n > 32000) n = Math.Max(a.Count, b.Count);
                var o = new float[n];
                for (var i = 0; i < n; i++)
                    o[i] = Math.Clamp((i < a.Count ? a[i] : 0) + (i < b.Count ? b[i] : 0), -1f, 1f);
                // Min guards RemoveRange when n exceeds the shorter list.
                a.RemoveRange(0, Math.Min(n, a.Count));
                b.RemoveRange(0, Math.Min(n, b.Count));
                return o;
            }
        }
    }
    sealed record Line(string TrTitle, string TrBody, string EnTitle, string EnBody);

    public sealed record Song(string Title, string Artist, string Album, string Art, int Seconds, string Url);

    sealed record WxState(string Kind, int Level, double Wind, string Place, string Source, long At, string Error);
}
