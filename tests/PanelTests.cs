/*
 * Drives the settings panel through the host fixture using clicks and drags at fixed points on the
 * 1920×1080 stub screen. It checks Plugin.Options, the drawn labels and the saved config lines.
 * The constructor opens the panel with F4 when input blocking is ready, and tests that need the
 * panel return early otherwise. The last tests call the pieces directly: the PNG codec, panel and
 * viewport geometry, CounterEditor gestures and CounterOptions.Normalize.
 */
using System;
using System.IO;
using System.Linq;
using InFalsusJudgementCounter;
using UnityEngine;
using Xunit;

namespace Tests;

[Collection("host")]
public sealed class PanelTests
{
    readonly HostFixture _host;
    public PanelTests(HostFixture host) { _host = host; host.Reset(); if (Plugin.InputBlockReady) host.Run("key F4"); }

    /// <summary>
    /// The " = " suffix keeps "Scale" from matching WidthScale or HeightScale. Single throws if the
    /// key is missing or written twice.
    /// </summary>
    static string Saved(string key, HostFixture host) => File.ReadAllLines(host.ConfigFile).Single(l => l.StartsWith(key + " = "));

    [Fact]
    public void ButtonsToggleTheirOptionAndLabelAndSaveAtOnce()
    {
        if (!Plugin.InputBlockReady) return;
        // Each click flips one option: Enabled off, Horizontal on, both hide options off, and
        // BreakOnRight on. The final frame lets the new labels draw.
        _host.Run("click 1600 220\nclick 1830 220\nclick 1628 430\nclick 1804 430\nclick 1628 506\nframe");
        Assert.Equal(new CounterOptions(false, true, .02f, .35f, 1, false, false) { BreakOnRight = true }, Plugin.Options);
        Assert.Superset(new System.Collections.Generic.HashSet<string> { "显示：关", "横版", "开场/结算隐藏：关", "截图隐藏：关", "横版 Break：最右" }, HostFixture.Labels().ToHashSet());
        Assert.Equal("Enabled = False", Saved("Enabled", _host));
        // Only Horizontal and Scale change. (1714, 220) flips Horizontal back, and the drag from
        // one button to another flips nothing. (1716, 389) on the scale track gives 1.3.
        _host.Run("click 1714 220\ndrag 1600 220 1628 506 1\nclick 1716 389");
        Assert.Equal(new CounterOptions(false, false, .02f, .35f, 1.3f, false, false) { BreakOnRight = true }, Plugin.Options);
        // (1628, 468) puts Scale and the layout values back, and every toggle keeps its value.
        _host.Run("click 1628 468");
        Assert.Equal(new CounterOptions(false, false, .02f, .35f, 1, false, false) { BreakOnRight = true }, Plugin.Options);
        _host.Run("click 1804 468");
        Assert.Empty(HostFixture.Labels());
    }

    [Fact]
    public void SlidersJumpToThePointerAndFollowADrag()
    {
        if (!Plugin.InputBlockReady) return;
        // Each track spans 160 px, with X's running from 1548 to 1708. So 1628 sets X to 0.5, and
        // WidthScale over 0.4 to 2.5 to 1.45. Dragging to 1884 takes Y to 1. 1724 is the left end
        // of the height track, which is 0.4. Scale's track spans 1548 to 1884 over 0.6 to 2, so
        // 1716 gives 1.3.
        _host.Run("click 1628 281\ndrag 1724 281 1884 281\nclick 1628 335\nclick 1724 335\nclick 1716 389");
        var o = Plugin.Options;
        Assert.Equal([.5f, 1f, 1.45f, .4f, 1.3f], new[] { o.X, o.Y, o.WidthScale, o.HeightScale, o.Scale }, (a, b) => Math.Abs(a - b) < 1e-4);
        Assert.Superset(new System.Collections.Generic.HashSet<string> { "水平  50.0%", "垂直  100.0%", "宽度  1.45×", "高度  0.40×", "整体缩放  1.30×" }, HostFixture.Labels().ToHashSet());
    }

