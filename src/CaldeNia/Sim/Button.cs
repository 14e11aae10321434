namespace CaldeNia.Sim
{
    /// <summary>One button in one step: went down this step, is down, came up this step.
    /// A tap inside one step sets both Pressed and Released.</summary>
    public struct Button
    {
        public bool Pressed, Held, Released;
    }
}
