// Stand-in for Vortice.Direct3D, Vortice.Direct3D11 and Vortice.D3DCompiler: a device (the GPU and its driver)
// that this machine does not have, so it is not rebuilt. D3D11CreateDevice fails with DXGI_ERROR_UNSUPPORTED
// as it does where no hardware device exists, and the callers fall back as they already do (GDI capture,
// ffmpeg's own capture, the stream not starting). No device, context or resource ever exists, so their
// members are never reached.
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;

namespace Vortice.Direct3D
{
    public enum DriverType { Hardware = 1 }
    public enum FeatureLevel { Level_11_0 = 0xb000, Level_11_1 = 0xb100 }
    public enum PrimitiveTopology { TriangleList = 4 }
}

namespace Vortice.D3DCompiler
{
    public static class Compiler
    {
        public static ReadOnlyMemory<byte> Compile(string shaderSource, string entryPoint, string sourceName, string profile) =>
            throw new DllNotFoundException("d3dcompiler_47.dll: HLSL derleyicisi bu makinede yok.");
    }
}

namespace Vortice.Direct3D11
{
    [Flags] public enum DeviceCreationFlags { None = 0, BgraSupport = 0x20 }
    [Flags] public enum BindFlags { None = 0, ConstantBuffer = 0x4, ShaderResource = 0x8, RenderTarget = 0x20 }
    public enum ResourceUsage { Default = 0, Staging = 3 }
    [Flags] public enum CpuAccessFlags { None = 0, Read = 0x20000 }
    [Flags] public enum ResourceOptionFlags { None = 0, GenerateMips = 0x1 }
    public enum MapMode { Read = 1 }
    [Flags] public enum MapFlags { None = 0, DoNotWait = 0x100000 }

    public static class D3D11
    {
        public static Result D3D11CreateDevice(IDXGIAdapter? adapter, DriverType driverType, DeviceCreationFlags flags,
            FeatureLevel[] featureLevels, out ID3D11Device device, out FeatureLevel featureLevel, out ID3D11DeviceContext immediateContext)
        {
            device = null!; immediateContext = null!; featureLevel = 0;
            return Result.Unsupported;
        }

        internal static InvalidOperationException NoDevice() => new("Direct3D 11 aygıtı yok.");
    }

    public struct Texture2DDescription
    {
        public Texture2DDescription(Format format, uint width, uint height, uint arraySize = 1, uint mipLevels = 0,
            BindFlags bindFlags = BindFlags.ShaderResource, ResourceUsage usage = ResourceUsage.Default,
            CpuAccessFlags cpuAccessFlags = CpuAccessFlags.None, uint sampleCount = 1, uint sampleQuality = 0,
            ResourceOptionFlags miscFlags = ResourceOptionFlags.None)
        {
            Format = format; Width = width; Height = height; ArraySize = arraySize; MipLevels = mipLevels;
            BindFlags = bindFlags; Usage = usage; CPUAccessFlags = cpuAccessFlags;
            SampleCount = sampleCount; SampleQuality = sampleQuality; MiscFlags = miscFlags;
        }
        public uint Width, Height, MipLevels, ArraySize, SampleCount, SampleQuality;
        public Format Format;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CPUAccessFlags;
        public ResourceOptionFlags MiscFlags;
    }

    public struct SamplerDescription
    {
        public static readonly SamplerDescription LinearClamp = new();
    }

    public struct MappedSubresource
    {
        public nint DataPointer;
        public uint RowPitch, DepthPitch;
    }

    public abstract class ID3D11Resource(nint nativePtr) : ComObject(nativePtr);
    public sealed class ID3D11Buffer(nint nativePtr) : ID3D11Resource(nativePtr);
    public sealed class ID3D11Texture2D(nint nativePtr) : ID3D11Resource(nativePtr)
    {
        public Texture2DDescription Description => throw D3D11.NoDevice();
    }
    public sealed class ID3D11ShaderResourceView(nint nativePtr) : ComObject(nativePtr);
    public sealed class ID3D11RenderTargetView(nint nativePtr) : ComObject(nativePtr);
    public sealed class ID3D11VertexShader(nint nativePtr) : ComObject(nativePtr);
    public sealed class ID3D11PixelShader(nint nativePtr) : ComObject(nativePtr);
    public sealed class ID3D11SamplerState(nint nativePtr) : ComObject(nativePtr);

