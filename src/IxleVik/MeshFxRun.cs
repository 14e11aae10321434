/*
 * Attaches a prefab's particle systems, lights and an optional overlay material to each of a set
 * of renderers for a timed status effect, then fades them in, keeps them running and fades them
 * out. Start builds one run object under the owner and calls Attach once per renderer; each
 * attachment keeps its state in a Bound. Update drives the fade, the timed shutdown and a
 * half-second sync of the overlay renderer, and LateUpdate applies gravity markers to live
 * particles. Extend can revive a run that has begun ending, and OnDestroy releases everything
 * Attach created.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using RuneheimCore.Data.SEMan;
using RuneheimCore.StatusEffects;
using UnityEngine;
using UnityEngine.Rendering;

namespace IxleVik
{
    /// <summary>
    /// One instance lives on a child named by NameOf, so at most one active run per status is found
    /// under an owner.
    /// </summary>
    public class MeshFxRun : MonoBehaviour
    {
        /// <summary>
        /// Seconds for a full fade in or out; the run is destroyed two Fade periods after it starts
        /// ending, so particles already emitted have time to die out.
        /// </summary>
        private const float Fade = 1.5f;
        /// <summary>
        /// Written every frame in Update as a global shader value, so every material reading it
        /// sees the current scene ambient light.
        /// </summary>
        private static readonly int AmbientId = Shader.PropertyToID("ME_AmbientColor");
        private readonly List<Bound> bounds = new List<Bound>();
        private StatusType status;
        /// <summary>
        /// Only endAt starts at -1; until, alpha and nextCheck start at zero, so effects begin
        /// fully transparent and the first Update runs the sync check.
        /// </summary>
        private float until, alpha, nextCheck, endAt = -1f;
        private bool ending;
        /// <summary>
        /// Particle buffer shared by all gravity entries, grown to the largest maxParticles seen.
        /// </summary>
        private ParticleSystem.Particle[] buf;
        private float size = 1f;

        /// <summary>
        /// Per-renderer state: the prefab instance, an optional proxy renderer used as the emission
        /// shape, the overlay material copy and its twin renderer, lights with their full
        /// intensities, and gravity entries.
        /// </summary>
        private class Bound
        {
            public Renderer R, Twin;
            public Material Layer;
            public GameObject Inst, Proxy;
            public Light[] Lights;
            public float[] Peak;
            public ParticleSystem[] Ps;
            public readonly List<(string name, Color c)> LayerAlpha = new List<(string, Color)>();
            /// <summary>
            /// Each gravity entry stores the target position from the previous frame so LateUpdate
            /// can measure how far the target moved.
            /// </summary>
            public readonly List<(ParticleSystem ps, float f, bool toward, Transform t, Vector3 prev)> Gravity
                = new List<(ParticleSystem, float, bool, Transform, Vector3)>();
        }

        private static string NameOf(StatusType s) => "RS_meshfx_" + s + "_body";

        internal static MeshFxRun Find(Transform owner, StatusType s)
        {
            Transform t = owner.Find(NameOf(s));
            MeshFxRun r = t != null ? t.GetComponent<MeshFxRun>() : null;
            // A run that is already ending counts as absent.
            return r != null && !r.ending ? r : null;
        }

        internal static MeshFxRun Start(Transform owner, List<Renderer> rends, GameObject prefab, StatusType s, float seconds, float size)
        {
            GameObject go = new GameObject(NameOf(s));
            go.transform.SetParent(owner, false);
            MeshFxRun run = go.AddComponent<MeshFxRun>();
            run.status = s;
            run.until = Time.time + seconds;
            run.size = size;
            foreach (Renderer r in rends) run.Attach(r, prefab);
            return run;
        }

        internal void Extend(float seconds)
        {
            // Never shortens the remaining time.
            until = Mathf.Max(until, Time.time + seconds);
            if (!ending) return;
            // Reviving clears the end time and restarts emission; Update then fades alpha back
            // toward 1 from its current value.
            ending = false;
            endAt = -1f;
            foreach (Bound b in bounds)
                if (b.Ps != null)
                    foreach (ParticleSystem p in b.Ps)
                        if (p != null) p.Play();
        }

        private void Attach(Renderer r, GameObject prefab)
        {
            Bound b = new Bound { R = r };
            b.Inst = Instantiate(prefab, r.transform, false);
            b.Inst.transform.localPosition = Vector3.zero;
            b.Inst.transform.localRotation = Quaternion.identity;
            Vector3 ls = r.transform.lossyScale;
            // Inverse of the renderer's world scale per axis (absolute value, floored at 0.0001),
            // so the instance keeps roughly unit world scale; a renderer scaled by 2 gets an
            // instance scaled by 0.5.
            b.Inst.transform.localScale = new Vector3(1f / Mathf.Max(0.0001f, Mathf.Abs(ls.x)), 1f / Mathf.Max(0.0001f, Mathf.Abs(ls.y)), 1f / Mathf.Max(0.0001f, Mathf.Abs(ls.z)));
            // Particle scale factor: run size times the global multiplier times the per-status
            // factor, which defaults to 1 when the status has no entry.
            float k = size * MeshFx.SizeMul * (MeshFx.SizeOf.TryGetValue(status, out float e) ? e : 1f);
            b.Ps = b.Inst.GetComponentsInChildren<ParticleSystem>(true);
            Renderer shapeSource = r;
            Mesh cm = r is SkinnedMeshRenderer smr ? smr.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            // Only when the mesh is not CPU-readable is a proxy requested, and it replaces the
            // emission shape only if one is returned.
            if (cm != null && !cm.isReadable)
            {
                Renderer proxy = r is SkinnedMeshRenderer skinned ? MeshFxProxy.Skinned(skinned, base.transform, size / 1.2f * 1.8f, false) : (r is MeshRenderer rigid ? MeshFxProxy.Rigid(rigid) : null);
                if (proxy != null)
                {
                    shapeSource = proxy;
                    b.Proxy = proxy.gameObject;
                }
            }
            foreach (ParticleSystem ps in b.Ps)
            {
                ParticleSystem.ShapeModule shape = ps.shape;
                if (shape.enabled)
                    if ((shapeSource as SkinnedMeshRenderer) is SkinnedMeshRenderer sk)
                    {
                        shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                        shape.skinnedMeshRenderer = sk;
                    }
                    else if (shapeSource as MeshRenderer is MeshRenderer mr)
                    {
                        shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                        shape.meshRenderer = mr;
                    }
                var main = ps.main;
                if (main.simulationSpace == ParticleSystemSimulationSpace.Local)
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startSize = Scale(main.startSize, k);
                main.scalingMode = ParticleSystemScalingMode.Local;
                if (ps.GetComponent<ME_ParticleTrails>() == null)
                {
                    var emission = ps.emission;
                    // Rate is multiplied by Density but capped at the larger of the original rate
                    // and 6000: 100 with Density 100 gives 6000, while 8000 with Density 2 stays
                    // 8000.
                    emission.rateOverTimeMultiplier = Mathf.Min(emission.rateOverTimeMultiplier * MeshFx.Density, Mathf.Max(emission.rateOverTimeMultiplier, 6000f));
                    for (int i = 0; i < emission.burstCount; i++)
                    {
                        var db = emission.GetBurst(i);
                        var bc = db.count;
                        // Each burst becomes a single constant of its maximum count times Density,
                        // capped at 600.
                        db.count = new ParticleSystem.MinMaxCurve(Mathf.Min(bc.constantMax * MeshFx.Density, 600f));
                        emission.SetBurst(i, db);
                    }
                    // Same pattern for the particle cap: at least 1, and no higher than the larger
                    // of the original cap and 15000.
                    main.maxParticles = Mathf.Min(Mathf.Max(1, (int)(main.maxParticles * MeshFx.Density)), Mathf.Max(main.maxParticles, 15000));
                }
                var noise = ps.noise;
                if (noise.enabled)
                {
                    // Noise is scaled by k only when k is below 1, so small effects get calmer
                    // noise and large ones keep the prefab's noise.
                    noise.strengthMultiplier *= Mathf.Min(1f, k);
                    var pa = noise.positionAmount;
                    noise.positionAmount = new ParticleSystem.MinMaxCurve(pa.constant * Mathf.Min(1f, k));
                }
                main.startSpeed = Scale(main.startSpeed, k);
                var em = ps.emission;
                if (em.rateOverDistanceMultiplier > 0f) em.rateOverDistanceMultiplier *= 0.35f;
                main.playOnAwake = true;
                foreach (Transform c in ps.transform)
                {
                    // Gravity markers are child transforms named "rs_gravity|strength|flag|path":
                    // flag "1" selects movement-following mode, and the optional path picks a node
                    // inside the instance, falling back to the instance root.
                    if (!c.name.StartsWith("rs_gravity|")) continue;
                    string[] m = c.name.Split('|');
                    float f = float.Parse(m[1], System.Globalization.CultureInfo.InvariantCulture);
                    Transform node = m.Length > 3 && m[3] != "" ? b.Inst.transform.Find(m[3]) : null;
                    Transform tg = node ?? b.Inst.transform;
                    // The stored start position is in the same space the system simulates in,
                    // matching how LateUpdate reads it.
                    b.Gravity.Add((ps, f, m[2] == "1", tg, main.simulationSpace == ParticleSystemSimulationSpace.Local ? ps.transform.InverseTransformPoint(tg.position) : tg.position));
                }
            }
            Transform mat = b.Inst.transform.Find("rs_meshmat");
            Material src = mat != null ? mat.GetComponent<MeshRenderer>()?.sharedMaterial : null;
            if (src != null)
            {
                // The overlay material is a private copy, so fading its colors does not touch the
                // prefab's shared material; OnDestroy destroys it.
                b.Layer = new Material(src) { name = src.name + " (RS_meshfx)" };
                // Mean absolute world scale; _Height and the z of _BorderScale are divided by it,
                // so a renderer at scale 2 gets half the stored value.
                float ms = Mathf.Max(0.0001f, (Mathf.Abs(ls.x) + Mathf.Abs(ls.y) + Mathf.Abs(ls.z)) / 3f);
                if (b.Layer.HasProperty("_Height")) b.Layer.SetFloat("_Height", b.Layer.GetFloat("_Height") / ms);
                if (b.Layer.HasProperty("_BorderScale"))
                {
                    var bs = b.Layer.GetVector("_BorderScale");
                    bs.z /= ms;
                    b.Layer.SetVector("_BorderScale", bs);
                }
                Shader sh = b.Layer.shader;
                for (int i = 0; i < sh.GetPropertyCount(); i++)
                    if (sh.GetPropertyType(i) == ShaderPropertyType.Color)
                    {
                        string n = sh.GetPropertyName(i);
                        // Every color property is recorded with its original color so SetAlpha can
                        // scale each alpha from the original rather than from an already faded
                        // value.
                        b.LayerAlpha.Add((n, b.Layer.GetColor(n)));
                    }
                b.Twin = MeshFxItem.LayerTwin(r, b.Layer);
            }
            b.Lights = b.Inst.GetComponentsInChildren<Light>(true);
            b.Peak = new float[b.Lights.Length];
            for (int i = 0; i < b.Lights.Length; i++)
            {
                var l = b.Lights[i];
                l.transform.position = r.bounds.center;
                // Range is capped at max(1, size × 1.5) × 1.4; a size of 1.2 gives at most 2.52.
                l.range = Mathf.Min(l.range, Mathf.Max(1f, size / 1.2f * 1.8f) * 1.4f);
                // Full intensity is saved and the light starts dark; SetAlpha multiplies the saved
                // value by the fade.
                b.Peak[i] = l.intensity;
                l.intensity = 0f;
            }
            b.Inst.SetActive(true);
            bounds.Add(b);
            // The attachment starts fully transparent and fades in through Update.
            SetAlpha(b, 0f);
        }

        private static ParticleSystem.MinMaxCurve Scale(ParticleSystem.MinMaxCurve c, float k)
        {
            if (c.mode == ParticleSystemCurveMode.TwoConstants) { c.constantMin *= k; c.constantMax *= k; }
            else if (c.mode == ParticleSystemCurveMode.Constant) c.constant *= k;
            else c.curveMultiplier *= k;
            return c;
        }

        private void SetAlpha(Bound b, float a)
        {
            if (b.Layer != null) foreach (var (name, c) in b.LayerAlpha)
            {
                Color cc = c; cc.a = c.a * a;
                b.Layer.SetColor(name, cc);
            }
            for (int i = 0; i < b.Lights.Length; i++)
                if (b.Lights[i] != null) b.Lights[i].intensity = b.Peak[i] * a;
        }

        private void Update()
        {
            Shader.SetGlobalVector(AmbientId, RenderSettings.ambientLight);
            if (!ending && Time.time >= until)
            {
                ending = true;
                // Emission stops but live particles keep running until endAt, Fade × 2 seconds
                // later.
                endAt = Time.time + Fade + Fade;
                foreach (Bound b in bounds)
                    foreach (ParticleSystem p in b.Ps)
                        if (p != null) p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            float want = ending ? 0f : 1f;
            if (!Mathf.Approximately(alpha, want))
            {
                // Moves at 1/Fade per second, so a full fade takes 1.5 seconds whichever way it
                // goes.
                alpha = Mathf.MoveTowards(alpha, want, Time.deltaTime / Fade);
                foreach (Bound b in bounds) SetAlpha(b, alpha);
            }
            if (ending && Time.time >= endAt) { Destroy(gameObject); return; }
            // Twice a second the twin renderer is shown only while its source renderer is enabled
            // and active, and any material put on it is replaced with the overlay copy.
            if (Time.time >= nextCheck)
            {
                nextCheck = Time.time + 0.5f;
                foreach (Bound b in bounds)
                {
                    if (b.R == null || b.Twin == null) continue;
                    bool on = b.R.enabled && b.R.gameObject.activeInHierarchy;
                    if (b.Twin.enabled != on) b.Twin.enabled = on;
                    if (b.Twin.sharedMaterial != b.Layer)
                    {
                        Material[] mm = b.Twin.sharedMaterials;
                        for (int i = 0; i < mm.Length; i++) mm[i] = b.Layer;
                        b.Twin.sharedMaterials = mm;
                    }
                }
            }
        }

        private void LateUpdate()
        {
            foreach (Bound b in bounds) for (int i = 0; i < b.Gravity.Count; i++)
            {
                var (ps, f, toward, t, prev) = b.Gravity[i];
                if (ps == null || t == null) continue;
                var main = ps.main;
                if (buf == null || buf.Length < main.maxParticles) buf = new ParticleSystem.Particle[main.maxParticles];
                int n = ps.GetParticles(buf);
                Vector3 at = main.simulationSpace == ParticleSystemSimulationSpace.Local ? ps.transform.InverseTransformPoint(t.position) : t.position;
                float amt = Time.deltaTime * f;
                // In movement-following mode the push scales with how far the target moved since
                // last frame and points along that movement, so particles are dragged after a
                // moving node; otherwise each particle is pulled toward the target at a fixed
                // rate, and a negative strength pushes away.
                if (toward) amt *= (prev - at).magnitude;
                for (int k = 0; k < n; k++)
                {
                    Vector3 dir = toward ? (at - prev).normalized : (at - buf[k].position).normalized;
                    buf[k].velocity += dir * amt;
                }
                ps.SetParticles(buf, n);
                // Tuples are values, so the updated target position must be written back into the
                // list for the next frame.
                b.Gravity[i] = (ps, f, toward, t, at);
            }
        }

        private void OnDestroy()
        {
            foreach (Bound b in bounds)
            {
                if (b.Twin != null) Destroy(b.Twin.gameObject);
                if (b.Inst != null) Destroy(b.Inst);
                if (b.Proxy != null)
                {
                    // Meshes are assets that destroying a GameObject leaves behind, so the proxy's
                    // mesh is destroyed explicitly before the proxy itself.
                    Mesh m = b.Proxy.GetComponent<MeshFilter>()?.sharedMesh ?? b.Proxy.GetComponent<SkinnedMeshRenderer>()?.sharedMesh;
                    if (m != null) Destroy(m);
                    Destroy(b.Proxy);
                }
                if (b.Layer != null) Destroy(b.Layer);
            }
            bounds.Clear();
        }
    }
}
