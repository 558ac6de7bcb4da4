/*
 * Paints the counter during OnGUI repaint events. Draw caches a layout plan from
 * CounterLayout.Create and rebuilds it only when the counts, readiness, screen size or a layout
 * argument changes. DrawPlan paints each plan item as a tinted rectangle or a label, optionally
 * scaled into a preview viewport. The style and dynamic font are created on first paint and
 * released by Dispose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InFalsusJudgementCounter
{
    /// 把稳定布局计划转为当前帧的 OnGUI 图元。
    public sealed class CounterView
    {
        /// <summary>
        /// Used as GUI.depth while painting; the caller's depth and color are restored afterwards.
        /// </summary>
        public int Depth = -9000;
        private readonly SafeGuiTexture _texturePainter = new();
        private GUIStyle? _style;
        private Font? _font;
        private List<CounterInk>? _plan;
        private JudgementCounts _previous;
        private int _width, _height;
        private float _scale, _x, _y, _widthScale, _heightScale;
        private bool _ready, _horizontal, _breakOnRight;

        public void Draw(JudgementCounts counts, bool ready, float scale, float x, float y, bool horizontal = false,
            CounterViewport? preview = null, bool breakOnRight = false, float widthScale = 1, float heightScale = 1) {
            // A screen of zero size skips both layout and drawing.
            if (Event.current == null || Event.current.type != EventType.Repaint || Screen.width < 1 || Screen.height < 1) return;
            // Any change rebuilds the plan; the counts are compared by record-struct value
            // equality.
            if (_plan == null || counts != _previous || ready != _ready || _width != Screen.width || _height != Screen.height ||
                _scale != scale || _x != x || _y != y || _horizontal != horizontal || _breakOnRight != breakOnRight ||
                _widthScale != widthScale || _heightScale != heightScale) {
                _previous = counts; _ready = ready; _width = Screen.width; _height = Screen.height;
                _scale = scale; _x = x; _y = y; _horizontal = horizontal; _breakOnRight = breakOnRight;
                _widthScale = widthScale; _heightScale = heightScale;
                _plan = CounterLayout.Create(counts, _width, _height, scale, x, y, ready, horizontal, breakOnRight, widthScale, heightScale);
            }
            DrawPlan(_plan, preview);
        }

        public void DrawPlan(IReadOnlyList<CounterInk> plan, CounterViewport? preview = null) {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            if (_style == null) {
                _font = new Font();
                Font.Internal_CreateDynamicFont(_font, new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray(new[] { "Bahnschrift", "Microsoft YaHei UI", "Arial" }), 20);
                _style = new GUIStyle { font = _font, fontStyle = FontStyle.Normal, wordWrap = false, clipping = TextClipping.Clip };
                _style.normal.textColor = Color.white;
            }
            var previousColor = GUI.color; var previousDepth = GUI.depth;
            try {
                GUI.depth = Depth;
                foreach (var ink in plan) {
                    // Unpacks four bytes, highest first, as red, green, blue and alpha: 0x336699FF
                    // gives 0.2, 0.4, 0.6 and 1.
                    GUI.color = new Color((ink.Color >> 24) / 255f, (ink.Color >> 16 & 255) / 255f, (ink.Color >> 8 & 255) / 255f, (ink.Color & 255) / 255f);
                    var r = new Rect(ink.X, ink.Y, ink.W, ink.H);
                    var zoom = preview?.Zoom ?? 1;
                    // Scales by Zoom and offsets to the viewport corner: an item at (100, 50) with
                    // zoom 0.5 and the viewport at (18, 66) lands at (68, 91).
                    if (preview is { } viewport) r = new(viewport.Rect.X + ink.X * zoom, viewport.Rect.Y + ink.Y * zoom, ink.W * zoom, ink.H * zoom);
                    // Items without text are drawn as solid rectangles in the current GUI.color.
                    if (ink.Text.Length == 0) { _texturePainter.Draw(r, Texture2D.whiteTexture); continue; }
                    // The font size follows zoom but never drops below 1.
                    _style.fontSize = Math.Max(1, (int)Math.Round(ink.Size * zoom)); _style.alignment = ink.Right ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
                    GUI.Label(r, ink.Text, _style);
                }
            } finally { GUI.color = previousColor; GUI.depth = previousDepth; }
        }

        /// <summary>
        /// A later DrawPlan call rebuilds the font and style.
        /// </summary>
        public void Dispose() {
            _texturePainter.Release();
            if (_font != null) UnityEngine.Object.Destroy(_font);
            _font = null; _style = null; _plan = null;
        }
    }
}
