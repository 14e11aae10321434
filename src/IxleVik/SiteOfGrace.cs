/*
 * Builds a hammer-placeable grace piece from the vanilla floor brazier, plus a world copy without
 * Piece or WearNTear, and runs each placed grace. Register must run once vanilla prefabs exist.
 * UpdateBuildable reapplies the enabled flag and the cost when settings change. Each instance
 * checks discovery once a second and settles buried world copies onto the surface. Interact
 * renames, discovers or rests the player, in that order of checks. GracePulse flickers the gold
 * light that Register adds.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace IxleVik
{
    /// <summary>
    /// One component serves both prefabs; whether a Piece is present decides between the built and
    /// the world behaviour.
    /// </summary>
    public class SiteOfGrace : MonoBehaviour, Interactable, Hoverable, TextReceiver
    {
        /// <summary>
        /// Used for the prefab lookup and as the key for the bundle's model and icon.
        /// </summary>
        public const string PrefabName = "RS_SiteOfGrace";

        public static readonly Color Gold = new Color(1f, 0.8f, 0.42f);
        /// <summary>
        /// Set to the brazier's lit flame in Register; when a custom model loads, it is replaced by
        /// an inactive copy under a holder that survives scene loads. SparkMaterial reads its
        /// particle materials.
        /// </summary>
        public static GameObject FlameTemplate;
        static readonly int TerrainMask = LayerMask.GetMask("terrain");

        /// <summary>
        /// The cost captured in Register, used in Elden Ring mode and as the fallback when
        /// SimpleCost finds no items.
        /// </summary>
        static Piece.Requirement[] eldenCost;
        /// <summary>
        /// Time.time after which Update may check discovery again, so the check runs at most once a
        /// second.
        /// </summary>
        float nextDiscoveryCheck;

        // the grace is a structure; stay buildable only off Combat Only
        public static void UpdateBuildable()
        {
            try
            {
                var prefab = PrefabManager.Instance.GetPrefab(PrefabName);
                var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                // Hidden in Combat Only, and hidden when the grace system is on with a maximum of
                // zero graces; with the grace system off, MaxGraces is ignored.
                if (piece != null) piece.m_enabled = !CombatOnly.Active && (!Plugin.GraceSystem.Value || Difficulty.MaxGraces != 0);
                // If Register failed before capturing eldenCost, Elden Ring mode still falls back
                // to SimpleCost.
                if (piece != null) piece.m_resources = Plugin.EldenRingMode.Value && eldenCost != null ? eldenCost : SimpleCost();
                // rebuild the local player's list of available pieces
                if (Player.m_localPlayer != null)
                    AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList")?.Invoke(Player.m_localPlayer, null);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Grace build menu: " + e.Message); }
        }

        /// <summary>
        /// Ten Stone and ten Wood, dropping any item whose prefab is missing; if both are missing
        /// it falls back to eldenCost, then to an empty array.
        /// </summary>
        static Piece.Requirement[] SimpleCost()
        {
            // Returns null when the prefab is absent or has no ItemDrop; the Where filter removes
            // those.
            Piece.Requirement Req(string item, int n)
            {
                var it = PrefabManager.Instance.GetPrefab(item)?.GetComponent<ItemDrop>();
                return it == null ? null : new Piece.Requirement { m_resItem = it, m_amount = n, m_recover = true };
            }
            var cost = new[] { Req("Stone", 10), Req("Wood", 10) }.Where(r => r != null).ToArray();
            return cost.Length != 0 ? cost : (eldenCost ?? new Piece.Requirement[0]);
        }

        public static void Register()
        {
            // Unhooks itself first, so a later firing of the event does not register the piece a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                // These config requirements only remain as the Elden cost when no wooden portal
                // with resources is found.
                var custom = new CustomPiece(PrefabName, "piece_brazierfloor01", new PieceConfig
                {
                    Name = "Site of Grace",
                    Description = "Rest here to level up, refill your flask, and return here when you die.",
                    PieceTable = PieceTables.Hammer,
                    Enabled = !CombatOnly.Active && (!Plugin.GraceSystem.Value || Difficulty.MaxGraces != 0),
                    Category = PieceCategories.Misc,
                    Requirements = new[] { new RequirementConfig("FineWood", 20, 0, true), new RequirementConfig("GreydwarfEye", 10, 0, true), new RequirementConfig("SurtlingCore", 2, 0, true) }
                });
                var model = custom.PiecePrefab;

                var port = PrefabManager.Instance.GetPrefab("portal_wood")?.GetComponent<Piece>();
                if (port != null && port.m_resources != null && port.m_resources.Length > 0)
                {
                    // Builds fresh Requirement objects in a new array, so later changes to the
                    // grace's cost never alter the portal's own array.
                    custom.Piece.m_resources = port.m_resources.Select(r => new Piece.Requirement
                    {
                        m_resItem = r.m_resItem,
                        m_amount = r.m_amount,
                        m_amountPerLevel = r.m_amountPerLevel,
                        m_recover = r.m_recover
                    }).ToArray();
                    custom.Piece.m_craftingStation = port.m_craftingStation;
                }
                // Captured before the next line can swap in the simple cost, so Elden Ring mode
                // can restore it later.
                eldenCost = custom.Piece.m_resources;
                if (!Plugin.EldenRingMode.Value) custom.Piece.m_resources = SimpleCost();

                // The lit visuals are forced on and the low and empty ones off, then the Fireplace
                // is destroyed, so the flame stays as set and no fuel logic changes it.
                var fire = model.GetComponent<Fireplace>();
                if (fire != null)
                {
                    if (fire.m_enabledObject) { fire.m_enabledObject.SetActive(true); FlameTemplate = fire.m_enabledObject; }
                    if (fire.m_enabledObjectHigh) fire.m_enabledObjectHigh.SetActive(true);
                    if (fire.m_enabledObjectLow) fire.m_enabledObjectLow.SetActive(false);
                    if (fire.m_emptyObject) fire.m_emptyObject.SetActive(false);
                    Object.DestroyImmediate(fire);
                }
                else Plugin.Log.LogWarning("Site of Grace: brazier has no Fireplace; the flame may not show.");
                // The true argument includes inactive children, so lights in switched-off variants
                // are tinted too.
                foreach (var lt in model.GetComponentsInChildren<Light>(true)) lt.color = Gold;

                // Model: the custom grace; otherwise the brazier stays as the model.
                var mdl = SoulsBundle.Model(PrefabName);
                // With no bundle model, the brazier keeps its look and none of the heart, motes or
                // icon are added.
                if (mdl != null)
                {
                    // The copy lives apart from the piece model and is inactive, so SparkMaterial
                    // can still read the flame's materials.
                    if (FlameTemplate != null)
                    {
                        var keep = new GameObject("RS_FlameTemplate");
                        keep.SetActive(false);
                        Object.DontDestroyOnLoad(keep);
                        FlameTemplate = Object.Instantiate(FlameTemplate, keep.transform);
                    }
                    var display = SoulsBundle.DressPiece(model, mdl, Plugin.GraceModelSize.Value);
                    // Sinks the dressed model by GraceSink metres; for example 0.2 lowers it 0.2 m
                    // into the ground.
                    if (display != null) display.transform.localPosition -= Vector3.up * Plugin.GraceSink.Value;
                    var heart = new GameObject("GraceHeart");
                    heart.transform.SetParent(model.transform, false);
                    // The height is a fraction of the model's top; a top of 2 m with
                    // GraceHeartHeight 0.5 puts the light 1 m up.
                    heart.transform.localPosition = Vector3.up * (SoulsBundle.TopOf(model) * Plugin.GraceHeartHeight.Value);
                    var l = heart.AddComponent<Light>();
                    l.type = LightType.Point; l.color = Gold; l.range = 9f; l.intensity = 3f;
                    heart.AddComponent<GracePulse>();
                    // A child mesh named GlowEmitter spreads the motes over its triangles; without
                    // one, the motes rise in a small circle from the heart.
                    var emitter = model.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(m => m.name == "GlowEmitter" && m.sharedMesh);
                    AddMotes(emitter != null ? emitter.transform : heart.transform, SparkMaterial(), emitter != null ? emitter.sharedMesh : null);
                    var icon = SoulsBundle.Icon(PrefabName);
                    if (icon != null) model.GetComponent<Piece>().m_icon = icon;
                    Plugin.Log.LogInfo("Site of Grace: custom model on");
                }

                // Added before AddPiece and before cloning, so both the built piece and the world
                // copy carry this component.
                model.AddComponent<SiteOfGrace>();
                PieceManager.Instance.AddPiece(custom);

                // The world copy loses WearNTear and Piece, so Built reads false for it and it
                // gets the lost-grace and settling behaviour.
                var world = PrefabManager.Instance.CreateClonedPrefab("RS_SiteOfGraceWorld", model);
                var wnt = world.GetComponent<WearNTear>();
                if (wnt) Object.DestroyImmediate(wnt);
                var p = world.GetComponent<Piece>();
                if (p) Object.DestroyImmediate(p);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(world, false));
                // WorldGraces spawns this prefab for graces that belong to the world.
                WorldGraces.Prefab = world;
            }
            catch (System.Exception e) { Plugin.Log.LogError("Could not create the Site of Grace: " + e); }
        }

        public string GetHoverName()
        {
            return Discovered ? "Site of Grace" : "Lost Grace";
        }

        /// <summary>
        /// True only on the hammer-built prefab; the world copy has no Piece.
        /// </summary>
        public bool Built => GetComponent<Piece>() != null;
        public bool Discovered { get; private set; }

        void Update()
        {
            // Combat Only leaves Discovered unchanged; otherwise the check runs at most once per
            // second.
            if (CombatOnly.Active || Time.time < nextDiscoveryCheck) return;
            nextDiscoveryCheck = Time.time + 1f;
            // Built graces count as discovered by existing, and are recorded again on each check.
            if (Built) SoulsData.DiscoverGrace(transform.position);   // recorded, so its pin shows and travel takes it
            // With no local player, as on a server, a world grace reads undiscovered.
            Discovered = Built || (Player.m_localPlayer != null && SoulsData.GraceDiscovered(transform.position));
        }

        // If a world grace stands under rock (an outcrop overlapping its spot), lift it
        // onto the surface. Only on its owner's ZDO, so one machine decides and the new
        // position syncs to everyone's world.
        void Start()
        {
            if (CombatOnly.Active) return;
            // Set here as well, so hover text is right before the first Update check.
            Discovered = Built || (Player.m_localPlayer != null && SoulsData.GraceDiscovered(transform.position));
            // Only world graces settle; built ones stay where the player put them.
            if (!Built) StartCoroutine(Settle());
        }

        static bool IsRock(Collider c)
        {
            // Any collider belonging to mineable rock counts; otherwise the root object's name
            // decides, so a root named "Rock_4" counts and "Tree" does not.
            if (c.GetComponentInParent<MineRock5>() != null || c.GetComponentInParent<MineRock>() != null) return true;
            var name = c.transform.root.name.ToLowerInvariant();
            return name.Contains("rock") || name.Contains("cliff") || name.Contains("boulder") || name.Contains("stone");
        }

        IEnumerator Settle()
        {
            yield return new WaitForSeconds(6f); // let terrain and rock colliders build and sync
            var nview = GetComponent<ZNetView>();
            // Only the owning client moves the grace, so two machines never write competing
            // positions.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) yield break;
            var pos = transform.position;
            float surface = pos.y;
            // Terrain more than 0.3 m above the grace lifts the candidate surface to the ground
            // height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float ground) && ground > pos.y + 0.3f)
                surface = ground;
            // rock: any static_solid collider whose bounds span the spot and top above the surface
            foreach (var c in Physics.OverlapSphere(new Vector3(pos.x, surface + 0.6f, pos.z), 0.35f, SolidMask, QueryTriggerInteraction.Ignore))
            {
                // Skips the grace's own colliders and anything that is not rock.
                if (c == null || c.transform.IsChildOf(transform) || !IsRock(c)) continue;
                // Casts down from 1 m above the collider's top over its full height plus 2 m; a
                // collider topping out at 12 m gives a probe at 13 m, and a hit at 11.8 m beats a
                // surface of 10 m.
                var probe = new Vector3(pos.x, c.bounds.max.y + 1f, pos.z);
                if (c.Raycast(new Ray(probe, Vector3.down), out var hit, c.bounds.size.y + 2f) && hit.point.y > surface)
                    surface = hit.point.y;
            }
            // Gaps of 0.3 m or less are left alone, so small differences in ground height do not
            // move the grace.
            if (surface <= pos.y + 0.3f) yield break;
            transform.position = new Vector3(pos.x, surface, pos.z);
            // Writing the ZDO position is what syncs the move to other clients.
            nview.GetZDO()?.SetPosition(transform.position);
            Plugin.Log.LogInfo(string.Format("{0} was {1:0.0} m below the surface at {2}: lifted onto it",
                WorldGraces.NameFor(pos, null), surface - pos.y, pos));
        }

        // The stored name first; otherwise the default name for a built grace or the world grace's name.
        public string DisplayName => SoulsData.GraceName(transform.position) ?? (Built ? "Site of Grace" : WorldGraces.NameFor(transform.position, null));

        // TextReceiver: the name travels with the grace (SoulsData), not the prefab.
        public string GetText() => SoulsData.GraceName(transform.position) ?? "";

        public void SetText(string text)
        {
            // Stored by position, so the name belongs to this spot whichever prefab stands there.
            SoulsData.SetGraceName(transform.position, text);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                string.IsNullOrWhiteSpace(text) ? "Name cleared" : "Named: " + text.Trim(), 0, null);
        }

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            // Combat Only shows a greyed line and offers no actions.
            if (CombatOnly.Active) return "Site of Grace\n<color=#8a8478>Inactive (Souls Combat Only)</color>";
            if (!Discovered) return Localization.instance.Localize("Lost Grace\n[<color=yellow><b>$KEY_Use</b></color>] Touch");
            // The rename prompt names gamepad buttons when the pad is in use, and keyboard keys
            // otherwise.
            return Localization.instance.Localize(DisplayName + "\n[<color=yellow><b>$KEY_Use</b></color>] Rest\n[<color=yellow><b>"
                 + (PadUsing ? "$KEY_JoyAltKeys + $KEY_JoyUse" : "$KEY_AltPlace + $KEY_Use") + "</b></color>] Rename");
        }

        /// <summary>
        /// Any exception from the pad helper counts as not using the pad.
        /// </summary>
        static bool PadUsing { get { try { return RuneheimCore.RhPad.Using; } catch { return false; } } }
        /// <summary>
        /// The pad's alternate action is holding the left stick while the pad is in use.
        /// </summary>
        static bool PadAlt { get { try { return RuneheimCore.RhPad.Using && RuneheimCore.RhPad.Held(RuneheimCore.RhPad.Button.LStick); } catch { return false; } } }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Ignores hold-use, other players' interactions and Combat Only.
            if (hold || user != Player.m_localPlayer || CombatOnly.Active) return false;
            var player = (Player)user;

            // Rename: alt+use, or the pad's alternate button.
            if ((alt || PadAlt) && Discovered)
            {
                // Limited to 40 characters; the entered text comes back through SetText.
                TextInput.instance?.RequestText(this, "Name this Site of Grace (empty = default name)", 40);
                return true;
            }
            // The first use only discovers the grace; resting needs another press.
            if (!Discovered)
            {
                SoulsData.DiscoverGrace(transform.position);
                Discovered = true;
                player.Message(MessageHud.MessageType.Center, "<color=#f0c060>LOST GRACE DISCOVERED</color>");
                EffectCatalog.Play("fx_GP_Activation", player, false);
                EffectCatalog.Play("sfx_offering", player, false);
                Plugin.Log.LogInfo("Discovered " + DisplayName);
                return true;
            }
            // Resting is refused, but touching and renaming are still allowed with enemies near.
            if (InCombat(player))
            {
                player.Message(MessageHud.MessageType.Center, "Can't rest while enemies are nearby");
                return false;
            }
            // Heals exactly the missing health, so a player at 80 of 100 gains 20.
            player.Heal(player.GetMaxHealth() - player.GetHealth(), true);
            player.AddStamina(player.GetMaxStamina());
            player.AddEitr(player.GetMaxEitr());
            Flask.Refill();
            // Outside Elden Ring mode, resting leaves the respawn point unchanged.
            if (Plugin.EldenRingMode.Value) SetSpawnHere(player); // Elden Ring mode only
            GraceRest.Begin(this, player);
            // The class choice comes before the first level screen.
            if (!Classes.HasChosen) ClassScreen.Open(); else LevelScreen.Open(true);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>
        /// True when any living, untamed hostile within 30 m is alerted or has a target; hostiles
        /// that are merely near do not block resting.
        /// </summary>
        public static bool InCombat(Player p)
        {
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || !BaseAI.IsEnemy(c, p)) continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) > 30f) continue;
                var ai = c.GetBaseAI();
                if (ai != null && (ai.IsAlerted() || ai.HaveTarget())) return true;
            }
            return false;
        }

        void SetSpawnHere(Player p)
        {
            Vector3 cur;
            // Nothing changes when the stored grace is already within 1 m of this spawn point and
            // no custom spawn point is set on the profile.
            if (SoulsData.TryGetGrace(out cur) && Vector3.Distance(cur, SpawnPoint) < 1f &&
                !Game.instance.GetPlayerProfile().HaveCustomSpawnPoint()) return;
            // A profile spawn point is cleared, so this grace is the only respawn point.
            Game.instance.GetPlayerProfile().ClearCustomSpawnPoint();
            SoulsData.SetGrace(SpawnPoint);
            p.Message(MessageHud.MessageType.TopLeft, "Respawn point: " + DisplayName);
            Plugin.Log.LogInfo("Respawn point set: " + DisplayName);
        }

        /// <summary>
        /// 1.5 m in front of the grace and 0.5 m up, so the player does not spawn inside the model.
        /// </summary>
        public Vector3 SpawnPoint => transform.position + transform.forward * 1.5f + Vector3.up * 0.5f;
        static readonly int SolidMask = LayerMask.GetMask("static_solid");

        /// <summary>
        /// Returns the first grace whose spawn point is within range; the search order is unsorted,
        /// so with overlaps either may come back.
        /// </summary>
        public static SiteOfGrace FindNear(Vector3 point, float range)
        {
            foreach (var s in Object.FindObjectsByType<SiteOfGrace>(FindObjectsSortMode.None))
                if (Vector3.Distance(s.SpawnPoint, point) < range) return s;
            return null;
        }

        // The game's own spark material - clone of the vanilla brazier's spark particles
        // (the flame template is inactive in its holder and can't report its materials).
        internal static Material SparkMaterial()
        {
            var sources = new List<GameObject>();
            // The flame template is tried first, then the vanilla brazier, torch and fire pit
            // prefabs.
            if (FlameTemplate != null) sources.Add(FlameTemplate);
            foreach (var n in new[] { "piece_brazierfloor01", "Torch", "fire_pit" })
            { var p = PrefabManager.Instance.GetPrefab(n); if (p) sources.Add(p); }
            foreach (var go in sources)
            {
                var rends = go.GetComponentsInChildren<ParticleSystemRenderer>(true).Where(r => r.sharedMaterial).ToList();
                // A renderer or material named with "spark" is preferred; otherwise the first
                // renderer with a material is used.
                var pick = rends.FirstOrDefault(r => r.name.ToLower().Contains("spark") || r.sharedMaterial.name.ToLower().Contains("spark")) ?? rends.FirstOrDefault();
                if (pick)
                {
                    Plugin.Log.LogInfo("Site of Grace motes use '" + pick.sharedMaterial.name + "'");
                    return pick.sharedMaterial;
                }
            }
            Plugin.Log.LogWarning("Site of Grace: no particle material found; no rising motes");
            return null;
        }

        // Slow, soft, even gold motes that rise and drift out - no bursts, no delays.
        // With the model's GlowEmitter mesh, motes spawn across that mesh.
        static void AddMotes(Transform parent, Material mat, Mesh glowMesh)
        {
            // Without a material no mote system is made at all.
            if (!mat) return;
            var go = new GameObject("GraceMotes");
            go.transform.SetParent(parent, false);
            // Tips the circle emitter flat for the motes that rise from the heart; a mesh emitter
            // keeps its own orientation.
            if (glowMesh == null) go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            var ps = go.AddComponent<ParticleSystem>();
            // Stops and clears the new system so its settings are changed while it is not running.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            // World simulation leaves risen motes in place if the grace moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4.5f);
            main.startSpeed = 0f; // the modules move them
            // Shape scaling makes the emitter follow the transform's scale while particle sizes
            // stay as set.
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.07f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.45f), new Color(1f, 0.95f, 0.7f));
            main.maxParticles = 80;

            var em = ps.emission;
            // With an average life of 3.5 s, 20 per second keeps about 70 motes alive, under the
            // cap of 80; 14 per second keeps about 49.
            em.rateOverTime = glowMesh != null ? 20f : 14f;

            var shape = ps.shape;
            if (glowMesh != null)
            {
                // mesh surface: particles spawn on the GlowEmitter's triangles
                shape.shapeType = ParticleSystemShapeType.Mesh;
                shape.mesh = glowMesh;
                shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
            }
            else
            {
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = 0.15f;
            }

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            // Rising 0.25 to 0.55 m/s over 2.5 to 4.5 s carries a mote roughly 0.6 to 2.5 m up.
            vel.y = new ParticleSystem.MinMaxCurve(0.25f, 0.55f); // slow lift

            var col = ps.colorOverLifetime;
            col.enabled = true; // white particle art * gold tint; slow flare, long fade
            var g = new Gradient();
            // Alpha fades in over the first 15 percent of life, holds near full to 60 percent,
            // then fades to zero.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            var size = ps.sizeOverLifetime;
            size.enabled = true; // settle smaller as they rise
            // Each mote ends at 40 percent of its starting size.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.4f));

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            // When the flare material exists it replaces the spark material, but a spark material
            // is still needed to get this far.
            var flare = SoulsFx.Flare(); // the game's own soft round glow
            if (flare != null)
            {
                r.sharedMaterial = flare;
                SoulsFx.Twinkle(ps, 2.4f); // slow shared sparkle
            }
            ps.Play();
        }
    }

    // Slow, low sparkle on the grace's inner light - emphasis without fuss.
    public class GracePulse : MonoBehaviour
    {
        Light glow;
        SiteOfGrace grace;
        /// <summary>
        /// phase offsets each grace's wave, so nearby graces do not pulse in step.
        /// </summary>
        float baseIntensity, phase;

        void Start()
        {
            glow = GetComponent<Light>();
            if (glow) baseIntensity = glow.intensity;
            phase = Random.value * 10f;
        }

        void Update()
        {
            if (!glow) return;
            float t = Time.time + phase;
            // Looked up lazily and kept once found.
            if (grace == null) grace = GetComponentInParent<SiteOfGrace>();
            // An undiscovered grace glows at 35 percent strength.
            float dim = grace != null && !grace.Discovered ? 0.35f : 1f;
            // The factor ranges from 0.65 to 1.05, so a base intensity of 3 moves between about
            // 1.95 and 3.15.
            glow.intensity = dim * baseIntensity * (0.85f + 0.15f * Mathf.Sin(t * 2.1f) + 0.05f * Mathf.Sin(t * 7.3f));
        }
    }
}
