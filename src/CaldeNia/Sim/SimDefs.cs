namespace CaldeNia.Sim
{
    /// <summary>A weapon's data for the simulation.</summary>
    public class WeaponInfo
    {
        public string Name;
        public byte Category;
        public float Attack;
        public float Weight;
        public byte[] Stance;
    }

    /// <summary>A weapon swap: its start and end animations and their timing.</summary>
    public class SwapDef
    {
        public string Start;
        public string End;
        public float StartLen;
        public float EndLen;
        public float Apply;
        public float FreeFrom;

        /// <summary>
        /// The two animation lengths only. Apply and FreeFrom are not added.
        /// </summary>
        public float Total => StartLen + EndLen;
    }

    /// <summary>One hit window of an attack.</summary>
    public class Hit
    {
        public float From;
        public float To;
        public float Mv;
        public float GuardDamage;
        public float Stamina;
        public float Stop;
        public float Radius;
        public float[][] Blade;
        public ThrowKind Throw;
    }

    /// <summary>An attack made in the air.</summary>
    public class AirAttackDef
    {
        public float From;
        public float To;
        public float Stamina;
        public string Source;
        public float Radius;
        public float[][] Blade;
        public float[][] Speed;
        public ThrowKind Throw;

        /// <summary>
        /// Uses this attack's Speed table through ActionDef.SpeedAt.
        /// </summary>
        public float SpeedAt(float frame) => ActionDef.SpeedAt(Speed, frame);
    }
}
