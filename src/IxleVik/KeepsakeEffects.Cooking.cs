/*
 * Harmony patches change cooking stations, fermenters, cauldron crafting, eating, mead effects and
 * the HUD food row when keepsakes are worn. Station and fermenter bonuses are written by the ZDO
 * owner as per-slot tags when an item is added, and read back when the station updates or the
 * fermentation time is asked for. Whenever a slot keepsake is worn, eating runs through this
 * class's own slot rules instead of the game's. A half-second tick from the local Player.Update
 * drives the fish-wrap stack sizes, the kettle status effects, the lox-pie heal and the mead
 * counter. Kettle bonuses reach the eater through the kettleFor/kettleKind pair, which a prefix
 * sets, ItemDrop.Awake reads and a finalizer clears, and then through the item's custom data.
 */
using System;
using System.Collections.Generic;
using RuneheimCore;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Entities;
using Jotunn.Managers;

namespace IxleVik
{
/// <summary>Keepsake effects around cooking and food: cauldron/mortar cook speed, ooze/wraps/bonfire/loxpie/porridge/spice, bog witch kettle, fermenter, feast.</summary>
public static class KsEffectsCooking
{
    // ---- cooking stations: cauldron ladle / mortar and pestle -------------------------------
    // The ladle and mortar keepsakes tag slots the wearer puts something into; a tag counts always,
    // a wearer counts while within 10 m.
    public const float NearRange = 10f;
    /// <summary>
    /// Hashed ZDO keys for slot indices 0 to 31, filled in Init; a slot index of 32 or more never
    /// gets a tag.
    /// </summary>
    private static readonly int[] LadleSlot = new int[32];
    private static readonly int[] MortarSlot = new int[32];
    /// <summary>
    /// Delegates bound by reflection to non-public CookingStation methods, so StationSpeedPatch can
    /// repeat the station's own check for whether it is running.
    /// </summary>
    private static readonly Func<CookingStation, bool> IsFireLit = RhSafe.MethodDelegate<Func<CookingStation, bool>>(AccessTools.Method(typeof(CookingStation), "IsFireLit"));
    private static readonly Func<CookingStation, float> GetFuel = RhSafe.MethodDelegate<Func<CookingStation, float>>(AccessTools.Method(typeof(CookingStation), "GetFuel"));
    private static readonly Func<CookingStation, bool> HaveUncooked = RhSafe.MethodDelegate<Func<CookingStation, bool>>(AccessTools.Method(typeof(CookingStation), "HaveUncookedItem"));
    /// <summary>
    /// Field ref to the station's private network view, so the patches can read and write its ZDO.
    /// </summary>
    private static readonly AccessTools.FieldRef<CookingStation, ZNetView> StationView = RhSafe.FieldRef<CookingStation, ZNetView>("m_nview");
    /// <summary>
    /// Time.time before which TickPatch skips its work; setting it to 0 makes the next local
    /// Player.Update run the tick at once.
    /// </summary>
    private static float nextTick;

    /// <summary>
    /// Besides the slot keys and one kettle status effect per kind, Init installs icon-text and
    /// detail callbacks. These read the static values the tick last stored, so they show the latest
    /// tick's state.
    /// </summary>
    private static void Init()
    {
        for (int i = 0; i < LadleSlot.Length; i++)
        {
            // GetStableHashCode gives the same value on every peer, so all clients read and write
            // the same slot keys.
            LadleSlot[i] = ("rs_ks_ladle" + i).GetStableHashCode();
            MortarSlot[i] = ("rs_ks_mortar" + i).GetStableHashCode();
        }
        foreach (var kind in KettleKinds) RegisterKettleSE(kind);
        // loxLeft is rounded up for display, so 3.2 health left shows as "+4"; anything at 0.5 or
        // below shows nothing.
        KeepsakeStatus.SetIconText("RS_Ks_LoxPie", () => loxLeft > 0.5f ? string.Format("+{0}", Mathf.CeilToInt(loxLeft)) : "");
        KeepsakeStatus.SetDetail("RS_Ks_LoxPie", () => loxLeft > 0.5f ? string.Format("Healing {0} more health.", Mathf.CeilToInt(loxLeft)) : "");
        KeepsakeStatus.SetIconText("RS_Ks_BogWitchsKettle", () => kettleActive.Count > 0 ? kettleActive.Count.ToString() : "");
        KeepsakeStatus.SetDetail("RS_Ks_BogWitchsKettle", () => kettleActive.Count > 0 ? "Active food bonuses: " + string.Join(", ", kettleActive) : "");
        KeepsakeStatus.SetIconText("RS_Ks_MeadOfYmir", () => ymirHeld > 0 ? ymirHeld.ToString() : "");
        KeepsakeStatus.SetDetail("RS_Ks_MeadOfYmir", () => ymirHeld > 0 ? string.Format("Holding {0} mead effect{1}.", ymirHeld, ymirHeld == 1 ? "" : "s") : "");
    }

    /// <summary>
    /// Resolves a network sender to a keepsake check. A sender of 0 gives false, and the local
    /// session id uses the local keepsake list. Any other id is matched against the player list by
    /// character UserID, and that player's ZDO is checked. An id with no matching player gives
    /// false.
    /// </summary>
    internal static bool SenderWears(long sender, string id)
    {
        if (sender == 0) return false;
        if (sender == ZDOMan.GetSessionID()) return Keepsakes.Has(id);
        if (ZNet.instance == null || ZDOMan.instance == null) return false;
        // Linear search of the player list on each call.
        foreach (var info in ZNet.instance.GetPlayerList())
            if (info.m_characterID.UserID == sender) return Keepsakes.ZdoHas(ZDOMan.instance.GetZDO(info.m_characterID), id);
        return false;
    }

