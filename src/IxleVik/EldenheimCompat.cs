using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace IxleVik;

/// <summary>
/// One engine instead of two: when Eldenheim is installed, IxleVik runs its
/// Elden Ring engine (reached dynamically through its namespace) and none of its own
/// copy of that engine. Otherwise the built-in copy is used.
/// </summary>
internal static class EldenheimCompat
{
    public const string Guid = "com.modauthor.eldenheim";

    private static ConfigEntry<bool>? enabled;
    private static bool building;
    private static bool applying;
    private static FieldInfo? vpField;

    /// <summary>The assembly namespace of whichever engine backs the menu's
    /// Elden Ring entry right now: hers, or this mod's own fork of it.</summary>
    public static string Ns { get; private set; } = "Eldenheim";

    public static bool Installed { get; private set; }
    /// <summary>True while IxleVik uses its own copy of the engine.</summary>
    public static bool Fork { get; private set; }
    public static ConfigFile? Config { get; private set; }

    /// <summary>True when the Elden Ring combat is actually available.</summary>
    public static bool Active
        => Installed && Plugin.CombatNow == CombatStyle.EldenRing
           // The built-in engine needs its data built; Eldenheim brings her own,
           // and her own toggle lets her be turned off independently.
           && (enabled == null || enabled.Value) && (!Fork || CaldeNia.Plugin.DataLoaded);

    /// <summary>The combat style or the engine changed: the menu must re-read availability.</summary>
    public static event Action? Changed;

    /// <summary>One copy of the engine: Eldenheim's when she's installed (detected under her plugin
    /// GUID), this mod's own otherwise.</summary>
    public static void Init()
    {
        try
        {
            // Her copy counts only when the plugin has a live instance.
            if (Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo? info) && info.Instance != null)
            {
                Installed = true;
                Config = info.Instance.Config;
                Plugin.Log.LogInfo("Eldenheim found: it runs the Elden Ring combat; IxleVik' own copy stays off.");
            }
            else
            {
                // Installed is set in both branches, so it is false only before Init or when setup
                // fails before this point.
                Installed = Fork = true;
                Ns = "CaldeNia";
                Config = new ConfigFile(Path.Combine(Paths.ConfigPath, "welnelix.ixlevik.eldenring.cfg"), true);
                CaldeNia.Plugin.Start(Config, ErBuild.Dir, Plugin.Log);
                CaldeNia.Plugin.DataChanged += () => Changed?.Invoke();
            }
            // Without "1 - General/Enabled", enabled stays null, which Active treats as on.
            if (Config!.TryGetEntry("1 - General", "Enabled", out ConfigEntry<bool> e))
            {
                enabled = e;
                enabled.SettingChanged += (_, _) =>
                {
                    // ApplyStyle writing enabled raises this event. The applying guard sends that
                    // echo to the else branch instead of re-entering.
                    if (!applying && enabled.Value && Plugin.CombatNow != CombatStyle.EldenRing)
                        ApplyStyle();              // may switch the game's combat engine (asks first), which then notifies
                    else Changed?.Invoke();        // just hers on/off: menu still re-reads
                };
            }
            // Changed is not raised during setup.
            ApplyStyle(notify: false);
            RuneheimCore.RhLog.Note("welnelix.ixlevik", "Combat style: " + Pretty(Plugin.CombatNow)
                + (Plugin.CombatNow == CombatStyle.EldenRing ? (Fork ? " (built-in)" : " (via Eldenheim)") : ""));
        }
        catch (Exception e) { Plugin.Log.LogWarning("Elden Ring combat setup: " + e); }
    }

    /// <summary>Display name used everywhere the style is named.</summary>
    public static string Pretty(CombatStyle s) => s switch
    {
        CombatStyle.IxleVik => "IxleVik",
        CombatStyle.EldenRing => "Elden Ring",
        _ => "Goo's Combat Overhaul",
    };

    /// <summary>The chosen combat style is the single on/off: Elden Ring means Eldenheim on,
    /// every other style means hers off, and both switches show the same state afterwards.</summary>
    public static void ApplyStyle(bool notify = true)
    {
        if (!Installed) return;
        bool er = Plugin.CombatNow == CombatStyle.EldenRing;
        try
        {
            applying = true;
            // Written only when it differs, so a matching value raises no change event.
            if (enabled != null && enabled.Value != er) enabled.Value = er;
        }
        finally { applying = false; }
        // building is only ever set here, so once the first load starts, neither the load nor the
        // check runs again.
        if (er && Fork && !building) { building = true; ErBuild.LoadIfBuilt(Plugin.Instance.gameObject, true); }
        else if (Fork && !building && Plugin.Instance != null) ErBuild.Check(Plugin.Instance.gameObject);
        Plugin.Log.LogInfo($"Combat style: {Pretty(Plugin.CombatNow)}; Elden Ring engine ({(Fork ? "built-in" : "Eldenheim")}) "
            + (er ? (Active ? "on" : "on once its data is ready") : "off") + ".");
        if (notify) Changed?.Invoke();
    }

    /// <summary>When Eldenheim's own copy runs, its controller must not take over a player
    /// who is in an emote (sitting at a grace): a postfix on its Controller.Wanted declines then.</summary>
    public static void PatchEmotes(Harmony h)
    {
        // Only her installed copy is patched. The built-in copy is left as is.
        if (!Installed || Fork) return;
        try
        {
            MethodInfo? m = AccessTools.Method(Type("Controller"), "Wanted");
            if (m == null) { Plugin.Log.LogWarning("Eldenheim: Controller.Wanted not found, sitting at a grace may not animate."); return; }
            h.Patch(m, postfix: new HarmonyMethod(typeof(EldenheimCompat), nameof(WantedPostfix)));
        }
        catch (Exception e) { Plugin.Log.LogWarning("Eldenheim emote patch: " + e.Message); }
    }

    /// <summary>
    /// Harmony injects by parameter name, so __instance, __result and why must keep these names.
    /// </summary>
    private static void WantedPostfix(object __instance, ref bool __result, ref string why)
    {
        // Only a yes is turned into a no. An existing no keeps its own reason.
        if (!__result) return;
        try
        {
            // Cached from the first instance's type.
            vpField ??= AccessTools.Field(__instance.GetType(), "_vp");
            Player? p = vpField?.GetValue(__instance) as Player;
            if (p != null && p.InEmote()) { __result = false; why = "emote"; }
        }
        catch (Exception e) { RhSafe.Swallowed(e); }
    }

    /// <summary>Finds one of her classes in whichever copy the run uses.</summary>
    public static Type? Type(string name) => AccessTools.TypeByName(Ns + "." + name);

    /// <summary>Class names that exist in both copies of the engine.</summary>
    public static readonly HashSet<string> Overlap = new()
        { "LockOn", "EquipLoad", "PoisePatch", "AttackState", "Locomotion", "BackstepPatch", "DodgeCancelPatch", "DualWield" };
}
