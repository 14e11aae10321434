/*
 * Adds a fading glow to a weapon. Start gathers up to eight of its drawn meshes and builds a Part
 * for each. A Part holds a layer copy drawn with the material of the prefab's "rs_meshmat" child.
 * Where an emitter can be found, it also holds an instance of the prefab whose particle systems
 * emit from that mesh and whose lights sit at the mesh or on a hand bone. Each particle system's
 * authored values are saved in a Base, so Settings can recompute emission, size, lifetime, colour
 * and inherited velocity from MeshFxSettings whenever a settings version or the carrier's run
 * amount changes. Update fades the alpha in over FadeTime and, after End, fades it out and
 * destroys the object once the remaining particles have had time to die.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace IxleVik {
    // Weapon glow, one per weapon: a layer copy of each mesh plus a copy of the
    // effect's own particles and lights, which fade in and out.
    public class MeshFxItem : MonoBehaviour {
        /// <summary>
        /// Everything built for one source renderer R. Twin is its layer copy drawn with the Layer
        /// material. Inst is the prefab instance, and Emit is a helper renderer the particles emit
        /// from when that is not R itself. OwnMesh is a proxy mesh made for this part, and Moved
        /// holds the lights moved onto the hand bone. Start keeps the layer's authored fade
        /// colours, Peak each light's authored level indexed like Lights, and Bases one entry per
        /// particle system. OnDestroy removes the object, mesh and material fields.
        /// </summary>
        private class Part {
            public Renderer R, Twin;
            public Material Layer;
            public GameObject Inst, Emit;
            public Mesh OwnMesh;
            public readonly List<GameObject> Moved = new List<GameObject>();
            public readonly List<(int prop, Color col)> Start = new List<(int, Color)>();
            public ParticleSystem[] Ps = new ParticleSystem[0];
            public Light[] Lights = new Light[0];
            public float[] Peak = new float[0];
            public ME_LightCurves[] Curves = new ME_LightCurves[0];
            public readonly List<Base> Bases = new List<Base>();
        }
        /// <summary>
        /// The authored values of one particle system, captured once in Attach after the demo
        /// scaling. Settings recomputes from them each time, so its multipliers never compound.
        /// ColorMul starts at 1, so a multiplier of 1 leaves the authored start colour untouched.
        /// EmitScale is the emitter's average world scale, used to divide the spread offset.
        /// </summary>
        private class Base {
            public ParticleSystem Ps;
            public float Rate, Dist, Life, Offset;
            public int Max;
            public bool World, Shape;
            public ParticleSystem.Burst[] Bursts;
            public ParticleSystem.MinMaxCurve Size;
            public ParticleSystem.MinMaxGradient Color;
            public float EmitScale = 1f, ColorMul = 1f;
        }
        private const float FadeTime = 1.5f; // fade in and out

        /// <summary>
        /// Attach divides a mesh's size by this. A mesh whose diagonal is 1.7320508 gives demoK 1,
        /// so its particles keep their authored size and speed; a diagonal of 3.4641016 doubles
        /// them.
        /// </summary>
        private const float DemoScale = 1.7320508f; // the unit cube's diagonal

        /// <summary>
        /// Shader colour property IDs that SetAlpha rescales. Only the ones the layer material has
        /// are recorded in Part.Start.
        /// </summary>
        private static readonly int[] FadeProps = new[] {
            "_TintColor", "_Color", "_EmissionColor", "_BorderColor",
            "_ReflectColor", "_RimColor", "_MainColor", "_CoreColor",
            "_FresnelColor"
        }.Select(Shader.PropertyToID).ToArray();

        /// <summary>
        /// Any bone whose name contains one of these words, in any case, marks a skeleton as the
        /// body's in OwnBones; for example "Bip_LeftArm" matches "arm".
        /// </summary>
        private static readonly Regex BodyBone =
            new Regex("hips|spine|head|neck|hand|arm|leg|foot", RegexOptions.IgnoreCase);
        /// <summary>
        /// Static cache shared by all items. It is keyed by the whole mesh given to BowTwin and
        /// holds its rebound copy, so the per-vertex weighting runs once per mesh. An entry whose
        /// mesh has been destroyed compares equal to null and is rebuilt.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> bowMeshes = new Dictionary<Mesh, Mesh>();
        private readonly List<Part> parts = new List<Part>();
        /// <summary>
        /// alpha is the fade level from 0 to 1. prevAlpha starts at -1 so the first Update pushes
        /// colours, and Settings resets it to force a push. removeAt is the time End sets, after
        /// which the item destroys itself.
        /// </summary>
        private float alpha, prevAlpha = -1, removeAt = -1;
        /// <summary>
        /// The global and per-variant settings versions last applied, compared on every Settings
        /// call to detect a change.
        /// </summary>
        private int seenAll = -1, seenOwn = -1;
        /// <summary>
        /// The run amount last applied, in steps of 0.05; -1 makes the first comparison differ.
        /// </summary>
        private float runK = -1;
        private MeshFxSettings.Variant variant;
        private Character carrier;
        private bool uiCopy;
        /// <summary>
        /// glowK scales the layer colours and hides the layer copies when near zero; lightK scales
        /// every light's level.
        /// </summary>
        private float glowK = 1f, lightK = 1f;
        /// <summary>
        /// True until End. While false, Settings leaves emission rates and plain light levels
        /// alone, so the stop and the fade are not undone.
        /// </summary>
        private bool active = true;
        /// <summary>
        /// Unscaled time of the next layer-visibility check in Update.
        /// </summary>
        private float nextCheck;
        /// <summary>
        /// The longest start lifetime among the item's particle systems, divided by simulation
        /// speed; End waits this long before removal.
        /// </summary>
        private float maxLife;
        /// <summary>
        /// A particle buffer reused by LateUpdate, grown to the largest maxParticles it has met.
        /// </summary>
        private ParticleSystem.Particle[] buf;
        private Transform ground, previewRoot;
        /// <summary>
        /// previewAt is the root position seen last frame. previewSeen stays false until the first
        /// LateUpdate after SetPreview, which only records the position.
        /// </summary>
        private Vector3 previewAt;
        private bool previewSeen;
        /// <summary>
        /// World-space systems whose live particles LateUpdate shifts with the preview root.
        /// </summary>
        private readonly List<ParticleSystem> previewFree = new List<ParticleSystem>();
        /// <summary>
        /// Built on the first call as a child at root's origin with no rotation; later calls return
        /// the same object as it is.
        /// </summary>
        private Transform Ground(Transform root) {
            if(ground == null) {
                // A floor for the effects that collide.
                ground = new GameObject("RS_meshfx_ground").transform;
                ground.SetParent(root, false);
                ground.localPosition = Vector3.zero;
                ground.localRotation = Quaternion.identity;
            }
            return ground;
        }

        /// <summary>
        /// The same as the overload below, with no variant.
        /// </summary>
        internal static MeshFxItem Start(GameObject weapon, GameObject prefab, StatusType s) {
            return Start(weapon, prefab, s, null);
        }

        /// <summary>
        /// Returns null when weapon or prefab is missing, when no mesh is found, or when no part
        /// gets built. The glow object is a child of the weapon, so it moves with it.
        /// Settings(true) runs before SetAlpha(0), so glowK and lightK are set before the first
        /// colours are written.
        /// </summary>
        internal static MeshFxItem Start(GameObject weapon, GameObject prefab, StatusType s, MeshFxSettings.Variant variant) {
            if(weapon == null || prefab == null) return null;
            var all = Meshes(weapon);
            if(all.Count == 0) return null;

            // kept maps an index into all to a replacement mesh from WeaponParts.Cut; a null map
            // means every renderer uses its own mesh.
            var kept = WeaponParts.Cut(weapon, all);
            var glow = new GameObject("RS_meshfx_" + s + "_item");
            glow.transform.SetParent(weapon.transform, false);

            var set = glow.AddComponent<MeshFxItem>();
            set.variant = variant;
            // The Character holding the weapon, read for its run speed; null when none is above
            // it.
            set.carrier = weapon.GetComponentInParent<Character>();

            // Whether a mesh worn on the body's bones has already been given particles.
            bool ownLed = false;
            for(int n = 0; n < all.Count; n++) {
                Renderer r = all[n];
                // A mesh with nothing in it draws nothing and copies nothing.
                Mesh whole = null;
                if(kept != null && kept.TryGetValue(n, out Mesh k)) {
                    whole = k;
                    if(whole == null || whole.vertexCount == 0) continue;
                }

                // Only the first mesh worn on the body's bones gets particles.
                bool worn = r is SkinnedMeshRenderer sk && !OwnBones(sk);
                // Particles are refused only to the second and later worn meshes. With two
                // armour-like pieces on body bones, the first gets particles and the second only a
                // layer copy; meshes that are not worn all ask for particles.
                set.Attach(r, prefab, !(worn && ownLed), whole);
                if(worn) ownLed = true;
            }
            // Every renderer may have been skipped for an empty kept mesh, or Attach may have
            // built nothing; the empty glow is then removed.
            if(set.parts.Count == 0) {
                UnityEngine.Object.Destroy(glow);
                return null;
            }

            // A copy shown in a portrait has no Character above it.
            if(weapon.GetComponentInParent<Character>() == null
               && weapon.transform.root.name.IndexOf("portrait", StringComparison.OrdinalIgnoreCase) >= 0)
                set.Interface();
            set.Settings(true);
            // The glow starts invisible, and Update fades it in.
            set.SetAlpha(0);
            return set;
        }

        // The renderers a weapon is drawn from; meshes that are only in later LODs are skipped.
        private static List<Renderer> Meshes(GameObject weapon) {
            var skip = new HashSet<Renderer>();
            foreach(LODGroup g in weapon.GetComponentsInChildren<LODGroup>(true)) {
                LOD[] lods = g.GetLODs();
                for(int n = 1; n < lods.Length; n++)
                    foreach(Renderer r in lods[n].renderers)
                        if(r != null) skip.Add(r);
            }

            // The loaded and unloaded forms of a WeaponLoadState count even while inactive.
            var shown = new List<Transform>();
            foreach(WeaponLoadState l in weapon.GetComponentsInChildren<WeaponLoadState>(true)) {
                if(l.m_loaded != null) shown.Add(l.m_loaded.transform);
                if(l.m_unloaded != null) shown.Add(l.m_unloaded.transform);
            }
            var outs = new List<Renderer>();
            foreach(Renderer r in weapon.GetComponentsInChildren<Renderer>(true)) {
                // Only mesh and skinned renderers; other renderer types, such as particle
                // renderers, are ignored.
                if(!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                if(!r.enabled || skip.Contains(r)) continue;
                // An inactive renderer is kept only if it sits on or under one of the loaded or
                // unloaded forms.
                if(!(r.gameObject.activeInHierarchy || shown.Any(t => r.transform == t || r.transform.IsChildOf(t))))
                    continue;
                Mesh m = r is SkinnedMeshRenderer sk ? sk.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                if(m == null) continue;
                // Drops anything under an RS_ object, effect cards and ammunition.
                if(Ours(r.transform, weapon.transform) || EffectCard(r) || Ammo(r)) continue;

                // A renderer matching one already taken (same vertex count, bounds and
                // transform) is a duplicate.
                if(outs.Exists(o => Same(o, r, m))) continue;
                outs.Add(r);
            }
            // Only the eight largest are copied.
            return outs.OrderByDescending(MeshFx.RealSize).Take(8).ToList();
        }

        /// <summary>
        /// The first bone named exactly "RightHand" is returned at once. Otherwise the last
        /// "LeftHand" found is returned, or null if neither exists.
        /// </summary>
        private static Transform Hand(SkinnedMeshRenderer sk) {
            // The right hand bone, or else the left.
            Transform left = null;
            foreach(Transform b in sk.bones) {
                if(b == null) continue;
                if(b.name == "RightHand") return b;
                if(b.name == "LeftHand") left = b;
            }
            return left;
        }

        /// <summary>
        /// Builds bounds from the hand's position and every bone below it, and returns the diagonal
        /// plus 0.1. A hand with no child bones gives 0.1; a missing hand gives 0, which Attach
        /// treats as unknown.
        /// </summary>
        private static float HandSize(SkinnedMeshRenderer sk) {
            // the size of the hand bone and the bones under it
            Transform hand = Hand(sk);
            if(hand == null) return 0;
            var b = new Bounds(hand.position, Vector3.zero);
            foreach(Transform d in sk.bones)
                if(d != null && d.IsChildOf(hand)) b.Encapsulate(d.position);
            return b.size.magnitude + 0.1f;
        }

        /// <summary>
        /// The meshes need not be the same object. They must have equal vertex counts, bounds sizes
        /// within about 1e-4, positions within 1e-3 and rotations within half a degree.
        /// </summary>
        private static bool Same(Renderer a, Renderer b, Mesh mb) {
            Mesh ma = a is SkinnedMeshRenderer sk ? sk.sharedMesh : a.GetComponent<MeshFilter>()?.sharedMesh;
            if(ma == null || mb == null || ma.vertexCount != mb.vertexCount
               || (ma.bounds.size - mb.bounds.size).sqrMagnitude > 1e-8f) return false;
            return (a.transform.position - b.transform.position).sqrMagnitude < 1e-6f
                   && Quaternion.Angle(a.transform.rotation, b.transform.rotation) < 0.5f;
        }

        // A material named for a bolt or an arrow marks ammunition.
        private static bool Ammo(Renderer r) {
            // The name test is case-insensitive and looks at every material slot; null slots are
            // skipped.
            foreach(Material m in r.sharedMaterials)
                if(m != null && (m.name.IndexOf("bolt", StringComparison.OrdinalIgnoreCase) >= 0
                                 || m.name.IndexOf("arrow", StringComparison.OrdinalIgnoreCase) >= 0))
                    return true;
            return false;
        }

        // anything under one of our own RS_ objects, up to the weapon's root
        private static bool Ours(Transform t, Transform root) {
            // Walks up from t, stopping before root, so the weapon root's own name is never
            // tested.
            for(Transform p = t; p != null && p != root; p = p.parent)
                if(p.name.StartsWith("RS_")) return true;
            return false;
        }

        // A renderer whose materials are all transparent or on a particle shader is an effect,
        // not part of the weapon. Anything on a solid material is a piece of the weapon's own
        // model and is left alone.
        private static bool EffectCard(Renderer r) {
            // Materials in render queue 3000 or above pass. A material below that passes only if
            // its shader name contains "Particle"; null slots are ignored. A renderer with no
            // non-null material gives false.
            Material[] ms = r.sharedMaterials;
            bool any = false;
            foreach(Material m in ms) {
                if(m == null) continue;
                any = true;
                if(m.renderQueue >= 3000) continue;
                if(m.shader == null || m.shader.name.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
            }
            return any;
        }

        // A skinned mesh is on its own skeleton when its bones are not the body's.
        private static bool OwnBones(SkinnedMeshRenderer sk) {
            // No bones, or more than 16, count as not its own skeleton. Three bones with no body
            // word in their names give true.
            Transform[] bs = sk.bones;
            if(bs == null || bs.Length == 0 || bs.Length > 16) return false;
            foreach(Transform b in bs)
                if(b != null && BodyBone.IsMatch(b.name)) return false;
            return true;
        }

        /// <summary>
        /// Builds one Part. When particles is set, an emitter is chosen. A kept mesh gets a Stand
        /// helper, or a WornTwin or BowTwin. Otherwise a rigid mesh uses MeshFxBake.Whole: the same
        /// mesh means the renderer itself, another mesh gets a Stand, and null falls back to
        /// MeshFxProxy.Rigid. A skinned mesh uses BowTwin on its own skeleton, or else
        /// MeshFxProxy.Skinned. With no emitter found, only the layer copy is built.
        /// </summary>
        private void Attach(Renderer r, GameObject prefab, bool particles, Mesh kept) {
            var part = new Part { R = r };
            Mesh mesh = r is SkinnedMeshRenderer s ? s.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            // The same worn test Start uses: skinned to the body's bones.
            bool own = r is SkinnedMeshRenderer sw && !OwnBones(sw);

            Vector3 ws = r.transform.lossyScale;
            // The mesh's average world scale, used to turn mesh-space sizes into world sizes.
            float meshK = MeshScale(r, mesh);
            if(particles) {
                Renderer emit = null;
                if(kept != null) {
                    if(r is MeshRenderer) emit = Stand(r.transform, kept);
                    else if(r is SkinnedMeshRenderer sk) emit = own ? WornTwin(sk, kept, transform, null) : BowTwin(sk, kept);
                } else if(r is MeshRenderer mr) {
                    Mesh whole = MeshFxBake.Whole(mesh);
                    if(whole == mesh) emit = mr;
                    else if(whole != null) emit = Stand(r.transform, whole);
                    else {
                        emit = MeshFxProxy.Rigid(mr);
                        part.OwnMesh = emit != null ? emit.GetComponent<MeshFilter>().sharedMesh : null;
                    }
                } else if(r is SkinnedMeshRenderer w) {
                    if(OwnBones(w)) {
                        Mesh whole = MeshFxBake.Whole(mesh);
                        emit = whole != null ? BowTwin(w, whole) : null;
                    } else {
                        SkinnedMeshRenderer proxy = MeshFxProxy.Skinned(w, transform, 1.8f, true);
                        emit = proxy;
                        part.OwnMesh = proxy != null ? proxy.sharedMesh : null;
                    }
                }
                // Emit is recorded only for a new helper, so OnDestroy never destroys the weapon's
                // own renderer.
                if(emit != null && emit != r) part.Emit = emit.gameObject;
                // Without an emitter, no prefab instance, particles or lights are made for this
                // part.
                if(emit == null) particles = false;
            }
            if(particles) {
                Renderer emit = part.Emit != null ? part.Emit.GetComponent<Renderer>() : r;
                // A child of the source, so the effect moves with it.
                part.Inst = Instantiate(prefab, r.transform, false);
                part.Inst.transform.localPosition = Vector3.zero;
                part.Inst.transform.localRotation = Quaternion.identity;
                // counter the weapon's scale: the effect must not inherit it and come
                // out as a flat strip
                part.Inst.transform.localScale = new Vector3(
                    1 / Mathf.Max(1e-4f, Mathf.Abs(ws.x)),
                    1 / Mathf.Max(1e-4f, Mathf.Abs(ws.y)),
                    1 / Mathf.Max(1e-4f, Mathf.Abs(ws.z)));

                // The size comes from the kept mesh scaled by meshK for a kept part, or from the
                // hand span for a worn mesh. If that gives 0, it falls back to the mesh bounds
                // diagonal times meshK, or the renderer's world bounds.
                float size = kept != null ? WeaponParts.SizeOf(kept) * meshK
                           : own ? HandSize((SkinnedMeshRenderer)r) : 0;
                if(size <= 0) size = mesh != null ? mesh.bounds.size.magnitude * meshK : r.bounds.size.magnitude;
                // demo size follows the weapon: 1.7320508 (the unit's diagonal) leaves
                // the demo and the weapon the same size
                float demoK = size / DemoScale;

                var sk = r as SkinnedMeshRenderer;
                // Only meshes on the body's bones have a hand; their lights move onto it.
                Transform hand = sk != null && !OwnBones(sk) ? Hand(sk) : null;
                // the emitter's own scale
                Transform er = emit != null ? emit.transform : null;
                Vector3 lw = er != null ? er.lossyScale : Vector3.one;
                // The average absolute world scale of the emitter; a scale of (2, 2, 2) gives 2,
                // and the floor keeps the later division finite.
                float emitScale = Mathf.Max(1e-4f, (Mathf.Abs(lw.x) + Mathf.Abs(lw.y) + Mathf.Abs(lw.z)) / 3f);
                part.Ps = part.Inst.GetComponentsInChildren<ParticleSystem>(true);
                foreach(ParticleSystem ps in part.Ps) {
                    var shape = ps.shape;
                    if(shape.enabled && emit != null) {
                        // The particles start where the emitter is drawn: its own mesh.
                        if(emit is SkinnedMeshRenderer ssk) {
                            shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                            shape.skinnedMeshRenderer = ssk;
                        } else if(emit is MeshRenderer emr) {
                            shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                            shape.meshRenderer = emr;
                        }
                        // The surface offset is divided by the emitter's scale so it stays the
                        // effect's authored offset while the emitter's own scale also acts.
                        if(shape.normalOffset != 0) shape.normalOffset /= emitScale;
                    }
                    var main = ps.main;
                    // Scaled changes only constant and two-constant modes; curve modes keep their
                    // authored values.
                    main.startSize = Scaled(main.startSize, demoK);
                    main.startSpeed = Scaled(main.startSpeed, demoK);
                    // After this switch the system counts as World in its Base, so Settings
                    // applies trail, let-go and inherited velocity to it.
                    if(emit is SkinnedMeshRenderer && main.simulationSpace == ParticleSystemSimulationSpace.Local)
                        main.simulationSpace = ParticleSystemSimulationSpace.World;
                    // For example, a 2-second lifetime at simulation speed 0.5 gives 4 seconds.
                    maxLife = Mathf.Max(maxLife,
                        main.startLifetime.constantMax * main.startLifetimeMultiplier
                        / Mathf.Max(0.01f, main.simulationSpeed));
                    var em = ps.emission;
                    // Captured after the demo scaling, so Settings' size multiplies values that
                    // are already scaled to the weapon.
                    var b = new Base {
                        Ps = ps,
                        Rate = em.rateOverTimeMultiplier, Dist = em.rateOverDistanceMultiplier,
                        Life = main.startLifetimeMultiplier, Max = main.maxParticles,
                        World = main.simulationSpace == ParticleSystemSimulationSpace.World,
                        Shape = shape.enabled, Offset = shape.normalOffset,
                        EmitScale = emitScale,
                        Size = main.startSize, Color = main.startColor,
                        Bursts = new ParticleSystem.Burst[em.burstCount]
                    };
                    // Bursts are copied so Settings can rescale each count from the original.
                    for(int k = 0; k < b.Bursts.Length; k++)
                        b.Bursts[k] = em.GetBurst(k);
                    part.Bases.Add(b);
                }
                part.Lights = part.Inst.GetComponentsInChildren<Light>(true);
                part.Curves = part.Inst.GetComponentsInChildren<ME_LightCurves>(true);
                part.Peak = new float[part.Lights.Length];
                // Where lights go when there is no hand. For a kept part that is not worn, the
                // kept mesh's centre in world space. For an active object, its world bounds
                // centre. Otherwise the mesh bounds centre, or the pivot as a last resort.
                Vector3 lift = kept != null && !own ? r.transform.TransformPoint(kept.bounds.center)
                    : r.gameObject.activeInHierarchy ? r.bounds.center
                    : mesh != null ? r.transform.TransformPoint(mesh.bounds.center) : r.transform.position;
                for(int k = 0; k < part.Lights.Length; k++) {
                    Light l = part.Lights[k];
                    if(hand != null) {
                        // Moved off Inst onto the hand bone and listed in Moved, so OnDestroy
                        // still removes it.
                        l.transform.SetParent(hand, false);
                        l.transform.localPosition = Vector3.zero;
                        l.gameObject.name = "RS_mfx_light";
                        part.Moved.Add(l.gameObject);
                    }
                    else l.transform.position = lift;
                    // the effect's own level, from its curve where it has one
                    ME_LightCurves c = l.GetComponent<ME_LightCurves>();
                    part.Peak[k] = c != null ? c.GraphIntensityMultiplier : l.intensity;
                }
            }

            // The layer material comes from the prefab's "rs_meshmat" child; without it no layer
            // copy is made.
            Transform rep = prefab.transform.Find("rs_meshmat");
            Material material = rep != null ? rep.GetComponent<MeshRenderer>()?.sharedMaterial : null;
            if(material != null) {
                // A copy for this part, so fading does not alter the prefab's shared material;
                // OnDestroy destroys it.
                part.Layer = new Material(material) { name = material.name + " (RS_meshfx)" };
                if(part.Layer.HasProperty("_Height"))
                    part.Layer.SetFloat("_Height", part.Layer.GetFloat("_Height") / meshK);
                if(part.Layer.HasProperty("_BorderScale")) {
                    // the border's z follows the mesh's scale
                    Vector4 tq = part.Layer.GetVector("_BorderScale");
                    tq.z /= meshK;
                    part.Layer.SetVector("_BorderScale", tq);
                }
                // Every fade colour the shader has, saved as the author's, so the fade
                // scales all of them.
                foreach(int prop in FadeProps)
                    if(part.Layer.HasProperty(prop))
                        part.Start.Add((prop, part.Layer.GetColor(prop)));
                // A kept mesh gets a copy built from that mesh; otherwise the renderer's own mesh
                // is copied.
                part.Twin = kept != null ? KeptTwin(r, kept, part.Layer, own) : LayerTwin(r, part.Layer);
            }
            // Activated only after its systems and lights have been set up.
            if(part.Inst != null) part.Inst.SetActive(true);
            parts.Add(part);
        }

        // The mesh's average world scale; on a skinned mesh through its first bone's
        // bind pose.
        private static float MeshScale(Renderer r, Mesh mesh) {
            Vector3 ws = r.transform.lossyScale;
            if(r is SkinnedMeshRenderer sk && mesh != null) {
                try {
                    Matrix4x4[] bp = mesh.bindposes;
                    Transform[] bs = sk.bones;
                    for(int n = 0; n < bs.Length && n < bp.Length; n++)
                        if(bs[n] != null) { ws = (bs[n].localToWorldMatrix * bp[n]).lossyScale; break; }
                }
                catch(Exception e) { RhSafe.Swallowed(e, "IxleVik\\MeshFxItem.cs", 323, "MeshScale"); }
            }
            return Mathf.Max(1e-4f, (Mathf.Abs(ws.x) + Mathf.Abs(ws.y) + Mathf.Abs(ws.z)) / 3f);
        }

        /// <summary>
        /// MinMaxCurve is a struct, so the changed copy is returned; curve modes come back
        /// unchanged.
        /// </summary>
        private static ParticleSystem.MinMaxCurve Scaled(ParticleSystem.MinMaxCurve c, float k) {
            if(c.mode == ParticleSystemCurveMode.TwoConstants) { c.constantMin *= k; c.constantMax *= k; }
            else if(c.mode == ParticleSystemCurveMode.Constant) c.constant *= k;
            return c;
        }

        /// <summary>
        /// A child with the mesh and no materials: it draws nothing but gives a particle shape a
        /// MeshRenderer to emit from. It casts no shadows.
        /// </summary>
        private static MeshRenderer Stand(Transform at, Mesh m) {
            var h = new GameObject("RS_meshfx_emit");
            h.transform.SetParent(at, false);
            h.layer = at.gameObject.layer;
            h.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer r = h.AddComponent<MeshRenderer>();
            r.sharedMaterials = new Material[0];
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        /// <summary>
        /// A skinned copy shares the source's bones, root bone and bounds, so it deforms with it; a
        /// rigid copy shares the mesh through its own MeshFilter.
        /// </summary>
        internal static Renderer LayerTwin(Renderer r, Material layer) {
            var t = new GameObject("RS_meshfx_layer");
            t.transform.SetParent(r.transform, false);
            t.layer = r.gameObject.layer;
            Renderer tr;
            Mesh mesh;
            if(r is SkinnedMeshRenderer sk) {
                var s = t.AddComponent<SkinnedMeshRenderer>();
                s.sharedMesh = mesh = sk.sharedMesh;
                s.bones = sk.bones;
                s.rootBone = sk.rootBone;
                s.updateWhenOffscreen = sk.updateWhenOffscreen;
                s.localBounds = sk.localBounds;
                tr = s;
            } else {
                mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
                t.AddComponent<MeshFilter>().sharedMesh = mesh;
                tr = t.AddComponent<MeshRenderer>();
            }
            // the layer on every sub-mesh
            var mats = new Material[Mathf.Max(1, mesh != null ? mesh.subMeshCount : 1)];
            for(int n = 0; n < mats.Length; n++) mats[n] = layer;
            tr.sharedMaterials = mats;
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.receiveShadows = false;
            return tr;
        }

        // the layer copy of a kept part: worn on the body's bones, rebound to its own
        // bones through BowTwin, or a plain mesh
        private static Renderer KeptTwin(Renderer r, Mesh kept, Material layer, bool worn) {
            Renderer tr;
            if(r is SkinnedMeshRenderer sk) {
                tr = worn ? WornTwin(sk, kept, r.transform, layer) : BowTwin(sk, kept);
                if(!worn && tr != null) {
                    tr.gameObject.name = "RS_meshfx_layer";
                    tr.sharedMaterials = new[] { layer };
                }
            } else {
                var t = new GameObject("RS_meshfx_layer");
                t.transform.SetParent(r.transform, false);
                t.layer = r.gameObject.layer;
                t.AddComponent<MeshFilter>().sharedMesh = kept;
                tr = t.AddComponent<MeshRenderer>();
                tr.sharedMaterials = new[] { layer };
            }
            if(tr == null) return null;
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.receiveShadows = false;
            return tr;
        }

        // worn: the kept mesh on the fighter's own bones, so it follows every pose.
        // With a layer it takes the layer's material; bare, it stands empty to emit
        // from, with its own transform as root and the holder's scale cancelled.
        private static SkinnedMeshRenderer WornTwin(SkinnedMeshRenderer sk, Mesh kept, Transform holder, Material layer) {
            var t = new GameObject(layer != null ? "RS_meshfx_layer" : "RS_meshfx_emit");
            t.transform.SetParent(holder, false);
            t.layer = sk.gameObject.layer;
            if(layer == null) {
                t.transform.position = Vector3.zero;
                t.transform.rotation = Quaternion.identity;
                Vector3 hs = holder.lossyScale;
                t.transform.localScale = new Vector3(
                    1 / Mathf.Max(1e-4f, Mathf.Abs(hs.x)),
                    1 / Mathf.Max(1e-4f, Mathf.Abs(hs.y)),
                    1 / Mathf.Max(1e-4f, Mathf.Abs(hs.z)));
            }
            var s = t.AddComponent<SkinnedMeshRenderer>();
            s.sharedMesh = kept;
            s.bones = sk.bones;
            s.rootBone = layer != null ? sk.rootBone : t.transform;
            s.sharedMaterials = layer != null ? new[] { layer } : new Material[0];
            s.updateWhenOffscreen = true;
            s.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            s.receiveShadows = false;
            return s;
        }

        // a mesh on its own bones: a copy of the whole mesh with each vertex weighted
        // to its two nearest bones, cached per mesh
        private static SkinnedMeshRenderer BowTwin(SkinnedMeshRenderer sk, Mesh whole) {
            Transform[] bs = sk.bones;
            Mesh ws = sk.sharedMesh;
            if(bs == null || bs.Length == 0 || ws == null) return null;
            if(!bowMeshes.TryGetValue(whole, out Mesh bones) || bones == null) {
                // the mesh's bind poses, or rebuilt from the bones where they do not fit
                Matrix4x4[] bind = null;
                try { bind = ws.bindposes; }
                catch(Exception e) { RhSafe.Swallowed(e, "IxleVik\\MeshFxItem.cs", 425, "BowTwin"); }
                // Missing or mismatched bind poses are replaced by the current pose: each bone's
                // world-to-local matrix times the renderer's local-to-world matrix.
                if(bind == null || bind.Length != bs.Length) {
                    bind = new Matrix4x4[bs.Length];
                    for(int n = 0; n < bs.Length; n++)
                        bind[n] = bs[n] != null ? bs[n].worldToLocalMatrix * sk.transform.localToWorldMatrix
                            : Matrix4x4.identity;
                }
                var rest = new Vector3[bs.Length];
                // Each bone's origin in mesh space, which vertices are measured against.
                for(int n = 0; n < bs.Length; n++) rest[n] = bind[n].inverse.MultiplyPoint3x4(Vector3.zero);
                Vector3[] v = whole.vertices;
                var bw = new BoneWeight[v.Length];
                for(int n = 0; n < v.Length; n++) {
                    int near = -1, far = -1;
                    float dn = float.MaxValue, df = float.MaxValue;
                    for(int b = 0; b < rest.Length; b++) {
                        if(bs[b] == null) continue;
                        float d = (v[n] - rest[b]).sqrMagnitude;
                        // Tracks the nearest and second-nearest bones by squared distance; a new
                        // nearest moves the old one into second place.
                        if(d < dn) { far = near; df = dn; near = b; dn = d; }
                        else if(d < df) { far = b; df = d; }
                    }
                    // If every bone is null, vertices go fully to bone 0.
                    if(near < 0) near = 0;
                    if(far < 0) bw[n] = new BoneWeight { boneIndex0 = near, weight0 = 1 };
                    else {
                        // inverse-distance blend between the two nearest bones
                        float wn = 1f / Mathf.Max(1e-6f, Mathf.Sqrt(dn));
                        float wf = 1f / Mathf.Max(1e-6f, Mathf.Sqrt(df));
                        float sum = wn + wf;
                        bw[n] = new BoneWeight { boneIndex0 = near, weight0 = wn / sum,
                            boneIndex1 = far, weight1 = wf / sum };
                    }
                }
                // A copy of the whole mesh, so the source mesh is left unchanged.
                bones = UnityEngine.Object.Instantiate(whole);
                bones.name = "RS_meshfx_bowwhole";
                bones.boneWeights = bw;
                bones.bindposes = bind;
                bones.RecalculateBounds();
                bowMeshes[whole] = bones;
            }
            // A child of the source that shares its bones and root bone; with no materials it
            // draws nothing.
            var t = new GameObject("RS_meshfx_bow");
            t.transform.SetParent(sk.transform, false);
            t.layer = sk.gameObject.layer;
            var s = t.AddComponent<SkinnedMeshRenderer>();
            s.sharedMesh = bones;
            s.bones = bs;
            s.rootBone = sk.rootBone;
            s.sharedMaterials = new Material[0];
            s.updateWhenOffscreen = true;
            s.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            s.receiveShadows = false;
            return s;
        }

        /// <summary>
        /// Called every frame. It returns early unless forced, unless a settings version changed,
        /// or unless the rounded run target moved. Otherwise it recomputes every system and light
        /// from the saved Base values.
        /// </summary>
        private void Settings(bool force) {
            int all = MeshFxSettings.Version;
            int own = variant != null ? variant.Version : 0;
            bool reapply = force || all != seenAll || own != seenOwn;
            // The carrier's run amount in steps of 0.05. Off while somebody is previewing
            // the scene or nobody carries the weapon.
            float target = 0f;
            if(carrier != null && previewRoot == null && !MeshFxSettings.RunsNeutral(variant))
                target = Mathf.Round(MeshFxSettings.RunAmount(MeshFxSettings.Speed(carrier), variant) * 20) / 20;
            if(!reapply && Mathf.Approximately(target, runK)) return;
            // Only reapplied when a setting or the run changed.
            seenAll = all;
            seenOwn = own;
            runK = target;

            MeshFxSettings.Variant v = variant;
            float amount = MeshFxSettings.Get(MeshFxSettings.S.Amount, v);
            float strength = MeshFxSettings.Get(MeshFxSettings.S.Strength, v);
            float size = MeshFxSettings.Get(MeshFxSettings.S.Size, v);
            float spread = MeshFxSettings.Get(MeshFxSettings.S.Spread, v);
            // The running settings blend in with the run.
            float follow = MeshFxSettings.Get(MeshFxSettings.S.Follow, v) * runK;
            float trail = Mathf.Lerp(1f, MeshFxSettings.Get(MeshFxSettings.S.Trail, v), runK);
            float letGo = Mathf.Lerp(1f, MeshFxSettings.Get(MeshFxSettings.S.LetGo, v), runK);
            float bright = Mathf.Lerp(1f, MeshFxSettings.Get(MeshFxSettings.S.Brightness, v), runK);
            glowK = MeshFxSettings.Get(MeshFxSettings.S.Glow, v);
            lightK = MeshFxSettings.Get(MeshFxSettings.S.Light, v);

            foreach(Part part in parts) {
                foreach(Base b in part.Bases) {
                    ParticleSystem ps = b.Ps;
                    if(ps == null) continue;
                    var main = ps.main;
                    var em = ps.emission;
                    // Let-go acts only on world-space systems.
                    float wing = b.World ? letGo : 1f;
                    if(active) {
                        em.rateOverTimeMultiplier = b.Rate * amount * wing;
                        em.rateOverDistanceMultiplier = b.Dist * amount * wing;
                    }
                    // Each burst count is rebuilt from its saved value; curve modes use
                    // curveMultiplier.
                    for(int i = 0; i < b.Bursts.Length; i++) {
                        ParticleSystem.Burst burst = b.Bursts[i];
                        ParticleSystem.MinMaxCurve c = burst.count;
                        if(c.mode == ParticleSystemCurveMode.TwoConstants) { c.constantMin *= amount; c.constantMax *= amount; }
                        else if(c.mode == ParticleSystemCurveMode.Constant) c.constant *= amount;
                        else c.curveMultiplier *= amount;
                        burst.count = c;
                        em.SetBurst(i, burst);
                    }
                    // At least one particle. A Max of 200 at amount 0.5 gives 100, and at amount 0
                    // gives 2 through the 0.01 floor.
                    main.maxParticles = Mathf.Max(1, Mathf.RoundToInt(b.Max * Mathf.Max(amount, 0.01f)));
                    main.startSize = Scaled(b.Size, size);
                    main.startLifetimeMultiplier = b.Life * (b.World ? trail : 1f);
                    if(b.Shape) {
                        var shape = ps.shape;
                        // Spread is added to the authored offset and divided by the emitter's
                        // scale, like the authored offset itself.
                        shape.normalOffset = b.Offset + spread / b.EmitScale;
                    }
                    // Strength is capped at 1, and brightness applies only to world-space systems.
                    // The colour is rebuilt from the saved one only when this multiplier changes.
                    float mul = Mathf.Min(1f, strength) * (b.World ? bright : 1f);
                    if(!Mathf.Approximately(mul, b.ColorMul)) {
                        b.ColorMul = mul;
                        main.startColor = Faded(b.Color, mul);
                    }
                    // World-space particles inherit the emitter's velocity while it runs.
                    if(b.World) {
                        var iv = ps.inheritVelocity;
                        // Inherited velocity is on only while follow is above 0.001, that is,
                        // while the carrier runs.
                        if(follow > 0.001f) {
                            main.emitterVelocityMode = ParticleSystemEmitterVelocityMode.Transform;
                            iv.enabled = true;
                            iv.mode = ParticleSystemInheritVelocityMode.Current;
                            iv.curveMultiplier = follow;
                        } else if(iv.enabled) iv.enabled = false;
                    }
                }
                for(int k = 0; k < part.Lights.Length; k++) {
                    Light l = part.Lights[k];
                    if(l == null) continue;
                    var c = k < part.Lights.Length ? l.GetComponent<ME_LightCurves>() : null;
                    // Lights with a curve get its multiplier. Plain lights are set only while
                    // active, since after End SetAlpha drives their level.
                    if(c != null) c.GraphIntensityMultiplier = part.Peak[k] * lightK;
                    else if(active) l.intensity = part.Peak[k] * lightK;
                }
            }
            prevAlpha = -1; // brightness changed: reapply the alpha this frame
        }

        /// <summary>
        /// Scales only alpha and keeps colours. Gradients are copied with their alpha keys scaled;
        /// a factor near 1 returns the input as it is. The default branch covers the
        /// single-gradient and random-colour modes and keeps the mode.
        /// </summary>
        private static ParticleSystem.MinMaxGradient Faded(ParticleSystem.MinMaxGradient g, float k) {
            Color F(Color c) => new Color(c.r, c.g, c.b, c.a * k);
            Gradient G(Gradient src) {
                if(src == null) return null;
                GradientAlphaKey[] aks = src.alphaKeys;
                for(int i = 0; i < aks.Length; i++) aks[i].alpha *= k;
                var copy = new Gradient { mode = src.mode };
                copy.SetKeys(src.colorKeys, aks);
                return copy;
            }
            if(Mathf.Approximately(k, 1f)) return g;
            switch(g.mode) {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(F(g.color));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(F(g.colorMin), F(g.colorMax));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(G(g.gradientMin), G(g.gradientMax));
                default: return new ParticleSystem.MinMaxGradient(G(g.gradient)) { mode = g.mode };
            }
        }

        /// <summary>
        /// Does nothing after the first call. It stops the systems, which keep their live
        /// particles, and turns off light curves so SetAlpha's levels hold. With maxLife 2, removal
        /// comes 1.5 + 2 + 0.5 = 4 seconds later.
        /// </summary>
        internal void End() {
            if(!active) return;
            active = false;
            foreach(Part part in parts) {
                foreach(ME_LightCurves c in part.Curves) if(c != null) c.enabled = false;
                foreach(ParticleSystem ps in part.Ps)
                    if(ps != null && !ps.isStopped) ps.Stop(); // finish the particles still flying
            }
            removeAt = Time.time + FadeTime + maxLife + 0.5f;
        }

        /// <summary>
        /// Layer RGB is multiplied by glowK, and alpha by a and glowK capped at 1; a glowK of 2
        /// doubles the colour without raising alpha. Lights fade only after End.
        /// </summary>
        private void SetAlpha(float a) {
            foreach(Part part in parts) {
                if(part.Layer != null)
                    foreach((int prop, Color col) in part.Start)
                        part.Layer.SetColor(prop, new Color(col.r * glowK, col.g * glowK, col.b * glowK,
                            a * col.a * Mathf.Min(1, glowK)));
                if(!active)
                    for(int k = 0; k < part.Lights.Length; k++)
                        if(part.Lights[k] != null) part.Lights[k].intensity = a * part.Peak[k] * lightK;
            }
        }

        private void Update() {
            Settings(false); // pick up settings changes even without a new item

            // A preview runs on unscaled time.
            float dt = previewRoot != null ? Time.unscaledDeltaTime : Time.deltaTime;
            if(active && alpha < 1f) alpha = Mathf.Min(1f, alpha + dt / FadeTime);
            if(!active && alpha > 0f) alpha = Mathf.Max(0f, alpha - dt / FadeTime);
            // Colours are written only when the alpha changed, or when Settings reset prevAlpha.
            if(alpha != prevAlpha) {
                SetAlpha(alpha);
                prevAlpha = alpha;
            }
            if(!active && Time.time >= removeAt) {
                Destroy(gameObject);
                return;
            }

            // every quarter second each layer copy follows its mesh's visibility
            if(Time.unscaledTime >= nextCheck) {
                nextCheck = Time.unscaledTime + 0.25f;
                foreach(Part p in parts) {
                    if(p.R == null || p.Twin == null) continue;
                    // In an interface copy, a layer whose shader grabs the screen stays hidden.
                    bool show = p.R.enabled && glowK > 0.001f
                                && !(uiCopy && Grabs(p.Layer));
                    if(p.Twin.enabled != show) p.Twin.enabled = show;
                }
            }
        }

        // A preview moves its root: particles in world space do not follow a moved
        // transform, so they are shifted by how far it moved.
        private void LateUpdate() {
            if(previewRoot == null) return;
            Vector3 now = previewRoot.position;
            Vector3 delta = now - previewAt;
            previewAt = now;
            // The first frame only records the position, so a move made before the preview began
            // is not applied.
            if(!previewSeen) { previewSeen = true; return; }
            if(delta.sqrMagnitude < 1e-8f) return;
            foreach(ParticleSystem ps in previewFree) {
                if(ps == null || ps.particleCount == 0) continue;
                int cap = ps.main.maxParticles;
                // Grown to this system's cap, so GetParticles can return all of its live
                // particles.
                if(buf == null || buf.Length < cap) buf = new ParticleSystem.Particle[cap];
                int n = ps.GetParticles(buf);
                for(int k = 0; k < n; k++) buf[k].position += delta;
                ps.SetParticles(buf, n);
            }
        }

        // Makes the glow follow a moving preview root, with the move carried next frame.
        internal void SetPreview(Transform root) {
            previewRoot = root;
            previewSeen = false;
            uiCopy = true;
            previewFree.Clear();
            foreach(Part p in parts) foreach(ParticleSystem ps in p.Ps) {
                if(ps == null) continue;
                var main = ps.main;
                // A preview's particles run on real time.
                main.useUnscaledTime = true;
                // Only world-space systems need their particles shifted; local ones follow the
                // root by themselves.
                if(main.simulationSpace == ParticleSystemSimulationSpace.World) previewFree.Add(ps);
                var coll = ps.collision;
                if(coll.enabled && coll.type == ParticleSystemCollisionType.World) {
                    coll.type = ParticleSystemCollisionType.Planes;
                    // A plane at the preview's root as the floor.
                    coll.SetPlane(0, Ground(root));
                }
                // Each system is also passed to MeshFxCloud.Preview.
                MeshFxCloud.Preview(ps);
            }
            Interface();
        }

        // In an interface copy, particle renderers whose materials grab the screen or
        // darken what is under them are hidden, and so is a grabbing layer.
        internal void Interface() {
            uiCopy = true;
            foreach(Part p in parts) {
                foreach(ParticleSystem ps in p.Ps) {
                    var pr = ps != null ? ps.GetComponent<ParticleSystemRenderer>() : null;
                    if(pr != null && (Grabs(pr.sharedMaterials) || Grabs(pr.trailMaterial) || Darkens(pr.sharedMaterials)))
                        pr.enabled = false;
                }
                if(p.Twin != null && Grabs(p.Layer)) p.Twin.enabled = false;
            }
        }

        /// <summary>
        /// True when the shader name contains Distort, Refract, Grab or Heat, in any case; false
        /// for a null material or shader.
        /// </summary>
        internal static bool Grabs(Material m) {
            if(m == null || m.shader == null) return false;
            string n = m.shader.name;
            return n.IndexOf("Distort", StringComparison.OrdinalIgnoreCase) >= 0
                   || n.IndexOf("Refract", StringComparison.OrdinalIgnoreCase) >= 0
                   || n.IndexOf("Grab", StringComparison.OrdinalIgnoreCase) >= 0
                   || n.IndexOf("Heat", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True if any material in the array grabs; a null array gives false.
        /// </summary>
        internal static bool Grabs(Material[] ms) {
            if(ms != null) foreach(Material m in ms) if(Grabs(m)) return true;
            return false;
        }

        // A material whose blend mode is above 1.5 darkens what is under it.
        private static bool Darkens(Material[] ms) {
            // Null materials and those without a _BlendMode property do not count.
            if(ms != null) foreach(Material m in ms)
                if(m != null && m.HasProperty("_BlendMode")
                   && m.GetFloat("_BlendMode") > 1.5f)
                    return true;
            return false;
        }

        /// <summary>
        /// Removes the ground and, for each part, the layer copy, the prefab instance, the emitter
        /// helper, the moved lights, the proxy mesh and the layer material. Meshes in the shared
        /// bowMeshes cache are kept.
        /// </summary>
        private void OnDestroy() {
            if(ground != null) Destroy(ground.gameObject);
            foreach(Part p in parts) {
                if(p.Twin != null) Destroy(p.Twin.gameObject);
                if(p.Inst != null) Destroy(p.Inst);
                if(p.Emit != null) Destroy(p.Emit);
                foreach(var g in p.Moved) if(g != null) Destroy(g);
                if(p.OwnMesh != null) Destroy(p.OwnMesh);
                if(p.Layer != null) Destroy(p.Layer);
            }
            parts.Clear();
        }
    }
}
