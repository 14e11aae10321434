namespace CaldeNia.Sim
{
    /// <summary>The action under way: which one, how far in, and what it has done so far.
    /// Frames count at 30 a second, half a frame per 60 Hz step.</summary>
    public struct Act
    {
        public ActionId Id;
        public float F;
        /// <summary>
        /// The heavy charge: seconds the button has been held, the seconds that make a full
        /// charge, and the seconds spent holding past the charge window's end.
        /// </summary>
        public float Held, ChargeFull, Hold;
        /// <summary>
        /// Set once the hold past the window is over, so the frame moves on again.
        /// </summary>
        public bool HoldDone;
        /// <summary>
        /// A landing attack whose opener strikes anew: the controller starts the swing again
        /// instead of carrying on the air attack's.
        /// </summary>
        public bool NewStrike;
        /// <summary>
        /// Bit i set: hit i has landed, or its stamina has been paid.
        /// </summary>
        public uint Landed, Paid;
    }

    /// <summary>An attack made in the air, which runs beside the jump or fall and comes down
    /// as its landing attack.</summary>
    public struct AirAttack
    {
        public bool Heavy, Paired;
        public Moveset Moveset;
        public AirAttackDef Def;
        public float F;
        public bool HitDone;
        /// <summary>
        /// Taken up again from a landing attack that ran off a ledge, not started in the air.
        /// </summary>
        public bool Resumed;
    }

    /// <summary>A change of grip or weapon under way. The new grip and weapons take hold at
    /// the change's Apply frame.</summary>
    public struct Swap
    {
        public SwapKind Kind;
        public float F;
        public Grip Grip;
        public int Weapon, Left;
        public bool Applied;
    }
}
