// Stand-in for UnityEngine's objects and behaviours; the engine loop lives in Engine.cs.
using System;
using System.Collections;

namespace UnityEngine
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() : base(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) { }
        public bool Destroyed { get; private set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Marks the object destroyed at once; Unity destroys it only after the current Update
        /// loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.Destroyed) return;
            obj.Destroyed = true;
            if (obj is MonoBehaviour behaviour) Engine.Destroy(behaviour);
        }
    }

    public class Behaviour : Object
    {
        bool _enabled;
        public Behaviour(IntPtr pointer) : base(pointer) { }
        internal bool Enabled { get => _enabled; set => _enabled = value; }

        /// <summary>Turning a live behaviour on or off sends OnEnable or OnDisable, as Unity does.</summary>
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour behaviour && Engine.IsLive(behaviour)) Engine.Send(behaviour, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => _enabled && !Destroyed && this is MonoBehaviour behaviour && Engine.IsLive(behaviour);
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
        public void StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopAllCoroutines() => Engine.StopCoroutines(this);
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
