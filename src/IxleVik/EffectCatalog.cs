using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using UnityEngine;

namespace IxleVik;

/// <summary>
/// Instantiate-ready effect prefabs by name.
/// Many effect prefabs are not registered in ZNetScene by name: they are only
/// referenced from effect lists on prefabs, items, attacks and status effects,
/// so those are scanned once and collected here.
/// </summary>
public static class EffectCatalog
{
    private static Dictionary<string, GameObject>? hidden;
    private const BindingFlags AnyField = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public static GameObject? Get(string name)
    {
        if (ZNetScene.instance == null || string.IsNullOrEmpty(name)) return null;
        // Names ZNetScene knows win over the catalog.
        var net = ZNetScene.instance.GetPrefab(name);   // anything already known
        if (net != null) return net;
        // The catalog is built once, on the first miss, and later calls only look up.
        if (hidden == null) Build();
        return hidden!.TryGetValue(name, out GameObject? found) ? found : null;
    }

    /// <summary>Play a named effect on a player, parented so it follows; a
    /// missing name only logs a warning.</summary>
    public static void Play(string name, Player p, bool attach = true)
    {
        GameObject? src = Get(name);
        if (src == null) { Plugin.Log.LogWarning("Effect " + name + " not found."); return; }
        // Local only: the clone's network view is not initialised.
        ZNetView.m_forceDisableInit = true;
        GameObject go;
        try { go = Object.Instantiate(src, p.transform.position, p.transform.rotation, attach ? p.transform : null); }
        finally { ZNetView.m_forceDisableInit = false; }
        // The clone is destroyed after 15 seconds, whatever the effect's own length.
        Object.Destroy(go, 15f);
    }

    private static void Build()
    {
        hidden = new Dictionary<string, GameObject>();
        var seen = new HashSet<object>();
        foreach (GameObject root in ZNetScene.instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs))
        {
            if (root == null) continue;
            // Every component on the prefab, including the ones on its children.
            foreach (Component comp in root.GetComponentsInChildren<Component>(true))
                if (comp != null && comp is not Transform) Scan(comp, 0, seen);
        }
        // Status effects are not in ZNetScene: scan ObjectDB's list too.
        if (ObjectDB.instance != null)
            foreach (StatusEffect se in ObjectDB.instance.m_StatusEffects)
                if (se != null) Scan(se, 0, seen);
        Plugin.Log.LogInfo($"Effect catalog: {hidden.Count} effects found in effect lists.");
    }

    private static void Scan(object obj, int depth, HashSet<object> seen)
    {
        // Depth 0 is the top object, and nested item data and attacks are followed three levels
        // down. The seen set stops shared objects being scanned twice.
        if (obj == null || depth > 3 || !seen.Add(obj)) return;
        foreach (FieldInfo f in obj.GetType().GetFields(AnyField))
        {
            object? val;
            // A field that throws on read is skipped.
            try { val = f.GetValue(obj); } catch { continue; }
            if (val == null) continue;
            // Every EffectList field is read, not only the named ones.
            System.Type t = f.FieldType;
            if (t == typeof(EffectList))
            {
                EffectList.EffectData[]? parts = ((EffectList)val).m_effectPrefabs;
                if (parts != null)
                    foreach (EffectList.EffectData ed in parts)
                        if (ed?.m_prefab != null && !hidden!.ContainsKey(ed.m_prefab.name))
                            hidden![ed.m_prefab.name] = ed.m_prefab;
            }
            // Item data and attacks hold effect lists of their own.
            else if (t == typeof(ItemDrop.ItemData) || t == typeof(ItemDrop.ItemData.SharedData) || t == typeof(Attack))
                Scan(val, depth + 1, seen);
        }
    }
}
