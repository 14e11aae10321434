using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace IxleVik;

/// Removes the configured meads when the flask system is on: their recipes are switched off, the items get a note
/// in their description, fermenters no longer turn bases into them, and drinking one is refused with a pointer to
/// the flasks.
public static class MeadRemoval
{
  private const string Note = "Removed in IxleVik: heal with your flasks.";
  /// Item names and prefabs of everything removed this session.
  private static readonly HashSet<string> removed = new();

  /// <summary>
  /// Runs after Jotunn has registered items, so meads added by other mods are in ObjectDB.
  /// </summary>
  public static void Init() => ItemManager.OnItemsRegistered += Apply;

  private static HashSet<string> Names()
  {
    // Entries match item names or prefab names, ignoring case.
    var set = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    foreach (var s in (Plugin.RemovedMeads.Value ?? "").Split(','))
    {
      if (s.Trim().Length > 0) { set.Add(s.Trim()); }
    }
    return set;
  }

  /// Whether an item is one of the removed meads, while the removal is in effect.
  public static bool IsRemoved(ItemDrop.ItemData? item) => Plugin.FlaskSystem.Value && Difficulty.NoMeads && item != null &&
    (removed.Contains(item!.m_shared.m_name) || item.m_dropPrefab != null && removed.Contains(item.m_dropPrefab!.name));

  /// <summary>
  /// No config check here; the callers check the flags first.
  /// </summary>
  private static bool IsRemoved(ItemDrop? d) => d != null && (removed.Contains(d!.m_itemData.m_shared.m_name) || removed.Contains(d.gameObject.name));

  public static void Apply()
  {
    var db = ObjectDB.instance;
    if (db == null || !Difficulty.NoMeads || !Plugin.FlaskSystem.Value || CombatOnly.Active) { return; }
    try
    {
      var names = Names();
      // Rebuilt on each Apply, so a changed list replaces the old one.
      removed.Clear();
      foreach (var prefab in db.m_items)
      {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) { continue; }
        var sh = drop.m_itemData.m_shared;
        if (!names.Contains(sh.m_name) && !names.Contains(prefab.name)) { continue; }
        // Each match adds its shared name and its prefab name, hence the halving in the log count.
        removed.Add(sh.m_name);
        removed.Add(prefab.name);
        // Apply runs again on spawn; the check keeps the note from being appended twice.
        if (sh.m_description == null || !sh.m_description.Contains(Note))
        {
          sh.m_description = (sh.m_description ?? "") + "\n\n<color=#d08a7c>" + Note + "</color>";
        }
      }
      var n = 0;
      foreach (var recipe in db.m_recipes)
      {
        // Only recipes still on are counted; none are switched back on here.
        if (recipe != null && recipe.m_enabled && IsRemoved(recipe.m_item)) { recipe.m_enabled = false; n++; }
      }
      Plugin.Log.LogInfo($"Meads removed: {removed.Count / 2} items, {n} recipes switched off.");
    }
    catch (System.Exception e) { Plugin.Log.LogError("Removing meads failed: " + e); }
  }

  /// Fermenting has no recipe behind it, so a fermenter would still turn bases into removed meads: drop those
  /// conversions.
  [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.Awake))]
  private static class FermenterPatch
  {
    private static void Postfix(Fermenter __instance)
    {
      try
      {
        // A fermenter that wakes before Apply has filled the set keeps its mead conversions.
        if (!Plugin.FlaskSystem.Value || !Difficulty.NoMeads || removed.Count == 0) { return; }
        __instance.m_conversion.RemoveAll(c => c == null || IsRemoved(c.m_from) || IsRemoved(c.m_to));
      }
      catch (System.Exception e) { Plugin.Log.LogWarning("Fermenter meads: " + e.Message); }
    }
  }

  /// Drinking a removed mead is refused, with a pointer to the flasks.
  [HarmonyPatch(typeof(Player), nameof(Player.CanConsumeItem))]
  private static class NoDrinkPatch
  {
    private static void Postfix(Player __instance, ItemDrop.ItemData item, ref bool __result)
    {
      // Acts only when the drink would be allowed, so the message shows only for a mead the player
      // could otherwise drink, and only for the local player.
      if (!__result || __instance != Player.m_localPlayer || !IsRemoved(item)) { return; }
      __instance.Message(MessageHud.MessageType.Center, "Meads are removed in IxleVik: use your flasks");
      __result = false;
    }
  }

  /// Apply again once the local player is in the world.
  [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
  private static class LatePass
  {
    private static void Postfix(Player __instance)
    {
      // OnSpawned runs for every player; only the local one triggers another pass.
      if (__instance == Player.m_localPlayer) { Apply(); }
    }
  }
}
