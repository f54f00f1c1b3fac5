/*
 * Lists the connected monitors and remembers which one the user chose. List combines WinForms
 * Screen data with names and hardware paths from the Windows display-configuration API, matched by
 * GDI device name. Selected and Pick each call List again and go through SettingsStore's
 * MonitorId, so a stored id still matches after the screen order changes, as long as the same path
 * or device name is present. The private structs mirror native layouts for the P/Invoke calls, so
 * their field order and sizes must not change.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace Welvavel;

/// <summary>Ekran seçimi. Bağlı ekranlar kimlikleriyle listelenir; kaydedilmiş kimlik
/// artık takılı bir ekranla eşleşmiyorsa birincil ekran kullanılır.</summary>
internal static class Monitors
{
    /// <summary>Etkin her ekranın kimliği ve adı. Kimlik, Windows'un verdiği donanım yoludur;
    /// o yoksa GDI aygıt adı kullanılır. Ad yoksa "Ekran n" olur.</summary>
    public static List<Info> List()
    {
        var names = FriendlyNames();
        var list = new List<Info>();
        // Sorting by X and then Y makes Index follow the physical layout. For example, screens at
        // X=1920 and X=0 get Index 2 and 1. Index is 1-based and recomputed on every call, so it
        // can shift when monitors are added or removed.
        var screens = Screen.AllScreens.OrderBy(s => s.Bounds.X).ThenBy(s => s.Bounds.Y).ToArray();
        for (int i = 0; i < screens.Length; i++)
        {
            var s = screens[i];
            // If the device name is not in the map, fallback stays the default tuple with null
            // Name and Path, and the checks below treat both as empty.
            names.TryGetValue(s.DeviceName, out var fallback);
            string name = string.IsNullOrWhiteSpace(fallback.Name) ? $"Ekran {i + 1}" : fallback.Name;
            string id = string.IsNullOrEmpty(fallback.Path) ? s.DeviceName : fallback.Path;
            list.Add(new Info(id, name, s.DeviceName, s.Bounds, s.WorkingArea, s.Primary, i + 1));
        }
        return list;
    }

    /// <summary>Seçili ekran: kaydedilmiş kimlik ya da aygıt adı takılı bir ekranla eşleşiyorsa
    /// o, değilse birincil ekran.</summary>
    public static Info Selected()
    {
        var all = List();
        var id = SettingsStore.Current.MonitorId;
        // Id is tried first, then Device, so a stored GDI name also matches. Both comparisons
        // ignore case. With no stored id, both lookups are skipped and the primary screen is used,
        // then the first screen. First throws if the list is empty.
        return all.FirstOrDefault(m => id != null && string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase))
            ?? all.FirstOrDefault(m => id != null && string.Equals(m.Device, id, StringComparison.OrdinalIgnoreCase))
            ?? all.FirstOrDefault(m => m.Primary)
            ?? all.First();
    }

    /// <summary>Sırası (Info.Index) verilen ekranı seçer: kimliği ve adı kaydedilir. Böyle bir
    /// ekran yoksa seçim değişmez.</summary>
    public static void Pick(int index)
    {
        // The index is resolved against a fresh List call, so it must come from the same layout
        // the user was shown.
        var m = List().FirstOrDefault(x => x.Index == index);
        if (m == null) return;
        // The name is stored next to the id, but Selected reads only MonitorId.
        SettingsStore.Update(s => { s.MonitorId = m.Id; s.MonitorName = m.Name; });
    }

    /// <summary>Windows'un her ekran için verdiği ad ve donanım yolu, GDI aygıt adına göre.
    /// Adı boş gelen gömülü panel "Dahili ekran" olarak adlandırılır.</summary>
    private static Dictionary<string, (string Name, string Path)> FriendlyNames()
    {
        var map = new Dictionary<string, (string Name, string Path)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The query has two steps: get the buffer sizes, then fill the arrays. Any nonzero
            // status returns an empty map, and List then falls back to "Ekran n" names and device
            // names.
            if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out uint np, out uint nm) != 0) return map;
            var paths = new DISPLAYCONFIG_PATH_INFO[np];
            var modes = new DISPLAYCONFIG_MODE_INFO[nm];
            // np and nm are passed by ref and may be lowered to the counts actually written. The
            // loop below uses the updated np.
            if (QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref np, paths, ref nm, modes, 0) != 0) return map;
            for (int i = 0; i < np; i++)
            {
                var p = paths[i];
                var src = new DISPLAYCONFIG_SOURCE_DEVICE_NAME();
                src.header.type = DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME;
                // header.size must be the size of the whole packet, so it is set separately for
                // the source and target requests.
                src.header.size = (uint)Marshal.SizeOf<DISPLAYCONFIG_SOURCE_DEVICE_NAME>();
                src.header.adapterId = p.sourceInfo.adapterId;
                src.header.id = p.sourceInfo.id;
                // If a path's source or target name cannot be read, that path is skipped, and its
                // screen keeps the default name and id.
                if (DisplayConfigGetDeviceInfo(ref src) != 0) continue;
                var tgt = new DISPLAYCONFIG_TARGET_DEVICE_NAME();
                tgt.header.type = DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;
                tgt.header.size = (uint)Marshal.SizeOf<DISPLAYCONFIG_TARGET_DEVICE_NAME>();
                tgt.header.adapterId = p.targetInfo.adapterId;
                tgt.header.id = p.targetInfo.id;
                if (DisplayConfigGetDeviceInfo(ref tgt) != 0) continue;
                string nm2 = tgt.monitorFriendlyDeviceName;
                if (string.IsNullOrWhiteSpace(nm2) &&
                    tgt.outputTechnology is 11 or 13 or 16 or 0x80000000u)
                    nm2 = "Dahili ekran";
                // If two paths share a source GDI name, the later path overwrites the earlier
                // entry.
                map[src.viewGdiDeviceName] = (nm2, tgt.monitorDevicePath);
            }
        }
        catch (Exception ex) { Log.Write("ekranlar", ex.Message); }
        // After an exception, the map may hold only the entries added before the failure.
        return map;
    }

    /// <summary>Bağlı bir ekran: kimliği, adı, aygıt adı, alanları, birincil olup olmadığı ve sırası.</summary>
    public sealed record Info(string Id, string Name, string Device,
        Rectangle Bounds, Rectangle WorkingArea, bool Primary, int Index);

    // --- Windows API (user32) ---
    private const uint QDC_ONLY_ACTIVE_PATHS = 2;
    private const int DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1;
    private const int DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2;

    [DllImport("user32.dll")] private static extern int GetDisplayConfigBufferSizes(
        uint flags, out uint numPaths, out uint numModes);

    [DllImport("user32.dll")] private static extern int QueryDisplayConfig(uint flags, ref uint numPaths,
        [Out] DISPLAYCONFIG_PATH_INFO[] paths, ref uint numModes, [Out] DISPLAYCONFIG_MODE_INFO[] modes, nint tp);

    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(
        ref DISPLAYCONFIG_SOURCE_DEVICE_NAME packet);

    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(
        ref DISPLAYCONFIG_TARGET_DEVICE_NAME packet);

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_DEVICE_INFO_HEADER
    {
        /// <summary>
        /// The header is the common prefix of every device-info packet, and its layout must match
        /// the native struct.
        /// </summary>
        public int type; public uint size; public LUID adapterId; public uint id;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_MODE_INFO
    {
        /// <summary>
        /// ModeUnion gives this struct its native size, so the array stride passed to
        /// QueryDisplayConfig is correct.
        /// </summary>
        public uint infoType; public uint id; public LUID adapterId; public ModeUnion mode;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        /// <summary>
        /// ByValTStr with SizeConst marshals an inline fixed-length UTF-16 buffer; the sizes here
        /// and below must match the native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string viewGdiDeviceName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_TARGET_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public uint flags; public uint outputTechnology;
        public ushort edidManufactureId; public ushort edidProductCodeId;
        public uint connectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string monitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string monitorDevicePath;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_RATIONAL { public uint Numerator; public uint Denominator; }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_PATH_SOURCE_INFO
    {
        public LUID adapterId; public uint id; public uint modeInfoIdx; public uint statusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_PATH_TARGET_INFO
    {
        public LUID adapterId; public uint id; public uint modeInfoIdx; public uint outputTechnology;
        public uint rotation; public uint scaling; public DISPLAYCONFIG_RATIONAL refreshRate;
        /// <summary>
        /// targetAvailable is an int because the native field is a 4-byte BOOL.
        /// </summary>
        public uint scanLineOrdering; public int targetAvailable; public uint statusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_PATH_INFO
    {
        public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
        public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo; public uint flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LUID { public uint LowPart; public int HighPart; }

    /// <summary>
    /// Only the size matters here: the explicit 48-byte layout reserves room for the native mode
    /// union, which this code never reads.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 48)]
    private struct ModeUnion { [FieldOffset(0)] public ulong raw; }
}
