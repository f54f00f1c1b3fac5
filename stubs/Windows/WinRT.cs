// Stand-in for CsWinRT's WinRT (MarshalInterface, MarshalInspectable) and WinRT.Interop (InitializeWithWindow):
// there is no Windows Runtime here to marshal objects into. Marshalling fails with NotSupportedException; the
// callers reach it only with a Direct3D device or capture session, which cannot exist here. Binding an owner
// window is accepted: this machine shows no Store dialog to bind.
namespace WinRT
{
    public static class MarshalInterface<T>
    {
        public static T FromAbi(nint ptr) => throw new NotSupportedException("Windows Runtime bu makinede yok.");
        public static nint FromManaged(T value) => throw new NotSupportedException("Windows Runtime bu makinede yok.");
    }

    public static class MarshalInspectable<T>
    {
        public static nint FromManaged(T value) => throw new NotSupportedException("Windows Runtime bu makinede yok.");
    }
}

namespace WinRT.Interop
{
    public static class InitializeWithWindow
    {
        public static void Initialize(object target, nint hwnd) { }
    }
}
