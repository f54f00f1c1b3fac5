// Stand-in for Windows.Graphics (SizeInt32), Windows.Graphics.Capture (Windows Graphics Capture),
// Windows.Graphics.DirectX and its Direct3D11 interop surfaces: a device service this machine does not have.
// No capture item or frame pool can be made (NotSupportedException), so no session or frame ever exists;
// the callers only come here after a Direct3D device, which cannot be created here either.
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace Windows.Graphics
{
    public struct SizeInt32 { public int Width, Height; }
}

namespace Windows.Graphics.DirectX
{
    public enum DirectXPixelFormat { R16G16B16A16Float = 10 }
}

namespace Windows.Graphics.DirectX.Direct3D11
{
    public interface IDirect3DDevice : IDisposable { }
    public interface IDirect3DSurface : IDisposable { }
}

namespace Windows.Graphics.Capture
{
    static class Unavailable
    {
        internal static NotSupportedException Error() => new("Ekran yakalama (Windows.Graphics.Capture) bu makinede yok.");
    }

    public sealed class GraphicsCaptureItem
    {
        GraphicsCaptureItem() { }
        public SizeInt32 Size { get; }
        public event TypedEventHandler<GraphicsCaptureItem, object>? Closed { add { } remove { } }
        public static GraphicsCaptureItem FromAbi(nint thisPtr) => throw Unavailable.Error();
    }

    public sealed class Direct3D11CaptureFrame : IDisposable
    {
        Direct3D11CaptureFrame() { }
        public IDirect3DSurface Surface => throw Unavailable.Error();
        public SizeInt32 ContentSize { get; }
        public void Dispose() { }
    }

    public sealed class GraphicsCaptureSession : IDisposable
    {
        GraphicsCaptureSession() { }
        public bool IsCursorCaptureEnabled { get; set; }
        public void StartCapture() => throw Unavailable.Error();
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFramePool : IDisposable
    {
        Direct3D11CaptureFramePool() { }

        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat pixelFormat, int numberOfBuffers, SizeInt32 size) =>
            throw Unavailable.Error();

        public event TypedEventHandler<Direct3D11CaptureFramePool, object>? FrameArrived { add { } remove { } }
        public Direct3D11CaptureFrame? TryGetNextFrame() => null;
        public void Recreate(IDirect3DDevice device, DirectXPixelFormat pixelFormat, int numberOfBuffers, SizeInt32 size) => throw Unavailable.Error();
        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) => throw Unavailable.Error();
        public void Dispose() { }
    }
}
