// Stand-in for the game's Skills: a player's skill levels (0 to 100). Plain: RaiseSkill gathers progress
// and lifts the level a step at a time; death lowers them all by a share; the getters read the levels.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Axes, Bows, ElementalMagic, BloodMagic, Unarmed,
        Pickaxes, Crossbows, Jump, Sneak, Run, Fishing, Cooking, Crafting, Dodge,
    }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    private readonly Dictionary<SkillType, float> m_progress = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;

    public float GetSkillFactor(SkillType skill) => Mathf.Clamp01(GetSkillLevel(skill) / 100f);

    /// <summary>The console's way: raises a skill (by name, or "all") by a number of levels.</summary>
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillType skill in System.Enum.GetValues(typeof(SkillType)))
        {
            if (skill == SkillType.None || name.ToLowerInvariant() != "all" && skill.ToString().ToLowerInvariant() != name.ToLowerInvariant()) continue;
            m_levels[skill] = Mathf.Clamp(GetSkillLevel(skill) + value, 0f, 100f);
            m_progress[skill] = 0f;
        }
    }

    /// <summary>The console's way: a skill (by name, or "all") back to nothing.</summary>
    public void CheatResetSkill(string name)
    {
        foreach (SkillType skill in System.Enum.GetValues(typeof(SkillType)))
        {
            if (name.ToLowerInvariant() != "all" && skill.ToString().ToLowerInvariant() != name.ToLowerInvariant()) continue;
            m_levels.Remove(skill);
            m_progress.Remove(skill);
        }
    }

    public float m_DeathLowerFactor = 0.05f;

    /// <summary>Death costs every skill its share of the levels, and the progress to the next.</summary>
    public void OnDeath()
    {
        foreach (SkillType skill in new List<SkillType>(m_levels.Keys))
        {
            m_levels[skill] -= m_levels[skill] * m_DeathLowerFactor;
            m_progress[skill] = 0f;
        }
    }

    /// <summary>Progress adds up; a level is gained once it reaches the next level's number.</summary>
    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        if (skill == SkillType.None || factor <= 0f) return;
        float level = GetSkillLevel(skill);
        if (level >= 100f) return;
        float progress = (m_progress.TryGetValue(skill, out float p) ? p : 0f) + factor;
        if (progress >= level + 1f)
        {
            m_levels[skill] = Mathf.Min(100f, Mathf.Floor(level) + 1f);
            progress = 0f;
        }
        m_progress[skill] = progress;
    }
}
