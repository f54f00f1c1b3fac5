namespace Welvavel;

/// Hotkey definitions: each action's default combos, its on-switch and
/// the user's override, plus the parser for keyboard and mouse-button combos.
internal static class Hotkeys
{
    /// <summary>
    /// Key is the name used by On, SetOn and the override map; Defaults is tried in order when no
    /// valid override exists.
    /// </summary>
    public sealed record Def(int Id, string Key, string[] Defaults);

    public static readonly Def[] All =
    [
        new(1, "ask", ["Ctrl+Alt+Space", "Alt+Shift+Space"]),
        new(2, "text", ["Ctrl+Alt+D", "Ctrl+Alt+Q"]),
        new(3, "clips", ["Win+Alt+V", "Ctrl+Alt+B"]),
        new(4, "overlay", ["Ctrl+Alt+O", "Ctrl+Shift+F10"]),
        new(5, "overlayReset", ["Ctrl+Alt+R", "Ctrl+Shift+F11"]),
        new(6, "replay", ["Ctrl+Alt+K", "Ctrl+Shift+F9"]),
        new(7, "palette", ["Alt+Space", "Ctrl+Space"]),
        new(8, "bench", ["Ctrl+Alt+P", "Ctrl+Shift+F12"]),
        new(9, "filter", ["Ctrl+Alt+F", "Ctrl+Shift+F8"]),
        new(10, "draw", ["Alt+Middle"]),
        new(11, "move", ["Alt+LeftClick"]),
        new(12, "shot", ["Alt+P"]),
        new(13, "shotFull", ["Alt+Shift+P"]),
    ];

    /// a combo's display text, with key names localized.
    public static string Label(string combo) => string.Join("+",
        combo.Split('+').Select(p => p switch { "Space" => L.T("Boşluk", "Space"), "Ctrl" => L.T("Ctrl", "Ctrl"), _ => p }));

    // whether an action's hotkey is switched on
    public static bool On(WelvavelSettings s, string key) => key switch
    {
        "ask" => s.Hotkey,
        "text" => s.HotkeyTextOn,
        "clips" => s.HotkeyClipsOn,
        "overlay" => s.HotkeyOverlayOn,
        "overlayReset" => s.HotkeyOverlayResetOn && s.GameOverlay,
        "replay" => s.HotkeyReplayOn && s.ReplayOn,
        "palette" => s.HotkeyPaletteOn,
        "bench" => s.HotkeyBenchOn,
        "filter" => s.HotkeyFilterOn,
        "draw" => s.HotkeyDrawOn,
        "move" => s.AltDrag,
        "shot" => s.HotkeyShotOn && Premium.Active,
        "shotFull" => s.HotkeyShotFullOn && Premium.Active,
        _ => false,
    };

    /// <summary>
    /// Writes only the action's own switch, while On may also need GameOverlay, ReplayOn or
    /// Premium. Unknown keys are ignored.
    /// </summary>
    public static void SetOn(WelvavelSettings s, string key, bool on)
    {
        switch (key)
        {
            case "ask": s.Hotkey = on; break;
            case "text": s.HotkeyTextOn = on; break;
            case "clips": s.HotkeyClipsOn = on; break;
            case "overlay": s.HotkeyOverlayOn = on; break;
            case "overlayReset": s.HotkeyOverlayResetOn = on; break;
            case "replay": s.HotkeyReplayOn = on; break;
            case "palette": s.HotkeyPaletteOn = on; break;
            case "bench": s.HotkeyBenchOn = on; break;
            case "filter": s.HotkeyFilterOn = on; break;
            case "draw": s.HotkeyDrawOn = on; break;
            case "move": s.AltDrag = on; break;
            case "shot": s.HotkeyShotOn = on; break;
            case "shotFull": s.HotkeyShotFullOn = on; break;
        }
    }

    /// a mouse combo fits "move" with any button, and "draw" with any
    /// button but the left one
    public static bool MouseOk(string key, (string, uint, int) m)
        => key == "move" || (key == "draw" && m.Item3 != 0);

    /// <summary>
    /// Returns the stored override only if it still parses for this action; "move" accepts mouse
    /// combos only, others accept a key combo or a mouse combo that MouseOk allows, else null so
    /// defaults apply.
    /// </summary>
    public static string Custom(WelvavelSettings s, string key)
        => s.HotkeyCombos.TryGetValue(key, out string combo)
            && ((key != "move" && Parse(combo) is not null)
                || (ParseMouse(combo) is { } m && MouseOk(key, m)))
                ? combo : null;

