// Stand-in for the Unity engine: live behaviours and the frame loop that calls their messages,
// as Unity does, and a record of what IMGUI drew in each frame. No pixels are rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

/// <summary>One IMGUI draw: a label (Text set) or an image filled with Texture, tinted by Color.</summary>
public readonly record struct Drawn(Rect Rect, Color Color, string? Text, int FontSize, Texture2D? Texture);

public static class Engine
{
    static readonly List<MonoBehaviour> Live = new();
    static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> Routines = new();
    static readonly Queue<Event> Pending = new();
    static List<Drawn> _drawing = new();

    /// <summary>What the last finished frame drew, in draw order.</summary>
    public static IReadOnlyList<Drawn> LastFrame { get; private set; } = new List<Drawn>();
    /// <summary>Exceptions thrown out of a message, as Unity logs them.</summary>
    public static event Action<string>? Logged;

    public static T Create<T>(bool enabled = true) where T : MonoBehaviour
    {
        var behaviour = (T)Activator.CreateInstance(typeof(T), Il2CppInterop.Runtime.IL2CPP.NewObject(typeof(T)))!;
        behaviour.Enabled = enabled;
        Live.Add(behaviour);
        Send(behaviour, "Awake");
        if (enabled) Send(behaviour, "OnEnable");
        return behaviour;
    }

    internal static bool IsLive(MonoBehaviour behaviour) => Live.Contains(behaviour);

    internal static void Destroy(MonoBehaviour behaviour)
    {
        if (!Live.Remove(behaviour)) return;
        if (behaviour.Enabled) Send(behaviour, "OnDisable");
        Send(behaviour, "OnDestroy");
        StopCoroutines(behaviour);
    }

    internal static void StartCoroutine(MonoBehaviour owner, IEnumerator routine) => Routines.Add((owner, routine));
    internal static void StopCoroutines(MonoBehaviour owner) => Routines.RemoveAll(r => r.Owner == owner);

    /// <summary>Queues an input event: each one gets its own OnGUI pass in the next frame, before Repaint.</summary>
    public static void Queue(Event e) => Pending.Enqueue(e);

    /// <summary>One frame: Update, then coroutines, then OnGUI once per queued event and once for Repaint.</summary>
    public static void Frame()
    {
        Time.frameCount++;
        foreach (var behaviour in Live.ToArray()) if (behaviour.isActiveAndEnabled) Send(behaviour, "Update");
        foreach (var (owner, routine) in Routines.ToArray())
        {
            if (!owner.isActiveAndEnabled) continue;
            bool more;
            try { more = routine.MoveNext(); } catch (Exception ex) { Logged?.Invoke("Coroutine failed: " + ex.Message); more = false; }
            if (!more) Routines.Remove((owner, routine));
        }
        while (Pending.Count > 0) Gui(Pending.Dequeue());
        _drawing = new List<Drawn>();
        Gui(new Event { type = EventType.Repaint });
        LastFrame = _drawing;
    }

    static void Gui(Event e)
    {
        Event.current = e;
        try { foreach (var behaviour in Live.ToArray()) if (behaviour.isActiveAndEnabled) { GUIUtility.NextId = 0; Send(behaviour, "OnGUI"); } }
        finally { Event.current = null; }
    }

    internal static void Record(Drawn drawn) { if (Event.current?.type == EventType.Repaint) _drawing.Add(drawn); }

    /// <summary>The host quits: every live behaviour is destroyed.</summary>
    public static void Quit() { foreach (var behaviour in Live.ToArray()) Destroy(behaviour); }

    internal static void Send(MonoBehaviour target, string message)
    {
        var method = target.GetType().GetMethod(message, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (method == null) return;
        try { method.Invoke(target, null); }
        catch (TargetInvocationException ex) { Logged?.Invoke($"Exception in {target.GetType().Name}.{message}: {ex.InnerException}"); }
    }
}
