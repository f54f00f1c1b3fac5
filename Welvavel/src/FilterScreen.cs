using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Welvavel;

// Bir monitörün filtresi: ekranın görüntüsü GPU'da seçili efektten geçirilir ve ekranın üstündeki
// tıklamaları geçiren, kendisi yakalamaya girmeyen bir pencerede gösterilir. Her ekranın kendi
// iş parçacığı, aygıtı ve penceresi var; hepsi ScreenFilter.Params'ı okur.
sealed class FilterScreen
{
    /// <summary>
    /// One pixel shader for every effect: p0 is the effect's index in ScreenFilter.Defs, p1..p8 its
    /// options in Defs order, then the clock (s) and the screen size. The full-screen triangle is
    /// the same as HdrToSdr's.
    /// </summary>
    const string Shader = """
        Texture2D<float4> src : register(t0);
        SamplerState smp : register(s0);
        cbuffer P : register(b0) { float kind, o1, o2, o3, o4, o5, o6, o7, o8, time, w, h; };
        struct V { float4 pos : SV_Position; float2 uv : TEXCOORD0; };
        V vs(uint id : SV_VertexID) { V o; o.uv = float2((id << 1) & 2, id & 2); o.pos = float4(o.uv * float2(2, -2) + float2(-1, 1), 0, 1); return o; }
        static const float3 K = float3(0.2126, 0.7152, 0.0722);
        float rnd(float2 p) { return frac(sin(dot(p, float2(12.9898, 78.233)) + time * 0.001) * 43758.5453); }
        float noise(float2 uv, float px) { return rnd(floor(uv * float2(w, h) / max(px, 1)) + floor(time * 24)); }
        float vig(float2 uv, float a) { float2 d = uv - 0.5; return 1 - a * saturate(dot(d, d) * 2.2); }
        float3 at(float2 uv) { return src.SampleLevel(smp, uv, 0).rgb; }
        float3 blur(float2 uv, float lod) { return src.SampleLevel(smp, uv, lod).rgb; }
        float3 quant(float3 c, float n, float2 pos, float dither) {
          float d = dither * ((fmod(pos.x + pos.y * 2, 4) / 4) - 0.375);
          return floor(c * (n - 1) + 0.5 + d) / (n - 1);
        }
        float3 crt(float2 uv, float2 pos) {
          float2 d = uv - 0.5; uv = 0.5 + d * (1 + o4 * 0.25 * dot(d, d));
          if (any(uv < 0) || any(uv > 1)) return 0;
          float b = o6 / w * 3;
          float3 c = float3(at(uv + float2(b, 0)).r, at(uv).g, at(uv - float2(b, 0)).b);
          c += o5 * 0.5 * blur(uv, 3);
          float line = o2 == 0 ? 2 : o2 == 1 ? 3 : o2 == 2 ? 4 : 6;
          c *= 1 - o3 * 0.5 * (fmod(pos.y, line) < line / 2 ? 0 : 1);
          int m = (int)o1; float3 mask = 1;
          if (m == 1) mask = fmod(pos.x, 3) < 1 ? float3(1, .7, .7) : fmod(pos.x, 3) < 2 ? float3(.7, 1, .7) : float3(.7, .7, 1);
          if (m == 2) mask = fmod(pos.x + (fmod(pos.y, 2) < 1 ? 0 : 1.5), 3) < 1.5 ? float3(1, .8, 1) : float3(.8, 1, .8);
          if (m == 3) mask = fmod(floor(pos.x / 2) + floor(pos.y / 2), 2) < 1 ? 1 : 0.75;
          c *= mask * 1.15;
          c += (noise(uv, 1) - 0.5) * o8 * 0.2;
          return c * vig(uv, o7);
        }
        float3 grey(float3 c, float contrast) { float y = dot(c, K); return saturate((y - 0.5) * (0.5 + contrast * 1.5) + 0.5); }
        float4 ps(V i) : SV_Target {
          float2 uv = i.uv, pos = i.pos.xy; float3 c = at(uv); int k = (int)kind;
          if (k == 0) c = crt(uv, pos);
          else if (k == 1) { float y = grey(c, o1).r; float3 t = o2 == 1 ? float3(1.05, 1, .92) : o2 == 2 ? float3(.93, 1, 1.07) : 1; c = y * t + (noise(uv, 1) - 0.5) * o3 * 0.3; }
          else if (k == 2) { float y = dot(c, K); float3 s = float3(y * 1.07 + .05, y * .95 + .02, y * .75); c = lerp(c, s, o1); c = lerp(c, .55 + c * .4, o2 * .5); c = c * vig(uv, o3) + (noise(uv, 1) - .5) * o4 * .25; }
          else if (k == 3) { float n = noise(uv, 1 + o2 * 4) - 0.5; c += (o3 > 0.5 ? n : float3(n, noise(uv + .3, 1 + o2 * 4) - .5, noise(uv + .7, 1 + o2 * 4) - .5)) * o1 * .4; c = lerp(c, c * float3(1.05, 1, .85) + .03, o4); c *= vig(uv, o5); }
          else if (k == 4) { float band = sin(uv.y * 6 + time * 2) * o1 * 0.01; float s = o2 * 4 / w; float2 u = uv + float2(band + (rnd(float2(floor(uv.y * h / 3), floor(time * 30))) - .5) * o1 * .004, 0); c = float3(at(u + float2(s, 0)).r, at(u).g, at(u - float2(s, 0)).b); c += (noise(uv, 2) - .5) * o3 * .35; }
          else if (k == 5) { float px = 2 + o2 * 10; float2 cell = (floor(pos / px) + .5) * px / float2(w, h); float y = dot(at(cell), K); y = floor(y * 3.99) / 3; int p = (int)o1; float3 d = p == 1 ? float3(.55, .55, .55) : p == 2 ? float3(.45, .35, .55) : p == 3 ? float3(.55, .35, .25) : float3(.56, .64, .06); float3 l = p == 1 ? float3(.95, .95, .95) : p == 2 ? float3(.9, .85, 1) : p == 3 ? float3(1, .9, .7) : float3(.8, .87, .4); c = lerp(d * .3, l, y); float2 g = frac(pos / px); c *= 1 - o3 * .35 * (g.x < .12 || g.y < .12); }
          else if (k == 6) { float px = 2 + o1 * 22; float2 cell = (floor(pos / px) + .5) * px / float2(w, h); c = quant(blur(cell, log2(px)), 2 + floor(o2 * 14), floor(pos / px), o3); }
          else if (k == 7) { float y = dot(c, K) * (1 + o1 * 4); c = float3(.1, 1, .2) * saturate(y) + (noise(uv, 1.5) - .5) * o2 * .35; if (o3 > .5) { float2 d = (uv - .5) * float2(w / h, 1); c *= smoothstep(.48, .44, length(d)); } c *= vig(uv, .6); }
          else if (k == 8) c = o1 > .5 ? c - dot(c, K) + (1 - dot(c, K)) : 1 - c;
          else { float e = length(float2(dot(at(uv + float2(1 / w, 0)) - at(uv - float2(1 / w, 0)), K), dot(at(uv + float2(0, 1 / h)) - at(uv - float2(0, 1 / h)), K))); c = quant(c, 3 + floor(o2 * 6), pos, 0); float2 g = frac(pos / 6) - .5; c *= 1 - o3 * .3 * (length(g) < .25 * (1 - dot(c, K))); c *= 1 - saturate(e * 6 * o1); }
          return float4(saturate(c), 1);
        }
        """;

