/*
 * Maps item prefab names to lists of status auras. A Harmony postfix on VisEquipment.AttachItem
 * adds a WeaponAura to each attached item whose prefab name is in that map. WeaponAura records the
 * weapon's existing particle systems and lights and hides them whenever mesh FX can render every
 * listed status. It also creates or releases its own mesh effects as that state and its paused
 * flag change; Refresh runs from Set, the Paused setter and the style setting's change event. A
 * static set of enabled WeaponAura instances lets MirrorPreview copy showing auras onto an inspect
 * clone by matching transform paths, and PreviewSignature hashes the same inputs so callers can
 * tell when that copy is stale.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    public static class WeaponAuras
    {
        /// <summary>
        /// Asset name carried in Fx.A by the Banish entries; MeshFx.Has and MeshFx.Item receive it
        /// together with the status.
        /// </summary>
        public const string SpiritAsset = "Spirit";

        /// <summary>
        /// One mesh effect to add: S is the status, T an optional tint and A an optional asset
        /// name, all passed as they are to MeshFx.Item, with S and A also checked by MeshFx.Has.
        /// </summary>
        public struct Fx
        {
            public StatusType S;
            public MeshFx.Tint? T;
            public string A;
            public Fx(StatusType s, MeshFx.Tint? t = null, string a = null) { S = s; T = t; A = a; }
        }

        /// <summary>
        /// Keyed by the item prefab's name, as looked up in Attached. Many keys share one array
        /// instance, and each WeaponAura keeps the reference, so editing an array in place changes
        /// every weapon that uses it.
        /// </summary>
        public static readonly Dictionary<string, Fx[]> Map = new();

        /// <summary>
        /// Indexer assignment overwrites, so a prefab listed in two calls keeps the later entry.
        /// </summary>
        private static void Set(Fx[] f, params string[] prefabs)
        {
            foreach (string p in prefabs) Map[p] = f;
        }

        /// <summary>
        /// Each call builds a new array, so entries made by separate calls never share an instance.
        /// </summary>
        private static Fx[] One(StatusType s, MeshFx.Tint? t = null) => new[] { new Fx(s, t) };

        /// <summary>
        /// Runs once, before WeaponAuras is first used, so Map is filled by the time the patch can
        /// fire.
        /// </summary>
        static WeaponAuras()
        {
            var spirit = new[] { new Fx(StatusType.Banish, new MeshFx.Tint(0.115f, 0.9f, 0.18f), SpiritAsset) };

            Set(One(StatusType.Bleed), "AxeBerzerkrBlood", "SwordNiedhoggBlood", "THSwordSlayerBlood", "MaceEldnerBlood",
                "SpearSplitner_Blood", "CrossbowRipperBlood", "BowAshlandsBlood");
            Set(One(StatusType.Shock, new MeshFx.Tint(0.605f, 1f, 0.05f)), "AxeBerzerkrLightning", "SwordNiedhoggLightning",
                "THSwordSlayerLightning", "MaceEldnerLightning", "SpearSplitner_Lightning", "CrossbowRipperLightning",
                "BowAshlandsStorm");
            Set(One(StatusType.Poison, new MeshFx.Tint(0.38f, 0.8f, 0.1f)), "AxeBerzerkrNature", "SwordNiedhoggNature",
                "THSwordSlayerNature", "MaceEldnerNature", "SpearSplitner_Nature", "CrossbowRipperNature",
                "BowAshlandsRoot");

            // Each family gets two keys: "Axe" yields "AxeGold_BloodLightning" and
            // "AxeGold_FrostFire", giving 24 keys over 12 families that share these two arrays.
            var golds = One(StatusType.Shock, new MeshFx.Tint(0.025f, 1f, 0.1f));
            var goldf = One(StatusType.Burn, new MeshFx.Tint(0.54f, 0.9f, 0.2f));
            string[] families = { "Atgeir", "Axe", "Battleaxe", "Bow", "Crossbow", "Fist", "Knife", "Mace", "Sledge", "Spear", "Sword", "THSword" };
            foreach (string g in families)
            {
                Map[g + "Gold_BloodLightning"] = golds;
                Map[g + "Gold_FrostFire"] = goldf;
            }

            Set(One(StatusType.Shock), "AtgeirHimminAfl");
            Set(One(StatusType.Poison, new MeshFx.Tint(0.13f, 0.9f, 0.3f)), "AxeJotunBane");
            Set(One(StatusType.Poison, new MeshFx.Tint(0.42f, 0.85f, 0.1f)), "BowDraugrFang");
            // BowSpineSnap and BattleaxeCrystal share the one spirit array built above.
            Set(spirit, "BowSpineSnap");
            Set(spirit, "BattleaxeCrystal");
            Set(One(StatusType.Frost), "SwordMistwalker", "MaceSilver");
            Set(One(StatusType.Burn), "SwordDyrnwyn");
            Set(One(StatusType.Burn, new MeshFx.Tint(0.13f, 0.8f, 0.15f)), "SwordIronFire");
        }

        /// <summary>
        /// Patches VisEquipment.AttachItem so attached weapons get their auras, and refreshes every aura
        /// when the mesh FX style changes. Valheim's own auras stay if the patch can't be applied.
        /// </summary>
        public static void Init(Harmony h)
        {
            // AccessTools.Method returns null when no such method exists. Both that case and a
            // failed patch return before the style handler is attached, so no aura is ever added
            // or refreshed.
            MethodInfo attach = AccessTools.Method(typeof(VisEquipment), "AttachItem");
            if (attach == null) { Plugin.Log.LogWarning("Weapon auras: VisEquipment.AttachItem not found (Valheim's own auras stay)."); return; }
            try
            { h.Patch(attach, postfix: new HarmonyMethod(typeof(WeaponAuras), nameof(Attached))); }
            catch (System.Exception e)
            { Plugin.Log.LogWarning($"Weapon auras: patch failed (Valheim's own auras stay): {e.Message}"); return; }
            // Without a Style setting, existing auras are not refreshed when the style changes.
            // FindObjectsByType with only a sort mode skips inactive objects, so only active auras
            // are refreshed.
            if (MeshFx.Style != null)
                MeshFx.Style.SettingChanged += (_, _) =>
                {
                    foreach (WeaponAura a in Object.FindObjectsByType<WeaponAura>(FindObjectsSortMode.None)) a.Refresh();
                };
        }

        /// <summary>
        /// Harmony fills __args with the original call's arguments and __result with its return
        /// value. Work proceeds only when the first argument is an int item hash. WeaponParts.Mark
        /// runs for every resolved item, mapped or not, and any exception goes to RhSafe.Swallowed
        /// instead of leaving the postfix.
        /// </summary>
        private static void Attached(object[] __args, GameObject __result)
        {
            if (__result == null || __args == null || __args.Length == 0 || __args[0] is not int hash) return;
            try
            {
                GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
                if (item == null) return;
                WeaponParts.Mark(__result, item);
                if (!Map.TryGetValue(item.name, out Fx[] f)) return;
                // AddComponent runs OnEnable first, adding the aura to All if active; Set then
                // captures the weapon's effects and calls Refresh.
                __result.AddComponent<WeaponAura>().Set(f);
            }
            catch (System.Exception e) { RhSafe.Swallowed(e); }
        }

        // Mirrors the mesh aura effects showing on the source visual onto its inspect clone.
        public static void MirrorPreview(GameObject sourceVisual, GameObject cloneVisual)
        {
            // Objects named RS_mfx_ are gathered first and destroyed afterwards. Destroying a
            // parent also removes its children, which then compare equal to null in Unity, hence
            // the null check.
            if (sourceVisual == null || cloneVisual == null) return;
            var staged = new List<GameObject>();
            foreach (Transform t in cloneVisual.GetComponentsInChildren<Transform>(true))
                if (t != null && t.name.StartsWith("RS_mfx_")) staged.Add(t.gameObject);
            foreach (GameObject g in staged) if (g != null) Object.DestroyImmediate(g);
            // hide any remaining clone renderers that use mesh FX materials
            foreach (Renderer r in cloneVisual.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled) continue;
                // A renderer is hidden when MeshFxItem.Grabs matches its shared materials or, for
                // particle renderers, its trail material.
                if (!MeshFxItem.Grabs(r.sharedMaterials) &&
                    !(r is ParticleSystemRenderer pr && MeshFxItem.Grabs(pr.trailMaterial))) continue;
                r.enabled = false;
            }
            // With mesh FX off, the clone keeps only what the cleanup above left.
            if (!MeshFx.On) return;
            try
            {
                Transform ss = sourceVisual.transform, ds = cloneVisual.transform;
                // Null when the source has no Player ancestor or that player has no GreaseGlow.
                GreaseGlow gp = sourceVisual.GetComponentInParent<Player>()?.GetComponent<GreaseGlow>();
                foreach (WeaponAura a in WeaponAura.All)
                {
                    // Only auras that currently have mesh effects and sit under the source root
                    // are mirrored.
                    if (a == null || !a.Showing || !a.transform.IsChildOf(ss)) continue;
                    Transform d = Same(a.transform, ss, ds);
                    if (d == null) continue;
                    // silence the clone's copies of the weapon's own aura
                    foreach (ParticleSystem s in d.GetComponentsInChildren<ParticleSystem>(true))
                        if (WeaponAura.Theirs(s.transform, d))
                        {
                            s.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                            var r = s.GetComponent<ParticleSystemRenderer>();
                            if (r != null) r.enabled = false;
                        }
                    foreach (Light l in d.GetComponentsInChildren<Light>(true))
                        if (WeaponAura.Theirs(l.transform, d)) l.enabled = false;
                    // One mesh effect per Fx is built on the clone's counterpart, and Previewed
                    // hands the clone root to its MeshFxItems.
                    foreach (Fx f in a.Effects) Previewed(MeshFx.Item(d.gameObject, f.S, f.T, f.A), ds);
                }
                // the glow's mesh effect sits on its own object, not on a weapon
                if (gp != null && gp.MeshOn != null && gp.MeshOn.transform.IsChildOf(ss))
                {
                    Transform d = Same(gp.MeshOn.transform, ss, ds);
                    if (d != null) Previewed(MeshFx.Item(d.gameObject, gp.MeshStatus), ds);
                }
            }
            catch (System.Exception e) { RhSafe.Swallowed(e); }
        }

        /// <summary>
        /// A hash of what MirrorPreview rebuilds from: whether mesh FX are on, which weapon auras are showing
        /// under the source visual, and the glow's mesh object and status.
        /// </summary>
        public static int PreviewSignature(GameObject sourceVisual)
        {
            if (sourceVisual == null) return 0;
            // Starts at 1 or 2 so on and off differ. With FX on and one showing aura of instance
            // id 10, the result is 1*31+10 = 41. Arithmetic wraps on overflow, and the result
            // depends on the order in which All is enumerated.
            int h = MeshFx.On ? 1 : 2;
            Transform ss = sourceVisual.transform;
            foreach (WeaponAura a in WeaponAura.All)
                if (a != null && a.Showing && a.transform.IsChildOf(ss)) h = h * 31 + a.GetInstanceID();
            GreaseGlow gp = sourceVisual.GetComponentInParent<Player>()?.GetComponent<GreaseGlow>();
            if (gp != null && gp.MeshOn != null) h = h * 31 + gp.MeshOn.GetInstanceID() * 7 + (int)gp.MeshStatus;
            return h;
        }

        /// <summary>
        /// A null fx means MeshFx.Item produced nothing. Every MeshFxItem under it, inactive ones
        /// included, gets the clone root.
        /// </summary>
        private static void Previewed(GameObject fx, Transform root)
        {
            if (fx == null) return;
            foreach (MeshFxItem m in fx.GetComponentsInChildren<MeshFxItem>(true)) m.SetPreview(root);
        }

        /// <summary>
        /// The clone counterpart of a transform on the source visual, matched by its path of
        /// sibling-indexed names.
        /// </summary>
        private static Transform Same(Transform t, Transform srcRoot, Transform dstRoot)
        {
            // The path runs from t up to srcRoot. Each step records the name plus how many earlier
            // siblings share that name: under children "A","B","A", the last one is ("A",1).
            // Because only same-named siblings are counted, extra differently named objects such
            // as RS_mfx_ effects do not shift the match. The walk down picks the index-th
            // same-named child at each level and returns null at the first step that has no match.
            if (t == srcRoot) return dstRoot;
            var path = new List<(string name, int index)>();
            for (Transform c = t; c != null && c != srcRoot; c = c.parent)
            {
                int i = 0;
                if (c.parent != null)
                    for (int s = 0; s < c.GetSiblingIndex(); s++)
                        if (c.parent.GetChild(s).name == c.name) i++;
                path.Insert(0, (c.name, i));
            }
            Transform d = dstRoot;
            foreach (var (name, index) in path)
            {
                Transform next = null;
                int seen = 0;
                for (int i = 0; i < d.childCount && next == null; i++)
                {
                    Transform ch = d.GetChild(i);
                    if (ch.name == name) { if (seen == index) next = ch; seen++; }
                }
                if (next == null) return null;
                d = next;
            }
            return d;
        }

        /// <summary>Pauses or resumes a weapon's mesh aura effects, e.g. while posing it in the inspect view.
        /// A no-op for weapons without one.</summary>
        public static void Pause(GameObject inst, bool paused)
        {
            // Only a WeaponAura on inst itself is found, not one on a child.
            WeaponAura a = inst != null ? inst.GetComponent<WeaponAura>() : null;
            if (a != null) a.Paused = paused;
        }
    }

    /// <summary>
    /// Finds the weapon's own aura particle systems/lights when it's attached and, when the mesh FX are on,
    /// hides them and adds our mesh effect for each of its statuses.
    /// </summary>
    public class WeaponAura : MonoBehaviour
    {
        /// <summary>
        /// Holds enabled instances; OnEnable and OnDisable keep it current and OnDestroy removes
        /// the entry too.
        /// </summary>
        internal static readonly HashSet<WeaponAura> All = new();

        /// <summary>
        /// Captured once in Set, so effects added to the weapon later are not managed.
        /// </summary>
        private readonly List<ParticleSystem> ps = new();
        private readonly List<Light> lights = new();
        // the mesh effects we added to this weapon
        private readonly List<GameObject> ours = new();
        /// <summary>
        /// Null until Set; otherwise the shared array from WeaponAuras.Map.
        /// </summary>
        private WeaponAuras.Fx[] fx;
        private bool paused;
        /// <summary>
        /// Keeps Refresh a no-op until Set has captured the weapon's effects.
        /// </summary>
        private bool built;

        public bool Paused
        {
            get => paused;
            // Refresh runs only on an actual change.
            set { if (paused == value) return; paused = value; Refresh(); }
        }

        /// <summary>
        /// True while this component holds any mesh effects.
        /// </summary>
        internal bool Showing => ours.Count > 0;
        internal WeaponAuras.Fx[] Effects => fx;

        private void OnEnable() => All.Add(this);

        private void OnDisable() => All.Remove(this);

        public void Set(WeaponAuras.Fx[] s)
        {
            fx = s;
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true))
                if (Theirs(p.transform, transform)) ps.Add(p);
            foreach (Light l in GetComponentsInChildren<Light>(true))
                if (Theirs(l.transform, transform)) lights.Add(l);
            built = true;
            Refresh();
        }

        // false when t or any parent up to root is one of our objects or the upgrader glow
        internal static bool Theirs(Transform t, Transform root)
        {
            // The loop stops at root.parent, so root's own name is checked as well. A name
            // starting with "RS_" or containing "UpgraderGlow" anywhere on the chain excludes t.
            for (Transform c = t; c != null && c != root.parent; c = c.parent)
                if (c.name.StartsWith("RS_") || c.name.Contains("UpgraderGlow")) return false;
            return true;
        }

        /// <summary>
        /// A single status or asset that MeshFx.Has rejects makes the whole list fail, leaving the
        /// weapon's original effects visible.
        /// </summary>
        private bool Ok => fx != null && MeshFx.On && System.Array.TrueForAll(fx, f => MeshFx.Has(f.S, f.A));

        public void Refresh()
        {
            if (!built) return;
            bool ok = Ok;
            // Valheim's own auras are hidden whenever ours can show, paused or not
            foreach (ParticleSystem p in ps)
            {
                if (p == null) continue;
                ParticleSystemRenderer r = p.GetComponent<ParticleSystemRenderer>();
                if (ok)
                {
                    // Passing true also stops child systems, and StopEmittingAndClear removes
                    // particles already alive.
                    p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    if (r != null) r.enabled = false;
                }
                else
                {
                    if (r != null) r.enabled = true;
                    // restart systems that play on awake
                    if (p.main.playOnAwake && !p.isPlaying) p.Play(true);
                }
            }
            // Lights follow ok alone, so pausing does not bring them back.
            foreach (Light l in lights) if (l != null) l.enabled = !ok;
            // Pausing removes the mesh effects but keeps the original ones hidden, since ok is
            // unchanged.
            bool want = ok && !paused;
            // Effects are created only when none exist. If MeshFx.Item returns null for every
            // entry, the list stays empty and the next Refresh tries again.
            if (want && ours.Count == 0)
            {
                foreach (WeaponAuras.Fx f in fx)
                {
                    GameObject inst = MeshFx.Item(gameObject, f.S, f.T, f.A);
                    if (inst != null) ours.Add(inst);
                }
                return;
            }
            if (!want && ours.Count > 0)
            {
                // Effects are released to MeshFx and the list is cleared, so the next Refresh that
                // wants them builds new ones.
                foreach (GameObject inst in ours) MeshFx.Release(inst);
                ours.Clear();
            }
        }

        private void OnDestroy()
        {
            // Here the effects are destroyed outright rather than released through MeshFx.
            All.Remove(this);
            foreach (GameObject inst in ours)
                if (inst != null) Destroy(inst);
        }
    }
}
