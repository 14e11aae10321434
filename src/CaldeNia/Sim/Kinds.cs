namespace CaldeNia.Sim
{
    // The kinds below are written into eldenheim_data.bin as bytes (ErExport writes them, ErData
    // reads them back into ActionId), so a member's position is its number in the file: reordering
    // or inserting one changes the meaning of data already built. Members the file never holds come
    // after those it does.

    /// <summary>What kind of action an ActionId names; its first byte.</summary>
    public enum ActionTag : byte
    {
        /// <summary>
        /// Roll, CrouchRoll and Backstep are 0 to 2: Steps reads the three dodges as a range.
        /// </summary>
        Roll, CrouchRoll, Backstep, SprintStop, Jump, LandLight, LandRun, LandSprint,
        LandStrafeWalk, LandStrafe, LandHeavy, LandFall, Attack, GuardHit, GuardBreak, Hurt,
        GuardBlow, UseItem, UseGrease, Skill,
        /// <summary>
        /// Not in the data. Controller.IsJumpAct counts the tags from Jumps up to but not including
        /// Climb as jumps besides Jump itself, so the two stay in this order.
        /// </summary>
        Jumps, Climb,
    }

    /// <summary>Which attack of a moveset; the C byte of an attack's ActionId.</summary>
    public enum AttackKind
    {
        Light1, Light2, Light3, Light4, Light5, Light6, RunLight, RunHeavy,
        RollAttack, CrouchAttack, BackstepAttack, Heavy1Charge, Heavy1, Heavy2Charge, Heavy2,
        GuardCounter, JumpLightLand, JumpLightLandShort, JumpHeavyLand, JumpHeavyLandShort,
        /// <summary>
        /// The left hand's own attacks, then the paired ones: Combat.HandFor reads each run as a
        /// range, and the sim steps through a chain with k + 1.
        /// </summary>
        LeftLight1, LeftLight2, LeftLight3, LeftLight4, LeftLight5, LeftLight6,
        PairedLight1, PairedLight2, PairedLight3, PairedLight4, PairedLight5, PairedLight6,
        PairedRun, PairedRoll, PairedBackstep,
        PairedJumpLand, PairedJumpLandShort,
        Feint1, Feint2,
        /// <summary>
        /// Not in the data: the range the controller hands PovCompat.Swing, in this order.
        /// </summary>
        Plunging1, Plunging21,
        /// <summary>
        /// Every Ash of War part: a skill's ActionId holds its part, not a kind.
        /// </summary>
        Skill,
    }

    /// <summary>How hard a blow staggers; the A byte of a Hurt action.</summary>
    public enum HurtLevel
    {
        /// <summary>
        /// Knockdown is 3: Controller.KnockedDown compares the Hurt action's byte with it.
        /// </summary>
        Small, Middle, Large, Knockdown,
        /// <summary>
        /// Only the training dummy swings it; the data has no reaction for it.
        /// </summary>
        LargeThrow,
    }

    /// <summary>The side a move goes toward, or a blow comes from, relative to the facing.</summary>
    public enum Dir { Front, Back, Left, Right }

    /// <summary>The jump taken, from the stick's direction and tilt.</summary>
    public enum JumpKind { Stand, Walk, WalkBack, WalkLeft, WalkRight, Run, RunBack, RunLeft, RunRight, Sprint }

    /// <summary>The equip load class, which picks the roll: Heavy (2) rolls slow and exits slow.</summary>
    public enum Load { Light, Medium, Heavy }

    /// <summary>A change of grip or weapon; indexes ErData.Swaps, so exactly six.</summary>
    public enum SwapKind { ToTwoHandRight, ToTwoHandLeft, ToOneHandFromRight, ToOneHandFromLeft, NextWeapon, NextLeft }

    /// <summary>Which hand a hit window throws its weapon from; None (0) throws nothing.</summary>
    public enum ThrowKind : byte { None, Right, Left }

    /// <summary>What the sim is doing: moving on the ground, running an action, in the air, or dead.</summary>
    public enum StateKind { Ground, Act, Air, Dead }

    /// <summary>How the weapons are held. OneHand is 0.</summary>
    public enum Grip { OneHand, TwoHandRight, TwoHandLeft }

    /// <summary>A buffered button press waiting for its cancel frame.</summary>
    public enum Req { Dodge, Jump, Light, Heavy, Left }

    /// <summary>What the left-hand button does with the current weapons.</summary>
    public enum LeftButton { Guard, Attack }

    /// <summary>What an incoming hit did to the player.</summary>
    public enum HitResult { Ignored, Dodged, Jumped, Blocked, GuardBroken, Killed, Hit }

    /// <summary>The training dummy's state.</summary>
    public enum DState { Idle, Windup, Strike, Recover, Stagger, Dead }
}
