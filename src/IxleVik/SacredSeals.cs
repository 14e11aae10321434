/*
 * Builds the seal item by cloning the fire staff when vanilla prefabs become available, then
 * empties its normal attack of projectile, costs and trigger effect so that SealStrike can run the
 * strike itself. Register also fills the shared StrikeEffect and FireEffect lists that SealStrike
 * plays, and DressModel swaps in the bundle's model and icon. Config values for effects and model
 * placement are read once, at registration. A Harmony postfix changes the local player's animator
 * speed while a seal attack is running and puts it back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IxleVik
{
    /* The Sacrificial Stones Seal: a staff craftable at the Workbench. Its
       cast is two steps: flame takes hold of the chosen target, then an
       impact burst does the spirit damage. */
    public static class SacredSeals
    {
        /// <summary>
        /// Prefab name; code elsewhere recognises the seal by comparing m_dropPrefab.name with it.
        /// </summary>
        public const string WoodenCross = "RS_WoodenCross";
        public const float   StrikeEitr = 2f;
        /// <summary>
        /// Written as the attack's hit noise below.
        /// </summary>
        public const float   StrikeRange = 20f;
        /// <summary>
        /// SealStrike divides this by the cast speed: at a speed of 0.5 the strike comes 0.9
        /// seconds after the cast.
        /// </summary>
        public const float   StrikeDelay = 0.45f;

        /// <summary>
        /// A negative config value becomes 0 seconds of burning.
        /// </summary>
        public static float FireTime =>
            UnityEngine.Mathf.Max(0f, Plugin.SealFireTime.Value);

        public static void Register()
        {
            // Unsubscribes itself first so the item is built only once.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                // The recipe is disabled in combat-only mode; each requirement lists an item with
                // a base amount and a per-level amount.
                var cfg = new ItemConfig
                {
                    Name = "Sacrificial Stones Seal",
                    Description =
                        "A seal of oak carved with runes at the Sacrificial Stones and bound with " +
                        "leather. Raise it in faith toward a foe to cast Valkyrie's Strike: spirit " +
                        "fire takes hold of it, then bursts, searing the undead most of all.\n\n" +
                        "Sacred seal. Spirit damage, builds Banish. Scales with Faith.",
                    CraftingStation = CraftingStations.Workbench,
                    Enabled = !CombatOnly.Active,
                    MinStationLevel = 1,
                    Requirements = new[]
                    {
                        new RequirementConfig("Wood", 10, 5, true),
                        new RequirementConfig("Resin", 4, 2, true),
                        new RequirementConfig("LeatherScraps", 3, 2, true),
                        new RequirementConfig("DeerHide", 1, 1, true)
                    }
                };
                // Cloned from the fire staff, so it keeps that item's attack setup until the lines
                // below change it.
                var seal = new CustomItem(WoodenCross, "StaffFireball", cfg);
                var s = seal.ItemDrop.m_itemData.m_shared;
                s.m_maxQuality = 4;
                s.m_weight = 1f;
                s.m_value = 0;
                // Damage is spirit only, 14 at base plus 4 per quality level above the first.
                s.m_damages = new HitData.DamageTypes { m_spirit = 14f };
                s.m_damagesPerLevel = new HitData.DamageTypes { m_spirit = 4f };
                s.m_attackForce = 0f;
                s.m_equipStatusEffect = null;
                var attack = s.m_attack;
                // Logs the inherited attack values before they are overwritten.
                Plugin.Log.LogInfo(
                    $"Seal base attack: animation {attack.m_attackAnimation}, type " +
                    $"{attack.m_attackType}, eitr {attack.m_attackEitr}");
                // Falls back to a vanilla effect prefab when the bundle has no explosion.
                var impactFx = SoulsBundle.Effect(
                    "RS_fx_FireExplosion", 3f, Plugin.SealEffectSpeed.Value) ??
                    PrefabManager.Instance.GetPrefab("fx_GP_Activation");
                var impactEffects = new List<EffectList.EffectData>();
                if (impactFx != null)
                    impactEffects.Add(new EffectList.EffectData { m_prefab = impactFx, m_enabled = true });
                // Stays an empty list when neither prefab exists, so the burst then shows nothing.
                StrikeEffect = new EffectList { m_effectPrefabs = impactEffects.ToArray() };
                // The burning effect lasts 2.5 seconds past FireTime.
                var burningFx = SoulsBundle.Effect(
                    "RS_fx_MagicFire", FireTime + 2.5f, 1f, UnityEngine.Mathf.Max(0.1f, FireTime));
                // Without this prefab FireEffect stays empty, and SealStrike then skips the
                // burning wait and bursts at once.
                if (burningFx != null)
                    FireEffect = new EffectList
                    {
                        m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = burningFx, m_enabled = true } }
                    };
                s.m_triggerEffect = new EffectList(); // the cast is its own two-step strike
                // With no attack type, projectile, eitr, stamina or health cost, the inherited
                // attack only plays its animation; SealStrike charges the eitr when the strike
                // starts.
                attack.m_attackType = Attack.AttackType.None;
                attack.m_attackProjectile = null;
                attack.m_attackEitr = 0f;
                attack.m_attackStamina = 0f;
                attack.m_attackHealthPercentage = 0f;
                attack.m_attackHitNoise = StrikeRange;
                // Clearing the secondary animation leaves the seal without a secondary attack
                // animation.
                if (s.m_secondaryAttack != null) s.m_secondaryAttack.m_attackAnimation = "";
                // Runs before AddItem so the registered prefab already carries the new model.
                DressModel(seal.ItemDrop);
                ItemManager.Instance.AddItem(seal);
                Plugin.Log.LogInfo("Sacred seal added: Sacrificial Stones Seal (Valkyrie's Strike).");
            }
            catch (Exception ex) { Plugin.Log.LogError("Could not create the Wooden Cross: " + ex); }
        }

        /* The 'attach' child carries the renderer. Every child of attach and
           its renderer are replaced by the seal model, and the icon is replaced
           by the bundle's icon when there is one. */
        private static void DressModel(ItemDrop drop)
        {
            var model = SoulsBundle.Model(WoodenCross);
            if (model == null)
            {
                Plugin.Log.LogInfo("Seal model not in the bundle yet; the staff stands in.");
                return;
            }
            var attach = drop.transform.Find("attach");
            if (attach == null)
            {
                Plugin.Log.LogWarning("Seal: the staff has no 'attach' child; model not placed.");
                return;
            }
            // The children are copied to a list first because destroying them while iterating the
            // transform would change the enumeration.
            foreach (Transform child in attach.Cast<Transform>().ToList())
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            foreach (var r in attach.GetComponents<Renderer>())
                UnityEngine.Object.DestroyImmediate(r);
            foreach (var f in attach.GetComponents<MeshFilter>())
                UnityEngine.Object.DestroyImmediate(f);
            // Parented without keeping world position, so the config offset, rotation and size
            // below are relative to attach.
            var go = UnityEngine.Object.Instantiate(model, attach, false);
            go.name = "RS_WoodenCross_model";
            go.transform.localPosition = Plugin.SealModelOffset.Value;
            go.transform.localRotation = Quaternion.Euler(Plugin.SealModelRotation.Value);
            go.transform.localScale = Vector3.one * Plugin.SealModelSize.Value;
            // Colliders on the model are removed, including those on inactive children.
            foreach (var col in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
            var icon = SoulsBundle.Icon(WoodenCross);
            if (icon != null) drop.m_itemData.m_shared.m_icons = new[] { icon };
            Plugin.Log.LogInfo("Seal model placed (attach children replaced).");
        }

        /// <summary>
        /// Replaced in Register; until then both are empty lists.
        /// </summary>
        public static EffectList StrikeEffect = new EffectList();
        public static EffectList FireEffect = new EffectList();

        /* Cast animation speed: the local player's animator runs at the cast
           speed while attacking with the seal, and is restored once the attack
           is over. */
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class CastSpeedPatch
        {
            /// <summary>
            /// Tracks whether this patch slowed the animator, so speed is restored only after a
            /// seal attack.
            /// </summary>
            private static bool slowed;
            private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> Char =
                RhSafe.FieldRef<CharacterAnimEvent, Character>("m_character");
            private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> A =
                RhSafe.FieldRef<CharacterAnimEvent, Animator>("m_animator");
            private static void Postfix(CharacterAnimEvent __instance)
            {
                var p = Char(__instance) as Player;
                if (p == null || p != Player.m_localPlayer) return;
                var anim = A(__instance);
                if (anim == null) return;
                var weapon = p.GetCurrentWeapon();
                bool seal = p.InAttack() && weapon != null && weapon.m_dropPrefab != null &&
                            weapon.m_dropPrefab.name == WoodenCross;
                if (seal)
                {
                    // Only an animator above 0.5 is changed, so one already at 0.5 or below keeps
                    // its speed.
                    if (anim.speed > 0.5f)
                    {
                        anim.speed = Plugin.SealCastSpeed.Value;
                        slowed = true;
                    }
                }
                else if (slowed)
                {
                    slowed = false;
                    // Resets to 1 only if the speed still equals the cast speed, leaving a speed
                    // set since by other code untouched.
                    if (Mathf.Approximately(anim.speed, Plugin.SealCastSpeed.Value)) anim.speed = 1f;
                }
            }
        }
    }
}
