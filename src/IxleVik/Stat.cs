namespace IxleVik
{
    /// <summary>
    /// The eight character stats. Stat arrays are indexed by (int)Stat, so the order must match
    /// Stats.Names.
    /// </summary>
    public enum Stat
    {
        Vigor,
        Mind,
        Endurance,
        Strength,
        Dexterity,
        Intelligence,
        Faith,
        Arcane,
    }
}
