// Stand-in for UnityEngine's IMGUI: events, styles, GUI state and the draws it records through Engine.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine;

public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Used = 12 }
public enum FocusType { Passive = 2 }
public enum FontStyle { Normal }
public enum TextClipping { Overflow, Clip }
public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

public sealed class Event
{
    public static Event? current { get; internal set; }
    public EventType type { get; set; }
    public int button { get; set; }
    public Vector2 mousePosition { get; set; }
    public void Use() => type = EventType.Used;
}

public static class GUIUtility
{
    internal static int NextId;
    public static int hotControl { get; set; }
    /// <summary>Ids count up from 1 in each OnGUI pass, so a control gets the same id in every pass.</summary>
    public static int GetControlID(int hint, FocusType focus) => ++NextId;
}

public sealed class GUIContent
{
    public static GUIContent none { get; } = new();
}

public sealed class GUIStyleState
{
    public Texture2D? background { get; set; }
    public Color textColor { get; set; }
}

public sealed class GUIStyle
{
    public Font? font { get; set; }
    public FontStyle fontStyle { get; set; }
    public bool wordWrap { get; set; }
    public TextClipping clipping { get; set; }
    public GUIStyleState normal { get; } = new();
    public int fontSize { get; set; }
    public TextAnchor alignment { get; set; }

    /// <summary>
    /// Only normal.background is recorded, whatever the hover, active and on flags, and the content
    /// is ignored; Unity picks the style state from those flags and draws the content.
    /// </summary>
    public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        => Engine.Record(new Drawn(position, GUI.color, null, 0, normal.background));
}

public static class GUI
{
    /// <summary>
    /// Stored but never read here, so draws keep recording order; in Unity, the OnGUI of a lower
    /// depth draws on top.
    /// </summary>
    public static int depth { get; set; }
    public static Color color { get; set; } = Color.white;
    public static void Label(Rect position, string text, GUIStyle style) => Engine.Record(new Drawn(position, GUI.color, text, style.fontSize, null));
}

public struct Rect
{
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public float x, y, width, height;
}

public struct Vector2
{
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public float x, y;
}

public struct Color
{
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public float r, g, b, a;
    public static Color white => new(1, 1, 1, 1);
}

public enum TextureFormat { RGBA32 = 4 }
public enum FilterMode { Point, Bilinear }

public class Texture : Object { }

public sealed class Texture2D : Texture
{
    byte[]? _data;
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
    public int width { get; }
    public int height { get; }
    public FilterMode filterMode { get; set; }
    public static Texture2D whiteTexture { get; } = new(4, 4, TextureFormat.RGBA32, false);

    /// <summary>RGBA32 data must be exactly width × height × 4 bytes.</summary>
    public void LoadRawTextureData(IntPtr data, int size)
    {
        if (size != width * height * 4) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
        _data = new byte[size];
        Marshal.Copy(data, _data, 0, size);
    }

    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) _data = null; }
}

public sealed class Font : Object
{
    /// <summary>No glyphs are rendered, so the font keeps nothing.</summary>
    public static void Internal_CreateDynamicFont(Font font, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray names, int size) { }
}
