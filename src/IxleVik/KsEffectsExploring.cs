/*
 * Applies the travel, sailing and exploring keepsakes through Harmony hooks, most of them gated on
 * Keepsakes.Has or Keepsakes.Worn. A postfix on Player.Update drives the local player's side: it
 * reads the bedroll and travel keys, runs the Lightfoot, raft and bedroll checks every half
 * second, and keeps the map pins up to date every second. Most other hooks either change a game
 * field for one call and restore it in their postfix, or skip the original call. Static fields
 * carry state between hooks, such as the fall grace window that a Valkyrie drop sets for
 * FeatherFall. ValkyrieFlight replaces the game's Valkyrie to carry the player to a point picked
 * on the map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;
using static ZNetView;

namespace IxleVik
{
    // ============================================================
    //  Keepsake effects: travel, seafaring and exploring.
    //  All hooks act for the local player.

    public static class KsEffectsExploring
    {
        // ---------- Fenrisúlfur's Leggings ----------
        static readonly float JumpMult = Mathf.Sqrt(1.2f);
        // ---------- Feather of Rán ----------
        const float FeatherMult = 0.7f;
        // ---------- Cartographer's Table ----------
        const float MapRevealMult = 1.3f;
        // ---------- Karve Sail ----------
        const float TailwindForceMult = 1.21f;
        // ---------- Serpent Scale ----------
        const float SwimMult = 1.25f;
        // ---------- Vegvisir, Runestone, Crypt Key ----------
        const float VegvisirRadius = 200f;
        /// <summary>
        /// Horizontal reach, in metres, for both dungeon-entrance pins and chest pins; CryptKeyTick
        /// also uses VegvisirRadius as its vertical limit.
        /// </summary>
        const float RunestoneRange = 150f;
        // ---------- reflection ----------
        static readonly AccessTools.FieldRef<Character, Rigidbody> Body = RhSafe.FieldRef<Character, Rigidbody>("m_body", @"IxleVik\KeepsakeEffects.Exploring.cs", 37);
        /// <summary>
        /// Harmony field refs into non-public game fields. Each returns the field by reference, so
        /// assigning through it, as in MaxAirAltitude(p) = y, writes the game object's own field.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude = RhSafe.FieldRef<Character, float>("m_maxAirAltitude", @"IxleVik\KeepsakeEffects.Exploring.cs", 38);
        static readonly AccessTools.FieldRef<Character, float> LavaHeat = RhSafe.FieldRef<Character, float>("m_lavaHeatLevel", @"IxleVik\KeepsakeEffects.Exploring.cs", 39);
        static readonly AccessTools.FieldRef<SEMan, Character> SemanChar = RhSafe.FieldRef<SEMan, Character>("m_character", @"IxleVik\KeepsakeEffects.Exploring.cs", 40);
        static readonly AccessTools.FieldRef<Game, float> RespawnWait = RhSafe.FieldRef<Game, float>("m_respawnWait", @"IxleVik\KeepsakeEffects.Exploring.cs", 41);
        static readonly AccessTools.FieldRef<Game, bool> RespawnAfterDeath = RhSafe.FieldRef<Game, bool>("m_respawnAfterDeath", @"IxleVik\KeepsakeEffects.Exploring.cs", 42);
        static readonly AccessTools.FieldRef<Inventory, int> InvWidth = RhSafe.FieldRef<Inventory, int>("m_width", @"IxleVik\KeepsakeEffects.Exploring.cs", 43);
        static readonly AccessTools.FieldRef<Container, ZNetView> ContainerView = RhSafe.FieldRef<Container, ZNetView>("m_nview", @"IxleVik\KeepsakeEffects.Exploring.cs", 44);
        static readonly AccessTools.FieldRef<Ship, ZNetView> ShipView = RhSafe.FieldRef<Ship, ZNetView>("m_nview", @"IxleVik\KeepsakeEffects.Exploring.cs", 45);
        static readonly AccessTools.FieldRef<Minimap, BitArray> Explored = RhSafe.FieldRef<Minimap, BitArray>("m_explored", @"IxleVik\KeepsakeEffects.Exploring.cs", 46);
        static readonly AccessTools.FieldRef<Minimap, BitArray> ExploredOthers = RhSafe.FieldRef<Minimap, BitArray>("m_exploredOthers", @"IxleVik\KeepsakeEffects.Exploring.cs", 47);
        static readonly AccessTools.FieldRef<List<Location>> AllLocations = RhSafe.StaticFieldRef<List<Location>>(typeof(Location), "s_allLocations", @"IxleVik\KeepsakeEffects.Exploring.cs", 48);
        /// <summary>
        /// Looked up by its exact parameter list. AccessTools.Method gives null when nothing
        /// matches, and VegvisirReveal checks for that before invoking.
        /// </summary>
        static readonly MethodInfo ExploreMethod = AccessTools.Method(typeof(Minimap), "Explore",
            new Type[] { typeof(Vector3), typeof(float) });
        /// <summary>
        /// Invoked in PickValkyrieTarget with a Vector3 built from screen pixels; if it is null,
        /// picking ends there.
        /// </summary>
        static readonly MethodInfo ScreenToWorld = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
        // ---------- Hraban's Raft ----------
        const float RaftMult = 1.5f;
        /// <summary>
        /// Fraction of the hull's maximum health restored per repair step. Steps run at most once a
        /// second per ship, so a hull with 1000 maximum health gets 10 per second.
        /// </summary>
        const float DrakkarRepairPerSecond = 0.01f;
        /// <summary>
        /// Next time each ship, keyed by Unity instance id, may run DrakkarRepair; the per-ship
        /// keys let several ships throttle independently.
        /// </summary>
        static readonly Dictionary<int, float> drakkarNext = new Dictionary<int, float>();
        // ---------- Lightfoot's Boots ----------
        static readonly int[] WeatherSEs = { SEMan.s_statusEffectWet, SEMan.s_statusEffectCold, SEMan.s_statusEffectFreezing };

        /// <summary>
        /// Bound in Init, read through Fired, and shown in the status texts by KeyName.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> BedrollKey;
        public static ConfigEntry<KeyboardShortcut> TravelKey;

        // day-stamps, flight state
        const string ValkDay = "valkyriewing";
        // Munin used this visit. Reset once the player has left the dungeon.
        const string MuninUsed = "munin.used";
        /// <summary>
        /// Next Time.time at which Hub's half-second and one-second ticks may run.
        /// </summary>
        static float nextHalf, nextSecond;
        /// <summary>
        /// Set by a Drake Wing air jump. Hub clears it on landing, swimming or attaching, which
        /// allows one air jump per time in the air.
        /// </summary>
        static bool airJumpUsed;
        /// <summary>
        /// Until this Time.time, every fall hit on the local player is zeroed. A Valkyrie drop or
        /// an interrupted flight sets it six seconds ahead.
        /// </summary>
        static float noFallUntil;
        /// <summary>
        /// End of the window, opened by reading a Vegvisir, in which location discoveries also
        /// uncover the map around them.
        /// </summary>
        static float vegvisirUntil;
        /// <summary>
        /// The Lightfoot force-field object, a child of the player. Unity's null check also reports
        /// it gone once the player object is destroyed, which lets LightfootTick rebuild it.
        /// </summary>
        static GameObject demister;
        /// <summary>
        /// Empty object the player is attached to while lying on the Bedroll. While it is non-null,
        /// TryBedroll does nothing.
        /// </summary>
        static GameObject bedroll;
        /// <summary>
        /// True while a Valkyrie pick is pending on the open map; clicks and the gamepad A button
        /// are then read as a destination.
        /// </summary>
        static bool valkMapActive;
        static float valkMapSince;
        /// <summary>
        /// ZDO ids of ships the local player steered before they carried the Raft stamp. When one
        /// is stamped, RaftTick removes it and shows the hold message once.
        /// </summary>
        static readonly HashSet<ZDOID> raftWaiting = new HashSet<ZDOID>();
        /// <summary>
        /// Unity instance ids of containers already enlarged, so Enlarge never grows the same
        /// container twice.
        /// </summary>
        static readonly HashSet<int> bigHolds = new HashSet<int>();
        /// <summary>
        /// Loot chests registered as they awake; destroyed ones are pruned on each Crypt Key tick.
        /// </summary>
        static readonly HashSet<Container> dungeonChests = new HashSet<Container>();
        /// <summary>
        /// Map pins placed for chests. Each is kept until its chest leaves range, the player leaves
        /// the dungeon, or the keepsake is gone.
        /// </summary>
        static readonly Dictionary<Container, Minimap.PinData> chestPins = new Dictionary<Container, Minimap.PinData>();

        public static void Init()
        {
            // Binds the two keys under the Keepsakes section, registers them with RhKeys, and sets
            // the status-icon callbacks. The lambdas are only stored, so they read the current day
            // stamp and MuninUsed each time they run.
            ConfigFile cfg = Plugin.Instance.Config;
            BedrollKey = cfg.Bind("Keepsakes", "Bedroll key", new KeyboardShortcut(KeyCode.N),
                "Bedroll Keepsake: lie down to sleep where you stand (at night, out in the world).");
            TravelKey = cfg.Bind("Keepsakes", "Keepsake travel key", new KeyboardShortcut(KeyCode.K),
                "Munin's Wing Keepsake inside a dungeon (back to its entrance); Valkyrie Wing Keepsake outside (opens the map: click an explored place).");
            // Registration errors are passed to RhSafe.Swallowed; Fired still has its own fallback
            // to the plain key.
            try { RuneheimCore.RhKeys.Register(BedrollKey); RuneheimCore.RhKeys.Register(TravelKey); }
            catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 59, "Init"); }

            KeepsakeStatus.SetIconText("RS_Ks_ValkyrieWing", () => KeepsakeStatus.ReadyToday(ValkDay) ? "Ready" : "Used");
            KeepsakeStatus.SetDetail("RS_Ks_ValkyrieWing", () => KeepsakeStatus.ReadyToday(ValkDay)
                ? "Press " + KeyName(TravelKey) + " outside a dungeon, then click an explored place on the map."
                : "Used today. Ready again tomorrow.");
            // Munin's icon text is empty outside dungeons, because MuninUsed only matters during a
            // visit.
            KeepsakeStatus.SetIconText("RS_Ks_MuninsWing", () => InDungeon()
                ? (KeepsakeStatus.GetInt(MuninUsed) == 0 ? "Ready" : "Used") : "");
            KeepsakeStatus.SetDetail("RS_Ks_MuninsWing", () => !InDungeon()
                ? "Press " + KeyName(TravelKey) + " inside a dungeon."
                : (KeepsakeStatus.GetInt(MuninUsed) == 0 ? "Press " + KeyName(TravelKey) + " to return to the entrance." : "Used on this visit."));
            KeepsakeStatus.SetDetail("RS_Ks_Bedroll", () => "Press " + KeyName(BedrollKey) + " to lie down.");
        }

        /// <summary>
        /// An unbound or null entry yields an empty string in the status texts.
        /// </summary>
        static string KeyName(ConfigEntry<KeyboardShortcut> k) { return k?.Value.ToString() ?? ""; }
        static void Msg(string text)
        {
            Player p = Player.m_localPlayer;
            p?.Message(MessageHud.MessageType.Center, text);
        }
        /// <summary>
        /// Hooks on shared classes such as Character fire for every creature; this check limits
        /// effects to the local player's own character.
        /// </summary>
        static bool IsLocal(Character c) { return c != null && c == Player.m_localPlayer; }

        // ---------- the pieces ---------------------------------

        static bool InDungeon() { Player p = Player.m_localPlayer; return p != null && p.InInterior(); }
        // interiors sit above 3000m by game convention
        static bool InteriorPos(Vector3 v) { return v.y > 3000f; }

        /// <summary>A menu, a text box or the console is open — don't read the keyboard.</summary>
        static bool Busy()
        {
            // The final && binds before the ||s, so the TextViewer test is a single term. Any open
            // UI blocks the keepsake keys, so typing N or K in chat does not trigger them.
            return Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) ||
                   TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() ||
                   StoreGui.IsVisible() || Minimap.IsOpen() || TextViewer.instance != null && TextViewer.instance.IsVisible();
        }

        /// <summary>Whether the key was pressed, through the shared key handler; the plain key if that fails.</summary>
        static bool Fired(ConfigEntry<KeyboardShortcut> k)
        {
            // If the shared handler throws, the exception goes to RhSafe.Swallowed and the
            // shortcut's own key state is read instead.
            try { return RuneheimCore.RhKeys.Fired(k); } catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 89, "Fired"); return Keys.Down(k.Value); }
        }

        /// <summary>The player at the ship's helm, if any.</summary>
        static Player Helmsman(Ship s)
        {
            if (s == null || s.m_shipControlls == null) return null;
            // GetUser returns 0 when nobody holds the helm, which maps to no player.
            long id = s.m_shipControlls.GetUser();
            return id == 0 ? null : Player.GetPlayer(id);
        }

        static bool HelmsmanWears(Ship s, string id)
        {
            Player p = Helmsman(s);
            return p != null && Keepsakes.Worn(p, id);
        }

        /// <summary>Drake Wing: one more jump in the air, once until you land.</summary>
        static bool AirJump(Player p)
        {
            // Any of these states means the game's own jump rules apply: returning false lets
            // Jumps.Prefix run the original Jump. The airJumpUsed flag allows only one air jump
            // per time in the air.
            if (airJumpUsed || p.IsOnGround() || p.IsSwimming() || p.InWater() || p.IsAttached() ||
                p.IsDead() || p.IsEncumbered() || p.InDodge() || p.IsKnockedBack() || p.IsStaggering() ||
                p.InAttack() || p.InIntro() || p.IsDebugFlying() || p.IsRiding() || GrapplingPoint.m_localGrappler != null)
                return false;
            Rigidbody body = Body(p);
            if (body == null) return false;
            // Without stamina the air jump is still reported as handled. The original Jump is
            // skipped too, and only the empty-bar flash shows.
            if (!p.HaveStamina(p.m_jumpStaminaUsage)) { Hud.instance?.StaminaBarEmptyFlash(); return true; }
            airJumpUsed = true;
            float level = p.GetSkills() != null ? p.GetSkills().GetSkillFactor(Skills.SkillType.Jump) : 0f;
            // Skill scales the jump force: at a skill factor of 0.5 the multiplier is 1 + 0.5 ×
            // 0.4 = 1.2, and at factor 0 it is 1.
            float factor = 1f + level * 0.4f;
            Vector3 vel = body.linearVelocity;
            // Vertical speed is set outright, not added, so a falling player still gets the full
            // upward jump. Horizontal motion keeps its current speed plus the forward push.
            vel.y = p.m_jumpForce * factor;
            vel += p.GetMoveDir() * p.m_jumpForceForward * factor;
            // Status-effect jump modifiers apply on top. When both keepsakes are worn, m_jumpForce
            // already holds the Fenris multiplier, because Jumps.Prefix applies it before calling
            // AirJump.
            p.GetSEMan().ApplyStatusEffectJumpMods(ref vel);
            // Without this reset, the height reached before the air jump would still count toward
            // fall damage.
            MaxAirAltitude(p) = p.transform.position.y;   // the fall counts from here
            p.ForceJump(vel, true);
            p.RaiseSkill(Skills.SkillType.Jump, 1f);
            return true;
        }

        /// <summary>Draugr Pickaxe targets: mud piles and roots anywhere; inside a dungeon anything
        /// but spawners and creatures.</summary>
        static bool OneHitTarget(Component c, string name)
        {
            if (c == null) return false;
            // Destructible passes a null name, which concatenates as empty, so only the object's
            // name is matched. Matching is by substring, so any object whose name contains root
            // counts.
            string n = (name + " " + c.gameObject.name).ToLowerInvariant();
            if (n.Contains("mudpile") || n.Contains("mud_pile") || n.Contains("root")) return true;
            // Outside interiors, only the mud piles and roots qualify.
            if (!InteriorPos(c.transform.position)) return false;
            if (c.GetComponent<SpawnArea>() != null || c.GetComponent<Character>() != null) return false;
            return true;
        }

        static bool Boost(HitData hit, Component target, string name)
        {
            if (hit == null || !IsLocal(hit.GetAttacker()) || !Keepsakes.Has("RS_Ks_DraugrPickaxe") || !OneHitTarget(target, name)) return false;
            // Scales every damage type in the hit by 10000. Returning true tells the MineRock
            // hooks to spread this hit over every part of the rock.
            hit.m_damage.Modify(10000f);
            return true;
        }

        /// <summary>Lightfoot's Boots: no wet, cold or freezing, and a demister field around the player.</summary>
        static void LightfootTick(Player p)
        {
            // Runs every half second from Hub. It strips weather effects already present, such as
            // those added while the keepsake was off.
            bool want = Keepsakes.Has("RS_Ks_Lightfoot");
            if (want)
            {
                SEMan em = p.GetSEMan();
                foreach (int h in WeatherSEs) if (em.HaveStatusEffect(h)) em.RemoveStatusEffect(h, true);
            }
            // The demister exists only while the keepsake is held: it is created on the first tick
            // with the keepsake and destroyed on the first tick without it.
            if (want && demister == null) demister = MakeDemister(p);
            else if (!want && demister != null) { UnityEngine.Object.Destroy(demister); demister = null; }
        }

        static GameObject MakeDemister(Player p)
        {
            GameObject go = new GameObject("RS_LightfootDemister");
            go.SetActive(false);                                     // configure before starting
            // Parented to the player and raised 1.2 m, so the field moves with them.
            go.transform.SetParent(p.transform, false);
            go.transform.localPosition = Vector3.up * 1.2f;
            ParticleSystemForceField ff = go.AddComponent<ParticleSystemForceField>();
            ParticleSystemForceField src = null;
            try
            {
                // Borrows the field settings from the ball of the game's own Demister status
                // effect. Any lookup failure leaves src null.
                SE_Demister d = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect("Demister".GetStableHashCode()) as SE_Demister : null;
                if (d != null && d.m_ballPrefab != null) src = d.m_ballPrefab.GetComponentInChildren<ParticleSystemForceField>(true);
            }
            catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 549, "MakeDemister"); }
            // Without the game's field, the fallback is a sphere reaching 10 m.
            if (src != null)
            {
                // Copies each public instance property that ParticleSystemForceField declares
                // itself and that can be both read and written. A property that refuses its value
                // is skipped on its own, so the rest still copy.
                foreach (PropertyInfo pi in typeof(ParticleSystemForceField).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (!pi.CanRead || !pi.CanWrite) continue;
                    try { pi.SetValue(ff, pi.GetValue(src, null), null); }
                    catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 555, "MakeDemister"); }
                }
            }
            else { ff.shape = ParticleSystemForceFieldShape.Sphere; ff.endRange = 10f; }
            // The Demister component is added last, just before activation, so it starts with the
            // field already set up.
            go.AddComponent<Demister>();
            go.SetActive(true);
            return go;
        }

        /// <summary>Hraban's Raft: the holds of the ship you steer grow by half, once the ship
        /// carries the keepsake's stamp.</summary>
        static void RaftTick(Player p)
        {
            // Runs each half second and handles only the ship the player controls, once its ZDO
            // carries the Raft stamp. DrakkarRepair sets that stamp on the ship owner's side.
            if (!Keepsakes.Has("RS_Ks_Raft")) return;
            Ship s = p.GetControlledShip();
            if (s == null) return;
            ZNetView nv = ShipView(s);
            if (nv == null || !nv.IsValid()) return;
            if (!KeepsakeStatus.Stamped(nv, "RS_Ks_Raft")) { raftWaiting.Add(nv.GetZDO().m_uid); return; }
            // Remove returns true only for a ship first seen unstamped, so the message shows once,
            // when the stamp arrives while this player steers.
            if (raftWaiting.Remove(nv.GetZDO().m_uid)) p.Message(MessageHud.MessageType.TopLeft, "This ship's hold grows");
            // Called on every tick, but Enlarge skips containers it has already grown.
            foreach (Container c in s.GetComponentsInChildren<Container>()) Enlarge(c);
        }

        static void Enlarge(Container c)
        {
            // Containers on a wagon are skipped.
            if (c == null || c.m_wagon != null) return;     // carts keep their size
            Inventory inv = c.GetInventory();
            // The id is recorded before resizing, so even a container whose size search finds no
            // change is never tried again.
            if (inv == null || bigHolds.Contains(c.GetInstanceID())) return;
            bigHolds.Add(c.GetInstanceID());
            int w = c.m_width, h = c.m_height;
            // Searches widths from w up to 8 (or up to w, if w is larger) and heights from h to 2h
            // for the area nearest 1.5 × w × h. Example: 5 × 2 aims at 15 and finds 5 × 3 exactly;
            // 6 × 3 aims at 27, and 7 × 4 = 28 is the nearest.
            float target = w * h * RaftMult;      // the nearest size to half again, never smaller
            int bw = w, bh = h;
            float best = float.MaxValue;
            for (int nw = w; nw <= Mathf.Max(w, 8); nw++)
            {
                for (int nh = h; nh <= h * 2; nh++)
                {
                    float d = Mathf.Abs(nw * nh - target);
                    // The 0.01 margin keeps the first of two equally good sizes, so ties go to the
                    // narrowest width and then the lowest height. With 6 × 3, 6 × 4 = 24 and 6 × 5
                    // = 30 tie at 3; 6 × 4 stays until 7 × 4 beats it.
                    if (d < best - 0.01f) { best = d; bw = nw; bh = nh; }
                }
            }
            // The container's own size and its inventory grid are both set. The grid is only ever
            // widened or heightened here, never shrunk.
            c.m_width = bw; c.m_height = bh;
            // Width is written through the field ref, height through SetHeight.
            if (inv.GetWidth() < bw) InvWidth(inv) = bw;
            if (inv.GetHeight() < bh) inv.SetHeight(bh);
        }

        // ---------- vegvisir -----------------------------------

        /// <summary>A dungeon chest: inside, with a loot table, not built by a player.</summary>
        static bool IsLootChest(Container c, ZNetView nv)
        {
            if (c == null || c.m_wagon != null || !InteriorPos(c.transform.position)) return false;
            if (c.m_defaultItems == null || c.m_defaultItems.m_drops == null || c.m_defaultItems.m_drops.Count == 0) return false;
            if (nv == null || !nv.IsValid()) return false;
            // A creator id of 0 means no player is recorded as having built the container.
            return nv.GetZDO().GetLong(ZDOVars.s_creator, 0L) == 0L;
        }

        static void CryptKeyTick(Player p)
        {
            // Removes chests Unity has destroyed since the last tick, so the loop below only
            // touches live objects.
            dungeonChests.RemoveWhere(c => c == null);
            bool want = Keepsakes.Has("RS_Ks_CryptKey") && p.InInterior() && Minimap.instance != null;
            HashSet<Container> wanted = new HashSet<Container>();
            if (want)
            {
                Vector3 me = p.transform.position;
                foreach (Container c in dungeonChests)
                {
                    Vector3 cp = c.transform.position;
                    // Range is measured on the flat, and then vertically against a separate 200 m
                    // limit, so chests on other floors of a deep dungeon still count.
                    if (new Vector2(cp.x - me.x, cp.z - me.z).magnitude > RunestoneRange) continue;
                    if (Mathf.Abs(cp.y - me.y) > VegvisirRadius) continue;
                    wanted.Add(c);
                    // An empty inventory is shown as a checked pin. The check mark follows the
                    // contents on every tick, so a refilled chest's pin is unchecked again.
                    bool opened = c.GetInventory() != null && c.GetInventory().NrOfItems() == 0;
                    Minimap.PinData pin;
                    // Pins are added with save: false, so they never reach the saved map. A
                    // missing or null entry gets a new pin.
                    if (!chestPins.TryGetValue(c, out pin) || pin == null)
                        chestPins[c] = pin = Minimap.instance.AddPin(cp, Minimap.PinType.Icon3, "Chest", save: false, isChecked: opened);
                    else pin.m_checked = opened;
                }
            }
            // Every chest in wanted has a pin by this point, so equal counts mean no pin is stale
            // and the removal pass can be skipped.
            if (chestPins.Count == wanted.Count) return;
            // Stale keys are gathered in a separate list first, because a Dictionary cannot be
            // changed while it is being enumerated.
            List<Container> gone = new List<Container>();
            foreach (KeyValuePair<Container, Minimap.PinData> kv in chestPins)
                if (kv.Key == null || !wanted.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (Container c in gone)
            {
                Minimap.PinData pin = chestPins[c];
                if (pin != null && Minimap.instance != null) Minimap.instance.RemovePin(pin);
                chestPins.Remove(c);
            }
        }

        /// <summary>Runestone: pins the entrances of the dungeons within range on the map, out in the world.</summary>
        static void RunestoneTick(Player p)
        {
            // Pins appear only outside dungeons. Inside one, want is false, wanted stays empty and
            // every entrance pin is removed below.
            bool want = Keepsakes.Has("RS_Ks_Runestone") && Minimap.instance != null && !p.InInterior();
            HashSet<Location> wanted = new HashSet<Location>();
            // Location's static list, read through the field ref; only locations with an interior
            // are pinned.
            List<Location> all = want ? AllLocations() : null;
            if (all != null)
            {
                Vector3 me = p.transform.position;
                foreach (Location loc in all)
                {
                    if (loc == null || !loc.m_hasInterior) continue;
                    Vector3 lp = loc.transform.position;
                    if (new Vector2(lp.x - me.x, lp.z - me.z).magnitude > RunestoneRange) continue;
                    wanted.Add(loc);
                    // Unlike chest pins, entrance pins never change after they are placed, so
                    // existing ones are left alone.
                    if (!entrancePins.ContainsKey(loc))
                        entrancePins[loc] = Minimap.instance.AddPin(lp, Minimap.PinType.Icon4, DungeonName(loc), save: false, isChecked: false);
                }
            }
            // As with the chest pins, equal counts mean every pinned entrance is still wanted.
            if (entrancePins.Count == wanted.Count) return;
            List<Location> gone = new List<Location>();
            foreach (KeyValuePair<Location, Minimap.PinData> kv in entrancePins)
                if (kv.Key == null || !wanted.Contains(kv.Key)) gone.Add(kv.Key);
            foreach (Location loc in gone)
            {
                Minimap.PinData pin = entrancePins[loc];
                if (pin != null && Minimap.instance != null) Minimap.instance.RemovePin(pin);
                entrancePins.Remove(loc);
            }
        }

        /// <summary>
        /// Keyed by the Location object, so each entrance is pinned only once however often the
        /// tick runs.
        /// </summary>
        static readonly Dictionary<Location, Minimap.PinData> entrancePins = new Dictionary<Location, Minimap.PinData>();

        static string DungeonName(Location loc)
        {
            // Order matters: a sunken crypt's name also contains crypt, so its test has to come
            // first. Names that match nothing read Dungeon.
            string n = Utils.GetPrefabName(loc.gameObject).ToLowerInvariant();
            if (n.Contains("sunkencrypt")) return "Sunken Crypt";
            if (n.Contains("crypt")) return "Burial Chambers";
            if (n.Contains("cave")) return "Frost Cave";
            if (n.Contains("dvergr") || n.Contains("mine")) return "Infested Mine";
            return "Dungeon";
        }

        // ---------- travel -------------------------------------

        /// <summary>Munin, inside a space: back to the way you came, once per entry.</summary>
        static void TryMunin(Player p)
        {
            // Hub's half-second tick clears MuninUsed once the player is outside, so the wing is
            // ready again on the next visit.
            if (KeepsakeStatus.GetInt(MuninUsed) != 0) { Msg("Munin's Wing is spent until you leave this dungeon"); return; }
            if (p.IsAttached() || p.InIntro()) return;
            Teleport exit = ExitDoor(p.transform.position);
            if (exit == null) { Msg("Munin can't find the way out"); return; }
            // just in front of the exit door
            Vector3 at = exit.transform.position + exit.transform.forward * 1f - exit.transform.up * 1f;
            // The wing is marked spent only when TeleportTo accepts the move, so a refused
            // teleport can be tried again.
            if (p.TeleportTo(at, exit.transform.rotation, false))
            {
                KeepsakeStatus.SetInt(MuninUsed, 1);
                p.Message(MessageHud.MessageType.TopLeft, "Munin's Wing carries you back to the entrance");
            }
        }

        /// <summary>A door from the inside to the outside of this dungeon, nearest to where you stand.</summary>
        static Teleport ExitDoor(Vector3 me)
        {
            Teleport best = null;
            float bestD = float.MaxValue;
            // Local function that shares best and bestD with the two searches below.
            void Consider(Teleport t)
            {
                if (t == null || t.m_targetPoint == null) return;
                // A usable door stands inside (above 3000 m) and leads to a point outside. Doors
                // between inner rooms, and doors already outside, fail this test.
                if (!InteriorPos(t.transform.position) || InteriorPos(t.m_targetPoint.transform.position)) return;
                float d = new Vector2(t.transform.position.x - me.x, t.transform.position.z - me.z).magnitude;
                // Doors more than 400 m away horizontally are ignored, so the fallback search
                // cannot pick a far-off dungeon.
                if (d < bestD && d < 400f) { bestD = d; best = t; }
            }
            // this dungeon's own doors first; the whole world only if the level isn't loaded
            Location here = Location.GetZoneLocation(me);
            if (here != null) foreach (Teleport t in here.GetComponentsInChildren<Teleport>(true)) Consider(t);
            // FindObjectsOfType scans every loaded Teleport; it runs only when the zone's location
            // gave no door.
            if (best == null) foreach (Teleport t in UnityEngine.Object.FindObjectsOfType<Teleport>()) Consider(t);
            return best;
        }

        /// <summary>
        /// One stored spot per world: the key holds the world's UID, or 0 before ZNet exists.
        /// </summary>
        static string BedrollKeyName { get { return "bedroll." + (ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : "0"); } }

        /// <summary>The Bedroll Keepsake: lie down to sleep where you stand, out in the world, and make
        /// that spot the spawn point.</summary>
        static void TryBedroll(Player p)
        {
            // The dungeon refusal is checked before the silent returns, so it always shows its
            // message.
            if (p.InInterior()) { Msg("You can't sleep in a dungeon"); return; }
            if (p.IsAttached() || p.IsRiding() || p.InIntro() || bedroll != null) return;
            // only on solid ground
            if (p.IsSwimming() || p.InWater() || !p.IsOnGround() || p.GetStandingOnShip() != null)
            {
                Msg("Find solid ground to lie down");
                return;
            }
            // The $ strings are the game's localisation tokens for its own bed refusals.
            if (!EnvMan.CanSleep()) { Msg("$msg_cantsleep"); return; }
            if (p.IsSensed()) { Msg("$msg_bedenemiesnearby"); return; }
            if (p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet)) { Msg("$msg_bedwet"); return; }
            Vector3 pos = p.transform.position;
            // Sets the profile's custom spawn point and records the same spot under
            // BedrollKeyName. BedrollSpawn takes over only while the two still match within a
            // metre, so a spawn point set anywhere else turns it off.
            Game.instance.GetPlayerProfile().SetCustomSpawnPoint(pos);
            // Written with the invariant culture, so decimals use a dot and cannot clash with the
            // comma separators that TryBedrollPoint splits on.
            KeepsakeStatus.SetString(BedrollKeyName, F(pos.x) + "," + F(pos.y) + "," + F(pos.z));
            p.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
            bedroll = new GameObject("RS_Bedroll");
            // The anchor sits 0.1 m above the feet and is turned only by the player's yaw, so it
            // stays level.
            bedroll.transform.SetPositionAndRotation(pos + Vector3.up * 0.1f, Quaternion.Euler(0f, p.transform.eulerAngles.y, 0f));
            // Attaches the player to the anchor with the attach_bed animation; they stay attached
            // until they get up, which BedrollTick notices.
            p.AttachStart(bedroll.transform, null, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f), null);
        }

        static void BedrollTick(Player p)
        {
            // Once the player is no longer attached, or is attached to something else, the anchor
            // object is destroyed so a later TryBedroll can run.
            if (bedroll != null && (!p.IsAttached() || p.GetAttachPoint() != bedroll.transform))
            {
                UnityEngine.Object.Destroy(bedroll);
                bedroll = null;
            }
        }

        static string F(float v) { return v.ToString(CultureInfo.InvariantCulture); }

        /// <summary>The spot the bedroll last made the spawn point in this world.</summary>
        static bool TryBedrollPoint(out Vector3 pos)
        {
            pos = Vector3.zero;
            // A stored string with fewer than three parts, or with any part that will not parse,
            // gives false.
            string[] a = KeepsakeStatus.GetString(BedrollKeyName).Split(',');
            return a.Length >= 3 && float.TryParse(a[0], NumberStyles.Float, CultureInfo.InvariantCulture, out pos.x)
                                 && float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out pos.y)
                                 && float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out pos.z);
        }

        /// <summary>Whether a gamepad is in use; false if the pad helper fails.</summary>
        static bool RhPadUsing { get { try { return RuneheimCore.RhPad.Using; } catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 855, "RhPadUsing"); return false; } } }

        /// <summary>Can the Valkyrie be called now; says why not when asked to.</summary>
        static bool CanFly(Player p, bool say)
        {
            // why stays null only when every check passes. An empty why refuses silently, with no
            // message, for states such as already flying, sitting or riding.
            string why = null;
            if (!KeepsakeStatus.ReadyToday(ValkDay)) why = "The Valkyrie has flown today. Call her again tomorrow";
            else if (p.InInterior()) why = "The Valkyrie can't reach you in a dungeon";
            else if (!p.IsTeleportable(false)) why = "The Valkyrie can't carry ore or metals";
            else if (p.IsAttached() || p.IsRiding() || p.InIntro() || ValkyrieFlight.Current != null) why = "";
            if (why != null && say && why.Length > 0) Msg(why);
            return why == null;
        }

        /// <summary>Valkyrie Wing: opens the map on the player; picking an explored place flies there.</summary>
        static void BeginValkyrieMap(Player p)
        {
            // Starts pick mode. A refusal is announced, then the map opens on the player, and
            // valkMapSince stamps the start for ValkyrieMapTick's delays.
            if (!CanFly(p, true)) return;
            Minimap map = Minimap.instance;
            if (map == null) return;
            valkMapActive = true;
            valkMapSince = Time.time;
            map.ShowPointOnMap(p.transform.position);
            // The wording depends on whether a gamepad is in use.
            Msg(RhPadUsing ? RuneheimCore.RhPad.Say("Move the map onto an explored place and press {A} to fly there") : "Click an explored place to fly there");
        }

        static void ValkyrieMapTick()
        {
            // Runs every frame from Hub, before the Busy check, because the open map itself makes
            // Busy true.
            if (!valkMapActive) return;
            // on a gamepad the map's centre is the pick
            if (Time.time - valkMapSince > 0.3f && Minimap.IsOpen() && RhPadUsing && Minimap.instance != null)
            {
                // A press of the A button within the first 0.3 s after opening is ignored, and an
                // exception from the pad helper counts as not pressed.
                bool pressed = false;
                try { pressed = RuneheimCore.RhPad.Down(RuneheimCore.RhPad.Button.A); }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 882, "ValkyrieMapTick"); }
                // The screen centre stands in for the pointer, because on a gamepad the map is
                // moved under it rather than clicked.
                if (pressed) PickValkyrieTarget(Minimap.instance, new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
            }
            // A closed map ends pick mode only after 0.6 s, so there is time for the map to open
            // after BeginValkyrieMap; after that, closing the map cancels the pick.
            if (valkMapActive && Time.time - valkMapSince > 0.6f && !Minimap.IsOpen())
            {
                valkMapActive = false;                    // the map was closed
            }
        }

        /// <summary>Where the pointer is on the map, and fly.</summary>
        static void PickValkyrieTarget(Minimap map, Vector2 screen)
        {
            Player p = Player.m_localPlayer;
            // Without a player or the reflected method, pick mode ends.
            if (p == null || ScreenToWorld == null) { valkMapActive = false; return; }
            // ScreenToWorldPoint is reached through reflection; the 2D screen point is widened to
            // a Vector3 with z = 0.
            Vector3 w = (Vector3)ScreenToWorld.Invoke(map, new object[] { (Vector3)screen });
            // An unexplored spot, or one within 30 m, keeps pick mode open, so the player can
            // click again.
            if (!IsExplored(map, w)) { Msg("You haven't explored that place"); return; }
            if (new Vector2(w.x - p.transform.position.x, w.z - p.transform.position.z).magnitude < 30f)
            { Msg("You are already here"); return; }
            // Checked again because things may have changed while the map was open, such as ore
            // being picked up.
            if (!CanFly(p, true)) { valkMapActive = false; return; }
            valkMapActive = false;
            map.SetMapMode(Minimap.MapMode.Small);      // back to the small map
            // The day is marked used only when Launch actually starts a flight.
            if (ValkyrieFlight.Launch(p, w)) KeepsakeStatus.UseToday(ValkDay);
        }

        static bool IsExplored(Minimap map, Vector3 p)
        {
            // Converts world x and z into minimap texture pixels, measured from the centre.
            // Example: with a 2048 texture and 12 m pixels, x = 1200 gives 1200 / 12 + 1024 =
            // 1124.
            int half = map.m_textureSize / 2;
            int x = Mathf.RoundToInt(p.x / map.m_pixelSize + half);
            int y = Mathf.RoundToInt(p.z / map.m_pixelSize + half);
            // Points outside the texture count as unexplored.
            if (x < 0 || y < 0 || x >= map.m_textureSize || y >= map.m_textureSize) return false;
            int i = y * map.m_textureSize + x;
            BitArray mine = Explored(map), others = ExploredOthers(map);
            // The flat index is row × width + column. The place counts as explored if either the
            // player's own bits or the bits shared from others have it set; a short or missing
            // array counts as unexplored.
            return (mine != null && i < mine.Length && mine[i]) || (others != null && i < others.Length && others[i]);
        }

        // ---------- the hooks ----------------------------------

        [HarmonyPatch(typeof(Player), "Update")]
        static class Hub
        {
            static void Postfix(Player __instance)
            {
                try
                {
                    // Only the local player's own Update drives the keepsakes. While
                    // CombatOnly.Active is set, nothing here runs, neither the key reads nor the
                    // ticks.
                    if (__instance != Player.m_localPlayer || CombatOnly.Active) return;
                    Player p = __instance;
                    // Clearing the flag here makes the Drake Wing air jump available again after
                    // every landing.
                    if (airJumpUsed && (p.IsOnGround() || p.IsSwimming() || p.IsAttached())) airJumpUsed = false;
                    ValkyrieMapTick();
                    if (!Busy() && !p.IsDead() && !p.InCutscene() && !p.IsTeleporting())
                    {
                        if (Fired(BedrollKey) && Keepsakes.Has("RS_Ks_Bedroll")) TryBedroll(p);
                        // The travel key does different things by place: Munin's Wing inside a
                        // dungeon, the Valkyrie map outside.
                        if (Fired(TravelKey))
                        {
                            if (p.InInterior()) { if (Keepsakes.Has("RS_Ks_MuninsWing")) TryMunin(p); }
                            else if (Keepsakes.Has("RS_Ks_ValkyrieWing")) BeginValkyrieMap(p);
                        }
                    }
                    // Half-second tick: weather cleanup and the demister, ship holds, the bedroll
                    // anchor, and clearing MuninUsed once the player is out of a dungeon.
                    if (Time.time >= nextHalf)
                    {
                        nextHalf = Time.time + 0.5f;
                        LightfootTick(p);
                        RaftTick(p);
                        BedrollTick(p);
                        if (!p.InInterior() && KeepsakeStatus.GetInt(MuninUsed) != 0) KeepsakeStatus.SetInt(MuninUsed, 0);
                    }
                    // One-second tick for the map pins, which loop over all locations and all
                    // registered chests.
                    if (Time.time >= nextSecond)
                    {
                        nextSecond = Time.time + 1f;
                        RunestoneTick(p);
                        CryptKeyTick(p);
                    }
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 144, "Postfix"); }
            }
        }

        // ---------- Feather of Rán -----------------------------
        [HarmonyPatch(typeof(Character), "Damage")]
        static class FeatherFall
        {
            static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    // Only fall hits on the local player are changed.
                    if (hit == null || hit.m_hitType != HitData.HitType.Fall || !IsLocal(__instance)) return;
                    // Inside the grace window set after a Valkyrie drop, fall damage is zeroed
                    // outright and the Feather multiplier is not applied.
                    if (Time.time < noFallUntil) { hit.m_damage.m_damage = 0f; return; }
                    // Feather of Rán cuts fall damage to 70 %: 50 damage becomes 35.
                    if (Keepsakes.Has("RS_Ks_Feather")) hit.m_damage.m_damage *= FeatherMult;
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 165, "Prefix"); }
            }
        }

        // ---------- Cartographer's Table -----------------------
        [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
        static class CartographyReveal
        {
            static void Prefix(Minimap __instance, out float __state)
            {
                // A __state of -1 marks that the radius was not changed; Harmony hands the value
                // to the postfix.
                __state = -1f;
                try
                {
                    if (Keepsakes.Has("RS_Ks_CartographyTable"))
                    {
                        // The radius is scaled only for this one UpdateExplore call. The postfix
                        // puts the saved value back; without that, the radius would grow by 1.3 on
                        // every call.
                        __state = __instance.m_exploreRadius;
                        __instance.m_exploreRadius *= MapRevealMult;
                    }
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 180, "Prefix"); }
            }

            static void Postfix(Minimap __instance, float __state)
            {
                if (__state >= 0f) __instance.m_exploreRadius = __state;
            }
        }

        // ---------- Karve Sail, Móðir's Wing -------------------
        [HarmonyPatch(typeof(Ship), "GetSailForce")]
        static class SailForce
        {
            static void Postfix(Ship __instance, float sailSize, ref Vector3 __result)
            {
                try
                {
                    // With no sail or no weather manager, the game's force is left as it is.
                    if (sailSize <= 0f || EnvMan.instance == null) return;
                    Player p = Helmsman(__instance);
                    if (p == null) return;
                    // fwd is the ship's heading. A dot product of 0.5 or more with the wind
                    // direction means the two lie within 60 degrees of each other; that counts as
                    // a tailwind and multiplies the force by 1.21.
                    Vector3 fwd = __instance.transform.forward;
                    // wind from behind
                    if (Keepsakes.Worn(p, "RS_Ks_KarveSail") && Vector3.Dot(EnvMan.instance.GetWindDir(), fwd) >= 0.5f)
                        __result = __result * TailwindForceMult;
                    // a floor under the forward push, whatever the wind
                    if (Keepsakes.Worn(p, "RS_Ks_ModerWing"))
                    {
                        // Móðir's Wing guarantees a forward component of a quarter of the ship's
                        // sail force factor. Example: with a factor of 0.04 the floor is 0.01; a
                        // force whose forward part is -0.02 gets 0.03 × fwd added, leaving exactly
                        // 0.01 forward, with the sideways part untouched.
                        float min = __instance.m_sailForceFactor * 0.25f;
                        float along = Vector3.Dot(__result, fwd);
                        if (along < min) __result = __result + fwd * (min - along);
                    }
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 215, "Postfix"); }
            }
        }

        // ---------- Hraban's Raft, Drakkar ---------------------
        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        static class DrakkarRepair
        {
            static void Postfix(Ship __instance)
            {
                try
                {
                    // CustomFixedUpdate runs every physics step; the per-ship timestamp limits the
                    // work below to once a second.
                    int id = __instance.GetInstanceID();
                    float next;
                    if (drakkarNext.TryGetValue(id, out next) && Time.time < next) return;
                    drakkarNext[id] = Time.time + 1f;
                    ZNetView nv = ShipView(__instance);
                    // Only the ship's owner writes health and the stamp, so other clients do not
                    // apply them a second time.
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                    // The Raft stamp is written into the ship's ZDO the first time a wearer steers
                    // it and stays there, so later Stamped checks on this ship see it.
                    if (HelmsmanWears(__instance, "RS_Ks_Raft") && !KeepsakeStatus.Stamped(nv, "RS_Ks_Raft"))
                    {
                        KeepsakeStatus.Stamp(nv, "RS_Ks_Raft");
                        foreach (Container c in __instance.GetComponentsInChildren<Container>()) Enlarge(c);
                    }
                    if (!HelmsmanWears(__instance, "RS_Ks_Drakkar")) return;
                    WearNTear wear = __instance.GetComponent<WearNTear>();
                    if (wear == null) return;
                    ZDO zdo = nv.GetZDO();
                    // When the ZDO has no health value, it falls back to the hull's maximum, which
                    // counts as undamaged.
                    float health = zdo.GetFloat(ZDOVars.s_health, wear.m_health);
                    // Wrecked or undamaged hulls are left alone.
                    if (health <= 0f || health >= wear.m_health) return;
                    // Heals 1 % of the maximum per step, capped at the maximum: with 1000 maximum
                    // and 995 health, 1005 is clamped to 1000.
                    float healed = Mathf.Min(wear.m_health, health + wear.m_health * DrakkarRepairPerSecond);
                    zdo.Set(ZDOVars.s_health, healed);
                    // The new value goes into the ZDO and is announced to every client through
                    // RPC_HealthChanged.
                    nv.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", healed);
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 253, "Postfix"); }
            }
        }

        // ---------- Serpent Scale ------------------------------
        [HarmonyPatch(typeof(Character), "UpdateSwimming")]
        static class SerpentSwim
        {
            static void Prefix(Character __instance, out float __state)
            {
                __state = -1f;
                try
                {
                    if (IsLocal(__instance) && Keepsakes.Has("RS_Ks_SerpentScale"))
                    {
                        // Same save, scale and restore pattern as the Cartographer's Table hook:
                        // swim speed is 1.25× only during this UpdateSwimming call.
                        __state = __instance.m_swimSpeed;
                        __instance.m_swimSpeed *= SwimMult;
                    }
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 268, "Prefix"); }
            }

            static void Postfix(Character __instance, float __state)
            {
                if (__state >= 0f) __instance.m_swimSpeed = __state;
            }
        }

        // ---------- Fenrisúlfur's Leggings, Drake Wing ---------
        [HarmonyPatch(typeof(Character), "Jump")]
        static class Jumps
        {
            static bool Prefix(Character __instance, out float __state)
            {
                __state = -1f;
                try
                {
                    // Other characters jump unchanged.
                    if (!IsLocal(__instance)) return true;
                    if (Keepsakes.Has("RS_Ks_FenrisLeggings"))
                    {
                        __state = __instance.m_jumpForce;
                        // Multiplying launch speed by sqrt(1.2) ≈ 1.095 gives 20 % more jump
                        // height, since height grows with the square of the speed.
                        __instance.m_jumpForce *= JumpMult;
                    }
                    // A handled air jump returns false, which skips the game's Jump. Harmony still
                    // runs the postfix, so the raised jump force is restored either way.
                    if (Keepsakes.Has("RS_Ks_DrakeWing") && AirJump((Player)__instance)) return false;
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 293, "Prefix"); }
                // On an exception, the original Jump still runs.
                return true;
            }

            static void Postfix(Character __instance, float __state)
            {
                if (__state >= 0f) __instance.m_jumpForce = __state;
            }
        }

        // ---------- Misthare ------------------------------------
        [HarmonyPatch(typeof(Character), "GetSlideAngle")]
        static class MisthareClimb
        {
            static void Postfix(Character __instance, ref float __result)
            {
                try
                {
                    // For the local player holding the keepsake, the slide angle becomes 89
                    // degrees, whatever the game computed.
                    if (__instance == Player.m_localPlayer && Keepsakes.Has("RS_Ks_Misthare")) __result = 89f;
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 334, "Postfix"); }
            }
        }

        // ---------- Vegvisir -----------------------------------
        [HarmonyPatch(typeof(Vegvisir), "Interact")]
        static class VegvisirRead
        {
            static void Prefix(Humanoid character, bool hold)
            {
                try
                {
                    // Only a press, not a held interaction, opens a 15-second window; discovery
                    // responses that arrive within it reveal extra map.
                    if (!hold && IsLocal(character) && Keepsakes.Has("RS_Ks_Vegvisir")) vegvisirUntil = Time.time + 15f;
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 350, "Prefix"); }
            }
        }

        [HarmonyPatch(typeof(Game), "RPC_DiscoverLocationResponse")]
        static class VegvisirReveal
        {
            static void Postfix(Vector3 pos)
            {
                try
                {
                    // Responses outside the window, or with no minimap or no Explore method, are
                    // left alone.
                    if (Time.time > vegvisirUntil || Minimap.instance == null || ExploreMethod == null) return;
                    // Minimap.Explore is reached through reflection and given the discovered
                    // position and a 200 m radius.
                    ExploreMethod.Invoke(Minimap.instance, new object[] { pos, VegvisirRadius });
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 365, "Postfix"); }
            }
        }

        // ---------- Odin's Portal ------------------------------
        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        static class OdinsPortalTeleport
        {
            static void Prefix(TeleportWorld __instance, Player player, out bool __state)
            {
                // The original flag is saved before the try, so the postfix restores it even if
                // the prefix fails partway.
                __state = __instance.m_allowAllItems;
                try
                {
                    // While this Teleport call runs, the portal accepts any items for a local
                    // wearer; the postfix then sets the saved value back.
                    if (IsLocal(player) && Keepsakes.Has("RS_Ks_OdinsPortal")) __instance.m_allowAllItems = true;
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 380, "Prefix"); }
            }

            static void Postfix(TeleportWorld __instance, bool __state)
            {
                __instance.m_allowAllItems = __state;
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
        static class OdinsPortalGlow
        {
            static void Prefix(TeleportWorld __instance, out bool __state)
            {
                __state = __instance.m_allowAllItems;
                try
                {
                    Player p = Player.m_localPlayer;
                    // During UpdatePortal, the portal is treated as allowing all items while a
                    // wearer stands within 10 m, which matches this per-frame update to the
                    // Teleport hook above.
                    if (p != null && Keepsakes.Has("RS_Ks_OdinsPortal") && Vector3.Distance(p.transform.position, __instance.transform.position) < 10f)
                        __instance.m_allowAllItems = true;
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 399, "Prefix"); }
            }

            static void Postfix(TeleportWorld __instance, bool __state)
            {
                __instance.m_allowAllItems = __state;
            }
        }

        // ---------- Draugr Pickaxe -----------------------------
        [HarmonyPatch(typeof(Destructible), "Damage")]
        static class OneHitDestructible
        {
            static void Prefix(Destructible __instance, HitData hit)
            {
                // The boosted damage is all this hook needs; the returned flag is not used.
                try { Boost(hit, __instance, null); }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 431, "Prefix"); }
            }
        }

        [HarmonyPatch(typeof(MineRock), "Damage")]
        static class OneHitMineRock
        {
            /// <summary>
            /// The rock's hit areas, counted so that the postfix sends one hit per area.
            /// </summary>
            static readonly AccessTools.FieldRef<MineRock, Collider[]> Areas = RhSafe.FieldRef<MineRock, Collider[]>("m_hitAreas", @"IxleVik\KeepsakeEffects.Exploring.cs", 438);
            static readonly AccessTools.FieldRef<MineRock, ZNetView> View = RhSafe.FieldRef<MineRock, ZNetView>("m_nview", @"IxleVik\KeepsakeEffects.Exploring.cs", 439);

            static void Prefix(MineRock __instance, HitData hit, out bool __state)
            {
                __state = false;
                // __state records whether this hit was boosted, so the postfix spreads only
                // boosted hits.
                try { __state = Boost(hit, __instance, __instance.m_name); }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 444, "Prefix"); }
            }

            // every part of the rock takes the hit
            static void Postfix(MineRock __instance, HitData hit, bool __state)
            {
                try
                {
                    if (!__state) return;
                    ZNetView nv = View(__instance);
                    Collider[] areas = Areas(__instance);
                    if (nv == null || !nv.IsValid() || areas == null) return;
                    // One Hit RPC per area index carries the same boosted HitData. With an invalid
                    // view or no areas, nothing is sent.
                    for (int i = 0; i < areas.Length; i++) nv.InvokeRPC("Hit", hit, i);
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 457, "Postfix"); }
            }
        }

        [HarmonyPatch(typeof(MineRock5), "Damage")]
        static class OneHitMineRock5
        {
            static readonly AccessTools.FieldRef<MineRock5, ZNetView> View = RhSafe.FieldRef<MineRock5, ZNetView>("m_nview", @"IxleVik\KeepsakeEffects.Exploring.cs", 464);
            /// <summary>
            /// m_hitAreas is read as a plain IList through reflection, which needs no knowledge of
            /// its element type.
            /// </summary>
            static readonly FieldInfo AreasField = AccessTools.Field(typeof(MineRock5), "m_hitAreas");

            static void Prefix(MineRock5 __instance, HitData hit, out bool __state)
            {
                __state = false;
                try { __state = Boost(hit, __instance, __instance.m_name); }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 470, "Prefix"); }
            }

            static void Postfix(MineRock5 __instance, HitData hit, bool __state)
            {
                try
                {
                    if (!__state) return;
                    ZNetView nv = View(__instance);
                    IList areas = AreasField?.GetValue(__instance) as IList;
                    if (nv == null || !nv.IsValid() || areas == null) return;
                    // Same spreading as in OneHitMineRock, through MineRock5's RPC_Damage.
                    for (int i = 0; i < areas.Count; i++) nv.InvokeRPC("RPC_Damage", hit, i);
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 484, "Postfix"); }
            }
        }

        // ---------- Lightfoot's Boots --------------------------
        [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        static class LightfootNoWeather
        {
            static bool Prefix(SEMan __instance, StatusEffect statusEffect, ref StatusEffect __result)
            {
                try
                {
                    // The SEMan's character comes from a private field; effects on anyone but the
                    // local player pass through unchanged.
                    if (statusEffect == null || !IsLocal(SemanChar(__instance))) return true;
                    int hash = statusEffect.NameHash();
                    // Only wet, cold and freezing are blocked, and only while Lightfoot is held.
                    if (Array.IndexOf(WeatherSEs, hash) < 0 || !Keepsakes.Has("RS_Ks_Lightfoot")) return true;
                    // Returning false skips AddStatusEffect, and the caller receives null.
                    __result = null;
                    return false;
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 507, "Prefix");
                    // On an exception the original call runs, so an error here never blocks status
                    // effects.
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateLava")]
        static class LightfootNoLava
        {
            static void Postfix(Character __instance)
            {
                try
                {
                    // Zeroing the heat after each UpdateLava keeps it from building up while
                    // Lightfoot is held.
                    if (__instance == Player.m_localPlayer && Keepsakes.Has("RS_Ks_Lightfoot")) LavaHeat(__instance) = 0f;
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 517, "Postfix"); }
            }
        }

        // ---------- holds and chests ---------------------------
        [HarmonyPatch(typeof(Container), "Load")]
        static class RaftHold
        {
            static void Prefix(Container __instance)
            {
                try
                {
                    // Containers already grown skip the stamp check.
                    if (bigHolds.Contains(__instance.GetInstanceID())) return;
                    ZNetView nv = ContainerView(__instance);
                    // Runs before the saved inventory is loaded, so the grid already has its
                    // larger size when the contents are read.
                    if (nv != null && nv.IsValid() && KeepsakeStatus.Stamped(nv, "RS_Ks_Raft")) Enlarge(__instance);
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 618, "Prefix"); }
            }
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        static class ChestRegistry
        {
            static void Postfix(Container __instance)
            {
                try
                {
                    // Chests are registered as they awake, which is how CryptKeyTick learns of
                    // them. A chest whose view is not valid at that moment is not registered.
                    if (IsLootChest(__instance, ContainerView(__instance))) dungeonChests.Add(__instance);
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 638, "Postfix"); }
            }
        }

        /// <summary>Amber Pendant: a dungeon chest rolls its loot once more on its first opening.</summary>
        [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
        static class AmberRoll
        {
            /// <summary>
            /// ZDO key that marks a chest as already opened once.
            /// </summary>
            const string Seen = "rs_ks_opened";

            static void Postfix(Container __instance, bool granted)
            {
                try
                {
                    // Only granted openings, and only on a client that has a local player.
                    if (!granted || Player.m_localPlayer == null) return;
                    ZNetView nv = ContainerView(__instance);
                    // Only the chest's owner rolls, so the extra loot is added once.
                    if (!IsLootChest(__instance, nv) || !nv.IsOwner()) return;
                    ZDO zdo = nv.GetZDO();
                    // The first granted opening marks the chest whether or not the keepsake is
                    // held, so the extra roll happens only if the Amber Pendant is worn at that
                    // very first opening.
                    if (zdo.GetBool(Seen, false)) return;
                    zdo.Set(Seen, true);
                    if (!Keepsakes.Has("RS_Ks_Amber")) return;
                    Inventory inv = __instance.GetInventory();
                    // GetDropListItems rolls the chest's default drop table again; items that do
                    // not fit are dropped one metre above the chest.
                    foreach (ItemDrop.ItemData item in __instance.m_defaultItems.GetDropListItems())
                    {
                        if (!inv.AddItem(item))
                            ItemDrop.DropItem(item, item.m_stack, __instance.transform.position + Vector3.up, Quaternion.identity);
                    }
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 694, "Postfix"); }
            }
        }

        // ---------- Bedroll ------------------------------------
        /// <summary>Respawn at the bedroll's spot itself, lifted onto the ground.</summary>
        [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
        static class BedrollSpawn
        {
            static bool Prefix(Game __instance, ref bool __result, ref Vector3 point, ref bool usedLogoutPoint, float dt)
            {
                try
                {
                    PlayerProfile profile = __instance.GetPlayerProfile();
                    // Falls back to the game's own search when there is no profile, when a logout
                    // point applies (not respawning after death), or when no custom spawn point is
                    // set.
                    if (profile == null || (!RespawnAfterDeath(__instance) && profile.HaveLogoutPoint()) || !profile.HaveCustomSpawnPoint()) return true;
                    Vector3 spot;
                    // SoulsData.Ensure must succeed, and a bedroll spot must be stored for this
                    // world.
                    if (!SoulsData.Ensure() || !TryBedrollPoint(out spot)) return true;
                    Vector3 custom = profile.GetCustomSpawnPoint();
                    // Takes over only while the custom spawn point is still the bedroll spot,
                    // within 1 m; a spawn point set elsewhere since then uses the game's own
                    // logic.
                    if (Vector3.Distance(custom, spot) > 1f) return true;
                    // The wait accumulates across calls. Until it passes m_respawnLoadDuration and
                    // the area is loaded, the hook returns false with __result false, meaning no
                    // spawn point yet.
                    RespawnWait(__instance) += dt;
                    usedLogoutPoint = false;
                    point = Vector3.zero;
                    __result = false;
                    // Setting the reference position makes the game load the zone around the spot
                    // while the player waits.
                    ZNet.instance.SetReferencePosition(custom);
                    if (RespawnWait(__instance) <= __instance.m_respawnLoadDuration || !ZNetScene.instance.IsAreaReady(custom)) return false;
                    point = custom;
                    float ground;
                    // If the terrain there is now higher than the stored height, the point is
                    // lifted to the ground, then raised 0.25 m more.
                    if (ZoneSystem.instance.GetGroundHeight(custom, out ground) && point.y < ground) point.y = ground;
                    point.y += 0.25f;
                    __result = true;
                    return false;
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 844, "Prefix");
                    return true;
                }
            }
        }

        // ---------- Valkyrie Wing ------------------------------
        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        static class ValkyrieMapClick
        {
            static bool Prefix(Minimap __instance)
            {
                // Outside pick mode, map clicks behave as in the game.
                if (!valkMapActive) return true;
                // The click becomes the Valkyrie pick and the game's own click handling is
                // skipped; an exception ends pick mode.
                try { PickValkyrieTarget(__instance, (Vector2)ZInput.pointerPosition); }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 894, "Prefix");
                    valkMapActive = false;
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
        static class ValkyrieMapDoubleClick
        {
            /// <summary>
            /// Double clicks are swallowed while a pick is pending.
            /// </summary>
            static bool Prefix() { return !valkMapActive; }
        }

        /// <summary>A keepsake Valkyrie loaded by anyone else never runs the game's own intro flight.</summary>
        [HarmonyPatch(typeof(Valkyrie), "Awake")]
        static class ForeignValkyrie
        {
            static bool Prefix(Valkyrie __instance)
            {
                try
                {
                    ZNetView nv = __instance.GetComponent<ZNetView>();
                    ZDO zdo = nv != null ? nv.GetZDO() : null;
                    // Only Valkyries whose ZDO carries the flight's marker are touched; any
                    // unmarked Valkyrie runs the game's Awake as usual.
                    if (zdo == null || !zdo.GetBool(ValkyrieFlight.Marker, false)) return true;
                    // The game component is disabled and its Awake skipped, so the marked Valkyrie
                    // never starts the intro flight.
                    __instance.enabled = false;
                    // If this client owns it and no flight is running here, a Stray removes it in
                    // Start.
                    if (nv.IsOwner() && ValkyrieFlight.Current == null) __instance.gameObject.AddComponent<ValkyrieFlight.Stray>();
                    return false;
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 943, "Prefix");
                    return true;
                }
            }
        }

        /// <summary>The Valkyrie carrying the player to the picked place, then flying off.</summary>
        internal class ValkyrieFlight : MonoBehaviour
        {
            /// <summary>
            /// ZDO key set on each launched Valkyrie and read by ForeignValkyrie on every client.
            /// </summary>
            public const string Marker = "rs_ks_valkyrie";
            /// <summary>
            /// The flight running on this client. Launch refuses a second one, and End or OnDestroy
            /// clears it.
            /// </summary>
            public static ValkyrieFlight Current;

            /// <summary>
            /// The point the player hangs from and its offset, both taken from the game's Valkyrie
            /// before that component is removed.
            /// </summary>
            Transform attach;
            Vector3 attachOffset;
            Vector3 dest;
            Vector3 flyAway;
            float speed;
            float started;
            float droppedAt;
            ZNetView nview;
            Animator anim;
            /// <summary>
            /// Vertical gap between the Valkyrie and the player it carries, measured at launch and
            /// added to every target height.
            /// </summary>
            float hang = 3f;
            /// <summary>
            /// True until Drop, or until the player is lost; after that the bird flies away.
            /// </summary>
            bool carrying = true;

            public static bool Launch(Player p, Vector3 target)
            {
                if (Current != null) return false;
                // The prefab is a soft reference on the player: it is loaded here and released on
                // each way out.
                SoftReference<GameObject> valk = p.m_valkyrie;
                valk.Load();
                GameObject prefab = valk.Asset;
                GameObject go = null;
                if (prefab == null)
                {
                    valk.Release();
                    Msg("The Valkyrie doesn't answer");
                    return false;
                }
                // The prefab is deactivated around Instantiate, so the copy starts inactive and
                // the game's Valkyrie.Awake does not run on it. The finally block restores the
                // prefab's own state even if Instantiate throws.
                bool wasActive = prefab.activeSelf;
                try
                {
                    prefab.SetActive(false);              // no Awake before the game's Valkyrie is replaced
                    go = Instantiate(prefab, p.transform.position + Vector3.up * 3f, Quaternion.Euler(0f, p.transform.eulerAngles.y, 0f));
                }
                finally { prefab.SetActive(wasActive); }
                Valkyrie game = go.GetComponent<Valkyrie>();
                ValkyrieFlight f = go.AddComponent<ValkyrieFlight>();
                if (game != null)
                {
                    f.attach = game.m_attachPoint;
                    f.attachOffset = game.m_attachOffset;
                    // DestroyImmediate removes the game's component before the object is
                    // activated, so only ValkyrieFlight runs on it.
                    DestroyImmediate(game);
                }
                if (f.attach == null) f.attach = go.transform;
                go.SetActive(true);
                f.nview = go.GetComponent<ZNetView>();
                if (f.nview != null && f.nview.IsValid())
                {
                    // The marker lets every client recognise the bird. HoldReferenceTo ties the
                    // asset to the view, so this call can then release its own reference.
                    f.nview.GetZDO().Set(Marker, true);
                    f.nview.HoldReferenceTo(valk);
                }
                valk.Release();
                f.anim = go.GetComponentInChildren<Animator>();
                f.dest = target;
                float dist = new Vector2(target.x - p.transform.position.x, target.z - p.transform.position.z).magnitude;
                // Cruise speed is the distance divided by 40, clamped to 20–60 m/s: 400 m gives
                // 20, 1200 m gives 30, and 2400 m or more gives 60.
                f.speed = Mathf.Clamp(dist / 40f, 20f, 60f);
                f.started = Time.time;
                Current = f;
                // In the intro state, checks such as InIntro in this class refuse other actions
                // while the player is carried.
                p.SetIntro(true);
                // Sync moves the player to the attach point first, so hang is then measured
                // between the bird and the carried player, and is at least 1 m.
                f.Sync(p, true);
                f.hang = Mathf.Max(1f, go.transform.position.y - p.transform.position.y);
                Plugin.Log.LogInfo(string.Format("Valkyrie Wing: flying {0:0} m to {1}", dist, target));
                return true;
            }

            /// <summary>The ground or the sea, whichever is higher.</summary>
            float GroundAt(Vector3 at)
            {
                // Starts from the world generator's height, which is known even for unloaded
                // ground; a loaded zone's real ground height replaces it.
                float h = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(at.x, at.z) : 0f;
                float loaded;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out loaded)) h = loaded;
                // Sea level is the floor, so the flight never aims below the water; 30 is the
                // fallback level when there is no ZoneSystem.
                return Mathf.Max(h, ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f);
            }

            void FixedUpdate()
            {
                try
                {
                    // Only the owner of the bird's network view steers it.
                    if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                    Player p = Player.m_localPlayer;
                    float dt = Time.fixedDeltaTime;
                    // A missing or dead player ends the flight at once, with no fly-away.
                    if (carrying && (p == null || p.IsDead()))
                    {
                        carrying = false;
                        End();
                        return;
                    }
                    if (!carrying) { FlyAway(dt); return; }
                    Vector3 pos = transform.position;
                    Vector3 flat = new Vector3(dest.x - pos.x, 0f, dest.z - pos.z);
                    float dist = flat.magnitude;
                    // Once the destination is reached horizontally, the current heading is kept
                    // instead of dividing by a near-zero distance.
                    Vector3 dir = dist > 0.01f ? flat / dist : transform.forward;
                    // ramp is 0 for the first second and climbs to 1 by the third, so speed builds
                    // up from a hover.
                    float ramp = Mathf.Clamp01((Time.time - started - 1f) / 2f);    // speeds up after take-off
                    float v = speed * ramp;
                    // Landing height: 2 m above the ground or sea at the destination, plus the
                    // hang.
                    float landY = GroundAt(dest) + 2f + hang;
                    float cruise = 0f;
                    // Cruise height looks ahead: it takes the highest ground at 0, 40, 80, 120 and
                    // 160 m along the heading, then adds 40 m plus the hang.
                    for (int i = 0; i <= 4; i++) cruise = Mathf.Max(cruise, GroundAt(pos + dir * (i * 40f)));
                    cruise += 40f + hang;
                    float wantY = cruise;
                    // Within 150 m, height and speed blend toward landing. At 75 m the target
                    // height is halfway between landing and cruise, and speed is capped halfway
                    // between 6 m/s and cruise speed.
                    if (dist < 150f)
                    {
                        // the approach: down to landing height, slowing
                        wantY = Mathf.Lerp(landY, cruise, dist / 150f);
                        v = Mathf.Min(v, Mathf.Lerp(6f, speed, dist / 150f));
                    }
                    // The step is capped at the remaining distance, so the bird never overshoots.
                    Vector3 step = dir * Mathf.Min(dist, v * dt);
                    // A floor of 5 m above the ground below, or 1.5 m during the approach, plus
                    // the hang, always wins over a lower target.
                    float floor = GroundAt(pos) + (dist < 150f ? 1.5f : 5f) + hang;
                    // Height changes by at most 20 m/s, which smooths climbs and descents.
                    float y = Mathf.MoveTowards(pos.y, Mathf.Max(wantY, floor), 20f * dt);
                    transform.position = new Vector3(pos.x + step.x, y, pos.z + step.z);
                    // Turns at up to 90 degrees a second, and not at all within the last metre.
                    if (dist > 1f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir), 90f * dt);
                    Sync(p, true);
                    float ground;
                    // Drops the player only within 1 m of the spot and 1.5 m of landing height,
                    // with the area loaded and its ground known. After 600 s the player is dropped
                    // wherever the bird is.
                    if (dist < 1f && Mathf.Abs(transform.position.y - landY) < 1.5f && ZNetScene.instance.IsAreaReady(dest) && ZoneSystem.instance.GetGroundHeight(dest, out ground))
                        Drop(p);
                    else if (Time.time - started > 600f)
                        Drop(p);
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 1036, "FixedUpdate"); }
            }

            void LateUpdate()
            {
                try
                {
                    // Pins the player to the attach point again after animation each frame,
                    // without the network sync that FixedUpdate already does.
                    if (carrying && Player.m_localPlayer != null) Sync(Player.m_localPlayer, false);
                }
                catch (Exception e) { RhSafe.Swallowed(e, @"IxleVik\KeepsakeEffects.Exploring.cs", 1041, "LateUpdate"); }
            }

            /// <summary>Holds the player at the attach point.</summary>
            void Sync(Player p, bool network)
            {
                // The player takes the attach point's rotation and is placed so that their
                // attachOffset, which is in the player's local space, lands on the attach point.
                p.transform.rotation = attach.rotation;
                p.transform.position = attach.position - p.transform.TransformVector(attachOffset);
                Rigidbody body = p.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.position = p.transform.position;
                    // Zeroing velocity keeps physics from moving the player between syncs.
                    body.linearVelocity = Vector3.zero;
                }
                if (!network) return;
                // With network sync on, the reference position follows the player so zones ahead
                // load, and both transforms are sent at once.
                ZNet.instance.SetReferencePosition(p.transform.position);
                p.GetComponent<ZSyncTransform>()?.SyncNow();
                GetComponent<ZSyncTransform>()?.SyncNow();
            }

            void Drop(Player p)
            {
                carrying = false;
                droppedAt = Time.time;
                // Six seconds of fall-damage immunity, read by FeatherFall, covering the drop from
                // the hang height.
                noFallUntil = Time.time + 6f;
                if (p != null)
                {
                    Vector3 fwd = transform.forward;
                    fwd.y = 0f;
                    // Turns the player to the bird's heading on the flat, when that heading has
                    // any horizontal part.
                    if (fwd.sqrMagnitude > 0.01f) p.transform.rotation = Quaternion.LookRotation(fwd.normalized);
                    p.SetIntro(false);
                }
                if (anim != null) anim.SetBool("dropped", true);
                // The fly-away target is 200 m ahead of the drop point and 150 m up.
                flyAway = transform.position + transform.forward * 200f + Vector3.up * 150f;
            }

            void FlyAway(float dt)
            {
                // Turns toward the fly-away point at up to 120 degrees a second while moving at 20
                // m/s along its own facing; the bird is removed eight seconds after the drop.
                Vector3 dir = (flyAway - transform.position).normalized;
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir), 120f * dt);
                transform.position += transform.forward * 20f * dt;
                if (Time.time - droppedAt > 8f) End();
            }

            void End()
            {
                // The owner destroys the bird through its network view, which removes it for every
                // client; any other client only destroys its local object.
                if (Current == this) Current = null;
                if (nview != null && nview.IsValid() && nview.IsOwner())
                {
                    nview.Destroy();
                    return;
                }
                Destroy(gameObject);
            }

            void OnDestroy()
            {
                if (Current == this) Current = null;
                // If the bird vanishes while still carrying, the player leaves the intro state and
                // gets the same six-second fall grace as after a normal drop.
                if (carrying && Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.SetIntro(false);
                    noFallUntil = Time.time + 6f;
                }
            }

            /// <summary>A keepsake Valkyrie left behind without its flight: removed by its owner.</summary>
            internal class Stray : MonoBehaviour
            {
                void Start()
                {
                    // Only the owner removes it, and does so through the network view.
                    ZNetView nv = GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid() && nv.IsOwner()) nv.Destroy();
                }
            }
        }
    }
}
