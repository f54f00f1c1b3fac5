using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Welvavel;

// HDR to BT.709 NV12 on the GPU : a linear-light tone map with an exposure gain, sRGB-style
// encoding, TV range. The shader samples the decoder's surface through an SRV, so nothing
// goes through system memory until the staging readback. Also converts a still, from a CPU
// rgba16f frame.
//
// The gain is content-relative : a small stat pass over a mip of the frame takes each pixel's
// channel maximum, a high percentile of that sets the gain so the content peaks near 1.0, and
// highlights above the knee are compressed back into (knee, 1].
sealed class HdrToSdr : IDisposable
{
    /// <summary>
    /// vs draws one oversized triangle: ids 0, 1, 2 give uv (0,0), (2,0), (0,2), which covers the
    /// whole viewport with a single Draw(3, 0). In tone, a channel max m above knee is remapped so
    /// that m == white lands exactly on 1. For example, with knee 0.85 and white 1.25, r = 0.15 and
    /// w = 0.4 / 0.15 ≈ 2.67, and t reaches w at m = 1.25, where t(1 + t/w²)/(1 + t) = 1. Scaling
    /// all three channels by y / m keeps hue. psUV divides by 1.8556 = 2(1 - 0.0722) and 1.5748 =
    /// 2(1 - 0.2126), so chroma spans ±0.5 before the 224/255 TV range.
    /// </summary>
    const string Shader = """

        Texture2D<float4> src : register(t0);
        SamplerState smp : register(s0);
        cbuffer C : register(b0) { float scale; float white; float knee; float base; float lod; float3 pad; };
        struct V { float4 pos : SV_Position; float2 uv : TEXCOORD0; };
        V vs(uint id : SV_VertexID) { V o; o.uv = float2((id << 1) & 2, id & 2); o.pos = float4(o.uv * float2(2, -2) + float2(-1, 1), 0, 1); return o; }
        float3 tone(float3 c) {
          c = max(c * scale, 0);
          float m = max(c.r, max(c.g, c.b));
          if (m > knee) {
            float r = 1 - knee;
            float t = (m - knee) / r;
            float w = max((white - knee) / r, 1.001);
            float y = knee + r * min(t * (1 + t / (w * w)) / (1 + t), 1);
            c *= y / m;
          }
          return c;
        }
        float3 srgb(float3 c) { return lerp(1.055 * pow(abs(c), 1 / 2.4) - 0.055, 12.92 * c, step(c, 0.0031308)); }
        float3 rgb(float2 uv) { return saturate(srgb(tone(src.SampleLevel(smp, uv, 0).rgb))); }
        static const float3 K = float3(0.2126, 0.7152, 0.0722);
        float psY(V i) : SV_Target { return 16.0 / 255 + 219.0 / 255 * dot(rgb(i.uv), K); }
        float2 psUV(V i) : SV_Target {
          float3 c = rgb(i.uv); float y = dot(c, K);
          return float2(128.0 / 255 + 224.0 / 255 * (c.b - y) / 1.8556, 128.0 / 255 + 224.0 / 255 * (c.r - y) / 1.5748);
        }
        float psStat(V i) : SV_Target { float3 c = max(src.SampleLevel(smp, i.uv, lod).rgb * base, 0); return max(c.r, max(c.g, c.b)); }
        float4 psRGB(V i) : SV_Target { return float4(rgb(i.uv), 1); }
        """;

    static readonly Lazy<Dictionary<string, byte[]>> Code = new(() => new[]
    {
        ("vs", "vs_5_0"), ("psY", "ps_5_0"), ("psUV", "ps_5_0"), ("psStat", "ps_5_0"), ("psRGB", "ps_5_0"),
    }.ToDictionary(x => x.Item1, x => Compiler.Compile(Shader, x.Item1, "hdr", x.Item2).ToArray()));

    // Exposure smoothing : a first order lag on the clock, in seconds.
    const float Tau = 0.5f;
    const int Ring = 6;
    const int SW = 64, SH = 32;         // stat target, R16 float : reads back as SW * 2 bytes/row
    const float Knee = 0.85f;
    const float Pct = 0.92f;            // the highlight *percentile*, not the max
    const float MinExp = 0.125f;        // gain floor, a backstop
    const double StatEvery = 1.0 / 15;// one readback every 66 ms, about 15 per second
    const int StillDrawing = unchecked((int)0x887A000A); // DXGI_ERROR_WAS_STILL_DRAWING