    [Fact]
    public void DraggingThePreviewMovesAndItsGripResizes()
    {
        if (!Plugin.InputBlockReady) return;
        // The preview draws the 1920-wide screen 1496 px wide, so a 200 px drag in it moves the
        // overlay 200 / zoom, about 256.7 screen px, from its default (34.08, 274.4).
        var zoom = 1496 / 1920f;
        _host.Run("drag 100 400 300 500");
        var moved = CounterLayout.Bounds(1920, 1080, Plugin.Options);
        Assert.Equal(34.08f + 200 / zoom, moved.X, 1);
        Assert.Equal(274.4f + 100 / zoom, moved.Y, 1);
        // The preview's origin on screen is (18, 130.25), and the grip is taken 4 px inside the
        // overlay's bottom-right corner.
        var corner = (X: 18 + (moved.X + moved.W) * zoom - 4, Y: 130.25f + (moved.Y + moved.H) * zoom - 4);
        _host.Run(FormattableString.Invariant($"drag {corner.X} {corner.Y} {corner.X + 50} {corner.Y + 50}"));
        var resized = CounterLayout.Bounds(1920, 1080, Plugin.Options);
        Assert.Equal((moved.X, moved.Y), (resized.X, resized.Y));
        Assert.Equal(moved.W + 50 / zoom, resized.W, 1);
        Assert.Equal(moved.H + 50 / zoom, resized.H, 1);
    }

    [Fact]
    public void AHeldDragIsSavedHalfASecondAfterItsLastChange()
    {
        if (!Plugin.InputBlockReady) return;
        // Events are queued directly, so the button stays down across frames with no MouseUp.
        Engine.Queue(new Event { type = EventType.MouseDown, mousePosition = new Vector2(1548, 281) });
        Engine.Queue(new Event { type = EventType.MouseDrag, mousePosition = new Vector2(1708, 281) });
        _host.Run("frame 2");
        // After two frames the value is already 1, but the file still holds 0.02. At 0.6 s, more
        // than half a second after the last change, it has been written while the button is still
        // held.
        Assert.Equal(1f, Plugin.PositionX.Value);
        Assert.Equal("PositionX = 0.02", Saved("PositionX", _host));
        _host.Run("wait 0.6");
        Assert.Equal("PositionX = 1", Saved("PositionX", _host));
        Engine.Queue(new Event { type = EventType.MouseUp, mousePosition = new Vector2(1708, 281) });
        _host.Run("frame");
    }

    [Fact]
    public void APendingWriteIsSavedWhenTheHostQuits()
    {
        var config = Path.Combine(Path.GetTempPath(), "counter-quit-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The script ends right after the click. Enabled = False in the file shows that the
            // pending write was made when the host shut down.
            HostFixture.Start(config, "select\nkey F4\nclick 1600 220");
            Assert.Contains("Enabled = False", File.ReadAllLines(Path.Combine(config, "soltanix.infalsus.judgementcounter.cfg")));
        }
        finally { Directory.Delete(config, true); }
    }

    /// <summary>
    /// The preview background is the first textless draw whose rect starts at x 18, the preview's
    /// left edge.
    /// </summary>
    static Drawn Background() => Engine.LastFrame.First(d => d.Text == null && d.Rect.x == 18);

