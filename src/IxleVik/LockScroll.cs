using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using RuneheimCore;
using UnityEngine;

namespace IxleVik;

/// Scroll target switching for lock-on: while locked on, the mouse wheel switches to the next target (right = up),
/// instead of zooming the camera. The zoom still works when not locked on.
public static class LockScroll
{
  public static ConfigEntry<bool> Enabled = null!;
  public static ConfigEntry<bool> Reverse = null!;

  /// <summary>
  /// Minimum gap in seconds between two target switches; notches that arrive inside this gap are
  /// dropped, not queued.
  /// </summary>
  private const float Wait = 0.12f;
  private static readonly MethodInfo ReadWheel = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))!;
  private static int frame = -1;
  private static float wheel;
  private static float ready;

  public static void Init(Harmony h, ConfigFile c)
  {
    Enabled = c.Bind("Combat", "Scroll wheel switches lock-on target", true,
      "Locked on, the mouse wheel switches to the next target (and doesn't zoom the camera). Not locked on, it zooms as usual.");
    Reverse = c.Bind("Combat", "Reverse lock-on scroll direction", false,
      "Off: scrolling up switches to the target on the right, down to the left. On: the other way round.");
    var update = AccessTools.Method(typeof(GameCamera), nameof(GameCamera.UpdateCamera));
    // Without the patch the camera still reads the raw wheel, but Step does not depend on it, so
    // the wheel both switches and zooms.
    if (update == null || ReadWheel == null)
    {
      Plugin.Log.LogWarning("Lock-on scroll: GameCamera.UpdateCamera or ZInput.GetMouseScrollWheel not found; the wheel will zoom while locked on.");
      return;
    }
    try { h.Patch(update, transpiler: new HarmonyMethod(typeof(LockScroll), nameof(Transpiler))); }
    catch (System.Exception e) { Plugin.Log.LogWarning("Lock-on scroll camera patch: " + e.Message); }
  }

  /// The wheel value is read once per frame, so the target switch and the camera see the same notch.
  private static float Wheel()
  {
    // Step and CameraWheel can both run in one frame; a second direct read could return a
    // different value.
    if (frame != Time.frameCount) { frame = Time.frameCount; wheel = ZInput.GetMouseScrollWheel(); }
    return wheel;
  }

  /// In place mode the wheel keeps its zoom.
  private static bool Locked()
  {
    var p = Player.m_localPlayer;
    if (p == null || p.InPlaceMode()) { return false; }
    var c = CaldeNia.Controller.Local;
    // && binds tighter than ||, so a LockOn target counts as locked even when the controller is
    // missing or inactive.
    return c != null && c.Active && c.LockTarget != null || LockOn.Target != null;
  }

  /// The switching is only wanted out in the world: not while a window is open (a menu, the map, the store, the build
  /// pieces, the radial), while chat or a text prompt is being typed into, or while the cursor is released.
  private static bool Free()
  {
    if (!Application.isFocused || Cursor.lockState != CursorLockMode.Locked) { return false; }
    if (Console.IsVisible() || Chat.instance != null && Chat.instance.HasFocus() || TextInput.IsVisible()) { return false; }
    return !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible()
      && !Hud.IsPieceSelectionVisible() && !Hud.InRadial();
  }

  /// How many places the wheel moved the target this frame, or 0. One notch per wait, whatever the turn amounts to.
  public static int Step()
  {
    // Enabled is null until Init has run.
    if (Enabled == null || !Enabled.Value || !Free()) { return 0; }
    var v = Wheel();
    // Only a switch sets the next ready time, so a still wheel never delays the first notch.
    if (v == 0 || Time.time < ready) { return 0; }
    ready = Time.time + Wait;
    var dir = v > 0 ? 1 : -1;
    // Returns +1 or -1 whatever the wheel's size, so a large turn still moves one place.
    return Reverse.Value ? -dir : dir;
  }

  /// The value the camera sees instead of the raw wheel: zero while locked on, so it keeps its distance.
  public static float CameraWheel() => Enabled != null && Enabled.Value && Locked() ? 0 : Wheel();

  /// The switches, on the Game tab.
  public static void Rows(RhSettings.Page p)
  {
    if (Enabled == null) { return; }
    p.Section("Lock-on");
    p.Toggle(Enabled, "Scroll wheel switches lock-on target", "On by default. While locked on, the mouse wheel switches to the next enemy, one per notch, and doesn't zoom the camera. Not locked on, it zooms as usual.");
    p.Toggle(Reverse, "Reverse scroll direction", "Off by default: scrolling up switches to the enemy on the right, down to the left. On: the other way round.", () => Enabled!.Value, true);
  }

  /// Wherever the camera reads the wheel, read the zoom-free version instead.
  private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
  {
    var mine = AccessTools.Method(typeof(LockScroll), nameof(CameraWheel))!;
    foreach (var ci in code)
    {
      // Both methods are static, take no arguments and return a float, so the stack stays
      // balanced; labels and exception blocks move over so jumps to the old call still land here.
      if (ci.Calls(ReadWheel)) { yield return new CodeInstruction(OpCodes.Call, mine).MoveLabelsFrom(ci).MoveBlocksFrom(ci); }
      else { yield return ci; }
    }
  }
}