    readonly ID3D11Device device;
    readonly ID3D11DeviceContext ctx;
    readonly int w, h;
    readonly ID3D11VertexShader vs;
    readonly ID3D11PixelShader psY, psUV, psStat;
    readonly ID3D11SamplerState sampler;
    readonly ID3D11Buffer consts;
    readonly ID3D11Texture2D rtY, rtUV, rtStat;
    readonly ID3D11RenderTargetView rvY, rvUV, rvStat;
    readonly ID3D11Texture2D[] stY = new ID3D11Texture2D[Ring], stUV = new ID3D11Texture2D[Ring], stStat = new ID3D11Texture2D[Ring];
    readonly bool[] statIn = new bool[Ring];
    readonly float[] cb = new float[8];
    readonly byte[] statRaw = new byte[SW * SH * 2];
    readonly float[] sorted = new float[SW * SH]; // readback buffer + percentile scratch, reused per Measure
    readonly Stopwatch clock = Stopwatch.StartNew();
    double lastStat, lastStatPush;
    int pushed, pulled;             // ring cursors : pushed slots used, and read so far
    float exposure = 1;             // the smoothed gain, applied by the next Push

    // Gain target from a stat readback : a high percentile of the per-pixel channel maximum,
    // not the max, so a handful of bright pixels does not set the gain.
    static float TargetExposure(byte[] statRaw, float[] sorted)
    {
        // The stat target is R16 float, so 4096 raw bytes read as 2048 Half values, one per stat
        // pixel.
        var max = MemoryMarshal.Cast<byte, Half>((ReadOnlySpan<byte>)statRaw);
        for (int i = 0; i < sorted.Length; i++)
        {
            var v = (float)max[i];
            sorted[i] = float.IsFinite(v) ? v : 0; // Inf/NaN cannot survive the compress
        }
        Array.Sort(sorted);
        // This takes the percentile of 2048 samples: index (int)(0.92 * 2047) = 1883 of the sorted
        // values.
        float m = sorted[(int)(Pct * (sorted.Length - 1))];
        // The gain only ever darkens. Content peaking at or below 1 keeps gain 1, and anything
        // above 8 is held at MinExp (1/8).
        return m <= 1 ? 1 : Math.Max(1 / m, MinExp);
    }

