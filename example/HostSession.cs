using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using HostStandIns;
using InFalsusJudgementCounter;
using UnityEngine;

namespace CounterHost;

/// <summary>
/// Loads the plug-in as BepInEx does and runs the stand-in host from commands, one a line.
/// Everything the plug-in logs, the game prints and the host shows goes to one writer.
/// </summary>
public sealed class HostSession
{
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    readonly TextWriter _output;
    StringBuilder? _capture;

    HostSession(TextWriter output) { _output = output; }

    /// <summary>Sets the config folder, creates and loads the plug-in, then starts the game.</summary>
    public static HostSession Load(string configFolder, TextWriter output)
    {
        var session = new HostSession(output);
        ManualLogSource.Written += session.Write;
        Engine.Logged += session.Write;
        GameDirector.Printed += line => session.Write("game: " + line);
        Paths.ConfigPath = configFolder;
        new Plugin().Load();
        GameDirector.Start();
        return session;
    }

    void Write(string line) { _output.WriteLine(line); _capture?.AppendLine(line); }

    public void Run(TextReader commands) { string? line; while ((line = commands.ReadLine()) != null) Execute(line); }

    /// <summary>Runs a script of commands and returns what it printed.</summary>
    public string Run(string script)
    {
        _capture = new StringBuilder();
        try { Run(new StringReader(script)); return _capture.ToString(); }
        finally { _capture = null; }
    }

    /// <summary>The host quits: every live behaviour is destroyed.</summary>
    public void Quit() { Keyboard.ReleaseAll(); Engine.Quit(); }

