// Stand-in for SharpGen.Runtime (Result, ComObject), the COM layer under Vortice: there is no Direct3D here to
// hold COM objects of. A Result carries an HRESULT as the real one does; CheckError throws for a failure.
using System.Runtime.InteropServices;

namespace SharpGen.Runtime
{
    public readonly struct Result
    {
        public Result(int code) => Code = code;
        public int Code { get; }
        public bool Success => Code >= 0;
        public bool Failure => Code < 0;

        public void CheckError()
        {
            if (Failure) throw new COMException(Text(Code), Code);
        }

        internal static readonly Result Ok = new(0);
        // DXGI_ERROR_NOT_FOUND: numaralandırmanın sonu (hiç bağdaştırıcı yok).
        internal static readonly Result NotFound = new(unchecked((int)0x887A0002));
        // DXGI_ERROR_UNSUPPORTED: istenen sürücü türü bu makinede yok.
        internal static readonly Result Unsupported = new(unchecked((int)0x887A0004));

        static string Text(int code) => code switch
        {
            unchecked((int)0x887A0002) => "DXGI_ERROR_NOT_FOUND",
            unchecked((int)0x887A0004) => "Direct3D 11 bu makinede yok (DXGI_ERROR_UNSUPPORTED)",
            _ => $"HRESULT 0x{code:X8}",
        } + $" [0x{code:X8}]";
    }

    public abstract class ComObject : IDisposable
    {
        protected ComObject(nint nativePointer) => NativePointer = nativePointer;
        public nint NativePointer { get; private set; }

        // Bu makinede hiçbir COM nesnesi bir arayüz sunmaz.
        public T QueryInterface<T>() where T : ComObject => throw new InvalidCastException("E_NOINTERFACE: " + typeof(T).Name);
        public T? QueryInterfaceOrNull<T>() where T : ComObject => null;

        public void Dispose() => NativePointer = 0;
    }
}
