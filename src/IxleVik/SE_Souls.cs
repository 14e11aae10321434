/*
 * A permanent status effect that scales the local player's damage, stamina costs, carry limit,
 * noise and speed. Most hooks run only when the effect is on the local player and
 * SoulsData.Ensure() succeeds, and then read SoulsData's stats and craft values. Each hook scales
 * the value it is given by reference and leaves it unchanged otherwise. EnsureOn attaches the
 * effect by its name hash when it is not already present.
 */
using HarmonyLib;
using UnityEngine;

namespace IxleVik;

// The always-on status effect: it applies our damage, stamina, carry weight, noise and speed
// modifiers on top of vanilla.
public class SE_Souls : StatusEffect
{
    public const string PrefabName = "SE_IxleVik";
    public static int Hash => PrefabName.GetStableHashCode();

    /// <summary>
    /// Field accessors into Humanoid's private state, used to read the item held in the right hand.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, bool> Secondary =
        RhSafe.FieldRef<Humanoid, bool>("m_currentAttackIsSecondary");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
        RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_rightItem");

    /// <summary>
    /// Short-circuits, so Ensure is only called for the local player.
    /// </summary>
    private bool Mine => m_character == Player.m_localPlayer && SoulsData.Ensure();

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (m_character != Player.m_localPlayer || !SoulsData.Ensure()) return;
        var weapon = (m_character as Humanoid)?.GetCurrentWeapon();
        if (weapon == null) return;

        int[] s = SoulsData.EffStats;
        // E.g. a bonus of 0.3 and a penalty of 0.5 give 0.8; a penalty large enough to push the
        // multiplier below 0.1 is clamped to 0.1 on the next line.
        float mult = 1f + Stats.DamageBonus(weapon, s) - Stats.RequirementPenalty(weapon, s);
        hitData.m_damage.Modify(Mathf.Max(0.1f, mult));
    }

    public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        if (Mine) TalismanEffects.AttackStamina(ref staminaUse);
    }

    public override void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        if (Mine) TalismanEffects.JumpStamina(ref staminaUse);
    }

    public override void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        if (Mine) TalismanEffects.SneakStamina(ref staminaUse);
    }

    public override void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        if (Mine) TalismanEffects.BlockStamina(ref staminaUse);
    }

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        if (Mine) limit += CraftSkills.Carry(SoulsData.CraftValues);
    }

    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        // Unlike the other hooks, this one does not require SoulsData.Ensure; it only requires the
        // local player to be blocking.
        if (m_character == Player.m_localPlayer && m_character.IsBlocking())
            staminaRegen *= TalismanEffects.GuardRegen(CombatConfig.GuardStaminaRegen.Value);
    }

    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
    {
        // Both factors multiply, e.g. a 0.2 travel reduction and a sprint factor of 0.9 give drain
        // × 0.72.
        if (Mine) drain *= (1f - CraftSkills.TravelStamina(SoulsData.CraftValues)) * TalismanEffects.SprintStamina;
    }

    public override void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        if (Mine) staminaUse *= 1f - CraftSkills.TravelStamina(SoulsData.CraftValues);
    }

    // Tools in the right hand: the hammer pays the building rate, hoe and cultivator the farming rate.
    public override void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        if (!Mine) return;
        var humanoid = m_character as Humanoid;
        // With no humanoid or no right-hand item the name is empty, so neither branch matches and
        // the cost stays unchanged.
        string item = humanoid is null ? "" : RightItem(humanoid)?.m_shared.m_name ?? "";
        if (item == "$item_hammer")
        {
            staminaUse *= 1f - CraftSkills.BuildStamina(SoulsData.CraftValues);
            return;
        }
        if (item == "$item_hoe" || item == "$item_cultivator")
            staminaUse *= 1f - CraftSkills.FarmStamina(SoulsData.CraftValues);
    }

    public override void ModifyNoise(float baseNoise, ref float noise)
    {
        if (Mine) noise *= 1f - CraftSkills.HuntingNoise(SoulsData.CraftValues);
    }

    // Slowed while drinking a flask, and heavily while put to sleep.
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        // The two slowdowns stack multiplicatively, e.g. a drink speed of 0.5 while asleep gives
        // speed × 0.2.
        if (m_character == Player.m_localPlayer && Flask.Eating(m_character as Humanoid))
            speed *= Plugin.FlaskDrinkSpeed.Value;
        if (m_character == Player.m_localPlayer && Time.time < StatusBuildup.PlayerSleepUntil)
            speed *= 0.4f;
    }

    public static void EnsureOn(Player p)
    {
        if (p == null || p.GetSEMan() == null) return;
        // The presence check keeps repeated calls from adding the effect twice.
        if (!p.GetSEMan().HaveStatusEffect(Hash))
            p.GetSEMan().AddStatusEffect(Hash, false, 0, 0f, -1);
    }
}
