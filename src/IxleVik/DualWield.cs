using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace IxleVik;

// Power stance: a pairable Secondary weapon is held in the left hand beside the
// Primary. The right weapon attacks with the animations of a dual template weapon,
// and every hit adds a configurable share of the left weapon's damage. Blocking is
// off while both hands hold a pair.
public static class DualWield
{
    public static ConfigEntry<bool> Enabled, MixedNeedsUse;
    public static ConfigEntry<float> LeftDamage, SpeedSwords, SpeedMaces, SpeedAxes, SpeedKnives, SpeedSpears, SpeedTwoHanded;
    /// <summary>
    /// Both flags are static and shared by every humanoid. secondary holds the value of the most
    /// recent StartAttack call by anyone.
    /// </summary>
    private static bool inEquip, secondary;

    public static void Bind(ConfigFile c)
    {
        Enabled = c.Bind("Dual wielding", "Enabled", true, "Power stance: your Primary weapon in the right hand and your Secondary in the left (drop it on the Secondary slot by the character view, or equip a second weapon while your primary is out; hold the two-hand key (Y) to put it away or draw it again). Swords, maces, axes, knives, spears, greatswords, sledges and battleaxes (not atgeirs, knuckles, torches, bows or staffs).");
        MixedNeedsUse = c.Bind("Dual wielding", "Mixed pairs need the Use key", true,
            new ConfigDescription("Old setting: power stance is now Primary + Secondary with a hold of Y.",
                null, new ConfigurationManagerAttributes { Browsable = false }));
        SpeedSwords = c.Bind("Dual wielding", "Speed: swords", 1.10f,
            "Dual sword attack speed (uses the Berserkir axe animations).");
        SpeedMaces = c.Bind("Dual wielding", "Speed: maces and clubs", 0.85f,
            "Dual mace/club attack speed (uses the Berserkir axe animations).");
        SpeedAxes = c.Bind("Dual wielding", "Speed: axes", 1.00f,
            "Dual axe attack speed (Berserkir axe animations).");
        SpeedKnives = c.Bind("Dual wielding", "Speed: knives", 1.00f,
            "Dual knife attack speed (Skoll and Hati animations).");
        SpeedSpears = c.Bind("Dual wielding", "Speed: spears", 0.95f,
            "Dual spear attack speed (Berserkir axe animations; the secondary attack still throws).");
        SpeedTwoHanded = c.Bind("Dual wielding", "Speed: two-handers", 0.75f,
            "Dual greatsword, sledge and battleaxe attack speed (Berserkir axe animations).");
        LeftDamage = c.Bind("Dual wielding", "Left weapon damage %", 50f,
            "Share of the left weapon's damage added to every dual hit (scaled by the left weapon's own stats and requirements).");
    }

    public static bool Pairable(ItemDrop.ItemData i)
    {
        if (i == null) return false;
        ItemDrop.ItemData.SharedData s = i.m_shared;
        // Weapons that already use a dual animation do not pair.
        if ((s.m_attack?.m_attackAnimation ?? "").Contains("dual")) return false;
        // One-handed weapons pair when their skill has a dual speed.
        if (s.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon) return Speed(i) > 0f;
        // Two-handers: greatswords, sledges and battleaxes, unless the heavy grip is locked.
        if (s.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
            PovCompat.HeavyGripLocked) return false;
        return s.m_skillType == Skills.SkillType.Swords || s.m_skillType == Skills.SkillType.Clubs
            || s.m_skillType == Skills.SkillType.Axes;
    }

    private static bool TwoHanded(ItemDrop.ItemData i)
    {
        return i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
    }

    private static float Speed(ItemDrop.ItemData i)
    {
        if (TwoHanded(i)) return SpeedTwoHanded.Value;
        switch (i.m_shared.m_skillType)
        {
            case Skills.SkillType.Swords: return SpeedSwords.Value;
            case Skills.SkillType.Clubs: return SpeedMaces.Value;
            case Skills.SkillType.Axes: return SpeedAxes.Value;
            case Skills.SkillType.Knives: return SpeedKnives.Value;
            case Skills.SkillType.Spears: return SpeedSpears.Value;
            default: return 0f;
        }
    }

