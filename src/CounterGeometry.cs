/*
 * Builds a screen-scaled settings panel and turns pointer events into updated CounterOptions. The
 * panel is a 368×430 design-space layout turned into two lists: Ink, a paint list of rects and
 * text, and Controls, a list of hit regions. CounterPanel.Create rebuilds both from the current
 * options, so toggle states and slider knobs match them. CounterEditor.Handle finds a control by
 * id on press and keeps that id while the button is held. Sliders, overlay moves and resizes
 * update on every event, while buttons act only when the release lands on the same control.
 * Besides panel ids, the editor uses 11 for moving the overlay and 16 for resizing it.
 */
using System;
using System.Collections.Generic;

namespace InFalsusJudgementCounter;

public readonly record struct CounterRect(float X, float Y, float W, float H)
{
    /// <summary>
    /// Half-open test: the left and top edges are inside, the right and bottom edges are not, and a
    /// rect with zero width or height contains nothing.
    /// </summary>
    public bool Contains(float x, float y) => x >= X && x < X + W && y >= Y && y < Y + H;
}

/// <summary>
/// The editor chooses slider behaviour from the Id range, not from this flag.
/// </summary>
public readonly record struct CounterControl(int Id, CounterRect Rect, bool Slider = false);

public sealed class CounterPanel
{
    /// <summary>
    /// Screen-space rectangle of the whole panel; every Ink and Controls rect is offset from its X
    /// and Y, so it must be set before any helper runs.
    /// </summary>
    public CounterRect Bounds;
    /// <summary>
    /// Paint order: later entries cover earlier ones, which is why the background rect is added
    /// first.
    /// </summary>
    public readonly List<CounterInk> Ink = [];
    /// <summary>
    /// Searched in insertion order on press; the first rect containing the pointer wins.
    /// </summary>
    public readonly List<CounterControl> Controls = [];

    public static CounterPanel Create(CounterOptions options, int width, int height)
    {
        CounterOptions normalized = options.Normalize();
        // Scale follows screen height clamped to [.55, 1.6], but is capped so a 408×470 footprint
        // fits. At 1920×1080 it is 1; at 800×600 the clamp gives about .556, below both fit limits
        // 1.96 and 1.28.
        float scale = Math.Min(Math.Clamp(height / 1080f, .55f, 1.6f), Math.Min(width / 408f, height / 470f));
        // The right edge is anchored, leaving a 20-unit margin; at 1920 wide and scale 1, left is
        // 1532.
        float left = width - 388 * scale;
        // Top sits 12% down the screen, pulled up so 16 units remain below the 430-unit panel, but
        // never higher than 16 units; at 1080 high and scale 1 it is 129.6.
        float top = Math.Max(16 * scale, Math.Min(height * .12f, height - 446 * scale));
        CounterPanel panel = new() { Bounds = new(left, top, 368 * scale, 430 * scale) };

        Rect(0, 0, 368, 430, 0x07111DFFu, panel, scale);
        Rect(0, 0, 368, 2, 0x92DDEBFFu, panel, scale);
        Text(16, 12, 224, 30, "判定统计设置", 0xD5E9F1FFu, 22, panel, scale);
        // These ids form the contract with CounterEditor.Handle: 1–3, 7–10, 12, 13 and 17 act on
        // release, and 4–6, 14 and 15 are sliders.
        Control(17, 246, 12, 106, "按键设置", false, panel, scale);
        Text(16, 45, 336, 20, "拖动定位 · 拖右下角改变长宽", 0x88B5C8FFu, 13, panel, scale);
        Control(1, 16, 76, 104, normalized.Enabled ? "显示：开" : "显示：关", normalized.Enabled, panel, scale);
        Control(2, 128, 76, 108, "竖版", !normalized.Horizontal, panel, scale);
        Control(3, 244, 76, 108, "横版", normalized.Horizontal, panel, scale);
        // The min and max passed here only place the knob; Handle maps the pointer back with the
        // same ranges: 0–1, .4–2.5 and .6–2.
        Slider(4, 16, 118, 160, "水平", normalized.X, 0, 1, (normalized.X * 100f).ToString("0.0") + "%", panel, scale);
        Slider(5, 192, 118, 160, "垂直", normalized.Y, 0, 1, (normalized.Y * 100f).ToString("0.0") + "%", panel, scale);
        Slider(14, 16, 172, 160, "宽度", normalized.WidthScale, .4f, 2.5f, normalized.WidthScale.ToString("0.00") + "×", panel, scale);
        Slider(15, 192, 172, 160, "高度", normalized.HeightScale, .4f, 2.5f, normalized.HeightScale.ToString("0.00") + "×", panel, scale);
        Slider(6, 16, 226, 336, "整体缩放", normalized.Scale, .6f, 2, normalized.Scale.ToString("0.00") + "×", panel, scale);
        Control(7, 16, 286, 160, normalized.HideDuringIntroAndResults ? "开场/结算隐藏：开" : "开场/结算隐藏：关", normalized.HideDuringIntroAndResults, panel, scale);
        Control(8, 192, 286, 160, normalized.HideOnScreenshot ? "截图隐藏：开" : "截图隐藏：关", normalized.HideOnScreenshot, panel, scale);
        Control(9, 16, 324, 160, "恢复位置与尺寸", false, panel, scale);
        Control(10, 192, 324, 160, "完成并关闭", false, panel, scale);
        Control(13, 16, 362, 160, normalized.BreakOnRight ? "横版 Break：最右" : "横版 Break：最左", normalized.BreakOnRight, panel, scale);
        Control(12, 192, 362, 160, "重新加载底图", false, panel, scale);
        Text(16, 405, 336, 18, "选歌 / 暂停 / 结算均可设置", 0x88B5C8FFu, 12, panel, scale);
        return panel;
    }

