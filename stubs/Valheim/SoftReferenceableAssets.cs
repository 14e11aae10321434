// Stand-in for the game's soft-referenced asset layer (namespace SoftReferenceableAssets): a reference to an
// asset by name that is loaded on demand. Here every asset is a prefab already in memory, found by name in
// ZNetScene (or ObjectDB), so Load looks it up and Release lets it go.
using UnityEngine;

namespace SoftReferenceableAssets
{
    /// <summary>Something that counts who holds it.</summary>
    public interface IReferenceCounted
    {
        void HoldReference();
        void Release();
    }

    public struct SoftReference<T> : IReferenceCounted where T : Object
    {
        public string Name;
        private T m_asset;
        private int m_references;

        public SoftReference(T asset) { Name = asset != null ? asset.name : ""; m_asset = asset; m_references = 0; }

        public T Asset => m_asset;

        public void Load()
        {
            m_references++;
            if (m_asset != null || string.IsNullOrEmpty(Name)) return;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Name) : null;
            if (go == null && ObjectDB.instance != null) go = ObjectDB.instance.GetItemPrefab(Name);
            m_asset = go as T ?? (go != null ? go.GetComponent(typeof(T)) as T : null);
        }

        public void HoldReference() => m_references++;

        public void Release()
        {
            if (m_references > 0) m_references--;
        }

        public override string ToString() => Name;
    }
}
