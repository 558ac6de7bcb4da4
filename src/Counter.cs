/*
 * Builds the judgement counter as a list of coloured rectangles and text boxes, and tracks when
 * the counter should be on screen. CounterLayout.Bounds turns normalised CounterOptions into a
 * pixel rectangle. CreateBase and Horizontal lay out a fixed design in unit coordinates scaled
 * into that rectangle. Create then stretches the result to the requested width and height scales.
 * CounterLifetime is a page state machine driven by game and results notifications, each tagged
 * with an owner id where 0 means none.
 */
using System;
using System.Collections.Generic;

namespace InFalsusJudgementCounter;

/// <summary>
/// Panels are created with empty Text. Text items carry a font Size already scaled to pixels, and
/// Right marks the right-aligned count values.
/// </summary>
public readonly record struct CounterInk(float X, float Y, float W, float H, uint Color, string Text = "", int Size = 16, bool Right = false);

public static class CounterLayout
{
    public const float Width = 216.0f;
    public const float Height = 296.0f;
    public const uint Perfect = 4088463359u, Small = 3130716927u, Near = 2531125247u, Miss = 4101801983u;

    public static CounterRect Bounds(int screenWidth, int screenHeight, CounterOptions options)
    {
        var o = options.Normalize();
        // The design is 216x296 units vertically and 568x120 horizontally, before the per-axis
        // stretch.
        var width = (o.Horizontal ? 568f : Width) * o.WidthScale;
        var height = (o.Horizontal ? 120f : Height) * o.HeightScale;
        // The scale follows screen height relative to 1080, is capped so the box always fits the
        // screen, and is limited to [0.5, 2]. Example: 1920x1080 at Scale 1 gives min(1, min(8.9,
        // 3.65)) = 1.
        var scale = Math.Min(o.Scale * Math.Clamp(screenHeight / 1080f, 0.5f, 2f), Math.Min(screenWidth / width, screenHeight / height));
        // The anchors spread the free space, so 0 hugs the left or top edge and 1 the right or
        // bottom. Defaults at 1920x1080 give X = 1704*0.02 = 34.08 and Y = 784*0.35 = 274.4.
        return new((screenWidth - width * scale) * o.X, (screenHeight - height * scale) * o.Y, width * scale, height * scale);
    }

    public static List<CounterInk> Create(JudgementCounts n, int screenWidth, int screenHeight, float scale, float anchorX, float anchorY, bool ready, bool horizontal = false, bool breakOnRight = false, float widthScale = 1f, float heightScale = 1f)
    {
        var options = new CounterOptions(true, horizontal, anchorX, anchorY, scale, false, true) { WidthScale = widthScale, HeightScale = heightScale }.Normalize();
        // The base layout is built at unit width and height scale, so these unstretched bounds are
        // exactly where CreateBase puts its items. Each item is then remapped from them into the
        // stretched bounds.
        var oldBounds = Bounds(screenWidth, screenHeight, options with { WidthScale = 1f, HeightScale = 1f });
        var newBounds = Bounds(screenWidth, screenHeight, options);
        var items = CreateBase(n, screenWidth, screenHeight, options.Scale, options.X, options.Y, ready, horizontal, breakOnRight);
        // The ratio is not always equal to WidthScale, because a wider box can hit the
        // fit-to-screen cap and shrink the overall scale.
        var sx = newBounds.W / oldBounds.W;
        var sy = newBounds.H / oldBounds.H;
        for (var i = 0; i < items.Count; i++)
        {
            var it = items[i];
            items[i] = it with
            {
                X = newBounds.X + (it.X - oldBounds.X) * sx,
                Y = newBounds.Y + (it.Y - oldBounds.Y) * sy,
                W = it.W * sx,
                H = it.H * sy,
                Size = Math.Max(1, (int)Math.Round(it.Size * Math.Min(sx, sy))),
            };
        }

        return items;
    }

