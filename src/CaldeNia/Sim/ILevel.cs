namespace CaldeNia.Sim
{
    /// <summary>The ground the sim walks on: BlockLevel in the sim's own tests and tools,
    /// PhysicsLevel over the game's colliders.</summary>
    public interface ILevel
    {
        /// <summary>The ground's height under the point.</summary>
        float Height(float x, float z);

        /// <summary>Moves pos by delta across the ground, stopping or sliding where it is blocked.</summary>
        void Slide(ref Vec3 pos, Vec3 delta);
    }
}
