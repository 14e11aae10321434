using HarmonyLib;
using UnityEngine;

namespace IxleVik;

// An in-game tuning bench for the seal's model: equip the seal and nudge the model with the numpad
// until it sits in the hand where you want it. Position in meters, rotation in degrees, size a
// multiplier. The turn keys spin the model around a chosen axis; [Keypad 0] cycles that axis and
// [Keypad 5] reloads the saved values. Every change prints the numbers to save.
public static class SealTuning
{
    /// <summary>
    /// Size and turn steps are not applied as offsets: size multiplies and turns wrap, so these
    /// only set how big one tap is.
    /// </summary>
    private const float Step = 0.0025f;    // 2.5 mm a tap
    private const float SizeStep = 0.02f;  // 2% a tap
    private const float SpinStep = 1f;
    private const float BigSpinStep = 15f;

    private static Vector3 offset, euler;
    private static float size;
    private static bool loaded;
    private static int axis = 1; // the axis the turn keys spin around; [Keypad 0] cycles X, Y, Z

    private static readonly string[] AxisNames = { "X", "Y", "Z" };

    public static void Update()
    {
        if (!Plugin.SealTuningKeys.Value)
            return;
        var player = Player.m_localPlayer;
        if (!player || Console.IsVisible() || (bool)Chat.instance && Chat.instance.HasFocus())
            return;

        var move = Vector3.zero; float grow = 1f; float spin = 0f; bool reload = false; bool nextAxis = false;
        // Keys pressed in the same frame add up for moving, but for size and turning the later
        // check overrides the earlier one.
        if (Input.GetKeyDown(KeyCode.Keypad4)) move.x -= Step;
        if (Input.GetKeyDown(KeyCode.Keypad6)) move.x += Step;
        if (Input.GetKeyDown(KeyCode.Keypad2)) move.y -= Step;
        if (Input.GetKeyDown(KeyCode.Keypad8)) move.y += Step;
        if (Input.GetKeyDown(KeyCode.Keypad1)) move.z -= Step;
        if (Input.GetKeyDown(KeyCode.Keypad7)) move.z += Step;
        if (Input.GetKeyDown(KeyCode.KeypadPlus)) grow = 1f + SizeStep;
        if (Input.GetKeyDown(KeyCode.KeypadMinus)) grow = 1f - SizeStep;
        if (Input.GetKeyDown(KeyCode.KeypadDivide)) spin = -SpinStep;
        if (Input.GetKeyDown(KeyCode.KeypadMultiply)) spin =  SpinStep;
        if (Input.GetKeyDown(KeyCode.Keypad3)) spin = -BigSpinStep;
        if (Input.GetKeyDown(KeyCode.Keypad9)) spin =  BigSpinStep;
        if (Input.GetKeyDown(KeyCode.Keypad0)) nextAxis = true;
        if (Input.GetKeyDown(KeyCode.Keypad5)) reload = true;
        // Nothing pressed this frame ends here, so the equip check and its message only run after
        // a key press.
        if (move == Vector3.zero && grow == 1f && spin == 0f && !reload && !nextAxis) return;

        if (!SealStrike.IsSeal(player.GetCurrentWeapon())) { player.Message(MessageHud.MessageType.Center, "Seal tuning: equip the seal first"); return; }
        // Cycling the axis returns before values load or the model changes. Starting from 1 it
        // goes Y, Z, X, Y.
        if (nextAxis) { axis = (axis + 1) % 3; player.Message(MessageHud.MessageType.Center, "Seal tuning: turn keys now turn around " + AxisNames[axis]); return; }

        var model = ModelTemplate();
        if (model == null) { player.Message(MessageHud.MessageType.Center, "Seal tuning: the seal model isn't in the bundle yet"); return; }

        // Config is read on the first change and on [Keypad 5] only. After that the working copies
        // carry on, and edits are never written back; the printed line is what to save.
        if (!loaded || reload)
        {
            offset = Plugin.SealModelOffset.Value;
            euler = Plugin.SealModelRotation.Value;
            size = Plugin.SealModelSize.Value;
            loaded = true;
        }
        if (!reload)
        {
            offset += move;
            // Size multiplies, so growing then shrinking doesn't return exactly: 1 × 1.02 × 0.98 =
            // 0.9996.
            size *= grow;
            if (spin != 0f)
                euler[axis] = Mathf.Repeat(euler[axis] + spin + 180f, 360f) - 180f;
        }

        // These edits go to the prefab's template transform, so every copy made from it afterwards
        // carries them.
        model.localPosition = offset;
        model.localRotation = Quaternion.Euler(euler);
        model.localScale = Vector3.one * size;

        // The model is only drawn on equip: force a redraw so the change shows right away.
        var vis = player.GetComponent<VisEquipment>();
        // Both hashes are cleared so the next comparison differs whichever hand holds the seal.
        Traverse.Create(vis).Field("m_currentRightItemHash").SetValue(0);
        Traverse.Create(vis).Field("m_currentLeftItemHash").SetValue(0);

        string msg = string.Format("Seal model offset = ({0:0.####}, {1:0.####}, {2:0.####}), rotation = ({3:0.#}, {4:0.#}, {5:0.#}), size = {6:0.###} [turning {7}]",
            offset.x, offset.y, offset.z, euler.x, euler.y, euler.z, size, AxisNames[axis]);
        player.Message(MessageHud.MessageType.Center, msg);
        Plugin.Log.LogInfo(msg);
    }

    // The seal prefab's model under its "attach/" child.
    private static Transform ModelTemplate()
    {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("RS_WoodenCross") : null;
        return prefab != null ? prefab.transform.Find("attach/RS_WoodenCross_model") : null;
    }
}
