namespace IxleVik
{
    /// <summary>
    /// The ten afflictions. Buildup meters and resistances are arrays indexed by (int)StatusType,
    /// so the order must match StatusBuildup.Names; ToString names the icon files and effect assets.
    /// </summary>
    public enum StatusType
    {
        Bleed,
        Frost,
        Poison,
        Rot,
        Burn,
        Shock,
        Banish,
        Madness,
        Sleep,
        DeathBlight,
    }
}