    private static readonly Dictionary<string, uint> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Space"] = 0x20, ["Up"] = 0x26, ["Down"] = 0x28,
        ["Left"] = 0x25, ["Right"] = 0x27, ["Insert"] = 0x2D,
        ["Delete"] = 0x2E, ["Home"] = 0x24, ["End"] = 0x23,
        ["PageUp"] = 0x21, ["PageDown"] = 0x22,
    };

    private static readonly (string, uint)[] Mods =
    [
        ("Ctrl", 0x0002), ("Alt", 0x0001), ("Shift", 0x0004), ("Win", 0x0008),
    ];

    /// the named mouse buttons a combo may end in, with their button ids
    private static readonly (string, int)[] Buttons =
    [
        ("LeftClick", 0), ("Middle", 1), ("Mouse4", 4), ("Mouse5", 5),
    ];

    /// <summary>
    /// Tries the keyboard form first; a string ending in a button name fails Parse and falls
    /// through to ParseMouse. Null when neither fits.
    /// </summary>
    public static string Norm(string combo) => Parse(combo)?.Display ?? ParseMouse(combo)?.Display;

    /// a chord ending in a named mouse button: modifiers then the
    /// button — "Alt+Middle", "Ctrl+Shift+Mouse5"; the left and middle
    /// buttons need a modifier, Win is not allowed.
    public static (string Display, uint Mods, int Button)? ParseMouse(string combo)
    {
        if (string.IsNullOrWhiteSpace(combo)) return null;
        // Empty pieces are dropped, so "Alt++Middle" parses like "Alt+Middle", and a string of
        // only plus signs leaves no parts.
        string[] parts = combo.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;
        // Only the last part may be a button; a missing match leaves the default tuple with a null
        // name.
        var btn = Buttons.FirstOrDefault(x => x.Item1.Equals(parts[^1], StringComparison.OrdinalIgnoreCase));
        if (btn.Item1 is null) return null;
        uint mods = 0;
        foreach (string p in parts[..^1])
        {
            var m = Mods.FirstOrDefault(x => x.Item1.Equals(p, StringComparison.OrdinalIgnoreCase));
            // Win is refused in mouse chords even though the keyboard parser allows it.
            if (m.Item1 is null || m.Item2 == 0x0008) return null; // 0x0008 = Win
            mods |= m.Item2;
        }
        // Button ids 0 and 1 are LeftClick and Middle; a bare "Middle" or "LeftClick" is rejected,
        // while "Mouse4" alone parses with mods 0.
        if (btn.Item2 is 0 or 1 && mods == 0) return null; // left and middle need a chord
        // Display order follows Mods, not the input, and repeats collapse through the bit OR:
        // "shift+ctrl+ctrl+middle" becomes "Ctrl+Shift+Middle".
        return (string.Join("+", Mods.Where(x => (mods & x.Item2) != 0).Select(x => x.Item1).Append(btn.Item1)), mods, btn.Item2);
    }

    /// a combo's parse (Display, Mods, Vk), or null. Key names are
    /// letters, 0-9, F1-F24, Num0-Num9 and the named keys.
    public static (string Display, uint Mods, uint Vk)? Parse(string combo)
    {
        if (string.IsNullOrWhiteSpace(combo)) return null;
        string[] parts = combo.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;
        uint mods = 0;
        foreach (string p in parts[..^1])
        {
            var m = Mods.FirstOrDefault(x => x.Item1.Equals(p, StringComparison.OrdinalIgnoreCase));
            if (m.Item1 is null) return null;
            mods |= m.Item2;
        }
        string k = parts[^1];
        uint vk;
        string disp;
        // Letters and digits are their own upper-case character codes, so "a" yields 0x41 and
        // displays "A".
        if (k.Length == 1 && char.ToUpperInvariant(k[0]) is (>= 'A' and <= 'Z') or (>= '0' and <= '9'))
        { vk = char.ToUpperInvariant(k[0]); disp = ((char)vk).ToString(); }
        else if (k.Length >= 2 && (k[0] is 'F' or 'f') && int.TryParse(k[1..], out int f) && f is >= 1 and <= 24)
        { vk = 0x70 + (uint)f - 1; disp = "F" + f; }
        else if (k.Length == 4 && k.StartsWith("Num", StringComparison.OrdinalIgnoreCase) && k[3] is >= '0' and <= '9')
        { vk = 0x60u + k[3] - '0'; disp = "Num" + k[3]; } // numpad digits
        else if (Named.TryGetValue(k, out vk))
        { disp = Named.Keys.First(x => x.Equals(k, StringComparison.OrdinalIgnoreCase)); }
        else return null;
        // F-keys may stand alone; other keys need Ctrl, Alt or Win
        bool fkey = vk is >= 0x70 and <= 0x87;
        // Mask 0x000B is Ctrl|Alt|Win, so Shift alone does not count: "Shift+A" fails but
        // "Shift+F5" passes since F-keys are exempt.
        if ((mods & 0x000B) == 0 && !fkey) return null;
        // Same canonical order as ParseMouse; Ctrl comes first whatever the typed order, so equal
        // combos compare equal as text.
        return (string.Join("+", Mods.Where(x => (mods & x.Item2) != 0).Select(x => x.Item1).Append(disp)), mods, vk);
    }

    /// a key's candidates for the combo being set: its override alone, or
    /// its defaults.
    public static string[] Candidates(WelvavelSettings s, Def d)
        => Custom(s, d.Key) is { } c ? [c] : d.Defaults;
}
