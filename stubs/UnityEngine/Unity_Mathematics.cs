// Stand-in for Unity.Mathematics. Plain: holds the values set on it.

namespace Unity.Mathematics
{
    /// <summary>Nothing of the package is called; the namespace exists because a file imports it.</summary>
    internal static class math { }
}