    private static List<CounterInk> CreateBase(JudgementCounts n, int screenWidth, int screenHeight, float scale, float anchorX, float anchorY, bool ready, bool horizontal = false, bool breakOnRight = false)
    {
        if (horizontal)
            return Horizontal(n, screenWidth, screenHeight, new CounterOptions(true, true, anchorX, anchorY, scale, true, true), ready, breakOnRight);
        // These clamps and fallbacks mirror CounterOptions.Normalize and Bounds, so x, y and s
        // land on the same rectangle that Create treats as oldBounds.
        scale = float.IsFinite(scale) ? Math.Clamp(scale, 0.6f, 2f) : 1f;
        var fit = Math.Min(screenWidth / Width, screenHeight / Height);
        var s = Math.Min(scale * Math.Clamp(screenHeight / 1080f, 0.5f, 2f), fit);
        var x = (screenWidth - Width * s) * (float.IsFinite(anchorX) ? Math.Clamp(anchorX, 0f, 1f) : 0.02f);
        var y = (screenHeight - Height * s) * (float.IsFinite(anchorY) ? Math.Clamp(anchorY, 0f, 1f) : 0.35f);
        var p = new List<CounterInk>(38);
        void Panel(float a, float b, float w, float h, uint c) => p.Add(new CounterInk(x + a * s, y + b * s, w * s, h * s, c));
        void Text(float a, float b, float w, float h, string text, uint c, int size = 16, bool right = false) => p.Add(new CounterInk(x + a * s, y + b * s, w * s, h * s, c, text, Math.Max(8, (int)Math.Round(size * s)), right));
        // Each count row has a background, a 2-unit stripe in the judgement colour, a left label
        // and a right-aligned value. The value shows "--" until ready, and the centre row gets a
        // highlighted background and larger fonts.
        void Row(float top, string name, int value, uint color, bool centre = false)
        {
            Panel(10f, top, 196f, 32f, centre ? 942427865u : 287387306u);
            Panel(10f, top, 2f, 32f, color);
            Text(20f, top + 4f, 86f, 24f, name, color, centre ? 20 : 17);
            Text(110f, top + 3f, 84f, 26f, ready ? value.ToString() : "--", color, centre ? 23 : 20, true);
        }
        // Outer background, then top and bottom hairlines, the left edge and the short accent bar,
        // each added before the content that sits on it.
        Panel(0f, 0f, Width, Height, 118562280u);
        Panel(0f, 0f, Width, 1f, 1147762892u);
        Panel(0f, 295f, Width, 1f, 1147762892u);
        Panel(0f, 0f, 3f, Height, 1147762824u);
        Panel(0f, 0f, 62f, 2f, 2296244991u);
        Text(12f, 8f, 188f, 18f, "JUDGEMENT", 3588878847u, 13);
        Text(16f, 30f, 184f, 18f, "EARLY / FAST", 2293614847u, 11);
        // Early judgements sit above the centre EXACT row and late ones below it, with BREAK split
        // off under a divider.
        Row(50f, "NEAR", n.EarlyNear, Near);
        Row(85f, "EXACT", n.EarlyExact, Small);
        Row(122f, "EXACT", n.Exact, Perfect, true);
        Row(159f, "EXACT", n.LateExact, Small);
        Row(194f, "NEAR", n.LateNear, Near);
        Text(16f, 230f, 184f, 18f, "LATE / SLOW", 2293614847u, 11);
        Panel(10f, 251f, 196f, 1f, 1147762858u);
        Row(257f, "BREAK", n.Break, Miss);
        return p;
    }

    private static List<CounterInk> Horizontal(JudgementCounts n, int width, int height, CounterOptions o, bool ready, bool breakOnRight)
    {
        var b = Bounds(width, height, o);
        // The horizontal box keeps its aspect ratio, so one factor taken from the width serves
        // both axes.
        var s = b.W / 568f;
        var p = new List<CounterInk>(40);
        void Panel(float x, float y, float w, float h, uint c) => p.Add(new(b.X + x * s, b.Y + y * s, w * s, h * s, c));
        void Text(float x, float y, float w, float h, string text, uint c, int size = 16, bool right = false) => p.Add(new(b.X + x * s, b.Y + y * s, w * s, h * s, c, text, Math.Max(8, (int)Math.Round(size * s)), right));
        Panel(0, 0, 568, 120, 118562280u); Panel(0, 0, 568, 1, 1147762892u); Panel(0, 0, 62, 2, 2296244991u); Panel(0, 119, 568, 1, 1147762892u);
        Text(12, 5, 280, 18, "JUDGEMENT", 3588878847u, 12);
        var colors = new[] { Miss, Near, Small, Perfect, Small, Near };
        var names = new[] { "BREAK", "NEAR", "EXACT", "EXACT", "EXACT", "NEAR" };
        var values = new[] { n.Break, n.EarlyNear, n.EarlyExact, n.Exact, n.LateExact, n.LateNear };
        for (var i = 0; i < 6; i++)
        {
            // Normally BREAK takes the first column. With breakOnRight, columns 0 to 4 show the
            // early-to-late counts and column 5 wraps to slot 0, BREAK. Slot 3 is highlighted
            // wherever it lands.
            var slot = breakOnRight ? (i + 1) % 6 : i;
            var x = 10f + i * 92f;
            Panel(x, 28, 86, 82, slot == 3 ? 942427865u : 287387306u); Panel(x, 28, 2, 82, colors[slot]);
            Text(x + 8, 48, 72, 22, names[slot], colors[slot], slot == 3 ? 18 : 16); Text(x + 8, 73, 70, 30, Value(values[slot], ready), colors[slot], slot == 3 ? 22 : 20, true);
        }
        // The FAST and LATE captions move left by one 92-unit column when BREAK moves right. FAST
        // then starts at column 0 instead of 1, and LATE at column 3 instead of 4.
        Text(breakOnRight ? 18 : 110, 30, 164, 16, "FAST", 2293614847u, 10);
        Text(breakOnRight ? 294 : 386, 30, 164, 16, "LATE", 2293614847u, 10);
        return p;
    }
    private static string Value(int v, bool ready = false) => ready ? v.ToString() : "--";
}

