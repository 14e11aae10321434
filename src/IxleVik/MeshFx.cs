/*
 * Turns status afflictions into mesh effects from an asset bundle. Bundle loads the bundle once,
 * on first use. Prefab builds and caches one disabled template for each mix of status, body or
 * weapon, tint and own name. Body and Item then pass those templates to MeshFxRun and MeshFxItem,
 * which put them on a character or a weapon. Templates are clones kept under a single inactive
 * holder that is never unloaded, and Tame reworks the clone rather than the bundle asset. On gates
 * all of it on the config choice and a loaded bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace IxleVik
{
    // Afflictions as mesh effects: a body covered in the effect, a weapon sheathed in it. The art comes from an
    // asset bundle beside the plugin; this loads it, strips the lights and decals off body effects, and recolours
    // materials, particles and lights where a tint applies.
    public static class MeshFx
    {
        public enum Look { Mesh, Classic }
        /// <summary>
        /// Stays null until Bind runs, and On reads a null Style as "not Mesh".
        /// </summary>
        public static ConfigEntry<Look> Style;

        /// <summary>
        /// Used by Tame to keep this share of an HDR colour's level above 1. For a peak of 3, the
        /// factor is (1 + 2 × 0.5) / 3, so the new peak is 2.
        /// </summary>
        public const float Hdr = 0.5f;
        public const float Density = 15f;
        public const float SizeMul = 0.4f;

        /// <summary>
        /// Cache keyed by the full template key, tint included. A lookup that found no asset stores
        /// null too, so a missing asset is not looked for again.
        /// </summary>
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private static AssetBundle bundle;
        /// <summary>
        /// Set on the first call so the bundle is opened at most once. A failed or absent load
        /// stays null for the rest of the session.
        /// </summary>
        private static bool tried;
        /// <summary>
        /// Created lazily by Prefab. Tame also needs it, as the parent of cloned trail prefabs.
        /// </summary>
        private static GameObject templates;
        public static readonly Dictionary<StatusType, float> SizeOf = new Dictionary<StatusType, float>
        { [StatusType.Burn] = 2.2f, [StatusType.Madness] = 1.5f, [StatusType.Rot] = 1.6f };

        public static void Bind(ConfigFile c)
        {
            Style = c.Bind("Status effects", "Affliction effects", Look.Mesh,
                "Mesh: afflictions cover the afflicted body (and a greased weapon) with their own effect. Classic: the earlier effects around the target and the grease coat's particles.");
        }

        internal static AssetBundle LoadedBundle => Bundle();

        /// <summary>
        /// Reading On can trigger the bundle load.
        /// </summary>
        public static bool On => Style != null && Style.Value == Look.Mesh && Bundle() != null;

        private static AssetBundle Bundle()
        {
            if (tried) return bundle;
            tried = true;
            // The bundle sits beside the dll; without it the old effects stay in force everywhere.
            string p = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "ixlevik_meshfx");
            if (!File.Exists(p)) { Plugin.Log.LogInfo("No ixlevik_meshfx bundle: affliction effects stay classic."); return null; }
            bundle = AssetBundle.LoadFromFile(p);
            if (bundle == null) Plugin.Log.LogWarning("Could not load the ixlevik_meshfx bundle.");
            return bundle;
        }

        internal static GameObject Prefab(StatusType s, bool body) => Prefab(s, body, null);
        internal static GameObject Prefab(StatusType s, bool body, Tint? tint) => Prefab(s, body, tint, null);

        // A tinted copy is its own cached clone. An "own" prefab is a bundle asset named RS_mfx_<own>_item.
        internal static GameObject Prefab(StatusType s, bool body, Tint? tint, string own)
        {
            // Forcing own to null makes body effects fall back to the status name in both the
            // cache key and the asset name.
            if (body) own = null;   // own prefabs are weapon-only
            // Example: a weapon Shock effect with Tint(0.5, 0.6, 0.4) gets the key
            // RS_mfx_Shock_item_0.500_0.60_0.40. The key keeps the status name even where the
            // asset name below differs.
            string key = "RS_mfx_" + (own ?? s.ToString()) + (body ? "_body" : "_item") + (tint.HasValue ? "_" + tint.Value.Key : "");
            if (prefabs.TryGetValue(key, out GameObject canon)) return canon;
            // Asset choice: an own name wins. Otherwise weapon Banish loads RS_mfx_Light_item,
            // weapon Shock loads RS_mfx_Spark_item, and everything else uses the status name.
            string k = own ?? (!body && s == StatusType.Banish ? "Light" : !body && s == StatusType.Shock ? "Spark" : s.ToString());
            GameObject src = Bundle()?.LoadAsset<GameObject>("RS_mfx_" + k + (body ? "_body" : "_item"));
            if (src != null)
            {
                // Every template clone lives under one inactive holder.
                if (templates == null)
                {
                    templates = new GameObject("RS_MeshFxTemplates");
                    templates.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(templates);
                }
                // Parenting to the inactive holder keeps the clone from running. The false
                // argument keeps its local transform.
                canon = UnityEngine.Object.Instantiate(src, templates.transform, false);
                canon.name = key;
                canon.SetActive(false);
                // Banish and Shock weapon effects are recoloured gold and blue; a tint overrides both.
                Func<Color, Color> goldTint = (!body && own == null) ? (s == StatusType.Banish ? (Func<Color, Color>)HolyGold : s == StatusType.Shock ? (Func<Color, Color>)IcyBlue : null) : null;
                // The struct is copied into t so the lambda captures a fixed value.
                if (tint.HasValue) { Tint t = tint.Value; goldTint = c => ToHue(c, t.H, t.S, t.L); }
                Tame(canon, body, goldTint);
                if (!body)
                {
                    if (own == null && (s == StatusType.Bleed || s == StatusType.Poison)) MeshFxCloud.Add(canon);
                    // The materials of the particles and their trails go to the settings template.
                    List<Material> mats = new List<Material>();
                    foreach (ParticleSystemRenderer pr in canon.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        mats.AddRange(pr.sharedMaterials);
                        if (pr.trailMaterial != null) mats.Add(pr.trailMaterial);
                    }
                    foreach (ME_ParticleTrails pt in canon.GetComponentsInChildren<ME_ParticleTrails>(true))
                        if (pt.TrailPrefab != null) foreach (LineRenderer lr in pt.TrailPrefab.GetComponentsInChildren<LineRenderer>(true)) mats.AddRange(lr.sharedMaterials);
                    MeshFxSettings.Template(s, tint, canon, mats, own);
                }
            }
            // Stores null when the asset was missing, so the next call returns null from the cache
            // straight away.
            prefabs[key] = canon;
            return canon;
        }

        /// <summary>
        /// Divides an HDR colour down to a peak of at most 1 and keeps its saturation and value but
        /// replaces the hue. Saturation gets a floor of 0.4 before it is scaled by sat, and value
        /// is lifted toward 1 by lift. The result is scaled back by the peak, and alpha is kept.
        /// Example: (2,1,0) with IcyBlue's arguments becomes HSV(0.575, 0.6, 1) × 2.
        /// </summary>
        private static Color ToHue(Color c, float hue, float sat, float lift)
        {
            float peak = Mathf.Max(1f, c.maxColorComponent);
            Color n = c / peak;
            Color.RGBToHSV(n, out float _, out float s, out float v);
            Color g = Color.HSVToRGB(hue,
                Mathf.Clamp01(Mathf.Max(s, 0.4f) * sat),
                Mathf.Min(1f, v + (1f - v) * lift)) * peak;
            g.a = c.a;
            return g;
        }

        private static Color HolyGold(Color c) => ToHue(c, 0.115f, 0.85f, 0.10f);
        private static Color IcyBlue(Color c) => ToHue(c, 0.575f, 0.60f, 0.4f);

        public struct Tint
        {
            public float H, S, L;
            public Tint(float h, float s, float l) { H = h; S = s; L = l; }
            /// <summary>
            /// Tints that round to the same three and two decimals share one cached template.
            /// </summary>
            public string Key => $"{H:0.000}_{S:0.00}_{L:0.00}";
        }

        /// <summary>
        /// Works in place on a template clone. When tint is null, particle and light colours are
        /// left alone, and only the materials' HDR levels are reduced.
        /// </summary>
        private static void Tame(GameObject p, bool body, Func<Color, Color> tint)
        {
            Dictionary<Material, Material> done = new Dictionary<Material, Material>();
            // Memoised per source material, so renderers that shared a material still share a
            // single copy inside the template.
            Material Copy(Material be)
            {
                if (be == null) return null;
                if (done.TryGetValue(be, out Material c)) return c;
                c = new Material(be) { name = be.name };
                Shader sh = c.shader;
                for (int i = 0; i < sh.GetPropertyCount(); i++)
                    if (sh.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Color)
                    {
                        string nm = sh.GetPropertyName(i);
                        Color v = c.GetColor(nm);
                        float peak = v.maxColorComponent;
                        if (peak > 1f)   // HDR colours keep half of their level above 1
                        {
                            float f = (1f + (peak - 1f) * Hdr) / peak;
                            v = new Color(v.r * f, v.g * f, v.b * f, v.a);
                            c.SetColor(nm, v);
                        }
                        // Tints the HDR-reduced value. Colours with a peak of 0.01 or less are
                        // left as they are.
                        if (tint != null && v.maxColorComponent > 0.01f) c.SetColor(nm, tint(v));
                    }
                done[be] = c;
                return c;
            }
            if (body)
            {
                // DestroyImmediate removes the components at once, whereas Destroy would leave
                // them in place until the end of the frame.
                foreach (ME_LightCurves lc in p.GetComponentsInChildren<ME_LightCurves>(true)) UnityEngine.Object.DestroyImmediate(lc);
                foreach (ME_CustomLight cl in p.GetComponentsInChildren<ME_CustomLight>(true)) UnityEngine.Object.DestroyImmediate(cl);
                foreach (ME_ParticleCollisionDecal d in p.GetComponentsInChildren<ME_ParticleCollisionDecal>(true)) UnityEngine.Object.DestroyImmediate(d);
            }
            foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
            {
                Material[] a = r.sharedMaterials;
                // Body particle renderers whose materials MeshFxItem.Grabs accepts get no material
                // copies. Instead they are hidden, and their emission is switched off.
                if (body && r is ParticleSystemRenderer && MeshFxItem.Grabs(a))
                {
                    r.enabled = false;
                    ParticleSystem ps = r.GetComponent<ParticleSystem>();
                    if (ps != null) { ParticleSystem.EmissionModule em = ps.emission; em.enabled = false; }
                }
                else
                {
                    for (int i = 0; i < a.Length; i++) a[i] = Copy(a[i]);
                    r.sharedMaterials = a;
                    if (r is ParticleSystemRenderer pr && pr.trailMaterial != null) pr.trailMaterial = Copy(pr.trailMaterial);
                }
            }
            // Trail prefabs are cloned here and dressed the same way.
            foreach (ME_ParticleTrails pt in p.GetComponentsInChildren<ME_ParticleTrails>(true))
            {
                if (pt.TrailPrefab == null) continue;
                // Relies on Prefab having created templates before calling Tame. The trail clone
                // is active, but it sits under the inactive holder.
                GameObject tr = UnityEngine.Object.Instantiate(pt.TrailPrefab, templates.transform, false);
                tr.name = pt.TrailPrefab.name;
                tr.SetActive(true);
                foreach (LineRenderer lr in tr.GetComponentsInChildren<LineRenderer>(true))
                {
                    Material[] a = lr.sharedMaterials;
                    for (int i = 0; i < a.Length; i++) a[i] = Copy(a[i]);
                    lr.sharedMaterials = a;
                }
                // The component now points at the reworked clone, so trails spawned from it use
                // the copied materials.
                pt.TrailPrefab = tr;
            }
            if (tint == null) return;
            foreach (ParticleSystem ps in p.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = ps.main;
                m.startColor = Recolor(m.startColor, tint);
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                if (col.enabled) col.color = Recolor(col.color, tint);
            }
            foreach (Light l in p.GetComponentsInChildren<Light>(true)) l.color = tint(l.color);
        }

        /// <summary>
        /// Returns a new MinMaxGradient and leaves the source one unchanged. Gradients are rebuilt
        /// from recoloured colour keys with their alpha keys and mode kept.
        /// </summary>
        private static ParticleSystem.MinMaxGradient Recolor(ParticleSystem.MinMaxGradient g, Func<Color, Color> f)
        {
            Gradient G(Gradient src)
            {
                if (src == null) return null;
                GradientColorKey[] k = src.colorKeys;
                for (int i = 0; i < k.Length; i++) k[i].color = f(k[i].color);
                Gradient n = new Gradient { mode = src.mode };
                n.SetKeys(k, src.alphaKeys);
                return n;
            }
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(f(g.color));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(f(g.colorMin), f(g.colorMax));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(G(g.gradientMin), G(g.gradientMax));
                // Covers the Gradient and RandomColor modes. The mode is set again after the
                // constructor so that RandomColor survives.
                default: return new ParticleSystem.MinMaxGradient(G(g.gradient)) { mode = g.mode };
            }
        }

        /// <summary>
        /// Has builds and caches the template as a side effect.
        /// </summary>
        public static bool Has(StatusType s, bool body) => On && Prefab(s, body) != null;
        public static bool Has(StatusType s, string own) => On && Prefab(s, false, null, own) != null;

        // How long each effect stays, from the status settings.
        public static float SecondsOf(StatusType s)
        {
            switch (s)
            {
                case StatusType.Bleed: return StatusBuildup.BleedSeconds.Value;
                case StatusType.Frost: return StatusBuildup.FrostSeconds.Value;
                case StatusType.Poison: case StatusType.Rot: return StatusBuildup.PoisonCloudSeconds.Value;
                case StatusType.Burn: return StatusBuildup.BurnSeconds.Value;
                case StatusType.Shock: return StatusBuildup.ShockLockSeconds.Value;
                case StatusType.Banish: return StatusBuildup.BanishSeconds.Value;
                case StatusType.Madness: return StatusBuildup.MadnessSeconds.Value;
                case StatusType.DeathBlight: return StatusBuildup.BlightMarkSeconds.Value;
                // Statuses not listed give 0, which Body treats as nothing to show.
                default: return 0f;
            }
        }

        // The fx wears the body's largest renderers; a running effect of the same status is extended instead.
        public static GameObject Body(Character c, StatusType s, float seconds)
        {
            if (c == null || seconds <= 0f || !Has(s, true)) return null;
            // A status already running on this body is extended and returned rather than started a
            // second time.
            MeshFxRun again = MeshFxRun.Find(c.transform, s);
            if (again != null) { again.Extend(seconds); return again.gameObject; }
            // Only active, enabled skinned parts with a mesh count, largest first.
            List<SkinnedMeshRenderer> all = c.GetComponentsInChildren<SkinnedMeshRenderer>(false)
                .Where(r => r.enabled && r.sharedMesh != null).OrderByDescending(r => RealSize(r)).ToList();
            float biggest = all.Count > 0 ? RealSize(all[0]) : 0f;
            // Effects sit on the parts at least half the size of the largest, capped at six pieces.
            List<Renderer> kept = all.Where(r => RealSize(r) >= biggest * 0.5f && RealSize(r) > 0.25f).Take(6).Cast<Renderer>().ToList();
            if (kept.Count == 0)
            {
                // Bodies without skinned parts use their largest mesh renderers.
                kept = c.GetComponentsInChildren<MeshRenderer>(false)
                    .Where(r => r.enabled && r.bounds.size.magnitude > 0.25f && r.GetComponent<MeshFilter>()?.sharedMesh != null)
                    .OrderByDescending(r => r.bounds.size.sqrMagnitude).Take(4).Cast<Renderer>().ToList();
            }
            if (kept.Count == 0) return null;
            CapsuleCollider capsule = c.GetComponent<CapsuleCollider>();
            // Falls back to 1.8 when the character has no capsule.
            float height = capsule != null ? capsule.height * Mathf.Abs(c.transform.lossyScale.y) : 1.8f;
            // Example: a capsule of height 2 at scale 1.5 gives 3 / 1.8 ≈ 1.67, times 1.2 ≈ 2.0.
            // The clamp and multiplier keep the fit between 0.48 and 7.2.
            float fit = Mathf.Clamp(height / 1.8f, 0.4f, 6f) * 1.2f;
            return MeshFxRun.Start(c.transform, kept, Prefab(s, true), s, seconds, fit).gameObject;
        }

        // The part's extent in its root frame: the mesh bounds carry any modelling scale, the renderer's own scale
        // carries the import's, and what remains is what the part actually is once put on.
        internal static float RealSize(Renderer r)
        {
            Mesh m = r is SkinnedMeshRenderer smr ? smr.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            // With no mesh, this falls back to the world-space bounds.
            if (m == null) return r.bounds.size.magnitude;
            Vector3 s = r.transform.lossyScale;
            // Absolute scale values keep mirrored parts from counting as negative.
            return Vector3.Scale(m.bounds.size, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))).magnitude;
        }

        public static GameObject Item(GameObject weapon, StatusType s) => Item(weapon, s, null);
        public static GameObject Item(GameObject weapon, StatusType s, Tint? tint) => Item(weapon, s, tint, null);
        public static GameObject Item(GameObject weapon, StatusType s, Tint? tint, string own)
        {
            if (weapon == null || !Has(s, own)) return null;
            // The settings are looked up under the same status, tint and own combination that
            // built the template. MeshFxItem.Start may still return null.
            MeshFxItem mfx = MeshFxItem.Start(weapon, Prefab(s, false, tint, own), s, MeshFxSettings.Of(MeshFxSettings.KeyOf(s, tint, own)));
            return mfx != null ? mfx.gameObject : null;
        }

        public static void Release(GameObject fx)
        {
            if (fx == null) return;
            MeshFxItem w = fx.GetComponent<MeshFxItem>();
            // Weapon effects are ended through their MeshFxItem, and anything else is destroyed
            // outright.
            if (w != null) w.End(); else UnityEngine.Object.Destroy(fx);
        }
    }
}