    [Fact]
    public void ReferenceImageLoadsShrunkReloadsAndKeepsThePreviousOnFailure()
    {
        if (!Plugin.InputBlockReady) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_host.ImagePath)!);
        try
        {
            // Without an image, the background is the white texture tinted to RGB (10, 18, 26).
            var dark = Background();
            Assert.Same(Texture2D.whiteTexture, dark.Texture);
            Assert.Equal((10, 18, 26), ((int)Math.Round(dark.Color.r * 255), (int)Math.Round(dark.Color.g * 255), (int)Math.Round(dark.Color.b * 255)));
            // A 1600×900 image is shrunk to 1280 wide and keeps its 16:9 ratio, giving 1280×720.
            // The click at (1804, 506) reloads it.
            File.WriteAllBytes(_host.ImagePath, LocalImageCodec.Encode(new RgbaImage(1600, 900, new byte[1600 * 900 * 4])));
            _host.Run("click 1804 506");
            Assert.Equal((1280, 720), (Background().Texture!.width, Background().Texture!.height));
            // A file that doesn't decode and one over 12 MiB are each logged as unavailable, and
            // the 1280-wide texture from before stays.
            File.WriteAllText(_host.ImagePath, "not an image");
            Assert.Contains("Preview image unavailable", _host.Run("click 1804 506"));
            File.WriteAllBytes(_host.ImagePath, new byte[13 * 1024 * 1024]);
            Assert.Contains("Preview image unavailable: Reference image exceeds 12 MiB", _host.Run("click 1804 506"));
            Assert.Equal(1280, Background().Texture!.width);
        }
        finally { File.Delete(_host.ImagePath); }
    }

    [Fact]
    public void EncodedPngLoadsBackToTheSamePixels()
    {
        // 3×2 RGBA pixels with distinct bytes 5, 15, 25 and so on, so a mixed-up order would show.
        var pixels = Enumerable.Range(0, 3 * 2 * 4).Select(i => (byte)(i * 10 + 5)).ToArray();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        try
        {
            File.WriteAllBytes(path, LocalImageCodec.Encode(new RgbaImage(3, 2, pixels)));
            var loaded = LocalImageCodec.Load(path);
            Assert.Equal((3, 2), (loaded.Width, loaded.Height));
            Assert.Equal(pixels, loaded.Pixels);
            // A width of 8193 still encodes, but Load refuses it with an IOException.
            File.WriteAllBytes(path, LocalImageCodec.Encode(new RgbaImage(8193, 1, new byte[8193 * 4])));
            Assert.Throws<IOException>(() => LocalImageCodec.Load(path));
        }
        finally { File.Delete(path); }
        // Encode checks the array length: 2×2 needs 16 bytes, so 15 throws.
        Assert.Throws<ArgumentException>(() => LocalImageCodec.Encode(new RgbaImage(2, 2, new byte[15])));
        // Fit scales down to the width limit and keeps the aspect ratio, turning 1920×1080 into
        // 1280×720. It never enlarges, so a 4×4 image stays 4 wide.
        var fitted = LocalImageCodec.Fit(new RgbaImage(1920, 1080, new byte[1920 * 1080 * 4]), 1280);
        Assert.Equal((1280, 720), (fitted.Width, fitted.Height));
        Assert.Equal(4, LocalImageCodec.Fit(new RgbaImage(4, 4, new byte[64]), 1280).Width);
    }

    [Fact]
    public void PanelAndViewportLayout()
    {
        var panel = CounterPanel.Create(CounterOptions.Default, 1280, 720);
        // The panel scales with screen height. It is 368 px wide at 1080, so at 720 it is about
        // 245.3 px. It sits 388 × 720 / 1080 ≈ 258.7 px from the right edge, which is a 20 px
        // margin scaled the same way.
        Assert.Equal(368 * 720 / 1080f, panel.Bounds.W, 2);
        Assert.Equal(1280 - 388 * 720 / 1080f, panel.Bounds.X, 2);
        // With the panel at x 1036, the viewport for a 1920×1080 screen is 1000 × 562.5, the same
        // 16:9 shape. OutputX and OutputY undo Zoom, so a point 100 × Zoom right of its left edge
        // maps back to screen x 100.
        var view = CounterViewport.Create(1920, 1080, new CounterRect(1036, 0, 368, 430));
        Assert.Equal(1000, view.Rect.W, 3);
        Assert.Equal(562.5f, view.Rect.H, 3);
        Assert.Equal(100, view.OutputX(view.Rect.X + 100 * view.Zoom), 3);
        Assert.Equal(50, view.OutputY(view.Rect.Y + 50 * view.Zoom), 3);
    }

    [Fact]
    public void EditorRangesGrabOffsetResizeAndRelease()
    {
        var panel = CounterPanel.Create(CounterOptions.Default, 1920, 1080);
        var editor = new CounterEditor();
        // Makes one Handle call at each point, the first with its first flag set and the second
        // with its third flag set. Both use overlay bounds taken before the gesture.
        CounterOptions Gesture(CounterOptions o, float x1, float y1, float x2, float y2, out bool close)
        {
            var overlay = CounterLayout.Bounds(1920, 1080, o);
            o = editor.Handle(panel, overlay, o, 1920, 1080, x1, y1, true, false, false, out close);
            return editor.Handle(panel, overlay, o, 1920, 1080, x2, y2, false, false, true, out close);
        }
        // Pressing at the left end of the width track and releasing at 1708 gives its maximum,
        // 2.5. Going from 1880 to 1548 on the scale track gives the minimum, 0.6.
        var o = Gesture(CounterOptions.Default, 1548, 335, 1708, 335, out _);
        Assert.Equal(2.5f, o.WidthScale, 3);
        o = Gesture(o, 1880, 389, 1548, 389, out _);
        Assert.Equal(.6f, o.Scale, 3);
        // The press at (100, 300) lies inside the default overlay at (34.08, 274.4). Releasing 50
        // right and 20 down moves it exactly that far, so the grab offset is kept and the overlay
        // doesn't jump.
        o = Gesture(CounterOptions.Default, 100, 300, 150, 320, out _);
        Assert.Equal((34.08f + 50, 274.4f + 20), (CounterLayout.Bounds(1920, 1080, o).X, CounterLayout.Bounds(1920, 1080, o).Y));
        var before = CounterLayout.Bounds(1920, 1080, o);
        // Grabbing 2 px inside the bottom-right corner and moving 100 px right widens the overlay
        // by 100 and leaves its top-left in place.
        o = Gesture(o, before.X + before.W - 2, before.Y + before.H - 2, before.X + before.W + 98, before.Y + before.H - 2, out _);
        var after = CounterLayout.Bounds(1920, 1080, o);
        Assert.Equal((before.X, before.Y, before.W + 100), (after.X, after.Y, after.W), new FloatTuple());
        // Pressing one button at (1600, 220) and releasing on another at (1714, 220) changes
        // nothing and does not close the panel.
        Assert.Equal(o, Gesture(o, 1600, 220, 1714, 220, out var closed));
        Assert.False(closed);
        var hidden = o with { Enabled = false, Horizontal = true };
        // Reset at (1628, 468) restores the defaults but keeps Enabled and Horizontal.
        Assert.Equal(CounterOptions.Default with { Enabled = false, Horizontal = true }, Gesture(hidden, 1628, 468, 1628, 468, out _));
    }

    sealed class FloatTuple : System.Collections.Generic.IEqualityComparer<(float, float, float)>
    {
        public bool Equals((float, float, float) a, (float, float, float) b) => Math.Abs(a.Item1 - b.Item1) < .01 && Math.Abs(a.Item2 - b.Item2) < .01 && Math.Abs(a.Item3 - b.Item3) < .01;
        public int GetHashCode((float, float, float) v) => 0;
    }

    [Fact]
    public void NormalizeClampsAndFallsBack()
    {
        // Non-finite values fall back to defaults: X NaN becomes 0.02, Scale infinity becomes 1
        // and HeightScale negative infinity becomes 1. Finite values are clamped: Y 2 becomes 1
        // and WidthScale 9 becomes 2.5.
        var o = new CounterOptions(true, false, float.NaN, 2, float.PositiveInfinity, true, true) { WidthScale = 9, HeightScale = float.NegativeInfinity }.Normalize();
        Assert.Equal((.02f, 1f, 1f, 2.5f, 1f), (o.X, o.Y, o.Scale, o.WidthScale, o.HeightScale));
    }
}
