using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    // ============================================================
    //  Keepsake effects: building. What a wearer builds is stamped with the keepsakes that change
    //  that kind of piece; the rest act for the local player while worn.

    public static class KsEffectsBuilding
    {
        /// <summary>
        /// The keepsakes stamped on a piece the local player builds while wearing them, each on the
        /// kind of piece it changes.
        /// </summary>
        static readonly (string id, Type kind)[] Stamps =
        {
            ("RS_Ks_Sconce", typeof(Fireplace)), ("RS_Ks_Hearth", typeof(Fireplace)),
            ("RS_Ks_StonePillar", typeof(WearNTear)), ("RS_Ks_YggdrasilBeam", typeof(WearNTear)),
            ("RS_Ks_Cart", typeof(Vagon)), ("RS_Ks_ReinforcedChest", typeof(Container)),
            ("RS_Ks_EldersRoot", typeof(CraftingStation)), ("RS_Ks_Longship", typeof(Ship)),
        };
        /// <summary>
        /// The Campfire's best house: the most comfort the player has rested with in a house of
        /// their own.
        /// </summary>
        const string BestComfort = "campfire.comfort";
        static readonly AccessTools.FieldRef<Player, GameObject> Ghost = RhSafe.FieldRef<Player, GameObject>("m_placementGhost");
        static readonly AccessTools.FieldRef<WearNTear, float> Support = RhSafe.FieldRef<WearNTear, float>("m_support");
        static readonly AccessTools.FieldRef<Inventory, int> InvWidth = RhSafe.FieldRef<Inventory, int>("m_width");
        /// <summary>
        /// Instance IDs of the containers grown and the fires brightened, so each is changed once.
        /// </summary>
        static readonly HashSet<int> applied = new HashSet<int>();
        /// <summary>
        /// Each portal prefab's own cost, kept while the Portal Keepsake leaves out its cores.
        /// </summary>
        static readonly Dictionary<Piece, Piece.Requirement[]> fullCost = new Dictionary<Piece, Piece.Requirement[]>();
        /// <summary>
        /// What the Chain carries: each object with its place and turn from the piece picked up.
        /// </summary>
        static readonly List<(GameObject go, Vector3 offset, Quaternion turn)> carried = new List<(GameObject, Vector3, Quaternion)>();
        /// <summary>
        /// Set while the game takes a piece down for the local player, for the Stone Pile.
        /// </summary>
        static bool removing;

        public static void Init()
        {
            KeepsakeStatus.SetIconText("RS_Ks_Chain", () => carried.Count > 0 ? "Carrying" : "");
            KeepsakeStatus.SetDetail("RS_Ks_Chain", () => carried.Count > 0
                ? "Press remove to set it down where the build ghost stands." : "Press remove on a piece you built to pick it up.");
            KeepsakeStatus.SetDetail("RS_Ks_Campfire", () => "Best house comfort: " + KeepsakeStatus.GetInt(BestComfort));
        }

        static bool Stamped(Component c, string id) => KeepsakeStatus.Stamped(c.GetComponentInParent<ZNetView>(), id);

        /// <summary>Inside a house the player built: the first thing straight over their head is a piece of theirs.</summary>
        static bool InOwnHouse(Player p)
        {
            return Physics.Raycast(p.GetTopPoint(), Vector3.up, out RaycastHit hit, 100f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<Piece>() is Piece roof && roof.GetCreator() == p.GetPlayerID();
        }

        static bool NearFire(Player p) => EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.Heat, 1f) != null;

        /// <summary>Reinforced Chest, Cart: a stamped chest or cart holds half as much again.</summary>
        static void Grow(Container c)
        {
            if (c == null || c.GetComponentInParent<Ship>() != null || applied.Contains(c.GetInstanceID())
                || !Stamped(c, c.GetComponentInParent<Vagon>() != null ? "RS_Ks_Cart" : "RS_Ks_ReinforcedChest")) return;
            applied.Add(c.GetInstanceID());
            // Rows when there is an even number of them, else columns: a 5x2 chest becomes 5x3, a
            // 6x3 cart 9x3.
            if (c.m_height % 2 == 0) c.m_height += c.m_height / 2; else c.m_width += (c.m_width + 1) / 2;
            Inventory inv = c.GetInventory();
            if (inv == null) return;
            InvWidth(inv) = c.m_width;
            inv.SetHeight(c.m_height);
        }

        /// <summary>Chain: the piece, and a station's extensions within its reach, are lifted as they are.</summary>
        static void PickUp(Piece piece)
        {
            Transform root = piece.transform;
            var parts = new List<Component> { piece };
            CraftingStation station = piece.GetComponent<CraftingStation>();
            var extensions = new List<StationExtension>();
            if (station != null) StationExtension.FindExtensions(station, root.position, extensions);
            parts.AddRange(extensions);
            Quaternion back = Quaternion.Inverse(root.rotation);
            foreach (Component part in parts)
            {
                // Hidden, not destroyed: health, contents and ZDO stay, and what the game unloads
                // meanwhile is still where it stood.
                carried.Add((part.gameObject, back * (part.transform.position - root.position), back * part.transform.rotation));
                part.gameObject.SetActive(false);
            }
        }

        /// <summary>Chain: what is carried comes down where the build ghost stands, turned with it.</summary>
        static bool SetDown(GameObject ghost)
        {
            if (ghost == null || !ghost.activeSelf) return false;
            foreach (var (go, offset, turn) in carried)
            {
                if (go == null) continue;
                go.transform.position = ghost.transform.position + ghost.transform.rotation * offset;
                go.transform.rotation = ghost.transform.rotation * turn;
                ZNetView nv = go.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) { nv.GetZDO().SetPosition(go.transform.position); nv.GetZDO().SetRotation(go.transform.rotation); }
                go.SetActive(true);
            }
            carried.Clear();
            return true;
        }

        // ---------- the hooks ----------------------------------

        /// <summary>Stamps what the local player builds with the worn keepsakes for that kind of piece.</summary>
        [HarmonyPatch(typeof(Piece), "SetCreator")]
        static class BuiltByWearer
        {
            static void Postfix(Piece __instance, long uid)
            {
                try
                {
                    Player p = Player.m_localPlayer;
                    ZNetView nv = __instance.GetComponent<ZNetView>();
                    if (p == null || uid != p.GetPlayerID() || nv == null || !nv.IsValid()) return;
                    foreach (var (id, kind) in Stamps)
                        if (Keepsakes.Has(id) && __instance.gameObject.GetComponentInChildren(kind) != null) KeepsakeStatus.Stamp(nv, id);
                    // A chest or cart woke at its plain size before the stamp.
                    Grow(__instance.GetComponentInChildren<Container>());
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // ---------- Wooden Hammer, Wood Beam -------------------
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        static class PlacementReach
        {
            static void Prefix(Player __instance, out (float reach, float step) __state)
            {
                __state = (__instance.m_maxPlaceDistance, __instance.m_placeRotationDegrees);
                try
                {
                    if (__instance != Player.m_localPlayer) return;
                    // Both hold for this call only, so they never compound: 5 m reach becomes 8 m,
                    // 22.5-degree steps become 11.25.
                    if (Keepsakes.Has("RS_Ks_WoodBeam")) __instance.m_maxPlaceDistance += 3f;
                    if (Keepsakes.Has("RS_Ks_WoodenHammer")) __instance.m_placeRotationDegrees /= 2f;
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }

            static void Postfix(Player __instance, (float reach, float step) __state)
            {
                __instance.m_maxPlaceDistance = __state.reach;
                __instance.m_placeRotationDegrees = __state.step;
            }
        }

        // ---------- Sconce, Hearth -----------------------------
        [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
        static class FireplaceBurn
        {
            static void Prefix(Fireplace __instance, out float __state)
            {
                __state = __instance.m_secPerFuel;
                try
                {
                    // Each unit of fuel lasts twice as long: the fuel burns 50% slower.
                    if (Stamped(__instance, "RS_Ks_Hearth")) __instance.m_secPerFuel *= 2f;
                    // The fire's lights reach half again as far, once per fire.
                    if (Stamped(__instance, "RS_Ks_Sconce") && applied.Add(__instance.GetInstanceID()))
                        foreach (Light light in __instance.GetComponentsInChildren<Light>(true)) light.range *= 1.5f;
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }

            static void Postfix(Fireplace __instance, float __state) { __instance.m_secPerFuel = __state; }
        }

        // ---------- Stone Pile, Chain --------------------------
        [HarmonyPatch(typeof(Player), "RemovePiece")]
        static class RemoveOrCarry
        {
            /// <summary>
            /// With the Chain, the remove button picks up a piece the player built, and while
            /// something is carried, sets it down. Anything else the game takes down as usual.
            /// </summary>
            static bool Prefix(Player __instance, ref bool __result)
            {
                try
                {
                    if (__instance != Player.m_localPlayer) return true;
                    if (Keepsakes.Has("RS_Ks_Chain"))
                    {
                        if (carried.Count > 0) { __result = SetDown(Ghost(__instance)); return false; }
                        Piece piece = __instance.GetHoveringPiece();
                        if (piece != null && piece.GetCreator() == __instance.GetPlayerID()) { PickUp(piece); __result = true; return false; }
                    }
                    removing = true;
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
                return true;
            }

            static Exception Finalizer(Exception __exception) { removing = false; return __exception; }
        }

        [HarmonyPatch(typeof(Piece), "DropResources")]
        static class StonePileRefund
        {
            static bool Prefix(Piece __instance)
            {
                try
                {
                    Player p = Player.m_localPlayer;
                    if (!removing || p == null || !Keepsakes.Has("RS_Ks_StonePile")) return true;
                    // What doesn't fit drops where the piece stood, as the game drops it all.
                    foreach (Piece.Requirement r in __instance.m_resources)
                        if (r.m_recover && r.m_resItem != null && !p.GetInventory().AddItem(r.m_resItem.gameObject, r.m_amount))
                            ItemDrop.DropItem(r.m_resItem.m_itemData, r.m_amount, __instance.transform.position + Vector3.up, Quaternion.identity);
                    return false;
                }
                catch (Exception e) { RhSafe.Swallowed(e); return true; }
            }
        }

        // ---------- Raven Throne, Campfire, Dragon Bed ---------
        [HarmonyPatch(typeof(SE_Rested), "CalculateComfortLevel", new Type[] { typeof(Player) })]
        static class HouseComfort
        {
            static void Postfix(Player player, ref int __result)
            {
                try
                {
                    if (player != Player.m_localPlayer) return;
                    bool home = InOwnHouse(player);
                    if (home && __result > KeepsakeStatus.GetInt(BestComfort)) KeepsakeStatus.SetInt(BestComfort, __result);
                    if (Keepsakes.Has("RS_Ks_Campfire") && NearFire(player)) __result = Mathf.Max(__result, KeepsakeStatus.GetInt(BestComfort));
                    if (home && Keepsakes.Has("RS_Ks_RavenThrone")) __result++;
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        /// <summary>Campfire: by any fire, even out in the wild, the player rests as if under a roof.</summary>
        [HarmonyPatch(typeof(Player), "InShelter")]
        static class CampfireShelter
        {
            static void Postfix(Player __instance, ref bool __result)
            {
                try { if (!__result && __instance == Player.m_localPlayer && Keepsakes.Has("RS_Ks_Campfire") && NearFire(__instance)) __result = true; }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
        static class DragonBedHome
        {
            static void Postfix(Player __instance, float dt)
            {
                try
                {
                    if (__instance != Player.m_localPlayer || !Keepsakes.Has("RS_Ks_DragonBed") || !InOwnHouse(__instance)) return;
                    // 5% of full health a second: 5 a second at 100.
                    __instance.Heal(__instance.GetMaxHealth() * 0.05f * dt, false);
                    __instance.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                    __instance.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectCold, true);
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // ---------- Stone Pillar, Yggdrasil Beam ---------------
        [HarmonyPatch(typeof(WearNTear), "GetMaterialProperties")]
        static class StonePillarSupport
        {
            static void Postfix(WearNTear __instance, ref float maxSupport)
            {
                try { if (Stamped(__instance, "RS_Ks_StonePillar")) maxSupport *= 1.2f; }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
        static class YggdrasilFloat
        {
            static bool Prefix(WearNTear __instance)
            {
                try
                {
                    if (!Stamped(__instance, "RS_Ks_YggdrasilBeam")) return true;
                    // Held as if it stood on the ground, so what leans on it is held too.
                    __instance.GetMaterialProperties(out float max, out float _, out float _, out float _);
                    Support(__instance) = max;
                    return false;
                }
                catch (Exception e) { RhSafe.Swallowed(e); return true; }
            }
        }

        // ---------- Stonecutter --------------------------------
        [HarmonyPatch(typeof(Player), "Repair")]
        static class StonecutterRepair
        {
            static void Postfix(Player __instance)
            {
                try
                {
                    Piece hovered = __instance.GetHoveringPiece();
                    if (hovered == null || __instance != Player.m_localPlayer || !Keepsakes.Has("RS_Ks_Stonecutter")) return;
                    foreach (WearNTear part in WearNTear.GetAllInstances().ToArray())
                        if (part != null && Vector3.Distance(part.transform.position, hovered.transform.position) <= 4f) part.Repair();
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // ---------- Artisan Table, Elder's Root ----------------
        [HarmonyPatch(typeof(CraftingStation), "CheckUsable")]
        static class ArtisanNoRoof
        {
            static void Prefix(CraftingStation __instance, Player player, out bool __state)
            {
                __state = false;
                try
                {
                    // The roof need is lifted for this check only. The finalizer puts it back.
                    if (__instance.m_craftRequireRoof && player == Player.m_localPlayer && Keepsakes.Has("RS_Ks_ArtisanTable"))
                    { __instance.m_craftRequireRoof = false; __state = true; }
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }

            static Exception Finalizer(CraftingStation __instance, bool __state, Exception __exception)
            {
                if (__state) __instance.m_craftRequireRoof = true;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(CraftingStation), "GetStationBuildRange")]
        static class EldersRootRange
        {
            static void Postfix(CraftingStation __instance, ref float __result)
            {
                // Workbenches only: 20 m become 60 m.
                try { if (__instance.m_name == "$piece_workbench" && Stamped(__instance, "RS_Ks_EldersRoot")) __result *= 3f; }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // ---------- Cart, Reinforced Chest ---------------------
        [HarmonyPatch(typeof(Vagon), "SetMass")]
        static class CartPull
        {
            static void Prefix(Vagon __instance, ref float mass)
            {
                // 30% easier to pull: 30% lighter, load and all.
                try { if (Stamped(__instance, "RS_Ks_Cart")) mass *= 0.7f; }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        [HarmonyPatch(typeof(Container), "Load")]
        static class ChestSize
        {
            static void Prefix(Container __instance)
            {
                // Before the stored items are read, so they fit the larger size.
                try { Grow(__instance); }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // ---------- Portal -------------------------------------
        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        static class PortalCost
        {
            static void Prefix(Player __instance, Piece piece)
            {
                try
                {
                    if (piece == null || __instance != Player.m_localPlayer || piece.GetComponent<TeleportWorld>() == null) return;
                    if (!fullCost.TryGetValue(piece, out Piece.Requirement[] full)) fullCost[piece] = full = piece.m_resources;
                    // The cost shown, checked and paid leaves out the Surtling cores while worn, so
                    // a portal built then gives none back either.
                    piece.m_resources = Keepsakes.Has("RS_Ks_Portal")
                        ? full.Where(r => r.m_resItem == null || r.m_resItem.name != "SurtlingCore").ToArray() : full;
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // ---------- Stakewall ----------------------------------
        [HarmonyPatch(typeof(RandEventSystem), "GetValidEventPoints")]
        static class StakewallRaids
        {
            static void Postfix(List<Vector3> __result)
            {
                // A wearer's place is left out half the time, so raids come to them half as often.
                try { __result?.RemoveAll(pt => Keepsakes.AnyPlayerNear(pt, 1f, "RS_Ks_Stakewall") && UnityEngine.Random.value < 0.5f); }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }

        // ---------- Longship, Black Marble ---------------------
        [HarmonyPatch(typeof(WearNTear), "Damage")]
        static class SparedBuild
        {
            static bool Prefix(WearNTear __instance, HitData hit)
            {
                try
                {
                    Character attacker = hit?.GetAttacker();
                    // A stamped ship takes nothing from running onto rocks and shallows.
                    if (hit != null && attacker == null && hit.m_hitType == HitData.HitType.Impact
                        && __instance.GetComponent<Ship>() != null && Stamped(__instance, "RS_Ks_Longship")) return false;
                    // No creature harms a piece while its builder, wearing the Black Marble, is within 50 m.
                    Piece piece = __instance.GetComponent<Piece>();
                    Player builder = piece != null ? Player.GetPlayer(piece.GetCreator()) : null;
                    return attacker == null || attacker.IsPlayer() || builder == null || !Keepsakes.Worn(builder, "RS_Ks_BlackMarble")
                        || Vector3.Distance(builder.transform.position, __instance.transform.position) > 50f;
                }
                catch (Exception e) { RhSafe.Swallowed(e); return true; }
            }
        }
    }
}
