using HarmonyLib;
using UnityEngine;
using System;

namespace IxleVik
{
    // A spear you threw is tagged with the player who threw it, and it
    // isn't auto-picked up by anyone else. A spear without a tag is
    // unaffected.
    public static class ThrownSpears
    {
        const string Key = "RS_ThrownBy";

        // OnHit -> SpawnOnHit is where a hit spawns the dropped item. The
        // prefix records who threw it, and the postfix forgets it again.
        [HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
        static class SpawnPatch
        {
            static readonly AccessTools.FieldRef<Projectile, Character>
                Owner = RhSafe.FieldRef<Projectile, Character>("m_owner", @"IxleVik\ThrownSpears.cs", 20);

            /// <summary>
            /// This prefix runs after the other prefixes on SpawnOnHit.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Prefix(Projectile __instance) {
                Player self = Player.m_localPlayer;
                ItemDrop.ItemData item = __instance.m_spawnItem;
                // Only the local player's own projectile with a spawn item is recorded. Anything
                // else leaves 0, which means no tag.
                pendingThrower = self != null && item != null && Owner(__instance) == self
                    ? self.GetPlayerID() : 0L;
            }

            /// <summary>
            /// Clearing here stops drops made outside a hit from being tagged.
            /// </summary>
            static void Postfix() { pendingThrower = 0L; }
        }

        static long pendingThrower;

        [HarmonyPatch(typeof(ItemDrop), "DropItem")]
        static class DropPatch
        {
            static void Postfix(ItemDrop __result) {
                // Only a DropItem that runs inside SpawnOnHit sees a thrower.
                if (pendingThrower == 0 || __result == null) { return; }
                ZNetView nv = __result.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) {
                    // The tag lives on the item's ZDO, which other clients read in their own
                    // Awake.
                    nv.GetZDO().Set(Key, pendingThrower);
                }
            }
        }

        // A spear thrown by someone else isn't auto-picked up.
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        static class AwakePatch
        {
            static void Postfix(ItemDrop __instance) {
                try {
                    ZNetView nv = __instance.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) { return; }
                    // A missing key reads as 0, so untagged items are left alone.
                    long thrower = nv.GetZDO().GetLong(Key, 0L);
                    Player self = Player.m_localPlayer;
                    // The thrower keeps auto-pickup.
                    if (thrower != 0 && self != null && thrower != self.GetPlayerID()) {
                        __instance.m_autoPickup = false;
                    }
                } catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\ThrownSpears.cs", 58, "Postfix"); }
            }
        }

    }
}
