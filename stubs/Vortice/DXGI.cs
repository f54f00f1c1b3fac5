// Stand-in for Vortice.DXGI: the display adapters of a GPU this machine does not have. A factory can be made
// and enumerates no adapter (DXGI_ERROR_NOT_FOUND at index 0), so no output reports an HDR colour space:
// HdrVideoSource.Probe answers "not HDR" and the callers use their SDR path.
using SharpGen.Runtime;

namespace Vortice.DXGI
{
    public enum Format { R16G16B16A16_Float = 10, R8G8_UNorm = 49, R16_Float = 54, R8_UNorm = 61, B8G8R8A8_UNorm = 87 }
    public enum ColorSpaceType { RgbFullG2084NoneP2020 = 12 }

    public struct OutputDescription { public nint Monitor; }
    public struct OutputDescription1 { public ColorSpaceType ColorSpace; public float MaxLuminance; }

    public static class DXGI
    {
        public static T CreateDXGIFactory1<T>() where T : IDXGIFactory1 => (T)new IDXGIFactory1(0);
    }

    public class IDXGIFactory1(nint nativePtr) : ComObject(nativePtr)
    {
        public Result EnumAdapters1(uint adapter, out IDXGIAdapter1 adapterOut)
        {
            adapterOut = null!;
            return Result.NotFound;
        }
    }

    public class IDXGIAdapter(nint nativePtr) : ComObject(nativePtr);

    public sealed class IDXGIAdapter1(nint nativePtr) : IDXGIAdapter(nativePtr)
    {
        public Result EnumOutputs(uint output, out IDXGIOutput outputOut) { outputOut = null!; return Result.NotFound; }
    }

    public class IDXGIOutput(nint nativePtr) : ComObject(nativePtr)
    {
        public OutputDescription Description => default;
    }

    public sealed class IDXGIOutput6(nint nativePtr) : IDXGIOutput(nativePtr)
    {
        public OutputDescription1 Description1 => default;
    }

    public sealed class IDXGIDevice(nint nativePtr) : ComObject(nativePtr)
    {
        public Result SetGPUThreadPriority(int priority) => Result.Ok;
    }
}