    // One-shot conversion to a 32-bit ARGB bitmap : a stat pass first sets the gain, then one pass
    // draws the tone-mapped RGB. The frame must not be in flight. exposure returns the gain used.
    public static Bitmap Snapshot(ID3D11Device device, ID3D11DeviceContext ctx, ID3D11ShaderResourceView source,
                                  int w, int h, float scale, float white, out float exposure)
    {
        using var vs = device.CreateVertexShader(Code.Value["vs"]);
        using var psStat = device.CreatePixelShader(Code.Value["psStat"]);
        using var psRGB = device.CreatePixelShader(Code.Value["psRGB"]);
        using var sampler = device.CreateSamplerState(SamplerDescription.LinearClamp);
        using var consts = device.CreateBuffer(32, BindFlags.ConstantBuffer);

        using var rtStat = device.CreateTexture2D(new Texture2DDescription(
            Format.R16_Float, SW, SH, 1, 1, BindFlags.RenderTarget));
        using var rvStat = device.CreateRenderTargetView(rtStat);
        using var stStat = device.CreateTexture2D(new Texture2DDescription(
            Format.R16_Float, SW, SH, 1, 1, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
        using var rt = device.CreateTexture2D(new Texture2DDescription(
            Format.B8G8R8A8_UNorm, (uint)w, (uint)h, 1, 1, BindFlags.RenderTarget));
        using var rv = device.CreateRenderTargetView(rt);
        using var st = device.CreateTexture2D(new Texture2DDescription(
            Format.B8G8R8A8_UNorm, (uint)w, (uint)h, 1, 1, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));

        // scale, white, knee, base, lod : white is held at 1.25 or above, clear of the knee.
        var cb = new[] { scale, Math.Max(white, 1.25f), Knee, scale,
                         (float)Math.Max(0, Math.Floor(Math.Log2(Math.Max(1, w / (double)SW)))), 0, 0, 0 };
        ctx.UpdateSubresource(cb, consts);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(vs);
        ctx.PSSetShaderResource(0, source);
        ctx.PSSetSampler(0, sampler);
        ctx.PSSetConstantBuffer(0, consts);

        ctx.OMSetRenderTargets(rvStat);
        ctx.RSSetViewport(0, 0, SW, SH, 0, 1);
        ctx.PSSetShader(psStat);
        ctx.Draw(3, 0);

        ctx.CopyResource(stStat, rtStat);
        var raw = new byte[SW * SH * 2];
        ReadInto(ctx, stStat, raw, 0, SW * 2, SH, SW * 2);
        exposure = TargetExposure(raw, new float[SW * SH]);
        cb[0] = scale * exposure;
        // The white point moves with the gain but never drops below 1.25, keeping the rolloff
        // above the 0.85 knee.
        cb[1] = Math.Max(white * exposure, 1.25f);
        ctx.UpdateSubresource(cb, consts);

        ctx.OMSetRenderTargets(rv);
        ctx.RSSetViewport(0, 0, w, h, 0, 1);
        ctx.PSSetShader(psRGB);
        ctx.Draw(3, 0);

        // The render target and source are unbound before readback, so the caller's source is not
        // left bound to the context.
        ctx.OMSetRenderTargets((ID3D11RenderTargetView)null);
        ctx.PSSetShaderResource(0, null);
        ctx.CopyResource(st, rt);
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            var m = ctx.Map(st, 0, MapMode.Read);
            try
            {
                var buf = new byte[w * 4];
                for (int y = 0; y < h; y++)
                {
                    // Rows are copied one at a time because RowPitch may exceed w * 4. The padding
                    // stays out of the bitmap.
                    Marshal.Copy(m.DataPointer + y * (nint)m.RowPitch, buf, 0, buf.Length);
                    Marshal.Copy(buf, 0, data.Scan0 + y * data.Stride, buf.Length);
                }
            }
            finally { ctx.Unmap(st, 0); }
        }
        finally { bmp.UnlockBits(data); }
        return bmp;
    }

    // Map a staging texture and pack its RowPitch rows into buf, so pitch padding never reaches a caller.
    static void ReadInto(ID3D11DeviceContext ctx, ID3D11Texture2D tex, byte[] buf, int offset,
                         int rowBytes, int rows, int stride)
    {
        var m = ctx.Map(tex, 0, MapMode.Read);
        try { Copy(m, buf, offset, rowBytes, rows, stride); }
        finally { ctx.Unmap(tex, 0); }
    }

    // Current gain, and the lowest it has been this run.
    public float Exposure => exposure;
    /// <summary>
    /// MinExposure starts at 1, matching the starting gain, and only falls.
    /// </summary>
    public float MinExposure { get; private set; } = 1;

    public HdrToSdr(ID3D11Device device, ID3D11DeviceContext ctx, int w, int h)
    {
        this.device = device; this.ctx = ctx; this.w = w; this.h = h;
        vs = device.CreateVertexShader(Code.Value["vs"]);
        psY = device.CreatePixelShader(Code.Value["psY"]);
        psUV = device.CreatePixelShader(Code.Value["psUV"]);
        psStat = device.CreatePixelShader(Code.Value["psStat"]);
        sampler = device.CreateSamplerState(SamplerDescription.LinearClamp);
        consts = device.CreateBuffer(32, BindFlags.ConstantBuffer); // five used, padded to 32 bytes
        rtY = device.CreateTexture2D(new(Format.R8_UNorm, (uint)w, (uint)h, 1, 1, BindFlags.RenderTarget));
        rtUV = device.CreateTexture2D(new(Format.R8G8_UNorm, (uint)w / 2, (uint)h / 2, 1, 1, BindFlags.RenderTarget));
        rtStat = device.CreateTexture2D(new(Format.R16_Float, SW, SH, 1, 1, BindFlags.RenderTarget));
        rvY = device.CreateRenderTargetView(rtY);
        rvUV = device.CreateRenderTargetView(rtUV);
        rvStat = device.CreateRenderTargetView(rtStat);
        for (int i = 0; i < Ring; i++)
        {
            stY[i] = device.CreateTexture2D(new(Format.R8_UNorm, (uint)w, (uint)h, 1, 1,
                BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
            stUV[i] = device.CreateTexture2D(new(Format.R8G8_UNorm, (uint)w / 2, (uint)h / 2, 1, 1,
                BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
            stStat[i] = device.CreateTexture2D(new(Format.R16_Float, SW, SH, 1, 1,
                BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
        }
    }

    // Room for another frame in the staging ring.
    public bool CanPush => pushed - pulled < Ring;

    // One source frame in : draw Y and half size UV with the current gain into the next ring slot's
    // staging copies, plus the stat pass when one is due.
    //
    // scale maps the source to linear light, white sets where the highlight rolloff ends.
    public void Push(ID3D11ShaderResourceView source, int srcWidth, float scale, float white)
    {
        // Stat runs on the clock, every StatEvery seconds, not per frame.
        double t = clock.Elapsed.TotalSeconds;
        // lastStatPush starts at 0 against a clock started in the constructor. The first Push
        // therefore only runs a stat pass if 66 ms have already passed.
        bool wantStat = t - lastStatPush >= StatEvery;
        // psStat samples at mip lod, so the mip chain must be regenerated from this frame before
        // the stat draw.
        if (wantStat) { lastStatPush = t; ctx.GenerateMips(source); }
        cb[0] = scale * exposure;
        // The stat pass sees the source scaled by scale alone (base, cb[3]), never by exposure.
        // The target it yields is therefore an absolute gain rather than a correction to the
        // current one.
        cb[1] = Math.Max(white * exposure, 1.25f); // held clear of the knee
        cb[2] = Knee;
        cb[3] = scale;
        // The stat mip is picked so it is still about SW wide or wider. For a 1920-wide source,
        // 1920 / 64 = 30, log2 ≈ 4.9, so lod 4, a 120-texel mip.
        cb[4] = (float)Math.Max(0, Math.Floor(Math.Log2(Math.Max(1, srcWidth / (double)SW))));
        ctx.UpdateSubresource(cb, consts);

        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.VSSetShader(vs);
        ctx.PSSetShaderResource(0, source);
        ctx.PSSetSampler(0, sampler);
        ctx.PSSetConstantBuffer(0, consts);

        ctx.OMSetRenderTargets(rvY);
        ctx.RSSetViewport(0, 0, w, h, 0, 1);
        ctx.PSSetShader(psY);
        ctx.Draw(3, 0);

        ctx.OMSetRenderTargets(rvUV);
        ctx.RSSetViewport(0, 0, w / 2, h / 2, 0, 1);
        ctx.PSSetShader(psUV);
        ctx.Draw(3, 0);

        if (wantStat)
        {
            ctx.OMSetRenderTargets(rvStat);
            ctx.RSSetViewport(0, 0, SW, SH, 0, 1);
            ctx.PSSetShader(psStat);
            ctx.Draw(3, 0);
        }

        ctx.OMSetRenderTargets((ID3D11RenderTargetView)null);
        ctx.PSSetShaderResource(0, null);

        int i = pushed % Ring;
        // Stat and Y are copied before UV within the same flush. A UV slot found finished by Pull
        // means the other copies of that slot are finished too, so their blocking maps do not
        // stall.
        if (wantStat) ctx.CopyResource(stStat[i], rtStat);
        ctx.CopyResource(stY[i], rtY);
        ctx.CopyResource(stUV[i], rtUV);
        // Pull measures only slots that carried a stat copy. The stat texture in other slots holds
        // stale data.
        statIn[i] = wantStat;
        // Flush submits the draws and copies now, so the staging copies can finish while the
        // caller does other work before polling.
        ctx.Flush();
        pushed++;
    }

    // Reads the newest finished slot into buf (Y plane, then interleaved UV) and measures its stat
    // if it has one. wait blocks on the newest slot instead of skipping it. Returns false when no
    // slot is ready.
    public bool Pull(byte[] buf, bool wait = false)
    {
        // Newest first : older unread slots are passed over once a newer one is read.
        for (int i = pushed - 1; i >= pulled; i--)
        {
            int slot = i % Ring;
            // Only UV is polled. DoNotWait makes an unfinished slot return StillDrawing, so the
            // loop falls back to an older slot instead of stalling the caller.
            var r = ctx.Map(stUV[slot], 0, MapMode.Read,
                wait && i == pushed - 1 ? MapFlags.None : MapFlags.DoNotWait, out var m);
            if (r.Code == StillDrawing) continue;
            r.CheckError();
            // UV follows the Y plane at offset w * h. It has h / 2 rows of w bytes each, which is
            // w / 2 interleaved UV pairs.
            try { Copy(m, buf, w * h, w, h / 2, w); }
            finally { ctx.Unmap(stUV[slot], 0); }
            Read(stY[slot], buf, 0, w, h, w);
            if (statIn[slot])
            {
                Read(stStat[slot], statRaw, 0, SW * 2, SH, SW * 2);
                Measure();
            }
            // Everything older than the slot just read is marked read as well and never delivered.
            pulled = i + 1;
            return true;
        }
        return false;
    }

    // Move the gain toward the latest measured target through a first order lag.
    void Measure()
    {
        float target = TargetExposure(statRaw, sorted);

        // The lag is on the clock, not on frames.
        double t = clock.Elapsed.TotalSeconds;
        // The first measurement sees lastStat = 0 and is capped at 0.25 s. With the usual dt of
        // 1/15 s and Tau 0.5, each step moves the gain about 12.5% of the way to the target.
        double dt = Math.Clamp(t - lastStat, 1 / 240.0, 0.25);
        lastStat = t;
        exposure += (target - exposure) * (float)(1 - Math.Exp(-dt / Tau));
        if (exposure < MinExposure) MinExposure = exposure;
    }

    void Read(ID3D11Texture2D tex, byte[] buf, int offset, int rowBytes, int rows, int stride)
    {
        var m = ctx.Map(tex, 0, MapMode.Read);
        try { Copy(m, buf, offset, rowBytes, rows, stride); }
        finally { ctx.Unmap(tex, 0); }
    }

    static void Copy(MappedSubresource m, byte[] buf, int offset, int rowBytes, int rows, int stride)
    {
        for (int row = 0; row < rows; row++)
            Marshal.Copy(m.DataPointer + row * (nint)m.RowPitch, buf, offset + row * stride, rowBytes);
    }

    public void Dispose()
    {
        foreach (var t in stY.Concat(stUV).Concat(stStat)) t?.Dispose();
        rvY.Dispose(); rvUV.Dispose(); rvStat.Dispose();
        rtY.Dispose(); rtUV.Dispose(); rtStat.Dispose();
        consts.Dispose(); sampler.Dispose();
        psY.Dispose(); psUV.Dispose(); psStat.Dispose(); vs.Dispose();
    }

    // Converts one rgba16f frame (sw x sh, four floats per pixel) on a new hardware device and
    // returns the NV12 bytes at w x h and the final gain. frames > 1 lets the gain settle.
    public static (byte[], float) Test(float[] rgba, int sw, int sh, int w, int h,
                                           float scale, float white, int frames = 1)
    {
        D3D11.D3D11CreateDevice((IDXGIAdapter)null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
            new[] { Vortice.Direct3D.FeatureLevel.Level_11_1, Vortice.Direct3D.FeatureLevel.Level_11_0 },
            out var ds, out _, out var ctx).CheckError();
        using var device = ds;
        using var c = ctx;
        var halfs = rgba.Select(v => (Half)v).ToArray();
        using var tex = device.CreateTexture2D(new Texture2DDescription(
            Format.R16G16B16A16_Float, (uint)sw, (uint)sh, 1, 1, BindFlags.ShaderResource));
        // The row pitch is sw * 8 because each pixel is four Half values of 2 bytes.
        ctx.UpdateSubresource(halfs, tex, 0, (uint)(sw * 8));
        using var srv = device.CreateShaderResourceView(tex);

        using var conv = new HdrToSdr(device, ctx, w, h);
        // NV12 size is a full Y plane plus a quarter-size interleaved UV plane. For example,
        // 1920x1080 gives 3,110,400 bytes.
        var yuv = new byte[w * h * 3 / 2];
        for (int i = 0; i < frames; i++)
        {
            // With 33 ms between frames, a stat pass runs about every other frame, so several
            // frames are needed for the gain to move.
            if (i > 0) Thread.Sleep(33); // pacing between frames, so the gain moves on the clock
            conv.Push(srv, sw, scale, white);
            conv.Pull(yuv, wait: true);
        }
        return (yuv, conv.Exposure);
    }
}
