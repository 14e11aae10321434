namespace IxleVik
{
    /// <summary>
    /// Which combat runs, the "Combat style" setting. Levels, stats, flasks and graces stay in
    /// every style.
    /// </summary>
    public enum CombatStyle
    {
        /// <summary>Runeheim's own combat on Valheim's animations.</summary>
        IxleVik,
        /// <summary>Elden Ring's moves and animations, plus the Runeheim combat they don't cover.</summary>
        EldenRing,
        /// <summary>Runeheim combat off, so Goo's Combat Overhaul can run.</summary>
        GoosCombatOverhaul,
    }
}
