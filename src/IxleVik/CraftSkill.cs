namespace IxleVik;

/// <summary>
/// The seven crafting skills. The points array is indexed by (int)CraftSkill, so the order must
/// match CraftSkills.Names.
/// </summary>
public enum CraftSkill
{
    Crafting,
    Building,
    Hunting,
    Cooking,
    Farming,
    Exploring,
    Luck,
}