    public nint Monitor { get; }
    readonly nint welvavelWindow;
    readonly Thread thread;
    readonly AutoResetEvent wake = new(false);
    volatile bool stopped;
    ShowForm? form;

    public FilterScreen(nint monitor, nint welvavelWindow)
    {
        Monitor = monitor;
        this.welvavelWindow = welvavelWindow;
        thread = new Thread(Run) { IsBackground = true, Name = "filtre " + monitor };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>Parameters or the pause changed: draw the next frame now.</summary>
    public void Poke() => wake.Set();

    /// <summary>Closes this screen's window and ends its thread (waits at most a second).</summary>
    public void Stop()
    {
        stopped = true;
        wake.Set();
        try { form?.BeginInvoke(new Action(() => form.Close())); } catch { }
        if (Thread.CurrentThread != thread) thread.Join(1000);
    }

    Rectangle Bounds() => Screen.AllScreens.Select(s => s.Bounds).FirstOrDefault(b => Native.MonitorAt(new Point(b.X + b.Width / 2, b.Y + b.Height / 2)) == Monitor);

    void Run()
    {
        ID3D11Device? device = null;
        ID3D11DeviceContext? ctx = null;
        try
        {
            var result = D3D11.D3D11CreateDevice((IDXGIAdapter?)null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 }, out device, out _, out ctx);
            if (result.Failure) { ScreenFilter.Fail(this, L.T("Ekran kartı filtreyi çalıştıramadı", "The graphics card couldn't run the filter") + $" (0x{result.Code:X8})"); return; }
            var bounds = Bounds();
            if (bounds.IsEmpty) { ScreenFilter.Rebuild(); return; }
            using var vs = device.CreateVertexShader(Compiler.Compile(Shader, "vs", "filter", "vs_5_0").ToArray());
            using var ps = device.CreatePixelShader(Compiler.Compile(Shader, "ps", "filter", "ps_5_0").ToArray());
            using var sampler = device.CreateSamplerState(SamplerDescription.LinearClamp);
            using var consts = device.CreateBuffer(48, BindFlags.ConstantBuffer);
            uint w = (uint)bounds.Width, h = (uint)bounds.Height;
            // Mip'ler yalnızca bulanık örnek alan efektler için (ScreenFilter.Mips).
            using var input = device.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, w, h, 1, 0,
                BindFlags.ShaderResource | BindFlags.RenderTarget, miscFlags: ResourceOptionFlags.GenerateMips));
            using var inputView = device.CreateShaderResourceView(input);
            using var output = device.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, w, h, 1, 1, BindFlags.RenderTarget));
            using var target = device.CreateRenderTargetView(output);
            using var staging = device.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, w, h, 1, 1, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));

            using var shown = new ShowForm(bounds, welvavelWindow);
            form = shown;
            var loop = new Thread(() => Frames(device, ctx, vs, ps, sampler, consts, input, inputView, output, target, staging, bounds)) { IsBackground = true };
            shown.Shown += (_, _) => loop.Start();
            Application.Run(shown);
            stopped = true;
            wake.Set();
            loop.Join(1000);
        }
        catch (Exception e)
        {
            // After Stop a failing teardown is nobody's concern.
            if (!stopped)
            {
                Log.Write("filtre", "ekran " + Monitor + ": " + e.Message);
                ScreenFilter.Fail(this, e.Message);
            }
        }
        finally
        {
            ctx?.Dispose();
            device?.Dispose();
        }
    }

    /// <summary>
    /// The frame loop: the screen under the window (which stays out of capture) is grabbed, run
    /// through the shader and shown. A still effect redraws twice a second, an animated one about
    /// 30 times; a pause hides the window until the next Poke.
    /// </summary>
    void Frames(ID3D11Device device, ID3D11DeviceContext ctx, ID3D11VertexShader vs, ID3D11PixelShader ps, ID3D11SamplerState sampler,
        ID3D11Buffer consts, ID3D11Texture2D input, ID3D11ShaderResourceView inputView, ID3D11Texture2D output,
        ID3D11RenderTargetView target, ID3D11Texture2D staging, Rectangle bounds)
    {
        int w = bounds.Width, h = bounds.Height;
        var pixels = new byte[w * h * 4];
        try
        {
            while (!stopped)
            {
                if (ScreenFilter.Paused)
                {
                    form!.Pause();
                    wake.WaitOne(1000);
                    continue;
                }
                using (var grab = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                {
                    using (var g = Graphics.FromImage(grab)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    var data = grab.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try { Marshal.Copy(data.Scan0, pixels, 0, pixels.Length); } finally { grab.UnlockBits(data); }
                }
                ctx.UpdateSubresource(pixels, input, 0, (uint)(w * 4));
                if (ScreenFilter.Mips) ctx.GenerateMips(inputView);
                var p = ScreenFilter.Params;
                ctx.UpdateSubresource(new float[] { p[0], p[1], p[2], p[3], p[4], p[5], p[6], p[7], p[8], (float)ScreenFilter.Clock.Elapsed.TotalSeconds, w, h }, consts);
                ctx.OMSetRenderTargets(target);
                ctx.RSSetViewport(0, 0, w, h);
                ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
                ctx.VSSetShader(vs);
                ctx.PSSetShader(ps);
                ctx.PSSetShaderResource(0, inputView);
                ctx.PSSetSampler(0, sampler);
                ctx.PSSetConstantBuffer(0, consts);
                ctx.Draw(3, 0);
                ctx.CopyResource(staging, output);
                var map = ctx.Map(staging, 0);
                var frame = new Bitmap(w, h, PixelFormat.Format32bppRgb);
                try
                {
                    var data = frame.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                    for (int y = 0; y < h; y++) Native.CopyMemory(data.Scan0 + y * data.Stride, map.DataPointer + (nint)(y * map.RowPitch), (nuint)(w * 4));
                    frame.UnlockBits(data);
                }
                finally { ctx.Unmap(staging, 0); }
                form!.Present(frame);
                wake.WaitOne(ScreenFilter.Animated ? 33 : 500);
            }
        }
        catch (Exception e)
        {
            if (stopped) return;
            // A lost device (driver update, sleep, a GPU reset) is rebuilt; anything else ends the filter.
            bool lost;
            try { lost = device.DeviceRemovedReason.Failure; } catch { lost = true; }
            if (lost) { Log.Write("filtre", "aygıt kayboldu: " + e.Message); ScreenFilter.Rebuild(); }
            else ScreenFilter.Fail(this, e.Message);
        }
    }

    /// <summary>The window the filtered frame is shown in: over the whole monitor, under Welvavel's own window.</summary>
    sealed class ShowForm : Form
    {
        readonly nint below;
        Bitmap? frame;

        public ShowForm(Rectangle bounds, nint welvavel)
        {
            below = welvavel;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
            TopMost = true;
            BackColor = Color.Black;
            DoubleBuffered = true;
            Text = "Welvavel filtre";
        }

        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x80000 /*WS_EX_LAYERED*/ | 0x20 /*WS_EX_TRANSPARENT*/ | 0x80 /*WS_EX_TOOLWINDOW*/ | 0x8000000 /*WS_EX_NOACTIVATE*/;
                return cp;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The window must not see itself: it is left out of every capture (WDA_EXCLUDEFROMCAPTURE),
            // and it sits just under Welvavel's window, which stays unfiltered.
            Native.SetWindowDisplayAffinity(Handle, 0x11);
            if (below != 0) Native.SetWindowPos(Handle, below, 0, 0, 0, 0, 0x1 | 0x2 | 0x10 /*NOSIZE|NOMOVE|NOACTIVATE*/);
        }

        public void Present(Bitmap next)
        {
            BeginInvoke(new Action(() =>
            {
                var old = frame;
                frame = next;
                old?.Dispose();
                if (!Visible) Show();
                Invalidate();
            }));
        }

        public void Pause() => BeginInvoke(new Action(Hide));

        protected override void OnPaint(PaintEventArgs e)
        {
            if (frame != null) e.Graphics.DrawImageUnscaled(frame, 0, 0);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) frame?.Dispose();
            base.Dispose(disposing);
        }
    }
}
