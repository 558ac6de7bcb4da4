/*
 * Builds the shortcut settings panel as flat lists of drawn ink and clickable controls, reusing
 * the bounds of the default counter panel. The layout is written in a 368-unit-wide design space,
 * and every coordinate, size and font is scaled by the real width divided by 368.
 */
using System;

namespace InFalsusJudgementCounter;

public static class CounterBindingPanel {
    public static CounterPanel Create(CounterShortcuts keys, int width, int height) {
        var b = CounterPanel.Create(CounterOptions.Default, width, height).Bounds;
        // A 552-wide panel gives s = 1.5, so the first binding row at y 124 lands 186 below b.Y
        // and is 51 high. Scaled fonts never drop below 8.
        float s = b.W / 368f;
        var p = new CounterPanel { Bounds = b };
        Rect(0, 0, 368, 430, 0x07111DFF); Rect(0, 0, 368, 2, 0x92DDEBFF);
        Text(16, 12, 220, 30, "快捷键设置", 22, 0xD5E9F1FF);
        Row(104, 256, 12, 96, "返回");
        Text(16, 58, 336, 22, "Ctrl / Alt / Shift 组合键均可使用", 13, 0x88B5C8FF);
        Text(16, 94, 336, 24, "打开 / 关闭设置面板", 16, 0xD5E9F1FF);
        Row(101, 16, 124, 336, keys.Label(0), keys.Capturing == 0);
        Text(16, 178, 336, 24, "隐藏 / 恢复局内统计", 16, 0xD5E9F1FF);
        Row(102, 16, 208, 336, keys.Label(1), keys.Capturing == 1);
        Text(16, 262, 336, 22, keys.Message, 12, 0x92DDEBFF);
        Text(16, 294, 336, 20, "Esc 取消录入 / 返回；整组松开后保存。", 12, 0x88B5C8FF);
        // While a key is being recorded, the bottom button with id 105 cancels; otherwise id 103
        // restores the defaults.
        if (keys.Capturing >= 0)
            Row(105, 16, 332, 336, "取消本次修改");
        else
            Row(103, 16, 332, 336, "恢复默认 F4 / Shift+F4");
        Text(16, 388, 336, 20, "编辑时游戏输入已隔离，不会误选歌曲。", 12, 0x88B5C8FF);
        return p;

        CounterRect R(float x, float y, float w, float h)
            => new CounterRect(b.X + x * s, b.Y + y * s, w * s, h * s);
        void Rect(float x, float y, float w, float h, uint color) {
            var a = R(x, y, w, h);
            p.Ink.Add(new CounterInk(a.X, a.Y, a.W, a.H, color, "", 16));
        }
        void Text(float x, float y, float w, float h, string text, int size = 14,
            uint color = 0xD5E9F1FF) {
            var a = R(x, y, w, h);
            p.Ink.Add(new CounterInk(a.X, a.Y, a.W, a.H, color, text,
                Math.Max(8, (int)Math.Round(size * s))));
        }
        // Each row registers a 34-unit control under its id, then draws a background, a 1-unit
        // bottom line and inset text.
        void Row(int id, float x, float y, float w, string text, bool active = false) {
            p.Controls.Add(new CounterControl(id, R(x, y, w, 34)));
            Rect(x, y, w, 34, active ? 0x234B4FFFu : 0x152C3FFFu);
            Rect(x, y + 33, w, 1, 0x92DDEBFF);
            Text(x + 9, y + 4, w - 18, 26, text, 15);
        }
    }
}
