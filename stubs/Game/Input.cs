// Stand-in for the host game's input manager: each queued input event is dispatched through the
// native entry point of ProcessEventOnInputReceiver, as IL2CPP code calls it, so a detour of that
// entry sees every event. An event that arrives is printed by the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ifapp.Game.Input
{
    public sealed unsafe class InputManager : MonoBehaviour
    {
        static readonly Dictionary<IntPtr, string> Descriptions = new();
        readonly Queue<string> _queue = new();

        /// <summary>The method's native entry: instance, six parameters, method info.</summary>
        internal static IntPtr MethodInfo;

        public InputManager(IntPtr pointer) : base(pointer) { }

        internal static void Register()
        {
            var entry = (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, void>)&Entry;
            MethodInfo = IL2CPP.AddMethod(Il2CppClassPointerStore<InputManager>.NativeClassPtr, nameof(ProcessEventOnInputReceiver), 6, entry);
        }

        public void Queue(string description) => _queue.Enqueue(description);

        /// <summary>Dispatches each queued event through the method's native entry, wherever that entry now leads.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() => Dispatch();

        void Dispatch()
        {
            var info = (Il2CppInterop.Runtime.Runtime.Il2CppMethodInfo*)MethodInfo;
            while (_queue.Count > 0)
            {
                var inputEvent = Marshal.AllocHGlobal(1);
                var consumed = Marshal.AllocHGlobal(1);
                try
                {
                    Descriptions[inputEvent] = _queue.Dequeue();
                    Marshal.WriteByte(consumed, 0);
                    var target = (delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, IntPtr, void>)IL2CPP.Resolve(info->methodPointer);
                    target(Pointer, IntPtr.Zero, inputEvent, consumed, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, MethodInfo);
                }
                finally { Descriptions.Remove(inputEvent); Marshal.FreeHGlobal(inputEvent); Marshal.FreeHGlobal(consumed); }
            }
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        static void Entry(IntPtr self, IntPtr pair, IntPtr inputEvent, IntPtr consumed, IntPtr modifiers, IntPtr mouse, IntPtr delta, IntPtr method)
            => IL2CPP.Managed<InputManager>(self)?.ProcessEventOnInputReceiver(pair, inputEvent, consumed, modifiers, mouse, delta);

        public void ProcessEventOnInputReceiver(IntPtr pair, IntPtr inputEvent, IntPtr consumed, IntPtr modifiers, IntPtr mouse, IntPtr delta)
        {
            if (Descriptions.TryGetValue(inputEvent, out var description)) HostStandIns.GameDirector.Print("input " + description);
        }
    }
}
