// Stand-in for the game's soft-referenced asset layer (namespace SoftReferenceableAssets).

namespace SoftReferenceableAssets
{
    public struct SoftReference<T> { }
}
