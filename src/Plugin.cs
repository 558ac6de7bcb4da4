/*
 * Binds display and shortcut settings, then patches scene, results, song selection, screenshot and
 * input methods so CounterBehaviour receives their events. It also installs the native input
 * barrier and adds the CounterBehaviour component. With automatic saving turned off, Apply changes
 * settings only in memory, and Save or SaveBindings writes the file. ReferenceBackground loads a
 * preview image through LocalImageCodec into a Unity texture and draws it with SafeGuiTexture.
 */
using System; using System.IO; using System.Reflection; using BepInEx; using BepInEx.Configuration; using BepInEx.Logging; using BepInEx.Unity.IL2CPP; using Game.Data; using HarmonyLib; using _E; using ifapp.Game; using ifapp.Game.Input; using ifapp.Game.Scenes; using UnityEngine;
namespace InFalsusJudgementCounter;
[BepInPlugin("soltanix.infalsus.judgementcounter","In Falsus Judgement Counter","1.0.2")]
public sealed class Plugin : BasePlugin {
 internal static ManualLogSource Logger=null!; internal static ConfigEntry<bool> Enabled=null!,Horizontal=null!,BreakOnRight=null!,HideOnScreenshot=null!,HideDuringIntroAndResults=null!;
 internal static ConfigEntry<float> Scale=null!,PositionX=null!,PositionY=null!,WidthScale=null!,HeightScale=null!; internal static ConfigEntry<string> PanelKey=null!,VisibilityKey=null!;
 /// <summary>
 /// Each read builds a fresh snapshot from the current entries.
 /// </summary>
 internal static CounterOptions Options=>new(Enabled.Value,Horizontal.Value,PositionX.Value,PositionY.Value,Scale.Value,HideDuringIntroAndResults.Value,HideOnScreenshot.Value){BreakOnRight=BreakOnRight.Value,WidthScale=WidthScale.Value,HeightScale=HeightScale.Value};
 /// <summary>
 /// Values pass through Normalize before being stored. Nothing reaches disk here, because
 /// SaveOnConfigSet is false.
 /// </summary>
 internal static void Apply(CounterOptions value) { var v=value.Normalize(); Enabled.Value=v.Enabled; Horizontal.Value=v.Horizontal; BreakOnRight.Value=v.BreakOnRight; PositionX.Value=v.X; PositionY.Value=v.Y; Scale.Value=v.Scale; WidthScale.Value=v.WidthScale; HeightScale.Value=v.HeightScale; HideDuringIntroAndResults.Value=v.HideDuringIntroAndResults; HideOnScreenshot.Value=v.HideOnScreenshot; }
 static ConfigFile _settings=null!; internal static void Save() { _settings.Save(); }
 /// <summary>
 /// bindings[0] is the panel chord and bindings[1] the visibility chord. If saving throws, both
 /// entries get their old text back and the method returns false.
 /// </summary>
 internal static bool SaveBindings(CounterChord[] bindings) { var oldPanel=PanelKey.Value; var oldVisibility=VisibilityKey.Value; try { PanelKey.Value=bindings[0].Text; VisibilityKey.Value=bindings[1].Text; _settings.Save(); return true; } catch(Exception ex) { PanelKey.Value=oldPanel; VisibilityKey.Value=oldVisibility; Logger.LogWarning("Shortcut save failed: "+ex.Message); return false; } }
 internal static bool InputBlockReady; public override void Load() {
  Logger=Log;
  // The AcceptableValueRange on each float entry makes BepInEx clamp assigned values to that
  // range.
  Enabled=Config.Bind("Display","Enabled",true,"独立局内判定统计；F4 打开设置，Shift+F4 临时显隐。"); Horizontal=Config.Bind("Display","Horizontal",false,"true 横版（Break、Fast Near / Exact、Exact、Late Exact / Near），false 竖版（Exact 居中）。"); BreakOnRight=Config.Bind("Display","BreakOnRight",false,"仅横版：true 将 Break 放最右，false 放最左。面板可切换并自动保存。"); Scale=Config.Bind("Display","Scale",1f,new ConfigDescription("统计面板缩放。",new AcceptableValueRange<float>(.6f,2f))); WidthScale=Config.Bind("Display","WidthScale",1f,new ConfigDescription("独立宽度比例，不改变高度。",new AcceptableValueRange<float>(.4f,2.5f))); HeightScale=Config.Bind("Display","HeightScale",1f,new ConfigDescription("独立高度比例，不改变宽度。",new AcceptableValueRange<float>(.4f,2.5f))); PositionX=Config.Bind("Display","PositionX",.02f,new ConfigDescription("水平位置：0 左侧，1 右侧。",new AcceptableValueRange<float>(0,1))); PositionY=Config.Bind("Display","PositionY",.35f,new ConfigDescription("垂直位置：0 顶部，1 底部。",new AcceptableValueRange<float>(0,1)));
  HideDuringIntroAndResults=Config.Bind("Display","HideDuringIntroAndResults",true,"卡牌预览和退场淡出结束前隐藏；从 Perfect Dive 等曲终动画开始隐藏，并保持至离开成绩页。暂停仍显示。关闭此项可在开场和结算保留统计。"); HideOnScreenshot=Config.Bind("Display","HideOnScreenshot",true,"使用游戏截图按钮、F12、PrintScreen 时自动隐藏。");
  // SaveOnConfigSet is turned off after the binds, so later Value assignments stay in memory until
  // Save or SaveBindings.
  PanelKey=Config.Bind("Keys","Panel","F4","设置面板；支持 Ctrl/Alt/Shift 组合，选歌、暂停、结算均可打开。"); VisibilityKey=Config.Bind("Keys","Visibility","Shift+F4","隐藏/恢复局内统计；可在按键设置页更改。"); _settings=Config; Config.SaveOnConfigSet=false;
  var harmony=new Harmony("soltanix.infalsus.judgementcounter");
  harmony.Patch(typeof(GameScene).GetMethod("OnEnable"),postfix:new HarmonyMethod(typeof(CounterBehaviour),nameof(CounterBehaviour.SceneEntered)));
  harmony.Patch(typeof(GameScene).GetMethod("OnDisable"),prefix:new HarmonyMethod(typeof(CounterBehaviour),nameof(CounterBehaviour.SceneLeaving)));
  harmony.Patch(typeof(_VD).GetMethod("_uz"),postfix:new HarmonyMethod(typeof(CounterBehaviour),nameof(CounterBehaviour.JudgementsObserved)));
  harmony.Patch(typeof(ResultsScene).GetMethod("Update"),postfix:new HarmonyMethod(typeof(CounterBehaviour),nameof(CounterBehaviour.ResultsObserved)));
  // Each listed results method is patched only if it exists. A missing one is skipped without a
  // message.
  foreach(var m in new[]{"_Ym","_bM","OnDestroy","OnDisable"}) { var method=typeof(ResultsScene).GetMethod(m,BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance); if(method!=null) harmony.Patch(method,prefix:new HarmonyMethod(typeof(CounterBehaviour),nameof(CounterBehaviour.ResultsLeaving))); }
  harmony.Patch(typeof(SongSelectScene).GetMethod("OnDestroy"),prefix:new HarmonyMethod(typeof(CounterBehaviour),nameof(CounterBehaviour.SelectionLeaving)));
  harmony.Patch(typeof(SongSelectScene).GetMethod("Update"),prefix:new HarmonyMethod(typeof(CounterBehaviour),nameof(CounterBehaviour.SelectionObserved)));
  // Hide for every frame of the async capture: before each step, after each step, and on failure.
  try { var capture=typeof(ScreenshotContainer).GetNestedType("_v",BindingFlags.Public|BindingFlags.NonPublic)?.GetMethod("MoveNext") ?? throw new MissingMethodException("ScreenshotContainer._v.MoveNext");
   // A failure here only logs a warning, and every patch made before it stays active.
   harmony.Patch(capture,prefix:new HarmonyMethod(typeof(CounterBehaviour),nameof(CounterBehaviour.ScreenshotBegin)),postfix:new HarmonyMethod(typeof(CounterBehaviour),nameof(CounterBehaviour.ScreenshotStep)),finalizer:new HarmonyMethod(typeof(CounterBehaviour),nameof(CounterBehaviour.ScreenshotFailed))); harmony.Patch(typeof(ScreenshotContainer).GetMethod("OnDestroy"),prefix:new HarmonyMethod(typeof(CounterBehaviour),nameof(CounterBehaviour.ScreenshotEnd))); } catch(Exception ex) { Log.LogWarning("Official screenshot integration unavailable: "+ex.Message); }
  // Priority.First puts this prefix ahead of other prefixes on Update. InputBlockReady becomes
  // true only when both this patch and the detour succeed. If Install throws after the prefix was
  // added, the prefix stays in place and the flag is false.
  try { harmony.Patch(typeof(InputManager).GetMethod(nameof(InputManager.Update)),prefix:new HarmonyMethod(typeof(CounterBehaviour),nameof(CounterBehaviour.BeforeNativeInput)){priority=Priority.First}); NativeInputBarrier.Install(); InputBlockReady=true; }
  catch(Exception ex) { InputBlockReady=false; Log.LogError("Settings input barrier unavailable: "+ex); }
  AddComponent<CounterBehaviour>();
  Log.LogInfo("In Falsus Judgement Counter 1.0.2 loaded. Settings: "+PanelKey.Value+"; Visibility: "+VisibilityKey.Value+".");
 }
}
/// <summary>
/// Holds at most one uploaded preview texture, taken from the custom path or, failing that, the
/// bundled one.
/// </summary>
public sealed class ReferenceBackground {
 readonly string _custom,_bundled; Texture2D? _texture; bool _loaded; readonly SafeGuiTexture _painter=new();
 public ReferenceBackground(string custom,string? bundled=null) { _custom=custom; _bundled=bundled; }
 public void Reload() { _loaded=false; Load(); }
 /// <summary>
 /// _loaded is set before trying, so a failed load is not retried until Reload. The paths are tried
 /// in order, and the first one that loads ends the loop. Errors are logged and the next path is
 /// tried. The new texture is uploaded before the old one is touched, so a failure leaves the
 /// previous image in place. The painter is released before the old texture is destroyed.
 /// </summary>
 public void Load() { if(_loaded) return; _loaded=true; foreach(var path in new[]{_custom,_bundled}) { if(string.IsNullOrEmpty(path)||!File.Exists(path)) continue; try { if(new FileInfo(path).Length>12*1024*1024) throw new IOException("Reference image exceeds 12 MiB"); var fitted=LocalImageCodec.Fit(LocalImageCodec.Load(path),1280); var replacement=Upload(fitted); var old=_texture; _painter.Release(); _texture=replacement; if(old!=null) UnityEngine.Object.Destroy(old); } catch(Exception ex) { Plugin.Logger.LogWarning("Preview image unavailable: "+ex.Message); continue; } break; } }
 /// <summary>
 /// Pins the pixel array and copies it as raw RGBA32 data without mipmaps. Apply(false,true)
 /// uploads the texture and drops its CPU-side copy. A texture that fails during setup is destroyed
 /// before the exception is rethrown.
 /// </summary>
 static unsafe Texture2D Upload(RgbaImage image) { var texture=new Texture2D(image.Width,image.Height,TextureFormat.RGBA32,false); try { texture.hideFlags=HideFlags.HideAndDontSave; texture.filterMode=FilterMode.Bilinear; fixed(byte* p=image.Pixels) texture.LoadRawTextureData((IntPtr)p,image.Pixels.Length); texture.Apply(false,true); return texture; } catch { UnityEngine.Object.Destroy(texture); throw; } }
 /// <summary>
 /// Draws only during Repaint. Without a texture, it fills the viewport with the white texture
 /// tinted dark. GUI colour and depth are restored in the finally block.
 /// </summary>
 public void Draw(CounterViewport viewport,int drawDepth=-9000) { var evt=Event.current; if(evt==null||evt.type!=EventType.Repaint) return; var old=GUI.color; var depth=GUI.depth; try { GUI.depth=drawDepth; GUI.color=Color.white; var rect=viewport.Rect; if(_texture!=null) _painter.Draw(new Rect(rect.X,rect.Y,rect.W,rect.H),_texture); else { GUI.color=new Color(.04f,.07f,.10f,1); _painter.Draw(new Rect(rect.X,rect.Y,rect.W,rect.H),Texture2D.whiteTexture); } } finally { GUI.color=old; GUI.depth=depth; } }
 public void Dispose() { _painter.Release(); if(_texture!=null) UnityEngine.Object.Destroy(_texture); _texture=null; }
}
// IL2CPP's GUI.DrawTexture wrapper can allocate an unmanaged image style without transferring its GCHandle; GUIStyle.Draw reuses
// the instance's cached state and lets managed style finalization release that handle from the correct thread.
public sealed class SafeGuiTexture {
 GUIStyle? _style; GUIStyleState? _normal; Texture2D? _bound;
 /// <summary>
 /// The style and its normal state are created once. The background is reassigned only when a
 /// different texture arrives.
 /// </summary>
 public void Draw(Rect rect,Texture2D texture) { _style??=new GUIStyle(); _normal??=_style.normal; if(!ReferenceEquals(_bound,texture)) { _bound=texture; _normal.background=texture; } _style.Draw(rect,GUIContent.none,false,false,false,false); }
 /// <summary>
 /// Clears the bound background so the style stops referencing a texture that may be destroyed
 /// next.
 /// </summary>
 public void Release() { if(_normal!=null) _normal.background=null; _bound=null; }
}
