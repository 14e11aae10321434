namespace IxleVik
{
    /// <summary>
    /// Which graces the map names, the "Map names" setting.
    /// </summary>
    public enum GraceMapNames
    {
        /// <summary>Only graces the player renamed show a name.</summary>
        RenamedOnly,
        /// <summary>A grace's name shows while its pin is hovered on the big map.</summary>
        HoverOnly,
        /// <summary>No grace is ever named.</summary>
        Hidden,
    }
}
