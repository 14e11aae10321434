using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace IxleVik;

/// <summary>With the flask upgrade off, the Seeds that already lie in the world can not raise it.</summary>
/// <remarks>
///     Removes the flask upgrade items from the local player's inventory on spawn, from chests when
///     they are opened, and destroys those lying on the ground.
/// </remarks>
internal static class FlaskUpgradePurge
{
    /// <summary>True when this patch has work to do.</summary>
    private static bool Off => !Flask.Enabled;

    /// <summary>The two prefab names a flask upgrade hides under.</summary>
    private static bool IsUpgrade(ItemDrop.ItemData it)
    {
        // Uses Unity's null test on the prefab. An item without a drop prefab is never an upgrade.
        var name = it?.m_dropPrefab ? it.m_dropPrefab.name : null;
        return name == "RS_GoldenSeed" || name == "RS_SacredTear";
    }

    /// <summary>Removes the upgrades from one inventory; returns how many went.</summary>
    public static int Purge(Inventory inv)
    {
        // Only acts while the flask system is off. Otherwise it removes nothing and returns 0.
        if (inv == null || !Off)
        {
            return 0;
        }

        var removed = 0;
        // Walks a copy, so RemoveItem does not change the list being enumerated.
        foreach (var it in inv.GetAllItems().ToArray())
        {
            if (IsUpgrade(it))
            {
                inv.RemoveItem(it);
                removed++;
            }
        }

        return removed;
    }

    /// <summary>
    /// Clears the local player's inventory. With no local player nothing happens, and errors are
    /// logged rather than thrown.
    /// </summary>
    public static void PurgeLocal()
    {
        try
        {
            Purge(Player.m_localPlayer?.GetInventory());
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Removing flask upgrades: {e.Message}");
        }
    }

    /// <summary>Clears the ones in the inventory when the character arrives in the world.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class OnSpawn
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                PurgeLocal();
            }
        }
    }

    /// <summary>Clears a chest the moment it is opened.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    private static class OnChest
    {
        /// <summary>
        /// Harmony binds this to Show's container argument. It is null when the inventory opens
        /// without a chest.
        /// </summary>
        private static void Postfix(Container container)
        {
            try
            {
                if (container != null)
                {
                    Purge(container.GetInventory());
                }
            }
            catch (Exception e)
            {
                RhSafe.Swallowed(e);
            }
        }
    }

    /// <summary>Destroys the upgrades as they rest on the ground.</summary>
    [HarmonyPatch]
    private static class OnGround
    {
        private static MethodBase target;

        /// <summary>
        /// Resolves the non-public SlowUpdate by name. If it is absent, the patch is skipped
        /// instead of failing to apply.
        /// </summary>
        private static bool Prepare()
        {
            var m = AccessTools.Method(typeof(ItemDrop), "SlowUpdate");
            target = m;
            return m != null;
        }

        private static MethodBase TargetMethod() => target;

        private static void Postfix(ItemDrop __instance)
        {
            try
            {
                if (!Off || __instance == null)
                {
                    return;
                }

                // The same two prefab names IsUpgrade checks, read here from the ground object's
                // own name.
                var name = Utils.GetPrefabName(__instance.gameObject);
                if (name != "RS_GoldenSeed" && name != "RS_SacredTear")
                {
                    return;
                }

                // Destroy from the owner only. SlowUpdate runs on everyone holding the entity.
                var nview = __instance.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || !nview.IsOwner())
                {
                    return;
                }

                nview.Destroy();
            }
            catch (Exception e)
            {
                RhSafe.Swallowed(e);
            }
        }
    }
}