    [HarmonyPatch(typeof(Player), "Update")]
    private static class TickPatch
    {
        /// <summary>
        /// Only the local player's update does work, and at most once every 0.5 s of Time.time.
        /// </summary>
        static void Postfix(Player __instance)
        {
            try
            {
                if (__instance != Player.m_localPlayer || CombatOnly.Active) return;
                if (Time.time < nextTick) return;
                nextTick = Time.time + 0.5f;
                // Re-read on every tick, so DrinkPatch turning it on early lasts only until the
                // next tick confirms the keepsake is still worn.
                ymirOn = Keepsakes.Has("RS_Ks_MeadOfYmir");
                // Without the keepsake the count is zeroed, so the status icon text goes blank.
                if (ymirOn) CountYmir(__instance); else ymirHeld = 0;
                ApplyFishWraps(Keepsakes.Has("RS_Ks_FishWraps"));
                SyncKettle(__instance);
                TickLox(__instance);
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    [HarmonyPatch(typeof(CookingStation), "RPC_AddItem")]
    private static class StationAddPatch
    {
        /// <summary>
        /// Before the add, records in __state the first slot whose ZDO string is empty, and the
        /// postfix checks that slot. __state stays -1 when the view isn't owned here or no slot is
        /// free.
        /// </summary>
        static void Prefix(CookingStation __instance, out int __state)
        {
            __state = -1;
            try
            {
                var zn = StationView(__instance);
                if (zn == null || !zn.IsValid() || !zn.IsOwner()) return;
                var zdo = zn.GetZDO();
                for (int i = 0; i < __instance.m_slots.Length; i++) if (zdo.GetString("slot" + i, "") == "") { __state = i; break; }
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }

        /// <summary>
        /// If the recorded slot now holds an item, both tags for that slot are written. A false
        /// value is written too, so a slot later refilled by a player without the keepsake loses an
        /// older tag.
        /// </summary>
        static void Postfix(CookingStation __instance, long sender, int __state)
        {
            try
            {
                // Covers both the -1 "no free slot" case and indices beyond the 32 hashed keys.
                if (__state < 0 || __state >= LadleSlot.Length) return;
                var zn = StationView(__instance);
                if (zn == null || !zn.IsValid() || !zn.IsOwner()) return;
                var zdo = zn.GetZDO();
                if (zdo.GetString("slot" + __state, "") == "") return;   // the add failed
                zdo.Set(LadleSlot[__state], SenderWears(sender, "RS_Ks_CauldronLadle"));
                zdo.Set(MortarSlot[__state], SenderWears(sender, "RS_Ks_MortarAndPestle"));
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
    private static class StationSpeedPatch
    {
        /// <summary>
        /// Adjusts each slot's stored float before UpdateCooking reads it, and only on the ZDO
        /// owner. A tag on any slot, or a wearer within NearRange, turns the adjustment on. A
        /// wearer nearby affects every slot, while a tag affects only its own slot.
        /// </summary>
        static void Prefix(CookingStation __instance)
        {
            try
            {
                // In CombatOnly mode these effects are off, and ZNet is needed for the network
                // time.
                if (CombatOnly.Active || ZNet.instance == null) return;
                var zn = StationView(__instance);
                if (zn == null || !zn.IsValid() || !zn.IsOwner()) return;
                var zdo = zn.GetZDO();
                // Caps the loop at the 32 hashed keys even if the station has more slots.
                int n = Mathf.Min(__instance.m_slots.Length, LadleSlot.Length);
                bool any = false;
                // Stops at the first tagged slot, because one is enough to go on.
                for (int i = 0; i < n && !any; i++) any = zdo.GetBool(LadleSlot[i]) || zdo.GetBool(MortarSlot[i]);
                var pos = __instance.transform.position;
                bool hasLadle = Keepsakes.AnyPlayerNear(pos, NearRange, "RS_Ks_CauldronLadle");
                bool hasMortar = Keepsakes.AnyPlayerNear(pos, NearRange, "RS_Ks_MortarAndPestle");
                if (!any && !hasLadle && !hasMortar) return;
                // match UpdateCooking's guard (fire lit, or fuel), so an idle station isn't ticked
                if (!(__instance.m_requireFire && IsFireLit(__instance)
                    || (__instance.m_useFuel && GetFuel(__instance) > 0f && (__instance.m_useFueldWhileEmpty || HaveUncooked(__instance)))))
                    return;
                var nowT = ZNet.instance.GetTime();
                // Seconds from the ZDO's stored start time to the network time now. With no stored
                // start time the default is now, so dt is 0 and the next line returns.
                float dt = (float)(nowT - new DateTime(zdo.GetLong(ZDOVars.s_startTime, nowT.Ticks))).TotalSeconds;
                if (dt <= 0f) return;
                for (int i = 0; i < n; i++)
                {
                    string item = zdo.GetString("slot" + i, "");
                    if (item == "") continue;
                    // Status 0 means raw and 1 means done; status 2 is skipped just below.
                    int status = zdo.GetInt("slotstatus" + i);
                    if (status == 2) continue;   // Burnt: nothing left to give back
                    // The conversion is matched by either its input or its output name, so a slot
                    // already holding the cooked item still finds m_cookTime.
                    var conv = __instance.m_conversion.Find(c => c != null && c.m_from != null && c.m_to != null
                        && (c.m_from.name == item || c.m_to.name == item));
                    if (conv == null) continue;
                    // Worked example with dt = 1.5: a raw slot at 10 becomes 10.3. A done slot at
                    // 25 with m_cookTime 20 becomes 24.5, and it is never pushed below 20.
                    float start = zdo.GetFloat("slot" + i, 0f);
                    if (status == 0 && item == conv.m_from.name)
                    {
                        // raw food on a ladle-tagged station: +20% of the time spent cooking
                        if (hasLadle || zdo.GetBool(LadleSlot[i]))
                            zdo.Set("slot" + i, start + dt * 0.2f);
                    }
                    else if (status == 1 && (hasMortar || zdo.GetBool(MortarSlot[i])))
                        zdo.Set("slot" + i, Mathf.Max(conv.m_cookTime, start - dt / 3f));   // cooked food burns slower
                }
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    // ---- fermenter ---------------------------------------------------------------------------
    private static readonly int FermentKey = "rs_ks_ferment".GetStableHashCode();
    /// <summary>
    /// Network-view accessor for fermenters, used the same way as StationView.
    /// </summary>
    private static readonly AccessTools.FieldRef<Fermenter, ZNetView> FermView = RhSafe.FieldRef<Fermenter, ZNetView>("m_nview");

    [HarmonyPatch(typeof(Fermenter), "RPC_AddItem")]
    private static class FermentAddPatch
    {
        /// <summary>
        /// Snapshots the fermenter's start time before the add, with 0 when there is none.
        /// </summary>
        static void Prefix(Fermenter __instance, out long __state)
        {
            __state = 0;
            try { var zn = FermView(__instance); if (zn != null && zn.IsValid()) __state = zn.GetZDO().GetLong(ZDOVars.s_startTime, 0); }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }

        /// <summary>
        /// A changed, non-zero start time means an item was added. The tag is then set from whether
        /// the sender wears the keepsake, so each new batch overwrites the last batch's tag.
        /// </summary>
        static void Postfix(Fermenter __instance, long sender, long __state)
        {
            try
            {
                var zn = FermView(__instance);
                if (zn == null || !zn.IsValid() || !zn.IsOwner()) return;
                var zdo = zn.GetZDO();
                long start = zdo.GetLong(ZDOVars.s_startTime, 0);
                if (start == 0 || start == __state) return;   // the add failed
                zdo.Set(FermentKey, SenderWears(sender, "RS_Ks_Fermenter"));
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    [HarmonyPatch(typeof(Fermenter), "GetFermentationTime")]
    private static class FermentTimePatch
    {
        /// <summary>
        /// A tagged fermenter multiplies the returned time by 1.25; for example, 2400 s becomes
        /// 3000 s.
        /// </summary>
        static void Postfix(Fermenter __instance, ref double __result)
        {
            try
            {
                // Zero or negative times are left unchanged.
                if (__result <= 0 || CombatOnly.Active) return;
                var zn = FermView(__instance);
                if (zn != null && zn.IsValid() && zn.GetZDO().GetBool(FermentKey)) __result *= 1.25;   // +25% slower
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    // ---- open cooking slots: honey / serving tray --------------------------------------------
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    private static class PlacePatch
    {
        /// <summary>
        /// True only while the local player's PlacePiece call is running, which lets StampPatch
        /// tell the player's own placements from other SetCreator calls.
        /// </summary>
        internal static bool placing;
        static void Prefix(Player __instance) { placing = __instance == Player.m_localPlayer; }
        /// <summary>
        /// The finalizer resets the flag even when PlacePiece throws, and returning __exception
        /// passes any exception on unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception) { placing = false; return __exception; }
    }

    [HarmonyPatch(typeof(Piece), "SetCreator")]
    private static class StampPatch
    {
        /// <summary>
        /// Records the keepsake on the new piece through KeepsakeStatus.Stamp. HoneyAwakePatch and
        /// FeastStartPatch check that record later with Stamped.
        /// </summary>
        private static void Postfix(Piece __instance)
        {
            try
            {
                if (!PlacePatch.placing || CombatOnly.Active) return;
                var zn = __instance.GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid()) return;
                if (Keepsakes.Has("RS_Ks_Honey"))
                {
                    var st = __instance.GetComponent<CookingStation>();
                    // AddSlot is also called here so the new station gets its slot at once. The
                    // name check in AddSlot keeps a later call from adding a second slot.
                    if (st != null) { KeepsakeStatus.Stamp(zn, "RS_Ks_Honey"); AddSlot(st); }
                }
                if (Keepsakes.Has("RS_Ks_ServingTray") && __instance.GetComponent<Feast>() != null)
                    KeepsakeStatus.Stamp(zn, "RS_Ks_ServingTray");
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    [HarmonyPatch(typeof(CookingStation), "Awake")]
    private static class HoneyAwakePatch
    {
        private static void Postfix(CookingStation __instance)
        {
            // The extra slot lives only in this instance's transforms and arrays, so each stamped
            // station repeats AddSlot when it wakes.
            try { if (KeepsakeStatus.Stamped(StationView(__instance), "RS_Ks_Honey")) AddSlot(__instance); }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    /// <summary>
    /// The cloned slot gets this name, and AddSlot checks the last slot for it, so at most one
    /// extra slot is ever added.
    /// </summary>
    private const string HoneySlotName = "rs_honey_slot";
    /// <summary>
    /// The ObjectDB that oozeReqs was built from; the set is rebuilt when ObjectDB.instance
    /// changes.
    /// </summary>
    private static ObjectDB oozeDb;
    private static readonly AccessTools.FieldRef<CookingStation, ParticleSystem[]> StationPS = RhSafe.FieldRef<CookingStation, ParticleSystem[]>("m_ps");
    private static readonly AccessTools.FieldRef<CookingStation, AudioSource[]> StationAS = RhSafe.FieldRef<CookingStation, AudioSource[]>("m_as");

    /// <summary>
    /// Clones the last slot one step past it, using the spacing between the last two slots. For
    /// example, slots at x 0, 0.3 and 0.6 give a new slot at 0.9. The clone's transform, particle
    /// system and audio source are appended to the station's arrays, and the done and burnt
    /// particle arrays are extended too.
    /// </summary>
    private static void AddSlot(CookingStation st)
    {
        var slots = st.m_slots;
        if (slots == null || slots.Length == 0 || slots[slots.Length - 1] == null
            || slots[slots.Length - 1].name == HoneySlotName) return;

        var ps = StationPS(st);
        var audio = StationAS(st);
        // The particle and audio arrays must line up index for index with m_slots, or the appended
        // entries would land at the wrong slot.
        if (ps == null || audio == null || ps.Length != slots.Length) return;   // awake hasn't finished

        var src = slots[slots.Length - 1];
        var step = slots.Length >= 2 ? src.localPosition - slots[slots.Length - 2].localPosition : new Vector3(0.25f, 0, 0);
        var t = UnityEngine.Object.Instantiate(src.gameObject, src.parent).transform;
        t.name = HoneySlotName;   // also marks the station as extended
        t.localPosition = src.localPosition + step;
        t.localRotation = src.localRotation;
        // Destroy is deferred until the end of the frame, so the loop goes by index from the end
        // over children that are still present.
        for (int i = t.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(t.GetChild(i).gameObject);   // no copied cook visuals

        // A world-space offset, because the done and burnt particle objects may sit under a
        // different parent than the slots.
        var worldStep = t.position - src.position;
        st.m_slots = Append(slots, t);
        StationPS(st) = Append(ps, t.GetComponent<ParticleSystem>());
        StationAS(st) = Append(audio, t.GetComponent<AudioSource>());
        st.m_donePS = ExtendPS(st.m_donePS, worldStep);
        st.m_burntPS = ExtendPS(st.m_burntPS, worldStep);
        // If the cloned slot has no ParticleSystem or AudioSource, the slot, particle and audio
        // arrays go back to their old values and the clone is removed.
        if (StationPS(st)[slots.Length] == null || StationAS(st)[slots.Length] == null)
        {
            st.m_slots = slots; StationPS(st) = ps; StationAS(st) = audio;
            UnityEngine.Object.Destroy(t.gameObject);
        }
    }

    /// <summary>
    /// Copies the last particle system, shifted by worldStep, and returns a longer array. A null or
    /// empty array, or one whose last entry is null, is returned unchanged.
    /// </summary>
    private static ParticleSystem[] ExtendPS(ParticleSystem[] arr, Vector3 worldStep)
    {
        if (arr == null || arr.Length == 0 || arr[arr.Length - 1] == null) return arr;
        var src = arr[arr.Length - 1];
        var go = UnityEngine.Object.Instantiate(src.gameObject, src.transform.parent);
        go.transform.position = src.transform.position + worldStep;
        return Append(arr, go.GetComponent<ParticleSystem>());
    }

    /// <summary>
    /// Always returns a new array one element longer and never changes the input, so callers must
    /// assign the result.
    /// </summary>
    private static T[] Append<T>(T[] arr, T x)
    {
        var r = new T[arr.Length + 1];
        Array.Copy(arr, r, arr.Length);
        r[arr.Length] = x;
        return r;
    }

    [HarmonyPatch(typeof(Feast), "Start")]
    private static class FeastStartPatch
    {
        /// <summary>
        /// Each Start of a stamped feast adds 5 eat stacks, then refreshes the visual to match the
        /// new count.
        /// </summary>
        static void Postfix(Feast __instance)
        {
            try
            {
                if (!KeepsakeStatus.Stamped(__instance.GetComponent<ZNetView>(), "RS_Ks_ServingTray")) return;
                __instance.m_eatStacks += 5;
                __instance.UpdateVisual();
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    /// <summary>
    /// Matches by the station's name token, or by the object name prefix, so clones named like
    /// "piece_cauldron(Clone)" also count.
    /// </summary>
    private static bool IsCauldron(CraftingStation st) => st != null && (st.m_name == "$piece_cauldron" || st.gameObject.name.StartsWith("piece_cauldron"));

    /// <summary>
    /// For each cauldron recipe, takes the requirement with the largest amount, keeping the first
    /// on a tie, and keeps it only if that amount is above 1. For example, amounts 3 and 2 keep the
    /// 3. Entries are matched by Requirement reference.
    /// </summary>
    private static void BuildOoze()
    {
        if (oozeDb == ObjectDB.instance) return;
        oozeDb = ObjectDB.instance; oozeReqs.Clear();
        if (oozeDb == null) return;
        foreach (var r in oozeDb.m_recipes)
        {
            if (r == null || !IsCauldron(r.m_craftingStation) || r.m_resources == null) continue;
            Piece.Requirement best = null;
            foreach (var x in r.m_resources) if (x != null && x.m_resItem != null && (best == null || x.m_amount > best.m_amount)) best = x;
            if (best != null && best.m_amount > 1) oozeReqs.Add(best);
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "CheckUsable")]
    private static class NoFirePatch
    {
        /// <summary>
        /// While the local player with the keepsake checks a cauldron, the fire requirement is
        /// cleared for the length of CheckUsable. __state records that it must be put back.
        /// </summary>
        static void Prefix(CraftingStation __instance, Player player, out bool __state)
        {
            __state = false;
            try
            {
                if (__instance.m_craftRequireFire && player == Player.m_localPlayer && IsCauldron(__instance) && Keepsakes.Has("RS_Ks_IronCookingStation"))
                { __instance.m_craftRequireFire = false; __state = true; }   // no burning fire is part of the craft check
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }

        /// <summary>
        /// The finalizer runs whether or not CheckUsable throws, so the station's fire flag is
        /// always restored.
        /// </summary>
        static Exception Finalizer(CraftingStation __instance, bool __state, Exception __exception)
        {
            if (__state && __instance != null) __instance.m_craftRequireFire = true; return __exception;
        }
    }

    [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
    private static class OozePatch
    {
        /// <summary>
        /// While the keepsake is worn, each GetAmount result above 1 on a listed requirement drops
        /// by one; for example, 3 becomes 2, and 1 stays 1.
        /// </summary>
        static void Postfix(Piece.Requirement __instance, ref int __result)
        {
            try
            {
                if (__result <= 1 || !Keepsakes.Has("RS_Ks_Ooze")) return;
                BuildOoze();
                if (oozeReqs.Contains(__instance)) __result -= 1;
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    [HarmonyPatch(typeof(Feast), "RPC_EatConfirmation")]
    private static class FeastEatPatch
    {
        /// <summary>
        /// eatingFeast is true only during RPC_EatConfirmation, so IsFeast treats anything eaten
        /// then as feast food. The finalizer clears the flag even on an exception.
        /// </summary>
        static void Prefix() { eatingFeast = true; }
        static Exception Finalizer(Exception __exception) { eatingFeast = false; return __exception; }
    }

    // ---- consuming: extra slots, food wraps / bread / feast table / porridge / spice ---------
    private static readonly HashSet<Piece.Requirement> oozeReqs = new HashSet<Piece.Requirement>();
    /// <summary>
    /// Each food's first recorded stack size before fish wraps raised it, so taking the keepsake
    /// off can restore it.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> fishOriginal = new Dictionary<ItemDrop.ItemData.SharedData, int>();
    private static bool fishOn;
    private static bool eatingFeast;
    private static readonly Action<Player, float, bool> UpdateFood = RhSafe.MethodDelegate<Action<Player, float, bool>>(AccessTools.Method(typeof(Player), "UpdateFood"));
    /// <summary>
    /// Pending lox-pie heals, one entry per food eaten.
    /// </summary>
    private static readonly List<LoxHeal> lox = new List<LoxHeal>();
    private static float loxLeft;

    /// <summary>
    /// PerTick is the health given per step, Left is the number of steps remaining, and Next is the
    /// Time.time of the next step.
    /// </summary>
    private class LoxHeal
    {
        public float PerTick;
        public int Left;
        public float Next;
    }

    /// <summary>
    /// Lazily yields the food outputs of every cooking-station prefab and every cauldron recipe,
    /// each SharedData once. It needs ZNetScene and ObjectDB instances, which the caller checks.
    /// </summary>
    private static IEnumerable<ItemDrop.ItemData.SharedData> CookedFoods()
    {
        var seen = new HashSet<ItemDrop.ItemData.SharedData>();
        foreach (var go in ZNetScene.instance.m_prefabs)
        {
            var st = go != null ? go.GetComponent<CookingStation>() : null;
            if (st == null) continue;
            foreach (var c in st.m_conversion) { var d = c?.m_to?.m_itemData?.m_shared; if (IsFood(d) && seen.Add(d)) yield return d; }
        }
        foreach (var r in ObjectDB.instance.m_recipes)
            if (r != null && r.m_item != null && IsCauldron(r.m_craftingStation))
            { var d = r.m_item.m_itemData.m_shared; if (IsFood(d) && seen.Add(d)) yield return d; }
    }

    /// <summary>
    /// Acts only when the wanted state differs from the current one. If the scene isn't loaded,
    /// fishOn stays false and the next tick tries again.
    /// </summary>
    private static void ApplyFishWraps(bool want)
    {
        if (want == fishOn) return;
        if (want)
        {
            if (ObjectDB.instance == null || ZNetScene.instance == null) return;
            foreach (var d in CookedFoods()) if (d.m_maxStackSize < 50)
            {
                // Keeps only the first original size, so a size already raised to 50 is never
                // saved as the original.
                if (!fishOriginal.ContainsKey(d)) fishOriginal[d] = d.m_maxStackSize;
                d.m_maxStackSize = 50;
            }
        }
        else
        {
            // Restores every saved size and clears the record, ready for the next time the
            // keepsake is worn.
            foreach (var kv in fishOriginal) if (kv.Key != null) kv.Key.m_maxStackSize = kv.Value;
            fishOriginal.Clear();
        }
        fishOn = want;
    }

    /// <summary>
    /// Custom eating applies only to the local player outside CombatOnly mode, and only while at
    /// least one slot keepsake is worn.
    /// </summary>
    private static bool CustomSlots(Player p) => p == Player.m_localPlayer && !CombatOnly.Active
        && (Keepsakes.Has("RS_Ks_ValkyriePlatter") || Keepsakes.Has("RS_Ks_Bread") || Keepsakes.Has("RS_Ks_FeastTable") || Keepsakes.Has("RS_Ks_BogWitchsSpice"));

    private static int MaxFoods() => Keepsakes.Has("RS_Ks_ValkyriePlatter") ? 4 : 3;

    private static bool IsFeast(ItemDrop.ItemData item) => eatingFeast || (item?.m_dropPrefab != null && item.m_dropPrefab.GetComponent<Feast>() != null);

    /// <summary>
    /// Bread allows two copies of any food, and the feast table allows two copies of feast food.
    /// </summary>
    private static int AllowedCopies(ItemDrop.ItemData item) => Keepsakes.Has("RS_Ks_Bread") || (Keepsakes.Has("RS_Ks_FeastTable") && IsFeast(item)) ? 2 : 1;

    private static bool EatAgain(Player.Food f) => f.CanEatAgain() || SpiceAgain(f);

    /// <summary>
    /// The spice keepsake allows a refill once the remaining time drops below half the skill-scaled
    /// full duration. For example, a burn time of 1800 with a FoodDuration of 0.2 gives 2160, so a
    /// refill is allowed below 1080.
    /// </summary>
    private static bool SpiceAgain(Player.Food f)
    {
        if (f?.m_item == null || !Keepsakes.Has("RS_Ks_BogWitchsSpice") || !SoulsData.Ensure()) return false;
        float full = f.m_item.m_shared.m_foodBurnTime * (1f + CraftSkills.FoodDuration(SoulsData.CraftValues));
        return f.m_time < full / 2f;
    }

    /// <summary>
    /// Checks in order: a free slot while under the copy limit, then a refill of the same food,
    /// then replacing a refillable other food while under the copy limit. For example, with three
    /// different foods, three slots and nothing refillable, the answer is false with the "is full"
    /// message.
    /// </summary>
    private static bool MyCanEat(Player p, ItemDrop.ItemData item, bool messages)
    {
        var foods = p.GetFoods();
        string name = item.m_shared.m_name;
        int same = 0; bool sameAgain = false, othersAgain = false;
        foreach (var f in foods)
            if (f?.m_item != null)
            {
                if (f.m_item.m_shared.m_name == name) { same++; sameAgain |= EatAgain(f); }
                else othersAgain |= EatAgain(f);
            }
        int allowed = AllowedCopies(item);
        if (same < allowed && foods.Count < MaxFoods()) return true;
        if (sameAgain) return true;              // a refill, as vanilla
        if (same < allowed && othersAgain) return true;
        // Reaching the copy limit shows the "no more" message for this food; otherwise the "is
        // full" message is shown.
        if (messages) p.Message(MessageHud.MessageType.Center, same >= allowed ? Localization.instance.Localize("$msg_nomore", new[] { name }) : "$msg_isfull");
        return false;
    }

    /// <summary>
    /// Overwrites an entry with the item's full values. m_name is the drop prefab name, which
    /// SyncKettle uses as its key.
    /// </summary>
    private static void Fill(Player.Food f, ItemDrop.ItemData item)
    {
        f.m_name = item.m_dropPrefab.name;
        f.m_item = item;
        f.m_time = item.m_shared.m_foodBurnTime;
        f.m_health = item.m_shared.m_food;
        f.m_stamina = item.m_shared.m_foodStamina;
        f.m_eitr = item.m_shared.m_foodEitr;
    }

    /// <summary>
    /// Pays out one step per second of Time.time; a player who has died has all pending heals
    /// dropped. For example, food with 60 health gives 18 in total, 1.8 per step over 10 steps.
    /// </summary>
    private static void TickLox(Player p)
    {
        if (lox.Count == 0) { loxLeft = 0f; return; }
        if (p.IsDead()) { lox.Clear(); loxLeft = 0f; return; }
        float left = 0f;
        for (int i = lox.Count - 1; i >= 0; i--)
        {
            var h = lox[i];
            // Next moves forward 1 s per step, so after a long pause the while loop pays out every
            // missed step at once.
            while (h.Left > 0 && Time.time >= h.Next) { p.Heal(h.PerTick, true); h.Left--; h.Next++; }
            if (h.Left <= 0) lox.RemoveAt(i);
            else left += h.PerTick * h.Left;
        }
        loxLeft = left;
    }

    [HarmonyPatch(typeof(Player), "CanEat")]
    private static class CanEatPatch
    {
        /// <summary>
        /// Fully replaces CanEat when custom slots apply. On an exception it returns true so the
        /// original method runs.
        /// </summary>
        static bool Prefix(Player __instance, ItemDrop.ItemData item, bool showMessages, ref bool __result)
        {
            try
            {
                if (item == null || !CustomSlots(__instance)) return true;
                __result = MyCanEat(__instance, item, showMessages);
                return false;
            }
            catch (Exception e) { RhSafe.Swallowed(e); return true; }
        }
    }

    [HarmonyPatch(typeof(Player), "EatFood")]
    private static class EatFoodSlotsPatch
    {
        /// <summary>
        /// Fully replaces EatFood when custom slots apply. Up to need copies are placed, and each
        /// pass of the loop recounts the foods.
        /// </summary>
        static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result, out Dictionary<Player.Food, float> __state)
        {
            __state = null;
            try
            {
                if (item == null || item.m_dropPrefab == null || !CustomSlots(__instance)) return true;
                __result = false;
                if (!MyCanEat(__instance, item, false)) return false;
                var shared = item.m_shared;
                string eatMessage = "";
                if (shared.m_food > 0f) eatMessage += " +" + shared.m_food + " $item_food_health ";
                if (shared.m_foodStamina > 0f) eatMessage += " +" + shared.m_foodStamina + " $item_food_stamina ";
                if (shared.m_foodEitr > 0f) eatMessage += " +" + shared.m_foodEitr + " $item_food_eitr ";
                __instance.Message(MessageHud.MessageType.Center, eatMessage);

                var foods = __instance.GetFoods();
                int allowed = AllowedCopies(item);
                int max = MaxFoods();
                // The feast table makes feast food take two entries at once.
                int need = Keepsakes.Has("RS_Ks_FeastTable") && IsFeast(item) ? 2 : 1;
                // each copy takes a free slot, refills the same food, or replaces another food that may be eaten again
                var placed = new List<Player.Food>();
                // For example, with the feast table, a feast, two foods already eaten and three
                // slots: pass one adds a new entry. Pass two has same = 1 but no free slot, so it
                // needs a refillable other food, or else it stops after one copy.
                for (int n = 0; n < need; n++)
                {
                    int same = 0; Player.Food sameOld = null, anyOld = null;
                    foreach (var f in foods)
                        if (f?.m_item != null)
                        {
                            bool m = f.m_item.m_shared.m_name == shared.m_name;
                            if (m) same++;
                            // Entries filled in an earlier pass are skipped, so one copy never
                            // overwrites the other.
                            if (!placed.Contains(f) && EatAgain(f))
                            {
                                // Among refill candidates, the one with the least time left is
                                // chosen.
                                if (m) { if (sameOld == null || f.m_time < sameOld.m_time) sameOld = f; }
                                else if (anyOld == null || f.m_time < anyOld.m_time) anyOld = f;
                            }
                        }
                    Player.Food target = null;
                    // The new entry goes straight into the list returned by GetFoods, and
                    // foods.Count grows for the next pass.
                    if (same < allowed && foods.Count < max) { target = new Player.Food(); foods.Add(target); }
                    else if (sameOld != null) target = sameOld;
                    else if (same < allowed && anyOld != null) target = anyOld;
                    if (target == null) break;
                    Fill(target, item);
                    placed.Add(target);
                }
                // With no target found, __result stays false and the original method is still
                // skipped.
                if (placed.Count == 0) return false;
                // the other foods keep their burn time through the rest of the call
                __state = new Dictionary<Player.Food, float>();
                // Snapshots the burn times of every entry not filled here. The postfix writes them
                // back after UpdateFood and any other postfixes have run.
                foreach (var f in foods) if (f != null && !placed.Contains(f)) __state[f] = f.m_time;
                Game.instance.IncrementPlayerStat(PlayerStatType.FoodEaten);
                Game.instance.GetPlayerProfile().IncrementStatFoodEaten(shared.m_name, 1f, item.m_cheated);
                UpdateFood(__instance, 0f, true);
                __result = true;
                return false;
            }
            catch (Exception e) { RhSafe.Swallowed(e); __state = null; return true; }
        }

        /// <summary>
        /// Priority.Last makes this run after the other EatFood postfixes, so the restored times
        /// are the final ones.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Dictionary<Player.Food, float> __state)
        {
            try { if (__state != null) foreach (var kv in __state) kv.Key.m_time = kv.Value; }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    [HarmonyPatch(typeof(Player.Food), "CanEatAgain")]
    private static class SpicePatch
    {
        /// <summary>
        /// Adds the spice rule to every CanEatAgain caller, not only the custom slot code.
        /// </summary>
        static void Postfix(Player.Food __instance, ref bool __result)
        {
            try { if (!__result) __result = SpiceAgain(__instance); }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    [HarmonyPatch(typeof(Player), "EatFood")]
    private static class AfterEatPatch
    {
        /// <summary>
        /// Runs after both the original and the custom EatFood, but only for the local player's
        /// successful meals.
        /// </summary>
        static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            try
            {
                if (!__result || __instance != Player.m_localPlayer || item == null || CombatOnly.Active) return;
                if (item.m_dropPrefab != null && SoulsData.Ensure())
                {
                    // remember which kettle bonus the eaten food carries
                    string kind = item.m_customData != null && item.m_customData.TryGetValue(KettleKey, out var k) ? k : "";
                    // Keyed by prefab name to match Food.m_name. An untagged food stores an empty
                    // kind, which clears any earlier bonus for that food. nextTick = 0 makes
                    // SyncKettle run on the next frame.
                    KeepsakeStatus.SetString("kettle." + item.m_dropPrefab.name, kind);
                    nextTick = 0f;
                }
                if (Keepsakes.Has("RS_Ks_LoxPie") && item.m_shared.m_food > 0f)
                {
                    // The heal is 30% of the food's health, spread over 10 steps; for example, 50
                    // health gives 15 in total, 1.5 per step.
                    float total = item.m_shared.m_food * 0.3f;
                    lox.Add(new LoxHeal { PerTick = total / 10f, Left = 10, Next = Time.time + 1f });
                    loxLeft += total;
                }
                if (Keepsakes.Has("RS_Ks_Bonfire"))
                {
                    var se = __instance.GetSEMan()?.GetStatusEffect(SEMan.s_statusEffectRested);
                    // Only an already running rested effect with a positive ttl gets the extra 120
                    // s.
                    if (se != null && se.m_ttl > 0f) se.m_ttl += 120f;
                }
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    private static class FoodValuePatch
    {
        // Yggdrasil Porridge: eaten food counts at its full value while it lasts.
        // Sausages: +10% of the foods' health and stamina.
        private static void Prefix(Player __instance)
        {
            // Before the total is summed, every food with time left is reset to its item's full
            // health, stamina and eitr.
            try
            {
                if (__instance != Player.m_localPlayer || !Keepsakes.Has("RS_Ks_YggdrasilPorridge")) return;
                foreach (var f in __instance.GetFoods())
                    if (f?.m_item != null && f.m_time > 0f)
                    { f.m_health = f.m_item.m_shared.m_food; f.m_stamina = f.m_item.m_shared.m_foodStamina; f.m_eitr = f.m_item.m_shared.m_foodEitr; }
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }

        [HarmonyPriority(Priority.High)]
        static void Postfix(Player __instance, ref float hp, ref float stamina)
        {
            try
            {
                if (__instance != Player.m_localPlayer || !Keepsakes.Has("RS_Ks_Sausages")) return;
                float fh = 0f, fs = 0f;
                foreach (var f in __instance.GetFoods())
                    if (f != null) { fh += f.m_health; fs += f.m_stamina; }
                hp += fh * 0.1f; stamina += fs * 0.1f;
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    [HarmonyPatch(typeof(StatusEffect), "UpdateStatusEffect")]
    private static class YmirPatch
    {
        // Mead of Ymir: buff mead effects don't run down.
        static void Postfix(StatusEffect __instance, float dt)
        {
            // Checked before the try because this postfix runs for every status effect update.
            if (!ymirOn) return;
            try
            {
                if (__instance.m_ttl <= 0f || __instance.m_character == null || __instance.m_character != Player.m_localPlayer) return;
                BuildMeads();
                // Each update lowers the effect's elapsed m_time by that update's dt, never below
                // zero, for listed buff meads with a positive ttl.
                if (buffMeadSEs.Contains(__instance.NameHash()))
                    SETime(__instance) = Mathf.Max(0f, SETime(__instance) - dt);
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    /// <summary>
    /// Name hashes of the consume effects of meads that don't restore health, stamina or eitr.
    /// </summary>
    private static readonly HashSet<int> buffMeadSEs = new HashSet<int>();
    private static readonly AccessTools.FieldRef<StatusEffect, float> SETime = RhSafe.FieldRef<StatusEffect, float>("m_time");
    private static ObjectDB meadDb;
    private static bool ymirOn;
    private static int ymirHeld;

    /// <summary>
    /// Rebuilt when ObjectDB.instance changes. It fills a missing m_dropPrefab on the prefab's own
    /// item data, so IsMead can check the prefab name.
    /// </summary>
    private static void BuildMeads()
    {
        if (meadDb == ObjectDB.instance) return;
        meadDb = ObjectDB.instance; buffMeadSEs.Clear();
        if (meadDb == null) return;
        foreach (var go in meadDb.m_items)
        {
            var comp = go != null ? go.GetComponent<ItemDrop>() : null;
            if (comp == null) continue;
            var item = comp.m_itemData;
            if (item.m_dropPrefab == null) item.m_dropPrefab = go;
            if (!IsMead(item)) continue;
            var se = item.m_shared.m_consumeStatusEffect;
            if (!IsRestoreSE(se)) buffMeadSEs.Add(se.NameHash());
        }
    }

    private static bool IsFood(ItemDrop.ItemData.SharedData s) => s != null && (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f);

    /// <summary>
    /// A mead is a non-food consumable with a consume effect that is a drink, has "mead" in its
    /// name, or has a prefab name starting with Mead or Potion.
    /// </summary>
    private static bool IsMead(ItemDrop.ItemData item)
    {
        var s = item?.m_shared;
        if (s == null || s.m_itemType != ItemDrop.ItemData.ItemType.Consumable || IsFood(s) || s.m_consumeStatusEffect == null) return false;
        string pf = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        // drinks, or items named as meads or potions
        return s.m_isDrink || (s.m_name ?? "").IndexOf("mead", StringComparison.OrdinalIgnoreCase) >= 0
            || pf.StartsWith("Mead", StringComparison.OrdinalIgnoreCase) || pf.StartsWith("Potion", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Treated as restoring when the category is one of the three potion categories, or when any
    /// health, stamina or eitr restore stat is above zero.
    /// </summary>
    private static bool IsRestoreSE(StatusEffect se)
    {
        if (se == null) return false;
        string cat = (se.m_category ?? "").ToLowerInvariant();
        if (cat == "healthpotion" || cat == "staminapotion" || cat == "eitrpotion") return true;
        return se is SE_Stats s && (s.m_healthOverTime > 0f || s.m_healthUpFront > 0f || s.m_healthPerTick > 0f
            || s.m_staminaOverTime > 0f || s.m_staminaUpFront > 0f || s.m_eitrOverTime > 0f || s.m_eitrUpFront > 0f);
    }

    /// <summary>
    /// Counts the player's active effects with a positive ttl whose name hash is a listed buff
    /// mead.
    /// </summary>
    private static void CountYmir(Player p)
    {
        BuildMeads();
        int n = 0;
        var sem = p.GetSEMan();
        if (sem != null)
            foreach (var se in sem.GetStatusEffects())
                if (se != null && se.m_ttl > 0f && buffMeadSEs.Contains(se.NameHash())) n++;
        ymirHeld = n;
    }

    [HarmonyPatch(typeof(Player), "ConsumeItem", typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool))]
    private static class DrinkPatch
    {
        /// <summary>
        /// Runs after a successful mead drink by the local player. The horn gives 10% of max
        /// stamina, the base shortens restore effects, and Ymir forces a tick on the next frame.
        /// </summary>
        static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            try
            {
                if (!__result || __instance != Player.m_localPlayer || CombatOnly.Active || !IsMead(item)) return;
                if (Keepsakes.Has("RS_Ks_MeadHorn")) __instance.AddStamina(__instance.GetMaxStamina() * 0.1f);
                var se = item.m_shared.m_consumeStatusEffect;
                if (Keepsakes.Has("RS_Ks_MeadBase") && IsRestoreSE(se))
                {
                    var e = __instance.GetSEMan()?.GetStatusEffect(se.NameHash());
                    if (e != null && e.m_ttl > 0f)
                    {
                        // The ttl drops by 30%, so 120 becomes 84, and the over-time durations are
                        // clamped to the new ttl.
                        e.m_ttl *= 0.7f;
                        if (e is SE_Stats s)
                        {
                            if (s.m_staminaOverTimeDuration > e.m_ttl) s.m_staminaOverTimeDuration = e.m_ttl;
                            if (s.m_eitrOverTimeDuration > e.m_ttl) s.m_eitrOverTimeDuration = e.m_ttl;
                        }
                    }
                }
                if (Keepsakes.Has("RS_Ks_MeadOfYmir")) { ymirOn = true; nextTick = 0f; }
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    // ---- Bog Witch's Kettle -------------------------------------------------------------------
    private const string KettleKey = "rs_kettle";
    /// <summary>
    /// RollKettle excludes regen by index, so "regen" must stay last.
    /// </summary>
    private static readonly string[] KettleKinds = { "speed", "carry", "regen" };
    private static readonly Dictionary<string, SE_KeepsakeKettle> kettleSEs = new Dictionary<string, SE_KeepsakeKettle>();
    private static readonly List<string> kettleActive = new List<string>();

    private static string KettleSEName(string kind) => "SE_RS_Kettle_" + kind;

    private static string KettleLabel(string kind) { switch (kind) { case "speed": return "+5% move speed"; case "carry": return "+5% carry weight"; case "regen": return "+5% health regen"; } return ""; }

    /// <summary>
    /// Random.Range with ints excludes the upper bound, giving index 0 or 1 when regen is off and 0
    /// to 2 otherwise.
    /// </summary>
    private static string RollKettle()
    {
        bool regen = !Plugin.FlaskSystem.Value || !Difficulty.NoHealthRegen;
        return KettleKinds[UnityEngine.Random.Range(0, regen ? 3 : 2)];
    }

    /// <summary>
    /// Creates one status effect per kind, registers it with Jotunn, and keeps the prototype so
    /// SyncKettle can set its icon.
    /// </summary>
    private static void RegisterKettleSE(string kind)
    {
        var so = ScriptableObject.CreateInstance<SE_KeepsakeKettle>();
        so.name = KettleSEName(kind);
        so.m_name = "Bog Witch's Kettle";
        so.Kind = kind;
        so.m_tooltip = KettleLabel(kind) + " from food a Bog Witch's Kettle wearer cooked, while that food lasts.";
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(so, false));
        kettleSEs[kind] = so;
    }

    /// <summary>
    /// Counts distinct foods by m_name whose stored kind has a label, then keeps one status effect
    /// per kind with Count set to that number. For example, two different speed foods show "+5%
    /// move speed x2"; a kind with no foods has its effect removed.
    /// </summary>
    private static void SyncKettle(Player p)
    {
        var sem = p.GetSEMan();
        if (sem == null || !SoulsData.Ensure()) return;
        kettleActive.Clear();
        var want = new Dictionary<string, int>();
        var seen = new HashSet<string>();   // one count per food
        foreach (var f in p.GetFoods())
        {
            if (f == null || string.IsNullOrEmpty(f.m_name) || !seen.Add(f.m_name)) continue;
            var kind = KeepsakeStatus.GetString("kettle." + f.m_name);
            if (KettleLabel(kind) == "") continue;
            want[kind] = want.TryGetValue(kind, out var c) ? c + 1 : 1;
        }
        foreach (var kind in KettleKinds)
        {
            int hash = KettleSEName(kind).GetStableHashCode();
            want.TryGetValue(kind, out int n);
            if (kind == "regen" && Plugin.FlaskSystem.Value && Difficulty.NoHealthRegen) n = 0;   // base health regen is off
            var have = sem.GetStatusEffect(hash) as SE_KeepsakeKettle;
            if (n <= 0) { if (have != null) sem.RemoveStatusEffect(hash, true); continue; }
            kettleActive.Add(n > 1 ? KettleLabel(kind) + " x" + n : KettleLabel(kind));
            if (have == null)
            {
                var icon = Keepsakes.Icon("RS_Ks_BogWitchsKettle");
                // The icon is set lazily on both the registered prototype and the ObjectDB copy,
                // and only when it is missing.
                if (kettleSEs.TryGetValue(kind, out var proto) && proto.m_icon == null) proto.m_icon = icon;
                var baked = ObjectDB.instance?.GetStatusEffect(hash);
                if (baked != null && baked.m_icon == null) baked.m_icon = icon;
                have = sem.AddStatusEffect(hash) as SE_KeepsakeKettle;
            }
            if (have != null) have.Count = n;
        }
    }

    [HarmonyPatch(typeof(CookingStation), "SpawnItem")]
    private static class KettleStationPatch
    {
        /// <summary>
        /// Looks up who filled the slot through the per-slot player ID key (s_playerID plus the
        /// slot index) and treats that as the sender. Overcooked output and non-food items are
        /// never tagged.
        /// </summary>
        static void Prefix(CookingStation __instance, string name, int slot)
        {
            try
            {
                kettleFor = null;
                // Cleared first, so a value from an earlier call never carries over.
                if (CombatOnly.Active || (__instance.m_overCookedItem != null && name == __instance.m_overCookedItem.name)) return;
                var zn = StationView(__instance);
                if (zn == null || !zn.IsValid()) return;
                var item = ObjectDB.instance?.GetItemPrefab(name)?.GetComponent<ItemDrop>();
                if (item == null || !IsFood(item.m_itemData.m_shared)) return;
                if (!SenderWears(zn.GetZDO().GetLong(ZDOVars.s_playerID + slot, 0), "RS_Ks_BogWitchsKettle")) return;
                kettleFor = name; kettleKind = RollKettle();
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
        /// <summary>
        /// The finalizer clears kettleFor whether or not SpawnItem throws, which ends the tagging
        /// window.
        /// </summary>
        static Exception Finalizer(Exception __exception) { kettleFor = null; return __exception; }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    private static class KettleCauldronPatch
    {
        /// <summary>
        /// Opens the tagging window for cauldron crafts of food by the local player who wears the
        /// kettle.
        /// </summary>
        static void Prefix(InventoryGui __instance, Player player)
        {
            try
            {
                kettleFor = null;
                if (player != Player.m_localPlayer || !Keepsakes.Has("RS_Ks_BogWitchsKettle")) return;
                var rec = CraftRecipe(__instance);
                if (rec?.m_item == null || !IsFood(rec.m_item.m_itemData.m_shared) || !IsCauldron(player.GetCurrentCraftingStation())) return;
                kettleFor = rec.m_item.gameObject.name; kettleKind = RollKettle();
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
        static Exception Finalizer(Exception __exception) { kettleFor = null; return __exception; }
    }

    /// <summary>
    /// Accessor for the GUI's private current recipe, read in KettleCauldronPatch.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe = RhSafe.FieldRef<InventoryGui, Recipe>("m_craftRecipe");
    /// <summary>
    /// The prefab name and kind to tag; they are non-null only during SpawnItem or DoCrafting.
    /// </summary>
    private static string kettleFor, kettleKind;

    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    private static class KettleTagPatch
    {
        /// <summary>
        /// Exits at once outside the window, because this runs for every ItemDrop that wakes.
        /// </summary>
        static void Postfix(ItemDrop __instance)
        {
            if (kettleFor == null) return;
            try
            {
                var data = __instance.m_itemData;
                if (data?.m_dropPrefab == null || data.m_dropPrefab.name != kettleFor) return;
                if (data.m_customData == null) data.m_customData = new Dictionary<string, string>();
                data.m_customData[KettleKey] = kettleKind;
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    [HarmonyPatch]
    private static class KettleStackPatch
    {
        /// <summary>
        /// Patches both AddItem overloads that take the item, with and without a grid position.
        /// </summary>
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) });
            yield return AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) });
        }
        /// <summary>
        /// When a tagged, stackable item is added, snapshots the stack counts of the untagged items
        /// with the same name. Stacks that are already tagged are left out, so they keep their own
        /// kind.
        /// </summary>
        static void Prefix(Inventory __instance, ItemDrop.ItemData item, out List<KeyValuePair<ItemDrop.ItemData, int>> __state)
        {
            __state = null;
            try
            {
                if (item?.m_customData == null || !item.m_customData.ContainsKey(KettleKey) || item.m_shared.m_maxStackSize <= 1) return;
                foreach (var st in __instance.GetAllItems())
                    if (!ReferenceEquals(st, item) && st.m_shared.m_name == item.m_shared.m_name
                        && (st.m_customData == null || !st.m_customData.ContainsKey(KettleKey)))
                        (__state ?? (__state = new List<KeyValuePair<ItemDrop.ItemData, int>>())).Add(new KeyValuePair<ItemDrop.ItemData, int>(st, st.m_stack));
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
        /// <summary>
        /// Any snapshotted stack that grew absorbed the kettle food and takes its kind; for
        /// example, a stack of 5 that becomes 7 gets the tag.
        /// </summary>
        static void Postfix(ItemDrop.ItemData item, List<KeyValuePair<ItemDrop.ItemData, int>> __state)
        {
            if (__state == null) return;
            try
            {
                foreach (var kv in __state)
                    if (kv.Key.m_stack > kv.Value) // the stack the kettle food went into takes its tag
                    {
                        if (kv.Key.m_customData == null) kv.Key.m_customData = new Dictionary<string, string>();
                        kv.Key.m_customData[KettleKey] = item.m_customData[KettleKey];
                    }
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    private static class KettleTooltipPatch
    {
        /// <summary>
        /// Adds a coloured line naming the bonus; unknown kinds have an empty label and add
        /// nothing.
        /// </summary>
        static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            try
            {
                if (item?.m_customData == null || CombatOnly.Active || !item.m_customData.TryGetValue(KettleKey, out var kind)) return;
                string label = KettleLabel(kind);
                if (label != "") __result += "\n<color=#b48fd8>Bog Witch's Kettle</color>  " + label + " while eaten";
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    // ---- fourth food slot ----------------------------------------------------------------------
    // Copies the third food slot's widget (icon + timer + bar) one slot further and appends icon, timer
    // and bar to the HUD's arrays, so the HUD's own food update drives it. A HUD not laid out as
    // expected gets a warning and no fourth slot.
    private static RectTransform hudRoot3, hudRoot4;
    /// <summary>
    /// The third slot's root and its clone, kept for HudSlotFollowPatch; the clone's CanvasGroup is
    /// cached, or created lazily later.
    /// </summary>
    private static CanvasGroup hudGroup4;

    [HarmonyPatch(typeof(Hud), "Awake")]
    private static class HudSlotPatch
    {
        /// <summary>
        /// Works only on a HUD with exactly three complete food entries. The clone is placed at the
        /// spacing between slots two and three.
        /// </summary>
        static void Postfix(Hud __instance)
        {
            try
            {
                var hud = __instance;
                if (hud.m_foodIcons == null || hud.m_foodBars == null || hud.m_foodTime == null) return;
                if (hud.m_foodIcons.Length != 3 || hud.m_foodBars.Length != 3 || hud.m_foodTime.Length != 3) return;   // hud layout is not the vanilla one
                if (hud.m_foodIcons[1] == null || hud.m_foodIcons[2] == null || hud.m_foodBars[1] == null || hud.m_foodBars[2] == null
                    || hud.m_foodTime[1] == null || hud.m_foodTime[2] == null) return;
                var root3 = SlotRoot(hud, hud.m_foodIcons[2]);
                var root2 = SlotRoot(hud, hud.m_foodIcons[1]);
                // For example, roots at (100,0) and (150,0) put the clone at (200,0).
                var offset = root3.anchoredPosition - root2.anchoredPosition;
                var dup = UnityEngine.Object.Instantiate(root3.gameObject, root3.parent).GetComponent<RectTransform>();
                dup.name = root3.name == "food2" ? "food3" : root3.name + "_rs4";
                dup.anchoredPosition = root3.anchoredPosition + offset;
                dup.gameObject.SetActive(root3.gameObject.activeSelf);
                var dups = new List<GameObject> { dup.gameObject };

                // When the root is the icon itself, the clone's own Image is used; otherwise the
                // icon is found by its relative path.
                var icon = root3 == hud.m_foodIcons[2].rectTransform ? dup.GetComponent<Image>()
                    : dup.Find(PathFrom(root3, hud.m_foodIcons[2].transform))?.GetComponent<Image>();
                TMP_Text timer;
                // A timer or bar outside the slot root is cloned separately, offset by its own
                // spacing, and added to dups for cleanup.
                if (IsUnder(hud.m_foodTime[2].transform, root3)) timer = dup.Find(PathFrom(root3, hud.m_foodTime[2].transform))?.GetComponent<TMP_Text>();
                else  // timer lives outside the icon
                {
                    var stimer = hud.m_foodTime[2].rectTransform;
                    var stimer1 = hud.m_foodTime[1].rectTransform;
                    timer = UnityEngine.Object.Instantiate(stimer.gameObject, stimer.parent).GetComponent<TMP_Text>();
                    timer.rectTransform.anchoredPosition = stimer.anchoredPosition + (stimer.anchoredPosition - stimer1.anchoredPosition);
                    dups.Add(timer.gameObject);
                }
                Image bar;
                if (IsUnder(hud.m_foodBars[2].transform, root3)) bar = dup.Find(PathFrom(root3, hud.m_foodBars[2].transform))?.GetComponent<Image>();
                else  // bar lives outside the icon too
                {
                    var sbar = hud.m_foodBars[2].rectTransform;
                    var sbar1 = hud.m_foodBars[1].rectTransform;
                    bar = UnityEngine.Object.Instantiate(sbar.gameObject, sbar.parent).GetComponent<Image>();
                    bar.rectTransform.anchoredPosition = sbar.anchoredPosition + (sbar.anchoredPosition - sbar1.anchoredPosition);
                    dups.Add(bar.gameObject);
                }
                if (icon == null || timer == null || bar == null)   // the slot's layout differs from the one we expect
                {
                    foreach (var d in dups) UnityEngine.Object.Destroy(d);
                    Plugin.Log.LogWarning("Fourth food slot: the HUD's food slots aren't laid out as expected; it won't show on the vanilla HUD.");
                    return;
                }

                // Starts hidden; the HUD's food update shows the new widgets when a fourth food
                // exists.
                icon.gameObject.SetActive(false); timer.gameObject.SetActive(false); bar.gameObject.SetActive(false);  // the UpdateFood pass fills them
                // The arrays are replaced by copies with four entries each, so the HUD's own loop
                // covers the new slot.
                hud.m_foodIcons = Append(hud.m_foodIcons, icon);
                hud.m_foodTime = Append(hud.m_foodTime, timer);
                hud.m_foodBars = Append(hud.m_foodBars, bar);
                hudRoot3 = root3; hudRoot4 = dup;
                hudGroup4 = dup.GetComponent<CanvasGroup>();
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    // The fourth slot follows the third slot's fade.
    [HarmonyPatch(typeof(Hud), "UpdateFood")]
    private static class HudSlotFollowPatch
    {
        /// <summary>
        /// Copies the third slot's alpha each update and turns off raycasts when fully faded. A
        /// CanvasGroup is added to the clone only once the third slot's alpha first drops below 1.
        /// </summary>
        static void Postfix()
        {
            try
            {
                if (hudRoot3 == null || hudRoot4 == null) return;
                var c3 = hudRoot3.GetComponent<CanvasGroup>();
                float a = c3 != null ? c3.alpha : 1f;
                if (hudGroup4 == null)
                {
                    if (a >= 1f) return;
                    hudGroup4 = hudRoot4.gameObject.AddComponent<CanvasGroup>();
                }
                if (hudGroup4.alpha != a) { hudGroup4.alpha = a; hudGroup4.blocksRaycasts = a > 0f; }
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
    }

    /// <summary>
    /// Returns the icon's parent when it is a panel named food..., or else the icon itself.
    /// </summary>
    private static RectTransform SlotRoot(Hud hud, Image icon)
    {
        var rt = icon.rectTransform;
        var p = rt.parent as RectTransform;   // food panels that hold one slot each
        if (p != null && p != hud.m_healthPanel && p.name.StartsWith("food")) return p;
        return rt;   // vanilla HUD: the icon sits directly in healthPanel
    }

    /// <summary>
    /// Builds a "a/b/c" path from just below root down to t, for Transform.Find on the clone.
    /// </summary>
    private static string PathFrom(Transform root, Transform t)
    {
        var names = new List<string>();
        for (var tt = t; tt != null && tt != root; tt = tt.parent) names.Insert(0, tt.name);
        return string.Join("/", names);
    }

    /// <summary>
    /// Also true when t is the root itself.
    /// </summary>
    private static bool IsUnder(Transform t, Transform root)
    {
        for (var tt = t; tt != null; tt = tt.parent) if (tt == root) return true;
        return false;
    }
}}