    // The two weapons match: both pairable, while the Secondary slot is being drawn.
    private static bool Matches(ItemDrop.ItemData right, ItemDrop.ItemData item)
    {
        if (!Pairable(right) || !Pairable(item)) return false;
        return WeaponSlots.Drawing;
    }

    public static bool Active(Humanoid h)
    {
        if (h == null || !Enabled.Value) return false;
        // DualLocked is checked only for the local player. Other humanoids ignore it.
        if (h == Player.m_localPlayer && PovCompat.DualLocked) return false;
        ItemDrop.ItemData right = Right(h);
        ItemDrop.ItemData left = Left(h);
        return Pairable(right) && Pairable(left);
    }

    public static ItemDrop.ItemData LeftWeapon(Humanoid h)
    {
        if (!Active(h)) return null;
        return Left(h);
    }

    public static float SpeedFactor(Humanoid h)
    {
        if (!Active(h)) return 1f;
        // A speed of 0 or below in the config becomes 0.1, so attacks never stop entirely.
        return Mathf.Max(0.1f, Speed(Right(h)));
    }

    // Knives take the Skoll and Hati animations, everything else the Berserkir axe's.
    private static ItemDrop.ItemData.SharedData Template(Skills.SkillType s)
    {
        ObjectDB db = ObjectDB.instance;
        // Before ObjectDB exists there is no template. Callers then keep the weapon's own values.
        GameObject prefab = db != null
            ? db.GetItemPrefab(s == Skills.SkillType.Knives ? "KnifeSkollAndHati" : "AxeBerzerkr")
            : null;
        if (prefab == null) return null;
        return prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared;
    }

    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Left =
        RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Right =
        RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_rightItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft =
        RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight =
        RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
    private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> Vis =
        RhSafe.FieldRef<Humanoid, VisEquipment>("m_visEquipment");
    private static readonly System.Reflection.MethodInfo SetupEquipment =
        AccessTools.Method(typeof(Humanoid), "SetupEquipment");
    private static readonly System.Reflection.MethodInfo SetAnimState =
        AccessTools.Method(typeof(Humanoid), "SetAnimationState");

