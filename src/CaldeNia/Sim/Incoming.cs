using IxleVik.ErPort;

namespace CaldeNia.Sim
{
    /// <summary>A strike that connected with the player: damage, stamina, where it
    /// came from, whether it was low, and how hard it hits.</summary>
    public class Incoming
    {
        /// <summary>
        /// Filled by Dummy.Step from the swing's level.
        /// </summary>
        public float Damage, Stamina;
        /// <summary>
        /// The dummy's position on the step the strike connected.
        /// </summary>
        public Vec3 From;
        public bool Low;
        public HurtLevel Level;
    }
}
