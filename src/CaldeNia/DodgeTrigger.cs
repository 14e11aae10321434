namespace CaldeNia
{
    /// <summary>When the dodge button's roll comes out (Settings.Dodge). Release is the
    /// default, because a held button sprints instead.</summary>
    public enum DodgeTrigger
    {
        /// <summary>When the button is let go after a tap, as in Elden Ring.</summary>
        Release,
        /// <summary>As soon as the button goes down.</summary>
        Press,
    }
}
