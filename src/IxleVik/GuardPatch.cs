using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    // Guard (Elden Ring): blocking with too little stamina breaks the guard and staggers
    // the player. Otherwise a share of the blocked damage still gets through as chip
    // damage; the share depends on the blocking item (tower shield, buckler, or other).
    // If the block absorbed everything, the chip is taken from the raw hit cloned before
    // the block.
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class GuardPatch
    {
        private static readonly System.Reflection.MethodInfo Blocker =
            AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

        private static void Prefix(Humanoid __instance, HitData hit, out HitData.DamageTypes __state)
        {
            // The clone is taken before BlockAttack changes hit.m_damage. Other characters get a
            // default that is never read, because the postfix returns for them.
            __state = default;
            if (ReferenceEquals(__instance, Player.m_localPlayer) && hit != null)
            {
                __state = hit.m_damage.Clone();
            }
        }

        private static void Postfix(Humanoid __instance, HitData hit, bool __result, HitData.DamageTypes __state)
        {
            try
            {
                if (!__result || !ReferenceEquals(__instance, Player.m_localPlayer) || hit == null)
                {
                    return;
                }

                var player = (Player)__instance;
                // Skipped when EldenheimCompat is active. Returning here means a guard break adds
                // no chip.
                if (CombatConfig3.GuardBreak.Value && !EldenheimCompat.Active &&
                    !player.HaveStamina() && !player.IsStaggering())
                {
                    player.Stagger(hit.m_dir);
                    DamageText.instance?.ShowText(DamageText.TextType.Weak, hit.m_point + Vector3.up * 0.5f,
                        "Guard broken", false);
                    return;
                }

                var blocker = Blocker.Invoke(__instance, null) as ItemDrop.ItemData;
                // With no blocker or no prefab the name is empty, so the normal shield share
                // applies. "Tower" is matched before "Buckler".
                string prefab = blocker?.m_dropPrefab != null ? blocker.m_dropPrefab.name : "";
                float chipShare = prefab.Contains("Tower") ? CombatConfig3.TowerChip.Value
                    : prefab.Contains("Buckler") ? CombatConfig3.BucklerChip.Value
                    : CombatConfig3.ShieldChip.Value;
                if (chipShare <= 0f)
                {
                    return;
                }

                float raw = __state.GetTotalDamage();
                float after = hit.m_damage.GetTotalDamage();
                // Chip is a share of what the block absorbed. For example, raw 100, 20 left and
                // share 0.05 give chip 4.
                float chip = (raw - after) * chipShare;
                if (chip <= 0.01f)
                {
                    return;
                }

                if (after > 0.01f)
                {
                    // The remaining damage is scaled across all types. Continuing the example, 20
                    // becomes 24 with a factor of 1.2.
                    hit.m_damage.Modify((after + chip) / after);
                }
                else // guard took it all: chip through the raw hit at the item's share
                {
                    // Nothing is left to scale, so the raw clone times the share is used. For
                    // example, 100 * 0.05 = 5, the same as the chip formula gives.
                    hit.m_damage = __state;
                    hit.m_damage.Modify(chipShare);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Guard: " + e.Message);
            }
        }

        // Weapon guarding: weapons get their block power multiplied by the configured boost.
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower", new System.Type[] { typeof(int), typeof(float) })]
        private static class WeaponGuardBoost
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                switch (__instance.m_shared.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                        // The boost can only raise weapon block power. Shields and other item
                        // types are untouched.
                        __result *= Mathf.Max(1f, CombatConfig3.WeaponGuard.Value);
                        break;
                }
            }
        }
    }
}
