namespace IxleVik
{
    /// <summary>
    /// Equip load class, from the carried weight against the equip load limit (CombatCore.Class).
    /// It picks the roll: light is fast, heavy is slow, overloaded can't roll.
    /// </summary>
    public enum LoadClass
    {
        Light,
        Medium,
        Heavy,
        Overloaded,
    }
}
