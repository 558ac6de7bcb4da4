// Stand-in for Il2CppInterop, the IL2CPP runtime bridge: objects with a native pointer, a class
// registry in native memory, struct arrays in native memory, method infos with native entry points,
// and detours of those entry points.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime
{
    /// <summary>
    /// A class is a native block { element class, element size }; an object's first word points at
    /// its class. Method infos are native Il2CppMethodInfo blocks; a detoured entry point resolves
    /// to its hook.
    /// </summary>
    public static unsafe class IL2CPP
    {
        static readonly Dictionary<Type, IntPtr> Classes = new();
        static readonly Dictionary<(IntPtr, int), IntPtr> ArrayClasses = new();
        static readonly Dictionary<(IntPtr, string, int), IntPtr> Methods = new();
        static readonly Dictionary<IntPtr, IntPtr> Detours = new();
        static readonly Dictionary<IntPtr, WeakReference<object>> Objects = new();

        public static IntPtr il2cpp_object_get_class(IntPtr obj) => *(IntPtr*)obj;
        public static IntPtr il2cpp_class_get_element_class(IntPtr klass) => ((IntPtr*)klass)[0];
        public static int il2cpp_array_element_size(IntPtr klass) => (int)((IntPtr*)klass)[1];
        public static IntPtr il2cpp_class_get_method_from_name(IntPtr klass, string name, int argsCount) => Methods.TryGetValue((klass, name, argsCount), out var method) ? method : IntPtr.Zero;

        static IntPtr NewClass(IntPtr element, int elementSize)
        {
            var klass = Marshal.AllocHGlobal(2 * IntPtr.Size);
            ((IntPtr*)klass)[0] = element; ((IntPtr*)klass)[1] = (IntPtr)elementSize;
            return klass;
        }

        public static IntPtr ClassOf(Type type) { lock (Classes) { if (!Classes.TryGetValue(type, out var klass)) Classes[type] = klass = NewClass(IntPtr.Zero, 0); return klass; } }

        public static IntPtr ArrayClassOf(IntPtr element, int elementSize) { lock (ArrayClasses) { if (!ArrayClasses.TryGetValue((element, elementSize), out var klass)) ArrayClasses[(element, elementSize)] = klass = NewClass(element, elementSize); return klass; } }

        /// <summary>Registers a method of a class with its native entry point and returns its method info.</summary>
        public static IntPtr AddMethod(IntPtr klass, string name, int argsCount, IntPtr entry)
        {
            var info = (Runtime.Il2CppMethodInfo*)Marshal.AllocHGlobal(sizeof(Runtime.Il2CppMethodInfo));
            *info = new Runtime.Il2CppMethodInfo { methodPointer = entry, parameters_count = (byte)argsCount };
            return Methods[(klass, name, argsCount)] = (IntPtr)info;
        }

        /// <summary>Where a call through a native entry point lands: the hook once a detour is applied.</summary>
        public static IntPtr Resolve(IntPtr entry) { lock (Detours) return Detours.TryGetValue(entry, out var hook) ? hook : entry; }
        internal static void Redirect(IntPtr entry, IntPtr hook) { lock (Detours) Detours[entry] = hook; }

        /// <summary>A new native object of the type; the managed wrapper can be found again from it.</summary>
        public static IntPtr NewObject(Type type)
        {
            var obj = Marshal.AllocHGlobal(2 * IntPtr.Size);
            *(IntPtr*)obj = ClassOf(type); ((IntPtr*)obj)[1] = IntPtr.Zero;
            return obj;
        }

        internal static void Track(IntPtr pointer, object managed) { lock (Objects) Objects[pointer] = new(managed); }
        public static T? Managed<T>(IntPtr pointer) where T : class { lock (Objects) return Objects.TryGetValue(pointer, out var o) && o.TryGetTarget(out var t) ? t as T : null; }
    }

    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr = IL2CPP.ClassOf(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        protected Il2CppObjectBase(IntPtr pointer) { Pointer = pointer == IntPtr.Zero ? IL2CPP.NewObject(GetType()) : pointer; IL2CPP.Track(Pointer, this); }
        public IntPtr Pointer { get; }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>
    /// A native array: { class, monitor, bounds, length } then the elements, as IL2CPP lays it out.
    /// </summary>
    public sealed unsafe class Il2CppStructArray<T> : Il2CppObjectBase where T : unmanaged
    {
        const int Header = 4 * 8;
        public Il2CppStructArray(IntPtr pointer) : base(pointer) { }
        public Il2CppStructArray(long length) : base(Allocate(length)) { }

        static IntPtr Allocate(long length)
        {
            var size = Header + length * sizeof(T);
            var p = Marshal.AllocHGlobal((IntPtr)size);
            new Span<byte>((void*)p, (int)size).Clear();
            ((IntPtr*)p)[0] = IL2CPP.ArrayClassOf(Il2CppClassPointerStore<T>.NativeClassPtr, sizeof(T));
            ((long*)p)[3] = length;
            return p;
        }

        public int Length => (int)((long*)Pointer)[3];

        public static implicit operator Span<T>(Il2CppStructArray<T> array) => new((byte*)array.Pointer + Header, array.Length);
    }

    public sealed class Il2CppStringArray
    {
        /// <summary>Only the font stand-in takes one, and it renders nothing.</summary>
        public Il2CppStringArray(string[] values) { }
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime.Runtime
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Il2CppMethodInfo
    {
        public IntPtr methodPointer;
        public byte parameters_count;
    }

    public sealed unsafe class MethodInfoView
    {
        readonly Il2CppMethodInfo* _info;
        internal MethodInfoView(Il2CppMethodInfo* info) { _info = info; }
        public IntPtr MethodPointer => _info->methodPointer;
        public byte ParametersCount => _info->parameters_count;
    }

    public static unsafe class UnityVersionHandler
    {
        public static MethodInfoView Wrap(Il2CppMethodInfo* info) => new(info);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public interface IDetour
    {
        T GenerateTrampoline<T>() where T : Delegate;
        void Apply();
    }

    public interface IDetourProvider
    {
        IDetour Create<T>(IntPtr original, T target) where T : Delegate;
    }
}

namespace Il2CppInterop.Runtime.Startup
{
    using Il2CppInterop.Runtime.Injection;

    public sealed class Il2CppInteropRuntime
    {
        public static Il2CppInteropRuntime Instance { get; } = new();
        public IDetourProvider DetourProvider { get; } = new EntryDetourProvider();

        /// <summary>Redirects a native entry point to the hook's native pointer; the trampoline calls the original entry.</summary>
        sealed class EntryDetourProvider : IDetourProvider
        {
            public IDetour Create<T>(IntPtr original, T target) where T : Delegate => new Detour(original, target);
        }

        sealed class Detour : IDetour
        {
            readonly IntPtr _original; readonly Delegate _target;
            public Detour(IntPtr original, Delegate target) { _original = original; _target = target; }
            public T GenerateTrampoline<T>() where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(_original);
            public void Apply() => IL2CPP.Redirect(_original, Marshal.GetFunctionPointerForDelegate(_target));
        }
    }
}