    public void Execute(string line)
    {
        var hash = line.IndexOf('#');
        var words = (hash >= 0 ? line[..hash] : line).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        try { Command(words[0].ToLowerInvariant(), words[1..]); }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or ArgumentException or IndexOutOfRangeException) { Write("error: " + ex.Message); }
    }

    static float Number(string text) => float.Parse(text, Invariant);

    /// <summary>Scene commands run two frames, so a key typed next is not pressed in the frame a scene changes.</summary>
    void Command(string name, string[] a)
    {
        switch (name)
        {
            case "frame": Frames(a.Length > 0 ? int.Parse(a[0], Invariant) : 1); break;
            case "wait": Wait(Number(a[0])); break;
            case "size": Screen.width = int.Parse(a[0], Invariant); Screen.height = int.Parse(a[1], Invariant); Frames(1); break;
            case "show": Show(a.Length > 0 && a[0] == "all"); break;
            case "select": GameDirector.Select(); Frames(2); break;
            case "play": GameDirector.Play(); Frames(4); break;
            case "intro-end": GameDirector.EndIntro(); Frames(2); break;
            case "judge": Judge(a[0], a.Length > 1 ? int.Parse(a[1], Invariant) : 1); break;
            case "pause": GameDirector.Pause(true); Frames(2); break;
            case "resume": GameDirector.Pause(false); Frames(2); break;
            case "restart": GameDirector.Restart(); Frames(4); break;
            case "quit": GameDirector.Quit(); Frames(2); break;
            case "finish": GameDirector.Finish(); Frames(2); break;
            case "results": GameDirector.Results(); Frames(2); break;
            case "leave": GameDirector.Leave(); Frames(2); break;
            case "key": Chord(a[0]); break;
            case "down": Press(Key(a[0]), true); Frames(1); break;
            case "up": Press(Key(a[0]), false); Frames(1); break;
            case "click": Mouse(Number(a[0]), Number(a[1]), Number(a[0]), Number(a[1]), 0); break;
            case "drag": Mouse(Number(a[0]), Number(a[1]), Number(a[2]), Number(a[3]), a.Length > 4 ? int.Parse(a[4], Invariant) : 5); break;
            case "focus": Application.isFocused = a[0] == "on"; Frames(1); break;
            case "screenshot": GameDirector.Screenshot(); Frames(2); break;
            default: throw new InvalidOperationException("unknown command " + name);
        }
    }

    static void Frames(int count) { for (var i = 0; i < count; i++) Engine.Frame(); }

    /// <summary>Lets real time pass, a frame about every 16 ms, for the plug-in's timers.</summary>
    static void Wait(float seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        do { Engine.Frame(); Thread.Sleep(16); } while (DateTime.UtcNow < until);
    }

    void Judge(string kind, int count)
    {
        var (grade, offset) = kind switch
        {
            "exact" => (0, 0.0), "early-exact" => (1, -12.0), "late-exact" => (1, 12.0),
            "early-near" => (2, -45.0), "late-near" => (2, 45.0), "break" => (3, 0.0),
            _ => throw new ArgumentException("judge takes exact, early-exact, late-exact, early-near, late-near or break"),
        };
        GameDirector.Judge(grade, offset, count);
        Frames(1);
    }

    /// <summary>Key names: those CounterChord.Name gives, plus Shift, Ctrl, Alt, Esc, PrintScreen, Win.</summary>
    static int Key(string name)
    {
        if (Keyboard.Extra.TryGetValue(name, out var key)) return key;
        for (var code = 8; code < 256; code++) if (string.Equals(CounterChord.Name(code), name, StringComparison.OrdinalIgnoreCase)) return code;
        throw new ArgumentException("unknown key " + name);
    }

    static string KeyName(int key) => Keyboard.Extra.FirstOrDefault(p => p.Value == key).Key ?? CounterChord.Name(key);

    /// <summary>A key goes down or up in the key table and reaches the game as an input event.</summary>
    static void Press(int key, bool down)
    {
        Keyboard.Set(key, down);
        GameDirector.Input($"key {KeyName(key)} {(down ? "down" : "up")}");
    }

    /// <summary>After an idle frame, modifiers go down first, then the main key; all are released together.</summary>
    static void Chord(string chord)
    {
        var keys = chord.Split('+').Select(k => Key(k.Trim())).ToArray();
        Frames(1);
        if (keys.Length > 1) { foreach (var k in keys[..^1]) Press(k, true); Frames(1); }
        Press(keys[^1], true); Frames(1);
        foreach (var k in keys) Press(k, false);
        Frames(1);
    }

    /// <summary>Press at the first point, drag events along the way, release at the second; a frame each.</summary>
    static void Mouse(float x1, float y1, float x2, float y2, int steps)
    {
        Keyboard.Set(1, true);
        Engine.Queue(new Event { type = EventType.MouseDown, button = 0, mousePosition = new Vector2(x1, y1) });
        GameDirector.Input(FormattableString.Invariant($"mouse down {x1} {y1}"));
        Frames(1);
        for (var i = 1; i <= steps; i++)
        {
            Engine.Queue(new Event { type = EventType.MouseDrag, button = 0, mousePosition = new Vector2(x1 + (x2 - x1) * i / steps, y1 + (y2 - y1) * i / steps) });
            Frames(1);
        }
        Keyboard.Set(1, false);
        Engine.Queue(new Event { type = EventType.MouseUp, button = 0, mousePosition = new Vector2(x2, y2) });
        GameDirector.Input(FormattableString.Invariant($"mouse up {x2} {y2}"));
        Frames(1);
    }

    /// <summary>Labels and images of the last frame; with "all", every fill and its colour too.</summary>
    void Show(bool all)
    {
        var drawn = Engine.LastFrame;
        Write($"frame {Time.frameCount}: {drawn.Count} draws");
        var fills = 0;
        foreach (var d in drawn)
        {
            var at = FormattableString.Invariant($"at ({d.Rect.x:0.##}, {d.Rect.y:0.##}) {d.Rect.width:0.##}x{d.Rect.height:0.##}");
            if (d.Text != null) Write($"  label \"{d.Text}\" {at} size {d.FontSize}");
            else if (d.Texture != null && d.Texture != Texture2D.whiteTexture) Write($"  image {d.Texture.width}x{d.Texture.height} {at}");
            else if (all) Write($"  fill {at} #{(int)Math.Round(d.Color.r * 255):X2}{(int)Math.Round(d.Color.g * 255):X2}{(int)Math.Round(d.Color.b * 255):X2}{(int)Math.Round(d.Color.a * 255):X2}");
            else fills++;
        }
        if (!all && fills > 0) Write($"  and {fills} fills");
    }
}