public sealed class CounterLifetime
{
    public enum Page { Hidden, Playing, AwaitingResults, Results }
    /// <summary>
    /// Remembers the last game cleared, so its lingering updates cannot reopen the counter.
    /// </summary>
    private long _closedGameOwner;
    public Page Current { get; private set; }
    public long GameOwner { get; private set; }
    public long ResultsOwner { get; private set; }
    public bool Visible => Current is not Page.Hidden;
    public bool InResults => Current is Page.Results;
    public void Begin(long owner) { Current = Page.Playing; GameOwner = owner; ResultsOwner = 0; _state = -1; }
    public bool ObserveGame(long owner, int state)
    {
        // A hidden counter ignores the just-closed owner while it still reports state 3 or higher.
        if (Current is Page.Hidden && owner == _closedGameOwner && state >= 3) return false;
        // A new game is assumed when the owner changes, when the counter was hidden, or when the
        // state drops from 3 or higher back into 0 to 2, which restarts the same owner.
        var inferredNewGame = owner != GameOwner || Current is Page.Hidden || (state is >= 0 and < 3 && _state >= 3);
        if (inferredNewGame) Begin(owner);
        _state = state;
        // State 4 or higher only advances a Playing page, so Results is never pushed back.
        if (state >= 4 && Current is Page.Playing) Current = Page.AwaitingResults;
        return inferredNewGame;
    }
    /// <summary>
    /// Completed games wait for a results page, while abandoned ones hide the counter. Other owners
    /// and an open results page are left untouched.
    /// </summary>
    public void LeaveGame(long owner, bool completed) { if (owner != GameOwner || Current is Page.Results) return; if (completed) Current = Page.AwaitingResults; else Clear(); }
    /// <summary>
    /// The first results owner is bound. Later notifications from different owners are ignored
    /// until Clear resets ResultsOwner to 0.
    /// </summary>
    public void ObserveResults(long owner) { if (Current is not (Page.AwaitingResults or Page.Results) || (ResultsOwner != 0 && ResultsOwner != owner)) return; ResultsOwner = owner; Current = Page.Results; }
    public bool CloseResults(long owner) { if (!InResults || owner != ResultsOwner) return false; Clear(); return true; }
    public void Clear() { if (GameOwner != 0) _closedGameOwner = GameOwner; Current = Page.Hidden; GameOwner = ResultsOwner = 0; _state = -1; }
    private int _state = -1;
}

public readonly record struct CounterOptions(bool Enabled, bool Horizontal, float X, float Y, float Scale, bool HideDuringIntroAndResults, bool HideOnScreenshot)
{
    public bool BreakOnRight { get; init; }
    public float WidthScale { get; init; } = 1f;
    public float HeightScale { get; init; } = 1f;
    public static CounterOptions Default => new(true, false, .02f, .35f, 1f, true, true);
    /// <summary>
    /// NaN or infinite values fall back to defaults, and finite ones are clamped. X and Y go to [0,
    /// 1], Scale to [0.6, 2], and the per-axis stretches to [0.4, 2.5].
    /// </summary>
    public CounterOptions Normalize() => this with { X = Finite(X, 0f, 1f, .02f), Y = Finite(Y, 0f, 1f, .35f), Scale = Finite(Scale, .6f, 2f, 1f), WidthScale = Finite(WidthScale, .4f, 2.5f, 1f), HeightScale = Finite(HeightScale, .4f, 2.5f, 1f) };

    private static float Finite(float n, float min, float max, float fallback) => float.IsFinite(n) ? Math.Clamp(n, min, max) : fallback;
}