    // Equipping a second pairable weapon while the primary is out puts it in the
    // left hand. Returning true leaves the engine's normal equip in place.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    private static class EquipPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result)
        {
            // Marks an equip in progress, so the unequips it causes promote no hand.
            inEquip = true;
            try
            {
                if (!Enabled.Value || !(__instance is Player) || !Pairable(item)) return true;
                ItemDrop.ItemData right = Right(__instance);
                // Re-equipping the weapon already in the right hand, or any equip outside a
                // Secondary draw, takes the engine's normal path.
                if (right == null || right == item || !Matches(right, item)) return true;
                // A refused equip reports false and skips the engine's equip too.
                if (__instance.IsItemEquiped(item) || !__instance.GetInventory().ContainsItem(item) ||
                    __instance.InAttack() || __instance.InDodge())
                {
                    __result = false;
                    return false;
                }
                // A broken left weapon cannot be drawn into the pair.
                if (item.m_shared.m_useDurability && item.m_durability <= 0f)
                {
                    __result = false;
                    return false;
                }
                // Frees the left hand first. inEquip is still set, so UnequipPatch promotes
                // nothing here.
                __instance.UnequipItem(Left(__instance), triggerEquipEffects);
                Left(__instance) = item;
                // Set by hand because the engine's equip, which would mark it, is skipped.
                item.m_equipped = true;
                // Clearing the stowed items stops a later ShowHandItems from restoring an older
                // set over this pair.
                HiddenLeft(__instance) = null;
                HiddenRight(__instance) = null;
                var vis = Vis(__instance);
                // The equip effect only spawns for player visuals, and not while the start screen
                // exists.
                if (vis != null && vis.m_isPlayer && FejdStartup.instance == null)
                    item.m_shared.m_equipEffect.Create(vis.m_leftHand.position,
                        vis.m_leftHand.rotation, null, 1f, -1, __instance.GetZDOID());
                SetupEquipment.Invoke(__instance, null);
                if (__instance == Player.m_localPlayer)
                    __instance.Message(MessageHud.MessageType.TopLeft, "Power stance");
                __result = true;
                return false;
            }
            catch (Exception e)
            {
                // After an error the engine's own equip runs.
                Plugin.Log.LogWarning("Dual wield equip: " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// Harmony runs the finalizer even when the prefix or the equip itself throws, so the flag
        /// can never stay set.
        /// </summary>
        private static void Finalizer()
        {
            inEquip = false;
        }
    }

    // Taking the right hand's weapon off ends the pairing: whatever else is held
    // takes its place. Gated on the equip flag — equipping the first pairable
    // weapon unequips its current holder first, and that must not promote a hand.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    private static class UnequipPatch
    {
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, out bool __state)
        {
            // Decided before the engine runs, because afterwards the right hand is empty and
            // Active would already be false.
            __state = !inEquip && item != null && item == Right(__instance) && Active(__instance);
        }
        private static void Postfix(Humanoid __instance, bool __state)
        {
            // If the engine already put something in the right hand, that item stays and nothing
            // is promoted.
            if (!__state || Right(__instance) != null) return;
            ItemDrop.ItemData other = Left(__instance);
            if (other == null) return;
            Left(__instance) = null;
            // The left weapon moves to the right hand, so the player keeps a single drawn weapon.
            Right(__instance) = other;
            SetupEquipment.Invoke(__instance, null);
        }
    }

    // A hidden pair is swapped before it is shown again, so each weapon returns
    // to the hand it was in.
    [HarmonyPatch(typeof(Humanoid), "ShowHandItems")]
    private static class ShowPatch
    {
        private static void Prefix(Humanoid __instance)
        {
            ItemDrop.ItemData l = HiddenLeft(__instance), r = HiddenRight(__instance);
            if (Enabled.Value && Pairable(l) && Pairable(r))
            {
                HiddenLeft(__instance) = r;
                HiddenRight(__instance) = l;
            }
        }
    }

    // In power stance the animation state is the template weapon's.
    [HarmonyPatch(typeof(Humanoid), "SetupAnimationState")]
    private static class PosePatch
    {
        private static void Postfix(Humanoid __instance)
        {
            if (!Active(__instance)) return;
            // Active implies a non-null right weapon. With no template, the engine's pose stays.
            var t = Template(Right(__instance).m_shared.m_skillType);
            if (t != null) SetAnimState.Invoke(__instance, new object[] { t.m_animationState });
        }
    }

    // Records whether the attack being started is the secondary one.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class StartPatch
    {
        /// <summary>
        /// Set before StartAttack runs; AttackPatch reads it to pick the template's primary or
        /// secondary attack.
        /// </summary>
        private static void Prefix(bool secondaryAttack) { secondary = secondaryAttack; }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    private static class AttackPatch
    {
        // A player's dual swing takes its shape from the template weapon; a spear's
        // secondary attack keeps its own throw.
        private static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
        {
            try
            {
                if (!(character is Player) || weapon == null ||
                    weapon != Right(character) || !Active(character)) return;
                if (secondary && weapon.m_shared.m_skillType == Skills.SkillType.Spears)
                    return;
                var t = Template(weapon.m_shared.m_skillType);
                if (t == null) return;
                // A secondary attack copies the template's secondary attack, and a primary copies
                // its primary.
                var a = secondary ? t.m_secondaryAttack : t.m_attack;
                __instance.m_attackType = a.m_attackType;
                __instance.m_attackAnimation = a.m_attackAnimation;
                __instance.m_attackRandomAnimations = a.m_attackRandomAnimations;
                __instance.m_attackChainLevels = a.m_attackChainLevels;
                __instance.m_attackOriginJoint = a.m_attackOriginJoint;
                __instance.m_attackRange = a.m_attackRange;
                __instance.m_attackHeight = a.m_attackHeight;
                __instance.m_attackOffset = a.m_attackOffset;
                __instance.m_attackAngle = a.m_attackAngle;
                __instance.m_attackRayWidth = a.m_attackRayWidth;
                __instance.m_attackRayWidthCharExtra = a.m_attackRayWidthCharExtra;
                __instance.m_maxYAngle = a.m_maxYAngle;
                __instance.m_hitPointtype = a.m_hitPointtype;
                __instance.m_multiHit = a.m_multiHit;
                __instance.m_lowerDamagePerHit = a.m_lowerDamagePerHit;
                __instance.m_lastChainDamageMultiplier = a.m_lastChainDamageMultiplier;
                __instance.m_speedFactor = a.m_speedFactor;
                __instance.m_speedFactorRotation = a.m_speedFactorRotation;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Dual wield attack: " + e.Message);
            }
        }
        private static void Postfix(bool __result, Humanoid character, ItemDrop.ItemData weapon)
        {
            // Drains only for an attack that actually started with the right weapon, once per
            // attack. Example: durability 3 with a drain of 5 gives 0, never a negative value.
            if (!__result || !(character is Player) || weapon != Right(character)) return;
            var other = LeftWeapon(character);
            if (other != null && other.m_shared.m_useDurability)
                other.m_durability = Mathf.Max(0f,
                    other.m_durability - other.m_shared.m_useDurabilityDrain);
        }
    }

    // Hits the local player deals in a dual swing add the configured share of the
    // left weapon's damage, scaled by the ratio of the hit to the right weapon's
    // base damage and by each weapon's own stat bonus.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class DamagePatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                Player me = Player.m_localPlayer;
                if (me == null || hit == null || __instance == me) return;
                // Only hits the local player deals while in an attack. Self-damage was already
                // excluded above.
                if (hit.GetAttacker() != me || !me.InAttack()) return;
                ItemDrop.ItemData left = LeftWeapon(me), right = Right(me);
                // Only hits of the right weapon's skill get a share. A hit of any other skill
                // during the attack is left as it is.
                if (left == null || right == null || hit.m_skill != right.m_shared.m_skillType) return;
                float bestRight = right.GetDamage().GetTotalDamage();
                // A right weapon with no base damage would divide by zero, so such hits get no
                // share.
                if (bestRight <= 0f) return;
                // Stat scaling is skipped in combat-only mode.
                if (!CombatOnly.Active && !SoulsData.Ensure()) return;
                var s = CombatOnly.Active ? null : SoulsData.EffStats;
                // The 0.1 floor keeps the multiplier positive when the requirement penalty
                // outweighs the bonus. It also keeps the ratio's divisor non-zero.
                float multRight = s == null ? 1f : Mathf.Max(0.1f,
                    1f + Stats.DamageBonus(right, s) - Stats.RequirementPenalty(right, s));
                float leftEff = s == null ? 1f : Mathf.Max(0.1f,
                    1f + Stats.DamageBonus(left, s) - Stats.RequirementPenalty(left, s));
                // Example: right weapon base 40 with a stat multiplier of 1.2 gives 48. A hit of
                // 24 gives a ratio of 0.5. A left weapon of 30 at a left multiplier of 1.0 and 50%
                // then adds 30 × 0.5 × 1.0 × 0.5 = 7.5. The right weapon's own stat bonus is
                // divided back out, so only the left weapon's multiplier applies to its share.
                float ratio = hit.m_damage.GetTotalDamage() / (bestRight * multRight);
                var extra = left.GetDamage();
                extra.Modify(ratio * leftEff * LeftDamage.Value / 100f);
                hit.m_damage.Add(extra);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Dual wield damage: " + e.Message);
            }
        }
    }

    // No blocking in power stance.
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    private static class NoBlockPatch
    {
        private static void Prefix(Player __instance, ref bool block, ref bool blockHold)
        {
            // Other players' controls are left untouched.
            if (__instance == Player.m_localPlayer && Active(__instance))
                block = blockHold = false;
        }
    }
}
