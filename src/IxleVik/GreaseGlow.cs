/*
 * Dresses a player's held weapon in the visual coat for its grease status. The component polls
 * each frame for the current coat and the held item instance, and when either changes it clears
 * and rebuilds. A rebuild measures the blade from its meshes, then either takes a mesh-shaped coat
 * from MeshFx or clones tuned emitters from bundle or vanilla item prefabs into a box over the
 * blade's far part, adds falling drops for bleed and poison, and hangs two swing ribbons. Clear
 * has to run before every rebuild and on destroy, since it resumes paused auras and removes what
 * the build parented to the weapon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RuneheimCore;
using UnityEngine;

namespace IxleVik
{
    /// a weapon's status coat: particle layers over the blade (or the mesh-shaped coat instead),
    /// drips for bleed and poison, and ribbons off the blade while it swings fast
    public class GreaseGlow : MonoBehaviour
    {
        /// <summary>
        /// materials picked out of the blight bundle, one per kind, cached statically so every coat
        /// on every player shares the lookup
        /// </summary>
        private static readonly Dictionary<M, Material> mats = new Dictionary<M, Material>();

        /// <summary>
        /// reads VisEquipment's private right-hand item instance, the object the coat is parented
        /// to; the left-hand reference below is the fallback when the right is empty
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> Right = RhSafe.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> Left = RhSafe.FieldRef<VisEquipment, GameObject>("m_leftItemInstance");

        /// <summary>
        /// one emission layer of a coat, read by Emit; when Vanilla is set, only Rate, A and B are
        /// used and the rest of the fields are ignored
        /// </summary>
        internal class Part
        {
            /// <summary>
            /// Prefab names the bundle effect, Child the emitter inside it matched by exact name,
            /// and MatHint a case-insensitive substring of the emitter's material name
            /// </summary>
            public string Prefab, Child, MatHint;
            public bool Outline;
            /// <summary>
            /// Rate is particles per second for bundle parts but a multiplier on the vanilla
            /// system's own rates for vanilla parts
            /// </summary>
            public float Rate, SizeMin, SizeMax, LifeMin, LifeMax;
            /// <summary>
            /// in Emit this flag doesn't change the simulation space, which stays Local; it only
            /// scales start lifetime by 0.6
            /// </summary>
            public bool World;
            public float Gravity, SpeedMin, SpeedMax;
            /// <summary>
            /// A and B are the two ends of a random start colour; when A is null the emitter keeps
            /// its own colour
            /// </summary>
            public Color? A, B;
            /// <summary>
            /// Noise above zero switches on the noise module at half this strength; NoiseFreq is
            /// its frequency
            /// </summary>
            public float Noise, NoiseFreq = 2f;
            /// <summary>
            /// item prefab names looked up in ObjectDB in order, the first one found supplies the
            /// particle systems
            /// </summary>
            public string[] Vanilla;
        }

        internal class Fx
        {
            /// <summary>
            /// the layers emitted over the blade, in order
            /// </summary>
            public Part[] Parts;
            public Color Trail;
            /// <summary>
            /// index of the part whose material the swing ribbons borrow, 0 unless set; Shock uses
            /// 1, its Coat_Shock layer
            /// </summary>
            public int TrailFrom;

            /// <summary>
            /// shorthand builder for a Part in argument order prefab, child, rate, size min/max,
            /// life min/max, then optional world, gravity, speed min/max, colours, noise,
            /// frequency, material hint and outline; B falls back to A, so passing one colour makes
            /// the start colour a single value
            /// </summary>
            private static Part P(string prefab, string child, float rate, float s0, float s1, float l0, float l1,
                bool world = false, float gravity = 0f, float v0 = 0f, float v1 = 0f, Color? a = null, Color? b = null,
                float noise = 0f, float freq = 2f, string mat = null, bool outline = false) =>
                new Part
                {
                    Prefab = prefab, Child = child, MatHint = mat, Outline = outline, Rate = rate,
                    SizeMin = s0, SizeMax = s1, LifeMin = l0, LifeMax = l1, World = world, Gravity = gravity,
                    SpeedMin = v0, SpeedMax = v1, A = a, B = b ?? a, Noise = noise, NoiseFreq = freq
                };

            /// <summary>
            /// coat look per status; Burn, Frost and Rot reuse vanilla item particles, the rest
            /// clone named emitters out of bundle prefabs
            /// </summary>
            private static readonly Dictionary<StatusType, Fx> all = new Dictionary<StatusType, Fx>
            {
                [StatusType.Banish] = new Fx
                {
                    Trail = new Color(1f, 0.85f, 0.45f),
                    Parts = new[]
                    {
                        P("RS_fx_Coat_Banish", "Holy-Flash", 200f, .03f, .05f, .3f, .5f, false, 0f, 0f, 0f,
                            new Color(1f, .8f, .35f, .6f), new Color(1f, .9f, .55f, .6f), 0f, 2f, null, true),
                        P("RS_fx_Coat_Banish", "Holy-Flash2", 40f, .10f, .15f, .5f, .8f, false, 0f, 0f, 0f,
                            new Color(1f, .82f, .40f, .35f)),
                        P("RS_fx_Coat_Banish", "Holy-Flash", 18f, .025f, .045f, 1.2f, 1.8f, true, -0.12f, .05f, .15f,
                            new Color(1f, .85f, .45f), new Color(1f, .95f, .7f), 0.12f, 0.8f),
                    }
                },
                [StatusType.Madness] = new Fx
                {
                    Trail = new Color(1f, .88f, .2f),
                    Parts = new[]
                    {
                        P("RS_fx_Coat_Madness", "FlameEmission-Smoke", 45f, .08f, .13f, .6f, .9f, true, -0.15f, 0f, 0f, new Color(1f, .82f, .12f, .8f), new Color(1f, .92f, .40f, .8f), 0.25f, 1.2f),
                        P("RS_fx_Coat_Madness", "FlameEmission-Smoke2", 20f, .10f, .16f, .8f, 1.1f, false, 0f, 0f, 0f, new Color(.9f, .75f, .1f, .5f), null, 0.15f, 1f),
                    }
                },
                [StatusType.Sleep] = new Fx
                {
                    Trail = new Color(.72f, .55f, 1f),
                    Parts = new[]
                    {
                        P("RS_fx_Coat_Sleep", "Magic-Light", 14f, .06f, .10f, .6f, .9f, false, 0f, 0f, 0f, new Color(.7f, .55f, 1f), new Color(.85f, .75f, 1f)),
                        P("RS_fx_Coat_Sleep", "Magic-Flash", 30f, .06f, .09f, .8f, 1.1f, false, 0f, 0f, 0f, new Color(.6f, .45f, 1f, .5f)),
                        P("RS_fx_SleepAura", "Magic-Smoke", 7f, .16f, .26f, 1.4f, 1.9f, true, -0.05f, 0f, 0f, new Color(.7f, .55f, 1f, .4f), null, 0.25f, 0.7f),
                    }
                },
                [StatusType.Poison] = new Fx
                {
                    Trail = new Color(.4f, .7f, .2f),
                    Parts = new[]
                    {
                        P("RS_fx_PoisonCloud", "Poison-Smoke", 40f, .20f, .30f, .8f, 1.2f, false, 0f, 0f, 0f, new Color(.28f, .55f, .12f, .6f), new Color(.38f, .68f, .18f, .6f), 0.1f, 1f, "Alpha"),
                        P("RS_fx_PoisonCloud", "Poison-Smoke", 16f, .28f, .42f, 1.1f, 1.6f, true, -0.03f, 0f, 0f, new Color(.2f, .45f, .08f, .45f), new Color(.3f, .55f, .12f, .45f), 0.2f, 0.8f, "Additive"),
                        P("RS_fx_Coat_Poison", "Poison-Smoke2", 20f, .12f, .18f, .6f, .9f, false, 0f, 0f, 0f, new Color(.45f, .8f, .2f, .5f)),
                    }
                },
                [StatusType.DeathBlight] = new Fx
                {
                    Trail = new Color(.55f, .62f, .55f),
                    Parts = new[]
                    {
                        P("RS_fx_Coat_Blight", "Dark-SmokeSwarm2", 40f, .20f, .30f, .8f, 1.2f, false, 0f, 0f, 0f, new Color(.06f, .07f, .06f, .75f), new Color(.16f, .17f, .15f, .75f), 0.1f, 1f),
                        P("RS_fx_Coat_Blight", "Dark-SmokeSwarm2", 14f, .28f, .42f, 1.1f, 1.6f, true, -0.03f, 0f, 0f, new Color(.10f, .11f, .10f, .5f), new Color(.20f, .21f, .19f, .5f), 0.2f, 0.8f),
                        P("RS_fx_Coat_Blight", "Dark-Flash2", 12f, .10f, .15f, .8f, 1.1f, false, 0f, 0f, 0f, new Color(.6f, .7f, .62f, .3f)),
                    }
                },
                [StatusType.Bleed] = new Fx
                {
                    Trail = new Color(.3f, .01f, .02f),
                    Parts = new[]
                    {
                        P("RS_fx_Coat_Blight", "Dark-Flash3", 220f, .025f, .045f, .3f, .5f, false, 0f, 0f, 0f, new Color(.40f, .010f, .020f, .55f), new Color(.55f, .020f, .030f, .55f), 0f, 2f, null, true),
                    }
                },
                [StatusType.Burn] = new Fx
                {
                    Trail = new Color(1f, .5f, .12f),
                    Parts = new[]
                    {
                        new Part { Vanilla = new[] { "SwordDyrnwyn", "SwordIronFire", "Torch" }, Rate = .55f },
                    }
                },
                [StatusType.Frost] = new Fx
                {
                    Trail = new Color(.75f, .9f, 1f),
                    Parts = new[]
                    {
                        new Part { Vanilla = new[] { "MaceSilver" }, Rate = .8f },
                    }
                },
                [StatusType.Shock] = new Fx
                {
                    Trail = new Color(.6f, .8f, 1f),
                    TrailFrom = 1,
                    Parts = new[]
                    {
                        P("RS_fx_ShockAura", "Lightning-Lightning4", 30f, .05f, .09f, .06f, .12f, false, 0f, 0f, 0f, null, null, 0f, 2f, null, true),
                        P("RS_fx_Coat_Shock", "Lightning-Lightning2", 12f, .04f, .07f, .05f, .10f),
                        P("RS_fx_ShockAura", "Lightning-Lightning", 12f, .05f, .08f, .05f, .10f),
                    }
                },
                [StatusType.Rot] = new Fx
                {
                    Trail = new Color(.9f, .3f, .1f),
                    Parts = new[]
                    {
                        new Part { Vanilla = new[] { "MaceSilver" }, Rate = .9f, A = new Color(.85f, .22f, .08f), B = new Color(1f, .38f, .12f) },
                    }
                }
            };

            /// <summary>
            /// a status without an entry gets the Banish coat, so callers always get a non-null Fx
            /// </summary>
            public static Fx Of(StatusType s) => all.TryGetValue(s, out var d) ? d : all[StatusType.Banish];
        }

        /// <summary>
        /// material kinds Mat picks by name: Glow is a Flash material without Alpha in its name,
        /// Soft a Flash with Alpha, Smoke a Smoke with Alpha, Haze a Smoke without Alpha
        /// </summary>
        internal enum M { Glow, Soft, Smoke, Haze }

        /// <summary>
        /// finds a material of the given kind among the distinct materials on the blight bundle's
        /// particle renderers, falling back to the first material found; the result is cached per
        /// kind even when it is null, so the bundle is searched at most once per kind
        /// </summary>
        internal static Material Mat(M kind)
        {
            if (mats.TryGetValue(kind, out var m)) return m;
            // when the bundle can't be loaded the list is empty and every kind resolves to null
            var bundle = SoulsBundle.Effect("RS_fx_Coat_Blight", 61f, 1f, 60f, true);
            var all = bundle != null
                ? bundle.GetComponentsInChildren<ParticleSystemRenderer>(true)
                    .Select(r => r.sharedMaterial).Where(x => x != null).Distinct().ToList()
                : new List<Material>();
            m = kind == M.Smoke ? all.FirstOrDefault(x => NameHas(x, "Smoke") && NameHas(x, "Alpha"))
                : kind == M.Soft ? all.FirstOrDefault(x => NameHas(x, "Flash") && NameHas(x, "Alpha"))
                : kind == M.Glow ? all.FirstOrDefault(x => NameHas(x, "Flash") && !NameHas(x, "Alpha"))
                : all.FirstOrDefault(x => NameHas(x, "Smoke") && !NameHas(x, "Alpha"));
            m = m ?? all.FirstOrDefault();
            mats[kind] = m;
            return m;
        }

        /// one child of an asset-bundle prefab, or null
        internal static ParticleSystem Source(Part part)
        {
            // the first emitter whose name equals Child and whose material name contains MatHint
            // wins; with no hint the first same-named emitter is taken
            var go = SoulsBundle.Effect(part.Prefab, 3f, 1f, 0f, false);
            if (go == null) return null;
            // emitters are matched by name; the MatHint picks between same-named ones by material
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps.name != part.Child) continue;
                var r = ps.GetComponent<ParticleSystemRenderer>();
                if (part.MatHint == null || (r != null && r.sharedMaterial != null && r.sharedMaterial.name.IndexOf(part.MatHint, StringComparison.OrdinalIgnoreCase) >= 0))
                    return ps;
            }
            // reached when the prefab loads but no emitter matches, so a wrong Child or MatHint
            // shows up in the log
            Plugin.Log.LogWarning("Greases: no '" + part.Child + "' in " + part.Prefab);
            return null;
        }

        /// <summary>
        /// vanilla prefab names whose emitters have already been logged; HashSet.Add returns true
        /// only the first time, so each is logged once per session
        /// </summary>
        private static readonly HashSet<string> vanillaLogged = new HashSet<string>();

        /// <summary>
        /// clones one bundle emitter into a new inactive "Layer" under parent, strips it down to a
        /// bare looping particle system, fits its shape to the blade box and starts it; vanilla
        /// parts are handed off to EmitVanilla instead
        /// </summary>
        private static void Emit(Transform parent, Vector3 box, Part part, GameObject inst)
        {
            if (part.Vanilla != null) { EmitVanilla(parent, box, part); return; }
            var source = Source(part);
            if (source == null) return;
            // built inactive and switched on once tuned
            var layer = new GameObject("Layer");
            layer.SetActive(false);
            layer.transform.SetParent(parent, false);
            // the clone is reset to the layer's origin, rotation and unit scale so the emitter
            // sits at the centre of the coat box whatever its transform was in the prefab
            var child = GameObject.Instantiate(source.gameObject, layer.transform, false);
            child.transform.localPosition = Vector3.zero;
            child.transform.localRotation = Quaternion.identity;
            child.transform.localScale = Vector3.one;
            // the bundle child's own children, lights and scripts go
            foreach (var ct in child.transform.Cast<Transform>().ToList()) Destroy(ct.gameObject);
            foreach (var l in child.GetComponentsInChildren<Light>(true)) Destroy(l);
            foreach (var b in child.GetComponents<MonoBehaviour>()) if (b != null) Destroy(b);
            var ps = child.GetComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.duration = 1f;
            main.playOnAwake = true;
            main.prewarm = false;
            main.startDelay = 0f;
            main.stopAction = ParticleSystemStopAction.None;
            // a coat is worn tight over the metal
            var tight = 0.6f * (part.Prefab == "RS_fx_Coat_Blight" ? 0.7f : 1f);
            var reach = part.World ? 0.6f : 1f;
            // world-flagged parts live 0.6 as long, so Madness's first layer lasts .36 to .54
            // seconds instead of .6 to .9
            main.startLifetime = new ParticleSystem.MinMaxCurve(part.LifeMin * reach, part.LifeMax * reach);
            main.startSpeed = new ParticleSystem.MinMaxCurve(part.SpeedMin * 0.5f, part.SpeedMax * 0.5f);
            main.startSize3D = false;
            main.startSize = new ParticleSystem.MinMaxCurve(part.SizeMin * tight, part.SizeMax * tight);
            if (part.A.HasValue) main.startColor = new ParticleSystem.MinMaxGradient(part.A.Value, part.B ?? part.A.Value);
            // alpha runs 0 at birth, 1 by a fifth of the lifetime, holds to 0.6 and falls to 0 at
            // death, multiplying the start colour so particles fade in and out instead of popping
            if (part.A.HasValue)
            {
                // a fade in and out painted on the colour over lifetime
                var col = ps.colorOverLifetime;
                col.enabled = true;
                var fade = new Gradient();
                fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .2f), new GradientAlphaKey(1f, Tight), new GradientAlphaKey(0f, 1f) });
                col.color = fade;
            }
            main.gravityModifier = part.Gravity * 0.5f;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // Shape scaling lets the emitter follow the weapon's scale through the box shape while
            // particle sizes stay as set
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.maxParticles = 200;
            var em = ps.emission;
            em.enabled = true;
            // filled layers emit at three quarters of the table rate, so Sleep's 14 per second
            // becomes 10.5; outline layers keep the full rate
            em.rateOverTime = part.Rate * (part.Outline ? 1f : .75f);
            em.rateOverDistance = 0f;
            em.burstCount = 0;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // filled layers spawn anywhere inside 85% of the box and fly in random directions
            shape.scale = box * 0.85f;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            shape.randomDirectionAmount = 1f;
            // outline layers instead spawn on the edges of the full box with no random direction,
            // tracing the blade's outline
            if (part.Outline)
            {
                shape.shapeType = ParticleSystemShapeType.BoxEdge;
                shape.scale = box;
                shape.randomDirectionAmount = 0f;
            }
            // every module the prefab emitter might carry that would move particles off the blade,
            // spawn more or emit light is switched off
            var vel = ps.velocityOverLifetime; vel.enabled = false;
            var limit = ps.limitVelocityOverLifetime; limit.enabled = false;
            var force = ps.forceOverLifetime; force.enabled = false;
            var sub = ps.subEmitters; sub.enabled = false;
            var coll = ps.collision; coll.enabled = false;
            var trails = ps.trails; trails.enabled = false;
            var lights = ps.lights; lights.enabled = false;
            var noise = ps.noise;
            // a weak flicker is enough
            if (part.Noise > 0f)
            {
                noise.enabled = true;
                noise.strength = part.Noise * .5f;
                noise.frequency = part.NoiseFreq;
                noise.scrollSpeed = (ParticleSystem.MinMaxCurve)Tight;
            }
            else noise.enabled = false;
            var r = child.GetComponent<ParticleSystemRenderer>();
            if (r != null)
            {
                // horizontal and vertical billboards lie flat or upright in world space, which
                // would look wrong on a weapon that turns; plain billboards always face the camera
                if (r.renderMode == ParticleSystemRenderMode.HorizontalBillboard || r.renderMode == ParticleSystemRenderMode.VerticalBillboard)
                    r.renderMode = ParticleSystemRenderMode.Billboard;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                // mesh particles become billboards
                if (r.renderMode == ParticleSystemRenderMode.Mesh) r.renderMode = ParticleSystemRenderMode.Billboard;
                // stretched particles become billboards, unless the component is a moving
                // lightning bolt
                if (r.renderMode == ParticleSystemRenderMode.Stretch)
                {
                    // a stretched emitter keeps its stretch only when it is a Lightning child with
                    // a positive top speed, since a stretch of a still particle has no direction
                    if (!part.Child.StartsWith("Lightning") || part.SpeedMax <= 0f) r.renderMode = ParticleSystemRenderMode.Billboard;
                }
                // a kept stretch stays short and ignores the camera's motion
                if (r.renderMode == ParticleSystemRenderMode.Stretch)
                {
                    // velocity scale is capped at 0.1 so a bolt's length follows its own speed
                    // only weakly
                    r.velocityScale = Mathf.Min(r.velocityScale, 0.1f);
                    r.cameraVelocityScale = 0f;
                }
                // no particle grows past half the screen when the camera is close
                r.maxParticleSize = 0.5f;
            }
            layer.SetActive(true);
            // Play with true also starts any child particle systems, though the clone's children
            // were already destroyed
            ps.Play(true);
        }

        /// drops that fall off the blade and die where they land
        private static void BloodDrips(Transform parent, Vector3 box, Color a, Color b)
        {
            var go = new GameObject("RS_BloodDrips");
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            var r = go.GetComponent<ParticleSystemRenderer>();
            // the Soft material from Mat, which may be null when the bundle is missing
            r.sharedMaterial = Mat(M.Soft);
            // clears anything the fresh system may have started before it is configured
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.duration = 1f;
            main.playOnAwake = true;
            main.prewarm = false;
            // world space leaves drops where they were shed instead of dragging them with the
            // swinging blade
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.06f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.026f, 0.045f);
            main.gravityModifier = 1f;
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            main.maxParticles = 80;
            var em = ps.emission;
            em.enabled = true;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(6f, 10f);
            // 0.9 drops are added per unit the emitter travels on top of the 6 to 10 per second,
            // so swings shed more
            em.rateOverDistance = 0.9f;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = box * 0.8f;
            shape.randomDirectionAmount = 0f;
            var inh = ps.inheritVelocity;
            inh.enabled = true;
            // with Initial mode each drop takes 35% of the emitter's velocity at birth and keeps
            // it, so drops fly a little along the swing before falling
            inh.mode = ParticleSystemInheritVelocityMode.Initial;
            inh.curveMultiplier = 0.35f;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // size is 0.6 of the start size at birth, full by 12% of the lifetime, and 0.8 at
            // death
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.6f), new Keyframe(0.12f, 1f), new Keyframe(1f, 0.8f)));
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var fade = new Gradient();
            // colour darkens slightly toward the end; alpha rises by 5% of the lifetime and falls
            // over the last 15%
            fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.85f, 0.8f, 0.8f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .05f), new GradientAlphaKey(1f, .85f), new GradientAlphaKey(0f, 1f) });
            col.color = fade;
            var coll = ps.collision;
            coll.enabled = true;
            coll.type = ParticleSystemCollisionType.World;
            coll.mode = ParticleSystemCollisionMode.Collision3D;
            coll.quality = ParticleSystemCollisionQuality.Low;
            // lifetime loss 1 removes a drop on its first hit and zero bounce keeps it from
            // rebounding first
            coll.lifetimeLoss = 1f;
            coll.bounce = 0f;
            coll.radiusScale = 0.5f;
            // layers are looked up by name; a name that isn't defined contributes no layer to the
            // mask
            coll.collidesWith = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
            // stretch mode draws each drop as a streak along its motion, 1.6 times its size plus
            // 0.035 of its speed, and camera motion is ignored
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.035f;
            r.lengthScale = 1.6f;
            r.cameraVelocityScale = 0f;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.maxParticleSize = 0.08f;
            go.SetActive(true);
            ps.Play(true);
        }

        /// <summary>
        /// case-insensitive substring test on a material's name, used by Mat to sort materials by
        /// kind
        /// </summary>
        internal static bool NameHas(Material x, string w) => x.name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;

        /// a vanilla item's own particle systems as a coat - the first of the names found
        private static void EmitVanilla(Transform parent, Vector3 box, Part part)
        {
            GameObject src = null;
            string used = null;
            foreach (var name in part.Vanilla)
            {
                // returns null for every name while ObjectDB isn't loaded yet, which ends in the
                // warning below
                src = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                if (src != null) { used = name; break; }
            }
            if (src == null) { Plugin.Log.LogWarning("Greases: none of " + string.Join(", ", part.Vanilla) + " found for a coat"); return; }
            var all = src.GetComponentsInChildren<ParticleSystem>(true);
            // which emitters the vanilla item runs, with what materials
            if (vanillaLogged.Add(used))
                Plugin.Log.LogInfo("Greases: coat from " + used + ": " + string.Join(", ",
                    all.Select(x => x.name + " (" + ((x.GetComponent<ParticleSystemRenderer>())?.sharedMaterial?.name ?? "-") + ")")));
            foreach (var emitter in all)
            {
            // built inactive and switched on once tuned
            var layer = new GameObject("Layer");
            layer.SetActive(false);
            layer.transform.SetParent(parent, false);
            var go = GameObject.Instantiate(emitter.gameObject, layer.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            foreach (var ct in go.transform.Cast<Transform>().ToList()) Destroy(ct.gameObject);
            foreach (var l in go.GetComponentsInChildren<Light>(true)) Destroy(l);
            foreach (var b in go.GetComponents<MonoBehaviour>()) if (b != null) Destroy(b);
            var ps = go.GetComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.stopAction = ParticleSystemStopAction.None;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            if (part.A.HasValue)
            {
                // the coat's colour at the alpha the system already had; a colour gradient
                // keeps only its alpha keys, on white
                var fullAlpha = main.startColor;
                // the vanilla start alpha is kept; for example Rot's alpha 1 colours over a system
                // with start alpha .5 become alpha .5; in modes other than a single colour the
                // maximum colour's alpha is used
                float dim = fullAlpha.mode == ParticleSystemGradientMode.Color ? fullAlpha.color.a : fullAlpha.colorMax.a;
                var ca = part.A.Value;
                var cb = part.B ?? part.A.Value;
                ca.a *= dim;
                cb.a *= dim;
                main.startColor = new ParticleSystem.MinMaxGradient(ca, cb);
                var col = ps.colorOverLifetime;
                // a colour-over-lifetime that tinted the particles would shift the coat colour, so
                // it is replaced by white carrying only its alpha keys, or a default 0, 1, 0 fade
                // when it wasn't a gradient
                if (col.enabled)
                {
                    var cg = col.color.mode == ParticleSystemGradientMode.Gradient ? col.color.gradient : null;
                    var white = new Gradient();
                    var wa = cg != null ? cg.alphaKeys
                        : new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .2f), new GradientAlphaKey(0f, 1f) };
                    white.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, wa);
                    col.color = white;
                }
            }
            var em = ps.emission;
            // Rate scales the system's own emission, so Burn's .55 keeps 55% of the torch or sword
            // particle count, both over time and over distance
            em.rateOverTimeMultiplier *= part.Rate;
            em.rateOverDistanceMultiplier *= part.Rate;
            main.startSizeMultiplier *= 0.75f;
            main.startSpeedMultiplier *= 0.5f;
            main.gravityModifierMultiplier *= 0.5f;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // whatever shape the vanilla emitter had is replaced by a box over 85% of the coat so
            // its particles cover the blade
            shape.scale = box * 0.85f;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            var sub = ps.subEmitters; sub.enabled = false;
            var lights = ps.lights; lights.enabled = false;
            var r = go.GetComponent<ParticleSystemRenderer>();
            if (r != null)
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            layer.SetActive(true);
            ps.Play(true);
            }
        }

        /// the material the trail part's own particle system draws with, for the trail to
        /// match - failing that, the basic glow
        internal static Material TrailMat(Fx fx)
        {
            // a vanilla part or an out-of-range TrailFrom gives no bundle source; Source may also
            // log a warning when the emitter isn't found
            var src = fx.Parts.Length > fx.TrailFrom && fx.Parts[fx.TrailFrom].Vanilla == null
                ? Source(fx.Parts[fx.TrailFrom]) : null;
            var r = src != null ? src.GetComponent<ParticleSystemRenderer>() : null;
            return r != null && r.sharedMaterial != null ? r.sharedMaterial : Mat(M.Glow);
        }

        /// <summary>
        /// the player and equipment visuals read from this GameObject in Awake
        /// </summary>
        private Player p;
        private VisEquipment vis;
        /// <summary>
        /// the weapon instance the current coat is built on, compared each frame to detect a weapon
        /// change
        /// </summary>
        private GameObject on;
        /// <summary>
        /// root object of the emitted layers, placed at the coat box centre; null means nothing is
        /// built and forces a rebuild
        /// </summary>
        private GameObject glow;
        /// <summary>
        /// the coat definition currently shown, compared each frame to detect a coat change
        /// </summary>
        private Greases.Def shown;
        private TrailRenderer swing;
        /// <summary>
        /// the two swing ribbons built by Build, toggled by Update
        /// </summary>
        private ME_TrailRendererNoise[] trails;
        /// <summary>
        /// empty object at the blade's far end whose movement measures swing speed
        /// </summary>
        private Transform tip;
        private Vector3 lastTip;
        private bool haveTip;
        // the mesh-shaped coat, drawn instead of the layers
        private GameObject meshCoat;
        /// <summary>
        /// the MeshFx.On value the coat was built under, so toggling the mesh look rebuilds it
        /// </summary>
        private bool meshLook;

        private const float Tight = 0.6f;

        /// the weapon wearing the mesh-shaped coat, and which status - null when none
        internal GameObject MeshOn => meshCoat != null ? on : null;

        /// <summary>
        /// Bleed stands in as the reported status when no coat is shown
        /// </summary>
        internal StatusType MeshStatus => shown != null ? shown.Status : StatusType.Bleed;

        private void Awake()
        {
            p = GetComponent<Player>();
            vis = GetComponent<VisEquipment>();
        }

        private void Update()
        {
            // no coat means the component is no longer wanted, so it removes its objects and then
            // itself
            var d = Greases.Coat(p);
            if (d == null) { Clear(); Destroy(this); return; }
            var inst = vis != null ? (Right(vis) ?? Left(vis)) : null;
            var heldAfflicted = Greases.HeldAfflicted(p);
            // while the held item is afflicted the coat is hidden by treating the hand as empty
            if (heldAfflicted) inst = null;
            // a rebuild happens when the held instance, the coat, the mesh-look setting changes or
            // the glow object is gone
            if (inst != on || d != shown || glow == null || meshLook != MeshFx.On)
            {
                meshLook = MeshFx.On;
                Clear();
                // with nothing held the coat stays cleared; glow is null, so this branch runs
                // again on the next frame and the coat appears once a weapon is held
                if (inst == null) return;
                on = inst;
                shown = d;
                Build(inst, d);
            }
            // Build leaves trails and tip null when Blade finds no usable meshes, and the ribbons
            // are skipped
            if (trails == null || tip == null) return;
            // the ribbons only draw while the weapon swings fast in an attack
            var pos = tip.position;
            // speed is tip travel per second, with the frame time floored at 1 ms; for example 0.1
            // units in 0.016 s gives 6.25, above 4, so ribbons draw; right after a rebuild haveTip
            // is false and speed reads 0
            var speed = haveTip ? (pos - lastTip).magnitude / Mathf.Max(Time.deltaTime, 0.001f) : 0f;
            lastTip = pos;
            haveTip = true;
            var cb = GetComponent<CaldeNia.Controller>();
            // either the CaldeNia controller's Attacking flag or the player's own InAttack counts
            // as attacking
            var attacking = (cb != null && cb.Attacking) || p.InAttack();
            var active = attacking && speed > 4f;
            foreach (var t in trails) if (t != null) t.IsActive = active;
        }

        /// <summary>
        /// glow is created before measuring so a failed measure still leaves it set, which stops
        /// Update from rebuilding every frame
        /// </summary>
        private void Build(GameObject inst, Greases.Def d)
        {
            glow = new GameObject("RS_GreaseGlow");
            glow.transform.SetParent(inst.transform, false);
            if (!Blade(inst, out var b)) return;
            // the longest local axis is the blade
            var axis = b.size.x >= b.size.y && b.size.x >= b.size.z ? 0 : b.size.y >= b.size.z ? 1 : 2;
            var low = b.center; var high = b.center;
            low[axis] = b.max[axis]; high[axis] = b.min[axis];
            // the end away from the hilt
            var far = low.sqrMagnitude >= high.sqrMagnitude ? low : high;
            var box = b;
            var span = b.size[axis];
            var dep = span * 0.65f;
            var cen = b.center;
            // the coat covers the far part of the blade
            cen[axis] = far == low ? b.max[axis] - dep / 2f : b.min[axis] + dep / 2f;
            var depth = b.size;
            depth[axis] = dep;
            box = new Bounds(cen, depth);
            glow.transform.localPosition = box.center;
            var fx = Fx.Of(d.Status);
            // the mesh coat and the layered emission never stack
            meshCoat = MeshFx.Item(inst, d.Status);
            // the weapon's own auras pause under the mesh coat
            if (meshCoat != null) WeaponAuras.Pause(inst, true);
            if (meshCoat == null) foreach (var part in fx.Parts) Emit(glow.transform, box.size, part, inst);
            // drops for bleed and poison
            if (meshCoat == null)
            {
                if (d.Status == StatusType.Bleed)
                    BloodDrips(glow.transform, box.size, new Color(.30f, 0f, .012f, 1f), new Color(.46f, .015f, .025f, 1f));
                if (d.Status == StatusType.Poison)
                    BloodDrips(glow.transform, box.size, new Color(.20f, .34f, .05f, 1f), new Color(.34f, .52f, .09f, 1f));
            }
            // a ribbon off the blade's far end and one off its middle
            swing = null; haveTip = false;
            var t = new GameObject("RS_GreaseSwing").transform;
            t.SetParent(inst.transform, false);
            t.localPosition = far;
            tip = t;
            var mid = far;
            // the middle ribbon sits 55% of the coat length back from the tip toward the hilt,
            // 0.429 for a 0.78 coat
            mid[axis] += (far == low ? -1f : 1f) * dep * 0.55f;
            var midTransform = new GameObject("RS_GreaseSwingMid").transform;
            midTransform.SetParent(inst.transform, false);
            midTransform.localPosition = mid;
            // the blade's size scales the ribbons, thicker toward the point
            var bladeSize = Vector3.Scale(b.size, inst.transform.lossyScale).magnitude;
            var tMat = TrailMat(fx);
            trails = new[]
            {
                SwingTrail.Make(t, Mathf.Clamp(bladeSize * 0.06f, .02f, .08f), Fade(fx.Trail, .55f), tMat, 0.30f, 1.4f),
                SwingTrail.Make(midTransform, Mathf.Clamp(bladeSize * 0.04f, .015f, .06f), Fade(fx.Trail, .35f), tMat, 0.22f, 1.8f),
            };
        }

        /// the outermost local extents over the visible meshes, through the transform's own
        /// rotation and scale
        private static bool Blade(GameObject inst, out Bounds b)
        {
            b = new Bounds();
            bool any = false;
            // only meshes on active objects with an enabled renderer count, so hidden parts of the
            // item don't widen the bounds
            foreach (var mf in inst.GetComponentsInChildren<MeshFilter>(false))
            {
                var r = mf.GetComponent<Renderer>();
                if (mf.sharedMesh == null || r == null || !r.enabled) continue;
                var mb = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // bits 0, 1 and 2 of i pick the sign on x, y and z, giving all 8 corners of
                    // the mesh's local bounds
                    var corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    // each corner is carried into world space and back into the item's local
                    // space, so the bounds hold child offsets, rotations and scales
                    var p = inst.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p);
                }
            }
            // fails when no mesh counted or the bounds' diagonal is 0.01 or less
            return any && b.size.sqrMagnitude > 1e-4f;
        }

        /// <summary>
        /// a gradient of one colour whose alpha falls from the given value at the start to 0 at the
        /// end
        /// </summary>
        internal static Gradient Fade(Color c, float alpha)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) },
                new[] { new GradientAlphaKey(alpha, 0f), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        private void Clear()
        {
            // the paused auras resume on the weapon the coat was on
            if (meshCoat != null) WeaponAuras.Pause(on, false);
            if (glow != null) Destroy(glow);
            if (meshCoat != null) MeshFx.Release(meshCoat);
            meshCoat = null;
            if (tip != null) Destroy(tip.gameObject);
            // a trail living on the tip object is skipped, as the tip was destroyed just above
            if (trails != null) foreach (var t in trails) if (t != null && t.transform != tip) Destroy(t.gameObject);
            // resetting on and shown makes the next Update see a change and rebuild
            glow = null; on = null; shown = null; swing = null; tip = null; trails = null;
        }

        /// <summary>
        /// the coat objects hang under the weapon, not this component, so they would outlive it
        /// without this
        /// </summary>
        private void OnDestroy() => Clear();
    }
}
