using System.Drawing;
using System.Runtime.InteropServices;

namespace Welvavel;

/// <summary>
/// Ayrılan pencerelerin görev çubuğu kimliği: her panel (ya da aynı gruptakiler birlikte) kendi
/// düğmesinde durur, dock'un düğmesine yığılmaz. Kimlik pencerenin AppUserModelID özelliğidir.
/// </summary>
static class TaskbarIdent
{
    /// <summary>Panelin kendi simgesi (ui/img/panel-{id}.ico); yoksa null, pencere dock'unkini alır.</summary>
    public static Icon? IconOf(string panel)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "ui", "img", "panel-" + panel + ".ico");
        try { return File.Exists(path) ? new Icon(path) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Gives the form the id "Welvavel.{group or id}" once its handle exists; forms of one group share
    /// a taskbar button. A given icon replaces the form's.
    /// </summary>
    public static void Register(Form form, string id, string? group = null, Icon? icon = null)
    {
        if (icon != null) form.Icon = icon;
        var aumid = "Welvavel." + (group ?? id);
        if (form.IsHandleCreated) Apply(form.Handle, aumid);
        form.HandleCreated += (_, _) => Apply(form.Handle, aumid);
    }

    static void Apply(IntPtr hwnd, string aumid)
    {
        try
        {
            var iid = typeof(IPropertyStore).GUID;
            if (SHGetPropertyStoreForWindow(hwnd, ref iid, out var store) != 0 || store is null) return;
            try
            {
                var key = new PropertyKey { Fmtid = new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3"), Pid = 5 }; // PKEY_AppUserModel_ID
                var value = new PropVariant { Vt = 31 /* VT_LPWSTR */, Pointer = Marshal.StringToCoTaskMemUni(aumid) };
                try { store.SetValue(ref key, ref value); store.Commit(); }
                finally { Marshal.FreeCoTaskMem(value.Pointer); }
            }
            finally { Marshal.ReleaseComObject(store); }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or COMException)
        {
            Log.Write("görev çubuğu", "pencere kimliği verilemedi: " + e.Message);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct PropertyKey { public Guid Fmtid; public uint Pid; }

    [StructLayout(LayoutKind.Explicit, Size = 16)]
    struct PropVariant { [FieldOffset(0)] public ushort Vt; [FieldOffset(8)] public IntPtr Pointer; }

    [ComImport, Guid("886D8EEB-8CF2-4446-8D02-CDBA1DBDCF99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPropertyStore
    {
        void GetCount(out uint count);
        void GetAt(uint index, out PropertyKey key);
        void GetValue(ref PropertyKey key, out PropVariant value);
        void SetValue(ref PropertyKey key, ref PropVariant value);
        void Commit();
    }

    [DllImport("shell32.dll")]
    static extern int SHGetPropertyStoreForWindow(IntPtr hwnd, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IPropertyStore store);
}
