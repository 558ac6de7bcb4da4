// Stand-in for the keyboard device: the host's side of the user32.dll key table.
using System.Runtime.InteropServices;

namespace HostStandIns;

public static class Keyboard
{
    [DllImport("user32.dll")] static extern void SetKeyDown(int key, int down);

    /// <summary>Virtual-key codes of the names the host types, besides those CounterChord.Name gives.</summary>
    public static readonly System.Collections.Generic.Dictionary<string, int> Extra = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["Shift"] = 16, ["Ctrl"] = 17, ["Alt"] = 18, ["Esc"] = 27, ["PrintScreen"] = 44, ["Win"] = 91,
    };

    static readonly bool[] Held = new bool[256];

    public static void Set(int key, bool down) { Held[key] = down; SetKeyDown(key, down ? 1 : 0); }

    public static void ReleaseAll() { for (var key = 0; key < 256; key++) if (Held[key]) Set(key, false); }
}
