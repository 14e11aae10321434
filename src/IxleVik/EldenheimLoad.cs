/*
 * Mirrors the local player's equip load class into the Load enum field of the Sim object on
 * Eldenheim's static Controller.Local, reaching all three through reflection. Init resolves the
 * members once and adds the component only when every one is found and Load is an enum. Update
 * then rewrites the field each frame it differs and logs only when the class changes.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace IxleVik;

/// <summary>
/// Keeps the roll load of Eldenheim's local player in step with the equip load
/// class (light, medium or heavy) and logs when the class changes.
/// </summary>
internal class EldenheimLoad : MonoBehaviour
{
    /// <summary>
    /// Static reflection handles set by Init; Update uses them without null checks, which holds
    /// because the component is added only after all of them pass the check.
    /// </summary>
    private static System.Reflection.FieldInfo local, load;
    private static System.Reflection.PropertyInfo sim;
    private static Type loadEnum;
    /// <summary>
    /// -1 matches no class, so the first successful Update always logs the starting class.
    /// </summary>
    private int last = -1;

    public static void Init(GameObject host)
    {
        if (!EldenheimCompat.Installed) return;
        try
        {
            var c = EldenheimCompat.Type("Controller");
            local = c != null ? AccessTools.Field(c, "Local") : null;
            sim = c != null ? AccessTools.Property(c, "Sim") : null;
            var s = sim?.PropertyType;
            load = s != null ? AccessTools.Field(s, "Load") : null;
            loadEnum = load?.FieldType;
            if (local == null || sim == null || load == null || loadEnum == null || !loadEnum.IsEnum)
            {
                Plugin.Log.LogWarning("Eldenheim equip-load rolls: Eldenheim's player not found (Eldenheim changed?), rolls stay medium.");
                return;
            }
            host.AddComponent<EldenheimLoad>();
        }
        catch (Exception e) { Plugin.Log.LogWarning("Eldenheim equip-load rolls: " + e.Message); }
    }

    private void Update()
    {
        try
        {
            var player = Player.m_localPlayer;
            if (player == null || !EldenheimCompat.Active || !Plugin.RuneheimCombat) return;
            var p = local.GetValue(null);
            var simObj = p != null ? sim.GetValue(p) : null;
            if (simObj == null) return;
            var roll = EquipLoad.Class(player);
            // Light maps to 0, Medium to 1 and any other class to 2, then is written as the
            // loadEnum value with that integer via Enum.ToObject.
            int want = roll == LoadClass.Light ? 0 : roll == LoadClass.Medium ? 1 : 2;
            // Compares as integers and writes only on a mismatch, so an unchanged load is not set
            // again every frame.
            if (Convert.ToInt32(load.GetValue(simObj)) != want)
                load.SetValue(simObj, Enum.ToObject(loadEnum, want));
            if (want != last)
            {
                last = want;
                Plugin.Log.LogInfo("Eldenheim roll load: " + EquipLoad.Name(roll));
            }
        }
        catch (Exception e) { RhSafe.Swallowed(e); }
    }
}
