/*
 * Fits a width-by-height output, keeping its aspect ratio, centred in the screen area left of the
 * panel, and maps preview positions back to output coordinates.
 */
using System;

namespace InFalsusJudgementCounter;

public readonly record struct CounterViewport(CounterRect Rect, float Zoom)
{
    public static CounterViewport Create(int width, int height, CounterRect panel) {
        var available = Math.Max(1f, panel.X - 36); float vertical = Math.Max(1, height - 110);
        var zoom = Math.Min(available / width, vertical / height);
        return new CounterViewport(new(18 + (available - width * zoom) * .5f, 66 + (vertical - height * zoom) * .5f, width * zoom, height * zoom), zoom);
    }
    public float OutputX(float x) => (x - Rect.X) / Zoom;
    public float OutputY(float y) => (y - Rect.Y) / Zoom;
}