    /// <summary>
    /// Maps a design-space rect to the screen. With Bounds at (1532, 129.6) and s = 1, (16, 76)
    /// becomes (1548, 205.6).
    /// </summary>
    static CounterRect Scaled(float x, float y, float w, float h, CounterPanel p, float s)
        => new(p.Bounds.X + x * s, p.Bounds.Y + y * s, w * s, h * s);

    static void Rect(float x, float y, float w, float h, uint c, CounterPanel p, float s)
    {
        CounterRect r = Scaled(x, y, w, h, p, s);
        // A plain fill is recorded as an ink entry with empty text.
        p.Ink.Add(new(r.X, r.Y, r.W, r.H, c, "", 16));
    }

    static void Text(float x, float y, float w, float h, string text, uint c, int size, CounterPanel p, float s)
    {
        CounterRect r = Scaled(x, y, w, h, p, s);
        // Font size scales with the panel but is floored at 8; size 12 at scale .55 rounds 6.6 up
        // to 7, then is raised to 8.
        p.Ink.Add(new(r.X, r.Y, r.W, r.H, c, text, Math.Max(8, (int)Math.Round(size * s))));
    }

    static void Control(int id, float x, float y, float w, string text, bool active, CounterPanel p, float s)
    {
        // Buttons are a fixed 30 units tall. The hit rect is registered before drawing, and the
        // active state changes only the colours of the fill, bottom line and label.
        CounterRect r = Scaled(x, y, w, 30, p, s);
        p.Controls.Add(new(id, r));
        Rect(x, y, w, 30, active ? 0x234B4FFFu : 0x152C3FFFu, p, s);
        Rect(x, y + 29, w, 1, active ? 0x60E9C2FFu : 0x537484FFu, p, s);
        Text(x + 8, y + 3, w - 16, 24, text, active ? 0x74EDC8FFu : 0xD5E9F1FFu, 14, p, s);
    }

    static void Slider(
        int id, float x, float y, float w, string label, float value, float min, float max, string display,
        CounterPanel p, float s)
    {
        // The label and the formatted value share one line above the track.
        Text(x, y, w, 22, label + "  " + display, 0xB7DCEAFFu, 14, p, s);
        // The hit band is 20 units tall, while the drawn track is only 3, so the slider is easier
        // to grab.
        CounterRect r = Scaled(x, y + 24, w, 20, p, s);
        p.Controls.Add(new(id, r, true));
        // Fill fraction, clamped so out-of-range values never draw past the track; WidthScale 1 on
        // .4–2.5 gives .6 / 2.1 ≈ .286.
        float t = Math.Clamp((value - min) / (max - min), 0, 1);
        Rect(x, y + 32, w, 3, 0x2C4859FFu, p, s);
        Rect(x, y + 32, w * t, 3, 0x92DDEBFFu, p, s);
        // The 6-unit knob is centred on the fill end, so at t = 0 or 1 it overhangs the track by 3
        // units.
        Rect(x + w * t - 3, y + 25, 6, 17, 0xE3F4FFFFu, p, s);
    }
}

public sealed class CounterEditor
{
    /// <summary>
    /// Set by a release over control 12 or 17; the caller must clear these flags after acting on
    /// them.
    /// </summary>
    public bool RefreshRequested;
    public bool ShortcutsRequested;

    /// <summary>
    /// Offset from the overlay's top-left corner to the grab point, so the box does not jump to the
    /// cursor while moving.
    /// </summary>
    float _grabX;
    float _grabY;
    /// <summary>
    /// Snapshot taken when a resize starts; each resize event is computed against it rather than
    /// incrementally.
    /// </summary>
    float _resizeX;
    float _resizeY;
    float _resizeW;
    float _resizeH;
    float _startWidth;
    float _startHeight;
    float _resizeLeft;
    float _resizeTop;

    /// <summary>
    /// Zero means nothing is held.
    /// </summary>
    public int Captured { get; private set; }

    /// <summary>
    /// Drops any capture without running release actions.
    /// </summary>
    public void Cancel() => Captured = 0;