    public sealed class ID3D11Device : ComObject
    {
        ID3D11Device() : base(0) { }
        public Result DeviceRemovedReason => throw D3D11.NoDevice();
        public ID3D11VertexShader CreateVertexShader(byte[] shaderBytecode) => throw D3D11.NoDevice();
        public ID3D11PixelShader CreatePixelShader(byte[] shaderBytecode) => throw D3D11.NoDevice();
        public ID3D11SamplerState CreateSamplerState(SamplerDescription description) => throw D3D11.NoDevice();
        public ID3D11Buffer CreateBuffer(uint sizeInBytes, BindFlags bindFlags) => throw D3D11.NoDevice();
        public ID3D11Texture2D CreateTexture2D(in Texture2DDescription description) => throw D3D11.NoDevice();
        public ID3D11RenderTargetView CreateRenderTargetView(ID3D11Resource resource) => throw D3D11.NoDevice();
        public ID3D11ShaderResourceView CreateShaderResourceView(ID3D11Resource resource) => throw D3D11.NoDevice();
    }

    public sealed class ID3D11DeviceContext : ComObject
    {
        ID3D11DeviceContext() : base(0) { }
        public void UpdateSubresource<T>(T[] data, ID3D11Resource resource, uint subresource = 0, uint rowPitch = 0) where T : unmanaged => throw D3D11.NoDevice();
        public void IASetPrimitiveTopology(PrimitiveTopology topology) => throw D3D11.NoDevice();
        public void VSSetShader(ID3D11VertexShader? vertexShader) => throw D3D11.NoDevice();
        public void PSSetShader(ID3D11PixelShader? pixelShader) => throw D3D11.NoDevice();
        public void PSSetShaderResource(uint slot, ID3D11ShaderResourceView? shaderResourceView) => throw D3D11.NoDevice();
        public void PSSetSampler(uint slot, ID3D11SamplerState? sampler) => throw D3D11.NoDevice();
        public void PSSetConstantBuffer(uint slot, ID3D11Buffer? constantBuffer) => throw D3D11.NoDevice();
        public void OMSetRenderTargets(ID3D11RenderTargetView? renderTargetView) => throw D3D11.NoDevice();
        public void RSSetViewport(float x, float y, float width, float height, float minDepth = 0, float maxDepth = 1) => throw D3D11.NoDevice();
        public void Draw(uint vertexCount, uint startVertexLocation) => throw D3D11.NoDevice();
        public void CopyResource(ID3D11Resource dstResource, ID3D11Resource srcResource) => throw D3D11.NoDevice();
        public void CopySubresourceRegion(ID3D11Resource dstResource, uint dstSubresource, uint dstX, uint dstY, uint dstZ,
            ID3D11Resource srcResource, uint srcSubresource = 0, Vortice.Mathematics.Box? srcBox = null) => throw D3D11.NoDevice();
        public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode = MapMode.Read, MapFlags flags = MapFlags.None) => throw D3D11.NoDevice();
        public Result Map(ID3D11Resource resource, uint subresource, MapMode mode, MapFlags flags, out MappedSubresource mappedResource) => throw D3D11.NoDevice();
        public void Unmap(ID3D11Resource resource, uint subresource) => throw D3D11.NoDevice();
        public void GenerateMips(ID3D11ShaderResourceView shaderResourceView) => throw D3D11.NoDevice();
        public void Flush() => throw D3D11.NoDevice();
    }
}

namespace Vortice.Mathematics
{
    public readonly struct Box
    {
        public Box(int left, int top, int front, int right, int bottom, int back)
        { Left = left; Top = top; Front = front; Right = right; Bottom = bottom; Back = back; }
        public int Left { get; }
        public int Top { get; }
        public int Front { get; }
        public int Right { get; }
        public int Bottom { get; }
        public int Back { get; }
    }
}
