/*
 * Draws the full-screen settings mode on each IMGUI pass and feeds left-button mouse events to
 * CounterEditor. It draws a backdrop, a zoomed preview of the background and counter, a grip
 * marker, a caption and the CounterPanel. The panel is rebuilt only when the options or screen
 * size change. While the shortcuts editor is open, the binding panel and its own press/release
 * handling replace the normal panel. hotControl is claimed on press and given back on release or
 * close, so other IMGUI controls don't take the drag.
 */
using System;
using UnityEngine;

namespace InFalsusJudgementCounter;

public sealed class CounterSettingsView
{
    readonly CounterView _painter = new() { Depth = -31000 };
    readonly CounterView _previewPainter = new() { Depth = -31000 };
    readonly CounterEditor _editor = new();
    CounterPanel _panel;
    /// <summary>
    /// Options the panel was built from; record inequality triggers a rebuild.
    /// </summary>
    CounterOptions _previous;
    int _width;
    int _height;
    /// <summary>
    /// IMGUI id holding hotControl during a capture; 0 when none.
    /// </summary>
    int _control;
    /// <summary>
    /// Binding control pressed; release acts only if it is the same control.
    /// </summary>
    int _bindingPressed;
    public CounterShortcuts Shortcuts;
    public bool Open;

    public void Close()
    {
        Open = false;
        _editor.Cancel();
        _bindingPressed = 0;
        Shortcuts?.CloseEditor();
        // hotControl is reset only if it is still ours, so another control's hold is left alone.
        if (_control != 0 && GUIUtility.hotControl == _control)
            GUIUtility.hotControl = 0;
        _control = 0;
    }

    public CounterOptions Draw(
        CounterOptions o, JudgementCounts counts, ReferenceBackground background, out bool released)
    {
        // True when a captured interaction ends or the panel closes.
        released = false;
        if (_panel == null || _previous != o || _width != Screen.width || _height != Screen.height)
        {
            _previous = o;
            _width = Screen.width;
            _height = Screen.height;
            _panel = CounterPanel.Create(o, _width, _height);
        }

        CounterViewport preview = CounterViewport.Create(_width, _height, _panel.Bounds);
        _painter.DrawPlan([new CounterInk(0, 0, _width, _height, 0x060E18FFu)]);
        background.Draw(preview, -31000);
        _previewPainter.Draw(
            counts, true, o.Scale, o.X, o.Y, o.Horizontal, preview, o.BreakOnRight,
            o.WidthScale, o.HeightScale);
        // Grip marker: two bars at the overlay's bottom-right corner, divided by zoom so they keep
        // a fixed size on screen.
        CounterRect actual = CounterLayout.Bounds(_width, _height, o);
        _painter.DrawPlan(
        [
            new(
                actual.X + actual.W - 14 / preview.Zoom,
                actual.Y + actual.H - 3 / preview.Zoom,
                14 / preview.Zoom, 3 / preview.Zoom, 0x92DDEBFFu),
            new(
                actual.X + actual.W - 3 / preview.Zoom,
                actual.Y + actual.H - 14 / preview.Zoom,
                3 / preview.Zoom, 14 / preview.Zoom, 0x92DDEBFFu)
        ], preview);
        _painter.DrawPlan([
            new(
                18, 30, _panel.Bounds.X - 30, 24, 0xB7DCEAFFu, "游戏截图定位预览 · 拖动统计框即可调整",
                Math.Max(10, (int)(_height / 1080f * 16)))
        ]);
        if (Shortcuts?.EditorOpen == true)
        {
            DrawBindings();
            // While key bindings are edited, options are returned unchanged.
            return o;
        }
        Event e = Event.current;
        // Requested on every pass, so the id stays the same across events.
        int id = GUIUtility.GetControlID(704118, FocusType.Passive);
        if (e != null)
        {
            bool press = e.type == EventType.MouseDown && e.button == 0;
            bool release = e.type == EventType.MouseUp && e.button == 0;
            bool drag = e.type == EventType.MouseDrag;
            // Read before Handle, because a release clears the capture.
            bool capturing = _editor.Captured != 0;
            o = _editor.Handle(
                _panel, CounterLayout.Bounds(_width, _height, o), o, _width, _height,
                e.mousePosition.x, e.mousePosition.y, press, drag, release, out bool closed, preview);
            if (press && _editor.Captured != 0)
            {
                _control = id;
                GUIUtility.hotControl = id;
            }

            if (release && capturing)
            {
                if (GUIUtility.hotControl == _control)
                    GUIUtility.hotControl = 0;
                _control = 0;
                released = true;
            }

            // Mouse and key events are consumed while something is held or the view is open, so
            // the game underneath does not see them.
            if (e.type is EventType.MouseDown or EventType.MouseUp or EventType.MouseDrag or
                EventType.ScrollWheel or EventType.KeyDown or EventType.KeyUp &&
                (capturing || _editor.Captured != 0 || Open))
                e.Use();
            if (closed)
            {
                released = true;
                Close();
            }

            if (_editor.RefreshRequested)
            {
                _editor.RefreshRequested = false;
                background.Reload();
            }

            if (_editor.ShortcutsRequested)
            {
                _editor.ShortcutsRequested = false;
                // Any capture is dropped before the shortcuts editor takes over input.
                _editor.Cancel();
                Shortcuts?.OpenEditor();
            }
        }
        // Drawn last so the panel sits over the preview.
        _painter.DrawPlan(_panel.Ink);
        return o;
    }

    void DrawBindings()
    {
        // Rebuilt on every call, so labels follow the current Shortcuts state.
        CounterPanel panel = CounterBindingPanel.Create(Shortcuts, _width, _height);
        Event e = Event.current;
        int id = GUIUtility.GetControlID(704119, FocusType.Passive);
        if (e != null)
        {
            bool press = e.type == EventType.MouseDown && e.button == 0;
            bool release = e.type == EventType.MouseUp && e.button == 0;
            if (press)
                foreach (CounterControl control in panel.Controls)
                    if (control.Rect.Contains(e.mousePosition.x, e.mousePosition.y))
                    {
                        _bindingPressed = control.Id;
                        _control = id;
                        GUIUtility.hotControl = id;
                        break;
                    }

            if (release)
            {
                foreach (CounterControl control in panel.Controls)
                    if (control.Id == _bindingPressed && control.Rect.Contains(e.mousePosition.x, e.mousePosition.y))
                    {
                        // Close and cancel always work; Begin and Reset run only when no key is
                        // being captured, and ids 101 and 102 map to indexes 0 and 1.
                        if (control.Id == 104)
                            Shortcuts.CloseEditor();
                        else if (control.Id == 105)
                            Shortcuts.Cancel();
                        else if (Shortcuts.Capturing < 0)
                        {
                            if (control.Id is 101 or 102)
                                Shortcuts.Begin(control.Id - 101);
                            if (control.Id == 103)
                                Shortcuts.Reset();
                        }

                        break;
                    }

                _bindingPressed = 0;
                if (_control != 0 && GUIUtility.hotControl == _control)
                    GUIUtility.hotControl = 0;
                _control = 0;
            }

            // All mouse and key events are consumed while the binding panel is shown.
            if (e.type is EventType.MouseDown or EventType.MouseUp or EventType.MouseDrag or
                EventType.ScrollWheel or EventType.KeyDown or EventType.KeyUp)
                e.Use();
        }
        _painter.DrawPlan(panel.Ink);
    }

    public void Dispose()
    {
        Close();
        _painter.Dispose();
        _previewPainter.Dispose();
        _panel = null;
    }
}