    public CounterOptions Handle(
        CounterPanel panel, CounterRect overlay, CounterOptions options, int width, int height, float x, float y,
        bool down, bool drag, bool up, out bool close, CounterViewport? preview = null)
    {
        close = false;
        CounterOptions next = options.Normalize();
        // Output coordinates are pointer coordinates mapped through the preview when one is given.
        // Panel hits still use raw x and y.
        float outputX = preview?.OutputX(x) ?? x;
        float outputY = preview?.OutputY(y) ?? y;
        // Capture starts only on a press while nothing is held, so a second press cannot steal it.
        if (down && Captured == 0)
        {
            foreach (CounterControl control in panel.Controls)
                if (control.Rect.Contains(x, y))
                {
                    Captured = control.Id;
                    break;
                }

            // The overlay is grabbed only when the press misses every control, falls outside the
            // panel, lies in the preview (any point if there is none), and hits the overlay.
            if (Captured == 0 && !panel.Bounds.Contains(x, y) &&
                (preview?.Rect.Contains(x, y) ?? true) &&
                overlay.Contains(outputX, outputY))
            {
                // The grip is 16 screen pixels turned into output units; at zoom .5 it covers 32.
                float grip = 16 / (preview?.Zoom ?? 1);
                if (outputX >= overlay.X + overlay.W - grip && outputY >= overlay.Y + overlay.H - grip)
                {
                    Captured = 16;
                    _resizeX = outputX;
                    _resizeY = outputY;
                    _resizeW = overlay.W;
                    _resizeH = overlay.H;
                    _startWidth = next.WidthScale;
                    _startHeight = next.HeightScale;
                    _resizeLeft = overlay.X;
                    _resizeTop = overlay.Y;
                }
                else
                {
                    Captured = 11;
                    _grabX = outputX - overlay.X;
                    _grabY = outputY - overlay.Y;
                }
            }
        }

        // A slider value follows the pointer's x, clamped so going past either end pins it to min
        // or max. At 40% along slider 6, Scale = .6 + .4 × 1.4 = 1.16.
        if (Captured is >= 4 and <= 6 or 14 or 15 && (down || drag || up))
            foreach (CounterControl control in panel.Controls)
                if (control.Id == Captured)
                {
                    float value = Math.Clamp((x - control.Rect.X) / control.Rect.W, 0, 1);
                    next = Captured switch
                    {
                        4 => next with { X = value },
                        5 => next with { Y = value },
                        14 => next with { WidthScale = .4f + value * 2.1f },
                        15 => next with { HeightScale = .4f + value * 2.1f },
                        _ => next with { Scale = .6f + value * 1.4f }
                    };
                    break;
                }

        // X and Y are fractions of the free space. Width 1920, overlay width 320 and pointer 900
        // grabbed 100 in give 800 / 1600 = .5. If the overlay fills the axis, the value is pinned
        // to 0 instead of dividing by zero.
        if (Captured == 11 && (down || drag || up))
            next = next with
            {
                X = width > overlay.W
                    ? Math.Clamp((outputX - _grabX) / (width - overlay.W), 0, 1)
                    : 0,
                Y = height > overlay.H
                    ? Math.Clamp((outputY - _grabY) / (height - overlay.H), 0, 1)
                    : 0
            };

        if (Captured == 16 && (down || drag || up))
        {
            // Scale grows by how far the pointer moved relative to the starting size; 50 units
            // right on a 200-wide overlay at WidthScale 1 gives 1.25.
            next = next with
            {
                WidthScale = _startWidth * (1 + (outputX - _resizeX) / _resizeW),
                HeightScale = _startHeight * (1 + (outputY - _resizeY) / _resizeH)
            };
            // The free space changes with size, so X and Y are derived again from the real bounds
            // to keep the top-left corner where it was when the resize began.
            CounterOptions normalized = next.Normalize();
            CounterRect actual = CounterLayout.Bounds(width, height, normalized);
            next = normalized with
            {
                X = width > actual.W ? Math.Clamp(_resizeLeft / (width - actual.W), 0, 1) : 0,
                Y = height > actual.H ? Math.Clamp(_resizeTop / (height - actual.H), 0, 1) : 0
            };
        }

        // A button acts only if release happens over the control captured on press; capture is
        // cleared on every release.
        if (up)
        {
            foreach (CounterControl control in panel.Controls)
                if (control.Id == Captured && control.Rect.Contains(x, y))
                {
                    switch (Captured)
                    {
                        case 1:
                            next = next with { Enabled = !next.Enabled };
                            break;
                        case 2:
                            next = next with { Horizontal = false };
                            break;
                        case 3:
                            next = next with { Horizontal = true };
                            break;
                        case 7:
                            next = next with { HideDuringIntroAndResults = !next.HideDuringIntroAndResults };
                            break;
                        case 8:
                            next = next with { HideOnScreenshot = !next.HideOnScreenshot };
                            break;
                        case 9:
                            next = next with { X = .02f, Y = .35f, Scale = 1, WidthScale = 1, HeightScale = 1 };
                            break;
                        case 10:
                            // Closing is left to the caller through the out flag.
                            close = true;
                            break;
                        case 12:
                            RefreshRequested = true;
                            break;
                        case 13:
                            next = next with { BreakOnRight = !next.BreakOnRight };
                            break;
                        case 17:
                            ShortcutsRequested = true;
                            break;
                    }

                    break;
                }

            Cancel();
        }
        return next;
    }
}
