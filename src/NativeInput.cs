/*
 * Hooks the game's native input dispatch with an IL2CPP detour so that a callback can veto each
 * call. Install checks for x64, checks the managed and native signatures, and refuses a method
 * that another Harmony owner has already patched. It then builds a NativeInputDispatch, gives it
 * the trampoline to the original code, applies the detour, and only after that enables filtering.
 * The dispatch object is held in a static field, which keeps its Callback delegate reachable while
 * native code may call it.
 */
using System; using System.IO; using System.Reflection; using System.Runtime.InteropServices; using System.Text; using HarmonyLib; using Il2CppInterop.Runtime; using Il2CppInterop.Runtime.Runtime; using Il2CppInterop.Runtime.Startup; using Il2CppInterop.Runtime.Injection; using ifapp.Game.Input;
namespace InFalsusJudgementCounter;
/// <summary>
/// The game's native input dispatch: the instance, the six managed parameters, then the method-info pointer.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void NativeDispatchCall(IntPtr owner,IntPtr pair,IntPtr inputEvent,IntPtr consumed,IntPtr modifiers,IntPtr mouse,IntPtr delta,IntPtr method);
static class NativeInputBarrier {
 static IDetour? _detour; static NativeInputDispatch? _dispatch;
 internal static unsafe void Install() {
  if(_detour!=null) throw new InvalidOperationException("Input barrier already prepared");
  if(RuntimeInformation.ProcessArchitecture!=Architecture.X64) throw new PlatformNotSupportedException("Requires Windows x64 input ABI");
  var source=typeof(InputManager).GetMethod(nameof(InputManager.ProcessEventOnInputReceiver));
  if(source==null||source.IsStatic||source.GetParameters().Length!=6) throw new MissingMethodException("Unexpected native input signature");
  var patchInfo=Harmony.GetPatchInfo(source); if(patchInfo!=null&&patchInfo.Owners.Count>0) throw new InvalidOperationException("Input dispatch already patched by another owner");
  var method=IL2CPP.il2cpp_class_get_method_from_name(Il2CppClassPointerStore<InputManager>.NativeClassPtr,nameof(InputManager.ProcessEventOnInputReceiver),6); if(method==IntPtr.Zero) throw new MissingMethodException("Native input dispatch missing");
  var info=UnityVersionHandler.Wrap((Il2CppMethodInfo*)method); if(info.ParametersCount!=6||info.MethodPointer==IntPtr.Zero) throw new MissingMethodException("Unexpected native dispatch metadata");
  _dispatch=new(CounterBehaviour.AllowNativeDispatch,CounterBehaviour.InputBarrierFailed);
  try { _detour=Il2CppInteropRuntime.Instance.DetourProvider.Create<NativeDispatchCall>(info.MethodPointer,_dispatch.Callback);
   // Attach has to run before Apply, because Invoke drops every call while no original is set.
   // Enable throws without it.
   _dispatch.Attach(_detour.GenerateTrampoline<NativeDispatchCall>()); _detour.Apply(); _dispatch.Enable(); }
  catch { _dispatch.Disable(); throw; }
 }
}
public sealed class NativeInputDispatch {
 readonly Func<bool>? _allowed; readonly Action<Exception>? _fault; NativeDispatchCall? _original; bool _enabled,_failed;
 public readonly NativeDispatchCall Callback;
 /// <summary>
 /// Callback is bound to Invoke once, so the detour receives one stable delegate instance.
 /// </summary>
 public NativeInputDispatch(Func<bool>? allowed,Action<Exception>? fault=null) { _allowed=allowed; _fault=fault; Callback=Invoke; }
 public void Attach(NativeDispatchCall original) { _original=original??throw new ArgumentNullException(nameof(original)); }
 public void Enable() { if(_original==null) throw new InvalidOperationException("Original dispatch is not ready"); _enabled=true; }
 public void Disable() { _enabled=false; }
 void Invoke(IntPtr owner,IntPtr pair,IntPtr inputEvent,IntPtr consumed,IntPtr modifiers,IntPtr mouse,IntPtr delta,IntPtr method) {
  var original=_original; if(original==null) return;
  bool allow=true;
  // The first exception from the allow check sets _failed permanently and is reported once. From
  // then on, every call passes through to the original.
  if(_enabled&&!_failed) { try { allow=_allowed?.Invoke()??true; } catch(Exception ex) { _failed=true; try { _fault?.Invoke(ex); } catch { } } }
  if(!allow) {
   // A vetoed call skips the original. When the pointer is non-zero, it first writes 1 into the
   // consumed byte.
   if(consumed!=IntPtr.Zero) Marshal.WriteByte(consumed,1);
   return;
  }
  original(owner,pair,inputEvent,consumed,modifiers,mouse,delta,method);
 }
}
