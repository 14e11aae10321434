// Stand-in for the game's status effects: StatusEffect (a timed effect on a character, whose virtual
// Modify* hooks adjust the character's values), SE_Stats (one with stat changes), SE_Rested (comfort makes it
// last) and SEMan (the effects a character carries). Plain: an added effect ticks each update and ends after
// its ttl.
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    [System.Flags]
    public enum StatusAttribute
    {
        None = 0, TamingBoost = 1,
    }

    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public string m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public float m_ttl;
    public StatusAttribute m_attributes;
    public EffectList m_startEffects = new EffectList();

    [System.NonSerialized] public Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage)) character.Message(m_startMessageType, m_startMessage);
        m_startEffects.Create(character.transform.position, character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    internal bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    internal void ResetTime() { m_time = 0f; }

    public float GetRemaningTime() => m_ttl - m_time;

    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()).ToString() : "";

    public virtual string GetTooltipString() => m_tooltip;

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }

    public virtual void ModifyJump(Vector3 baseJump, ref Vector3 jump) { }

    public virtual void ModifyWalkVelocity(ref Vector3 vel) { }

    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }

    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }

    public virtual void ModifyNoise(float baseNoise, ref float noise) { }

    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    public virtual void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }

    public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    public virtual void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse) { }

    internal StatusEffect Clone() => Instantiate(this);
}

public class SE_Stats : StatusEffect
{
    public float m_healthUpFront;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_healthPerTick;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaUpFront;
    public float m_staminaOverTime;
    public float m_staminaOverTimeDuration;
    public float m_eitrUpFront;
    public float m_eitrOverTime;
    public float m_eitrOverTimeDuration;
    public float m_eitrRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;

    /// <summary>One of the game's weather effects (Wet, Cold) as its object database holds it, without its stat changes.</summary>
    internal static SE_Stats Vanilla(string name, float ttl)
    {
        var se = CreateInstance<SE_Stats>();
        se.name = name;
        se.m_name = "$se_" + name.ToLowerInvariant() + "_name";
        se.m_ttl = ttl;
        return se;
    }

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_healthUpFront > 0f) character.Heal(m_healthUpFront);
        if (character is Player player)
        {
            if (m_staminaUpFront > 0f) player.AddStamina(m_staminaUpFront);
            if (m_eitrUpFront > 0f) player.AddEitr(m_eitrUpFront);
        }
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_healthOverTime > 0f && m_healthOverTimeDuration > 0f && m_time <= m_healthOverTimeDuration)
            m_character.Heal(m_healthOverTime / m_healthOverTimeDuration * dt, false);
        if (m_character is Player player)
        {
            if (m_staminaOverTime > 0f && m_staminaOverTimeDuration > 0f && m_time <= m_staminaOverTimeDuration)
                player.AddStamina(m_staminaOverTime / m_staminaOverTimeDuration * dt);
            if (m_eitrOverTime > 0f && m_eitrOverTimeDuration > 0f && m_time <= m_eitrOverTimeDuration)
                player.AddEitr(m_eitrOverTime / m_eitrOverTimeDuration * dt);
        }
    }

    public override void ModifyHealthRegen(ref float regenMultiplier) { regenMultiplier *= m_healthRegenMultiplier; }

    public override void ModifyStaminaRegen(ref float staminaRegen) { staminaRegen *= m_staminaRegenMultiplier; }
}

/// <summary>Rested: it lasts the longer, the more comfort there is where the player rested.</summary>
public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 480f;
    public float m_TTLPerComfortLevel = 60f;

    /// <summary>The game's own Rested, as its object database holds it.</summary>
    internal static SE_Rested Vanilla()
    {
        var rested = CreateInstance<SE_Rested>();
        rested.name = "Rested";
        rested.m_name = "$se_rested_name";
        return rested;
    }

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (character is Player player) m_ttl = m_baseTTL + (CalculateComfortLevel(player) - 1) * m_TTLPerComfortLevel;
    }

    /// <summary>1, one more under shelter, and there the comfort of the pieces within 10 m, one of each kind.</summary>
    public static int CalculateComfortLevel(Player player)
    {
        if (!player.InShelter()) return 1;
        var pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(player.transform.position, 10f, pieces);
        var kinds = new HashSet<string>();
        int comfort = 2;
        foreach (Piece piece in pieces) if (piece.GetComfort() > 0 && kinds.Add(piece.m_name)) comfort += piece.GetComfort();
        return comfort;
    }
}

/// <summary>The status effects one character carries.</summary>
public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectTared = "Tared".GetStableHashCode();

    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    /// <summary>Adds the effect registered in the ObjectDB under this name hash.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short level = -1)
    {
        if (nameHash == 0) return null;
        StatusEffect have = GetStatusEffect(nameHash);
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template != null ? AddStatusEffect(template, resetTime, itemLevel, skillLevel, level) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short level = -1)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect copy = statusEffect.Clone();
        copy.name = statusEffect.name;
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    /// <summary>
    /// Here the quiet flag is ignored and the effect is only taken off the list. In the game,
    /// removing an effect also calls its Stop, which this stub's StatusEffect does not have.
    /// </summary>
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        m_statusEffects.Remove(se);
        return true;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        return se != null && m_statusEffects.Remove(se);
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public bool HaveStatusAttribute(StatusEffect.StatusAttribute value)
    {
        foreach (StatusEffect se in m_statusEffects)
            if ((se.m_attributes & value) != 0) return true;
        return false;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se.NameHash() == nameHash) return se;
        return null;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>Ticks every effect and drops the ones whose time is up.</summary>
    public void Update(float dt)
    {
        UpdateStatusEffects(dt);
    }

    private void UpdateStatusEffects(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone())
            {
                        // An effect whose time is up is dropped silently here. The game calls Stop
                        // on it before removing it, so whatever Setup started is ended then.
                        m_statusEffects.Remove(se);
            }
        }
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hitData);
    }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, m_character, dir);
    }

    public void ApplyStatusEffectJumpMods(ref Vector3 jump)
    {
        Vector3 baseJump = jump;
        foreach (StatusEffect se in m_statusEffects) se.ModifyJump(baseJump, ref jump);
    }

    public void ModifyWalkVelocity(ref Vector3 vel)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyWalkVelocity(ref vel);
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit);
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier);
    }

    public void ModifyStaminaRegen(ref float staminaRegen)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaRegen(ref staminaRegen);
    }

    public void ModifyNoise(float baseNoise, ref float noise)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyNoise(baseNoise, ref noise);
    }

    /// <summary>Each effect adjusts the cost; with minZero it never goes below nothing.</summary>
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse);
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }

    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyJumpStaminaUsage(baseStaminaUse, ref staminaUse);
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }

    public void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySneakStaminaUsage(baseStaminaUse, ref staminaUse);
    }

    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyBlockStaminaUsage(baseStaminaUse, ref staminaUse);
    }

    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir, bool minZero = true)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyRunStaminaDrain(baseDrain, ref drain, dir);
        if (minZero && drain < 0f) drain = 0f;
    }

}
