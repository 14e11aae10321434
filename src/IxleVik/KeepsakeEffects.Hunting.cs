/*
 * Applies the hunting and taming keepsake effects by patching the game's taming, breeding, growth,
 * AI, projectile, fishing, saddle, drop and item-use methods with Harmony, and by running a scan
 * once a second from the local player's Update. A tamed creature carries its tamer's player ID and
 * name in its ZDO. TamerWears and WearerNear combine that record with the players' worn keepsakes
 * through one-second caches, and most patches gate their effect on one of these two checks.
 * Breeding and growth prefixes set static birthFrom, growFrom and birthStar, and their postfixes
 * clear them, so the SetLevel and SetQuality patches that run inside those calls can hand the
 * parent's tamer to the newborn. Work across peers uses three routed RPCs: the server moves tamed
 * creatures for the horn and the portal claw and replies with a count, and skinned goods are sent
 * to the killer's peer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RuneheimCore;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// Every member is static, so caches, in-progress breeding state and pending portal moves are
    /// shared by all patches in the process rather than kept per player.
    /// </summary>
    public static class KsEffectsHunting
    {
        // Keepsakes: hunting.
        //   RS_Ks_LoxPelt              - goods from the animals you kill weigh 30% less
        //   RS_Ks_WolfTrophy           - young born to your tame animals may be born a star higher
        //   RS_Ks_HenFeather           - your tame animals breed more readily and sooner
        //   RS_Ks_LoxSaddle            - your tame animals mend around you
        //   RS_Ks_AsksvinBridle        - a mount you ride walks without tiring
        //   RS_Ks_FishingRod           - a hooked fish's escape time is halved
        //   RS_Ks_FlintheadArrow       - an arrow you shoot at an animal falls at its feet
        //   RS_Ks_MorgenSinew          - feed wild creatures from your hotbar and now and then tame one
        //   RS_Ks_Cloudberry           - tame animals go twice as long between feedings
        //   RS_Ks_WolfPelt             - animals you tame take half the damage they would
        //   RS_Ks_Egg                  - tame animal youngsters grow up in half the time
        //   RS_Ks_HornOfCelebration    - once every 5 minutes, bring tame animals to you
        //   RS_Ks_FenringClaw          - up to three of your tame animals near you follow you through a portal
        //   RS_Ks_LoxHide              - tame Lox keep a pack
        //   RS_Ks_LoxRider             - your tame animals can be ridden
        //   RS_Ks_EikthyrsAntler       - tame deer and hares
        //   RS_Ks_ModerScale           - tame animals fall unconscious instead of dying
        //   RS_Ks_FlintKnife           - skin the meat, pelts and trophies off the animals you kill
        //   RS_Ks_NeckTail             - fleeing animals near you run slower
        //   RS_Ks_WolfFang             - taming goes faster near you

        public const string TamerKey = "rs_tamer";
        /// <summary>
        /// Routed RPC names. RegisterRpcs binds them and SendMove, RPC_Move and KnifeSkin invoke
        /// them, so every peer must use the same strings.
        /// </summary>
        private const string RpcMove = "RS_KsHunt_Move";
        private const string RpcMoved = "RS_KsHunt_Moved";
        private const string RpcSkin = "RS_KsHunt_Skin";
        /// <summary>
        /// Seconds passed to StartCooldown when the horn is blown: 300 s is the 5 minutes named in
        /// the status text.
        /// </summary>
        private const double HornCooldown = 300d;
        /// <summary>
        /// ZDO keys are hashed with GetStableHashCode so that every peer computes the same int for
        /// the same key text; this one holds the tamer's player ID as a long.
        /// </summary>
        private static readonly int TamerHash = "rs_tamer".GetStableHashCode();
        /// <summary>
        /// Holds the tamer's player name next to the ID; Inherit copies both together.
        /// </summary>
        private static readonly int TamerNameHash = "rs_tamer_name".GetStableHashCode();
        /// <summary>
        /// Holds the wake-up time in DateTime ticks while a tamed animal is unconscious; 0 means it
        /// is not down.
        /// </summary>
        private static readonly int DownHash = "rs_ks_down".GetStableHashCode();
        /// <summary>
        /// True while the creature wears a saddle that Ride put on without an item;
        /// RemoveFreeSaddle, the DropSaddle patch and the OnDeath patch clear it.
        /// </summary>
        private static readonly int FreeSaddleHash = "rs_ks_freesaddle".GetStableHashCode();

        /// <summary>
        /// Accessors for private fields of game types. Each Invoke returns a ref, so the same
        /// accessor also writes the field, as AddTameable does with AiTamable and RodTire does with
        /// FishEscape.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Character> AiChar = RhSafe.FieldRef<BaseAI, Character>("m_character", "IxleVik\\KeepsakeEffects.Hunting.cs", 34);
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> AiView = RhSafe.FieldRef<BaseAI, ZNetView>("m_nview", "IxleVik\\KeepsakeEffects.Hunting.cs", 35);
        private static readonly AccessTools.FieldRef<BaseAI, Tameable> AiTamable = RhSafe.FieldRef<BaseAI, Tameable>("m_tamable", "IxleVik\\KeepsakeEffects.Hunting.cs", 36);
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit = RhSafe.FieldRef<Character, HitData>("m_lastHit", "IxleVik\\KeepsakeEffects.Hunting.cs", 37);
        private static readonly AccessTools.FieldRef<CharacterDrop, Character> DropOwner = RhSafe.FieldRef<CharacterDrop, Character>("m_character", "IxleVik\\KeepsakeEffects.Hunting.cs", 38);
        private static readonly AccessTools.FieldRef<Projectile, Character> ProjOwner = RhSafe.FieldRef<Projectile, Character>("m_owner", "IxleVik\\KeepsakeEffects.Hunting.cs", 39);
        private static readonly AccessTools.FieldRef<Projectile, ItemDrop.ItemData> ProjAmmo = RhSafe.FieldRef<Projectile, ItemDrop.ItemData>("m_ammo", "IxleVik\\KeepsakeEffects.Hunting.cs", 40);
        private static readonly AccessTools.FieldRef<Fish, float> FishEscape = RhSafe.FieldRef<Fish, float>("m_escapeTime", "IxleVik\\KeepsakeEffects.Hunting.cs", 41);
        private static readonly AccessTools.FieldRef<Sadle, ZNetView> SadleView = RhSafe.FieldRef<Sadle, ZNetView>("m_nview", "IxleVik\\KeepsakeEffects.Hunting.cs", 42);
        /// <summary>
        /// The server's map of every ZDO, loaded or not; RPC_Move walks it to find a tamer's
        /// animals that have no instance in the scene.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> AllZdos = RhSafe.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID", "IxleVik\\KeepsakeEffects.Hunting.cs", 43);
        /// <summary>
        /// Prefabs registered by name; CharPrefabs reads them in addition to m_prefabs so that
        /// creatures registered only this way are also found.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs = RhSafe.FieldRef<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs", "IxleVik\\KeepsakeEffects.Hunting.cs", 44);
        /// <summary>
        /// Read through FieldInfo and converted with Convert.ToInt32 in BridleWalk, which compares
        /// the result with 1 and 2.
        /// </summary>
        private static readonly FieldInfo SadleSpeed = AccessTools.Field(typeof(Sadle), "m_speed");
        /// <summary>
        /// These reflected methods can be null; each caller checks for null before calling Invoke.
        /// </summary>
        private static readonly MethodInfo MonsterSleep = AccessTools.Method(typeof(MonsterAI), "Sleep");
        private static readonly MethodInfo MonsterWake = AccessTools.Method(typeof(MonsterAI), "Wakeup");
        private static readonly MethodInfo ContainerDropAll = AccessTools.Method(typeof(Container), "DropAllItems", Type.EmptyTypes);
        /// <summary>
        /// Delegate over BaseAI.MoveTo(float, Vector3, float, bool) that takes the AI instance as
        /// its first argument; DeerTaming checks it for null before calling it.
        /// </summary>
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            RhSafe.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo", new Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }),
                "IxleVik\\KeepsakeEffects.Hunting.cs", 50);

        /// <summary>
        /// Both caches map (Unity instance ID, keepsake id) to an answer and the Time.time it
        /// expires; a lookup made after expiry recomputes the answer.
        /// </summary>
        private static readonly Dictionary<(int, string), Cached> tamerCache = new Dictionary<(int, string), Cached>();
        private static readonly Dictionary<(int, string), Cached> nearCache = new Dictionary<(int, string), Cached>();
        /// <summary>
        /// Keyed by the creature's m_name, so every creature that shares a display-name token
        /// shares the first answer IsAnimal computed.
        /// </summary>
        private static readonly Dictionary<string, bool> animalCache = new Dictionary<string, bool>();
        /// <summary>
        /// Prefab names that IsAnimal counts as animals even when they have none of the animal
        /// components it checks for.
        /// </summary>
        private static readonly HashSet<string> ExtraAnimals = new HashSet<string> { "Neck", "Bjorn", "Unbjorn", "Volture" };
        /// <summary>
        /// Keyed by the item's shared m_name; IsHuntGood fills it.
        /// </summary>
        private static readonly Dictionary<string, bool> goodsCache = new Dictionary<string, bool>();

        // Neck Tail.
        private static readonly Dictionary<BaseAI, float> fleeing = new Dictionary<BaseAI, float>();
        /// <summary>
        /// Each entry keeps the speeds from before slowing, packed as x = m_walkSpeed, y = m_speed
        /// and z = m_runSpeed, so NeckSlow can restore them exactly.
        /// </summary>
        private static readonly Dictionary<Character, Vector3> slowed = new Dictionary<Character, Vector3>();
        // Flinthead.
        private static readonly HashSet<int> arrowsDropped = new HashSet<int>();
        // Lox Hide.
        private static float packCloseDistance = -1f;
        // Eikthyr's.
        private static readonly Dictionary<int, DeerState> deer = new Dictionary<int, DeerState>();
        // Creatures Morgen's Sinew leaves alone.
        private static readonly string[] Fliers = { "Bat", "Deathsquito", "Hatchling", "Gjall", "Volture", "FallenValkyrie", "Seagal", "Crow", "Dragon" };
        /// <summary>
        /// Matched as prefixes by CanMorgen, like Fliers, so any prefab whose name begins with one
        /// of these texts is left alone.
        /// </summary>
        private static readonly string[] Minibosses = { "Skeleton_Hildir", "Fenring_Cultist_Hildir", "GoblinBruteBros", "GoblinShaman_Hildir" };

        /// <summary>
        /// The characters whose m_aiSkipTarget Scan set because they were down. Scan clears the
        /// flag only for these, so flags set by other code are left as they are.
        /// </summary>
        private static readonly HashSet<Character> skipped = new HashSet<Character>();
        /// <summary>
        /// Counts consecutive scans in which the owner found a free saddle with no rider. Scan
        /// clears it whole once it holds more than 256 entries.
        /// </summary>
        private static readonly Dictionary<ZDO, int> idleSaddles = new Dictionary<ZDO, int>();

        // Births and growth in progress, so the newborn can take over its parent's tamer.
        private static ZDO birthFrom;
        /// <summary>
        /// ZDO of the growing creature or egg during its GrowUpdate call; NewbornLevel copies its
        /// tamer to the character being levelled.
        /// </summary>
        private static ZDO growFrom;
        /// <summary>
        /// Whether a creature or egg born in the current Procreate call gains a star; it is set
        /// only while the tamer wears the Wolf Trophy.
        /// </summary>
        private static bool birthStar;
        /// <summary>
        /// Set in BridleWalk's prefix and read by BridleStamina. It is only true inside a
        /// Sadle.UpdateRiding call.
        /// </summary>
        private static bool walkNoDrain;
        /// <summary>
        /// Number of this player's unconscious animals within 60 m, as found by the last scan; it
        /// is shown on the Moder Scale icon and in its detail text.
        /// </summary>
        private static int downCount;
        /// <summary>
        /// The "item" layer mask, looked up on first use by FindFood; 0 means it has not been
        /// looked up yet.
        /// </summary>
        private static int itemMask;
        /// <summary>
        /// Animals chosen when a portal teleport starts, each paired with whether it was following
        /// the player. Tick sends them once the teleport ends, and the field is null when nothing
        /// is pending.
        /// </summary>
        private static List<KeyValuePair<ZDOID, bool>> portalTames;
        /// <summary>
        /// Time.time at which Tick runs the next scan.
        /// </summary>
        private static float nextScan;

        /// <summary>
        /// Cache entry: Value stays valid while Time.time &lt; Until.
        /// </summary>
        private struct Cached { public float Until; public bool Value; }

        /// <summary>
        /// Boar taming and feeding values used as the template for deer, hares and added Tameables.
        /// The defaults apply only when the boar prefab lacks a Tameable or MonsterAI.
        /// </summary>
        private class BoarInfo
        {
            public Tameable Tame;
            public List<ItemDrop> Food = new List<ItemDrop>();
            /// <summary>
            /// Fallback fed duration and taming time in seconds, replaced by the boar's
            /// m_fedDuration and m_tamingTime when it has a Tameable.
            /// </summary>
            public float Fed = 600f;
            public float Taming = 1800f;
            // How close a boar must get to food to eat it, and how far and how often it looks for some.
            public float ConsumeRange = 1f;
            public float SearchRange = 5f;
            public float SearchInterval = 10f;
        }

        /// <summary>
        /// Per deer or hare, kept by DeerTaming: the food item it is walking to, and the Time.time
        /// values of its next food search and its next taming step.
        /// </summary>
        private class DeerState
        {
            public ItemDrop Food;
            public float NextSearch;
            public float NextTame;
        }

        // ---------- setup ----------

        private static ConfigEntry<KeyboardShortcut> HornKey;
        /// <summary>
        /// An inactive object kept with DontDestroyOnLoad; AddSaddle clones it under each creature
        /// it saddles.
        /// </summary>
        private static GameObject saddleTemplate;

        /// <summary>
        /// Binds the horn key and registers status texts. The texts are lambdas, so they read the
        /// key, cooldown and downCount each time they are shown.
        /// </summary>
        private static void Init()
        {
            HornKey = Plugin.Instance.Config.Bind(
                "Keepsakes", "Horn of Celebration key", new KeyboardShortcut(KeyCode.H),
                "Blow the Horn of Celebration (calls every animal you tamed to your side; once every 5 minutes).");

            // Shows "Ready" when the cooldown is over, and otherwise the time left as a clock.
            KeepsakeStatus.SetIconText("RS_Ks_HornOfCelebration", () =>
                KeepsakeStatus.CooldownReady("RS_Ks_HornOfCelebration") ? "Ready"
                : KeepsakeStatus.Clock(KeepsakeStatus.CooldownLeft("RS_Ks_HornOfCelebration")));
            KeepsakeStatus.SetDetail("RS_Ks_HornOfCelebration", () =>
                $"Press {HornKey.Value} to blow it. Once every 5 minutes.");
            KeepsakeStatus.SetDetail("RS_Ks_LoxHide", () => "Use a tamed Lox to open its pack.");
            KeepsakeStatus.SetDetail("RS_Ks_LoxRider", () => "Shift + use a tamed animal to ride it.");
            KeepsakeStatus.SetDetail("RS_Ks_MorgenSinew", () => "Use a food from your hotbar while looking at the creature.");
            // An empty icon text hides the count when no animals are down or the scale is not
            // worn, since Scan stores 0 in both cases.
            KeepsakeStatus.SetIconText("RS_Ks_ModerScale", () => downCount > 0 ? downCount.ToString() : "");
            KeepsakeStatus.SetDetail("RS_Ks_ModerScale", () =>
                downCount <= 0 ? "" : $"{downCount} of your animals {(downCount == 1 ? "is" : "are")} unconscious nearby.");
        }

        // Adds a pack to the Lox prefab (with the wooden chest's look and sounds) and builds the saddle template
        // that AddSaddle copies.
        private static void OnVanillaPrefabs()
        {
            GameObject lox = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Lox");
            // The Find check stops a second call from adding a second pack to the same prefab.
            if (lox != null && lox.transform.Find(PackName) == null)
            {
                GameObject pack = new GameObject(PackName);
                // The Container is added while the object is inactive, which holds back its Awake
                // until activation, so the fields below are set before it first runs.
                pack.SetActive(false);
                pack.transform.SetParent(lox.transform, false);
                pack.transform.localPosition = Vector3.up;
                Container c = pack.AddComponent<Container>();
                c.m_name = "Lox pack";
                c.m_width = 4;
                c.m_height = 2;
                c.m_privacy = Container.PrivacySetting.Public;
                c.m_checkGuardStone = false;
                // The pack child has no ZNetView of its own, so the container is pointed at the
                // Lox's.
                c.m_rootObjectOverride = lox.GetComponent<ZNetView>();
                // Borrows the wooden chest's background and open and close effects when that
                // prefab exists; otherwise the container keeps its defaults.
                Container wood = Jotunn.Managers.PrefabManager.Instance.GetPrefab("piece_chest_wood")?.GetComponent<Container>();
                if (wood != null)
                {
                    c.m_bkg = wood.m_bkg;
                    c.m_openEffects = wood.m_openEffects;
                    c.m_closeEffects = wood.m_closeEffects;
                }
                pack.SetActive(true);
            }

            // Built only once per process, since the template outlives scene loads.
            if (saddleTemplate == null)
            {
                // Null when there is no Lox prefab or the Lox has no saddle. In that case only the
                // default attach animation below is set.
                Sadle theirs = lox != null ? lox.GetComponent<Tameable>()?.m_saddle : null;
                saddleTemplate = new GameObject("RS_KsSaddleTemplate");
                saddleTemplate.SetActive(false);
                // The template stays inactive, so the Sadle on it never runs; only its clones are
                // activated, in AddSaddle.
                UnityEngine.Object.DontDestroyOnLoad(saddleTemplate);
                // An empty child used as the attach point. AddSaddle moves the clone's copy of it
                // to the top of the creature.
                GameObject attach = new GameObject("attach");
                attach.transform.SetParent(saddleTemplate.transform, false);
                Sadle saddle = saddleTemplate.AddComponent<Sadle>();
                saddle.m_attachAnimation = "attach_lox";
                if (theirs != null)
                {
                    saddle.m_hoverText = theirs.m_hoverText;
                    saddle.m_maxUseRange = theirs.m_maxUseRange;
                    saddle.m_detachOffset = theirs.m_detachOffset;
                    saddle.m_attachAnimation = theirs.m_attachAnimation;
                    saddle.m_maxStamina = theirs.m_maxStamina;
                    saddle.m_runStaminaDrain = theirs.m_runStaminaDrain;
                    saddle.m_swimStaminaDrain = theirs.m_swimStaminaDrain;
                    saddle.m_staminaRegen = theirs.m_staminaRegen;
                    saddle.m_staminaRegenHungry = theirs.m_staminaRegenHungry;
                    saddle.m_drownEffects = theirs.m_drownEffects;
                    saddle.m_mountIcon = theirs.m_mountIcon;
                }
                // Set to the template's own child, so Instantiate points each clone at its own
                // copy of "attach" instead of sharing one.
                saddle.m_attachPoint = attach.transform;
            }
        }

        // ---------- who tamed what ----------

        private static ZDO Zdo(Component c)
        {
            // Returns null for a null component, a missing ZNetView or an invalid one, so callers
            // need only one null check.
            ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }

        /// <summary>
        /// 0 when there is no local player; IsMine then matches only creatures that have no
        /// recorded tamer.
        /// </summary>
        private static long MyId => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

        /// <summary>
        /// A creature counts as a real tame only if it is tamed, is not a player and has a
        /// persistent ZDO; tamed creatures with a non-persistent ZDO are left out.
        /// </summary>
        private static bool IsRealTame(Character c)
        {
            if (c == null || c.IsPlayer() || !c.IsTamed()) return false;
            ZDO z = Zdo(c);
            return z != null && z.Persistent;
        }

        /// <summary>
        /// 0 when the creature has no ZDO or nobody was ever recorded as its tamer.
        /// </summary>
        private static long Tamer(Character c) => Zdo(c)?.GetLong(TamerHash, 0L) ?? 0L;

        /// <summary>
        /// A creature with no recorded tamer (0) counts as the local player's, whoever that player
        /// is.
        /// </summary>
        private static bool IsMine(Character c)
        {
            long t = Tamer(c);
            return t == 0L || t == MyId;
        }

        /// <summary>
        /// Does nothing for a null ZDO or player, for example when GetClosestPlayer found no one
        /// within 30 m.
        /// </summary>
        private static void RecordTamer(ZDO z, Player p)
        {
            if (z == null || p == null) return;
            z.Set(TamerHash, p.GetPlayerID());
            z.Set(TamerNameHash, p.GetPlayerName());
        }

        /// <summary>
        /// With a recorded tamer, only that player's keepsakes count, and only while that player is
        /// among GetAllPlayers. With none recorded, any player within 30 m who wears the keepsake
        /// counts. The answer is cached for one second per creature and keepsake.
        /// </summary>
        private static bool TamerWears(Character c, string id)
        {
            if (!IsRealTame(c)) return false;
            var key = (c.GetInstanceID(), id);
            if (tamerCache.TryGetValue(key, out Cached cached) && Time.time < cached.Until)
                return cached.Value;
            // Dropping the whole cache past 4096 entries keeps its size bounded without scanning
            // for expired entries.
            if (tamerCache.Count > 4096) tamerCache.Clear();
            bool r = false;
            long who = Tamer(c);
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                // Once the tamer is found the loop stops, whatever the keepsake answer is, so
                // other nearby wearers are not checked.
                if (who != 0L)
                {
                    if (p.GetPlayerID() != who) continue;
                    r = Keepsakes.Worn(p, id);
                    break;
                }
                if (Vector3.Distance(p.transform.position, c.transform.position) <= 30f && Keepsakes.Worn(p, id))
                {
                    r = true;
                    break;
                }
            }
            tamerCache[key] = new Cached { Until = Time.time + 1f, Value = r };
            return r;
        }

        /// <summary>
        /// True if any player within range of the component wears the keepsake. The range is not
        /// part of the cache key, so for one component and keepsake, every call within the same
        /// second gets the first answer whatever range it passes.
        /// </summary>
        private static bool WearerNear(Component at, float range, string id)
        {
            if (at == null) return false;
            var key = (at.GetInstanceID(), id);
            if (nearCache.TryGetValue(key, out Cached cached) && Time.time < cached.Until)
                return cached.Value;
            if (nearCache.Count > 4096) nearCache.Clear();
            bool r = false;
            Vector3 pos = at.transform.position;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && Vector3.Distance(p.transform.position, pos) <= range && Keepsakes.Worn(p, id))
                {
                    r = true;
                    break;
                }
            }
            nearCache[key] = new Cached { Until = Time.time + 1f, Value = r };
            return r;
        }

        /// <summary>
        /// Returns "" for null, so callers can prefix-match without a null check.
        /// </summary>
        private static string PrefabName(Component c) => c != null ? Utils.GetPrefabName(c.gameObject) : "";

        /// <summary>
        /// Players and bosses are never animals. Otherwise a creature counts if it has the
        /// AnimalsVeg faction, any of AnimalAI, Tameable, Procreation or Growup, or a name in
        /// ExtraAnimals.
        /// </summary>
        private static bool IsAnimal(Character c)
        {
            if (c == null || c.IsPlayer() || c.IsBoss()) return false;
            if (animalCache.TryGetValue(c.m_name, out bool known)) return known;
            string name = PrefabName(c);
            // Checks the registered prefab when there is one, so a Tameable added at runtime by
            // AddTameable doesn't change the answer; the instance is only checked when no prefab
            // is found.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            GameObject go = prefab != null ? prefab : c.gameObject;
            bool r = c.m_faction == Character.Faction.AnimalsVeg || go.GetComponent<AnimalAI>() != null
                || go.GetComponent<Tameable>() != null || go.GetComponent<Procreation>() != null
                || go.GetComponent<Growup>() != null || ExtraAnimals.Contains(name);
            animalCache[c.m_name] = r;
            return r;
        }

        /// <summary>
        /// Matches the display-name token, so any creature that uses the Lox's token counts as a
        /// Lox.
        /// </summary>
        private static bool IsLox(Character c) => c != null && c.m_name == "$enemy_lox";

        private static bool IsDeerOrHare(Character c) => c != null && (c.m_name == "$enemy_deer" || c.m_name == "$enemy_hare");

        /// <summary>
        /// Only materials count. The lower-cased text "prefab|name" is searched for meat, hide,
        /// pelt, necktail or leatherscraps; for example "LeatherScraps|$item_leatherscraps"
        /// matches. The answer is cached by shared name, so the first call decides for every item
        /// with that name.
        /// </summary>
        private static bool IsHuntGood(ItemDrop.ItemData item, string prefabName = null)
        {
            ItemDrop.ItemData.SharedData sh = item?.m_shared;
            if (sh == null || sh.m_itemType != ItemDrop.ItemData.ItemType.Material) return false;
            string name = sh.m_name ?? "";
            if (goodsCache.TryGetValue(name, out bool known)) return known;
            // KnifeSkin passes the prefab name from the drop list; other callers fall back to the
            // item's drop prefab name, or "" when it has none.
            string s = ((prefabName ?? (item.m_dropPrefab != null ? item.m_dropPrefab.name : "")) + "|" + name).ToLowerInvariant();
            bool r = s.Contains("meat") || s.Contains("hide") || s.Contains("pelt") || s.Contains("necktail") || s.Contains("leatherscraps");
            goodsCache[name] = r;
            return r;
        }

        /// <summary>
        /// Built on first use once ZNetScene exists. It stays null while no "Boar" prefab is found,
        /// and once built it is kept for the rest of the process.
        /// </summary>
        private static BoarInfo Boar
        {
            get
            {
                if (boar != null || ZNetScene.instance == null) return boar;
                GameObject prefab = ZNetScene.instance.GetPrefab("Boar");
                if (prefab == null) return null;
                boar = new BoarInfo();
                boar.Tame = prefab.GetComponent<Tameable>();
                if (boar.Tame != null)
                {
                    boar.Fed = boar.Tame.m_fedDuration;
                    boar.Taming = boar.Tame.m_tamingTime;
                }
                var ai = prefab.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    // Copies references to the boar's food ItemDrops; FindFood matches ground
                    // items against their shared names.
                    if (ai.m_consumeItems != null) boar.Food.AddRange(ai.m_consumeItems);
                    boar.ConsumeRange = ai.m_consumeRange;
                    boar.SearchRange = ai.m_consumeSearchRange;
                    boar.SearchInterval = ai.m_consumeSearchInterval;
                }
                return boar;
            }
        }

        private static BoarInfo boar;

        // A creature that was never tameable has no Tameable component; this gives it one modelled on the boar's.
        private static Tameable AddTameable(Character c)
        {
            // Also called by Scan, for wild deer and hares near an Antler wearer and for tamed
            // creatures that lack a Tameable.
            Tameable t = c.gameObject.AddComponent<Tameable>();
            BoarInfo b = Boar;
            if (b?.Tame != null)
            {
                t.m_fedDuration = b.Fed;
                t.m_tamingTime = b.Taming;
                t.m_tamedEffect = b.Tame.m_tamedEffect;
                t.m_sootheEffect = b.Tame.m_sootheEffect;
                t.m_petEffect = b.Tame.m_petEffect;
            }
            BaseAI ai = c.GetBaseAI();
            if (ai is MonsterAI)
            {
                // A MonsterAI creature gets a fed duration of 999,999,999 s (about 31.7 years) and
                // can take commands.
                t.m_fedDuration = 999999999f;
                t.m_commandable = true;
            }
            // Written into the AI's private m_tamable so the AI uses this new component.
            if (ai != null) AiTamable.Invoke(ai) = t;
            return t;
        }

        /// <summary>
        /// Copies the parent's tamer ID and name to the child's ZDO. It skips when the child is the
        /// parent itself or the parent has no recorded tamer, so an untamed parent never clears a
        /// child's record.
        /// </summary>
        private static void Inherit(Component child, ZDO from)
        {
            ZDO z = Zdo(child);
            if (z == null || from == null || z == from) return;
            long owner = from.GetLong(TamerHash, 0L);
            if (owner == 0L) return;
            z.Set(TamerHash, owner);
            z.Set(TamerNameHash, from.GetString(TamerNameHash, ""));
        }

        /// <summary>
        /// Counts only when the local player wears the Flinthead Arrow, the projectile is theirs,
        /// its ammo is an Ammo item with a drop prefab, and the collider belongs to a character
        /// that IsAnimal. Both ArrowBack halves call it with the same arguments.
        /// </summary>
        private static bool ArrowCounts(Projectile p, Collider collider)
        {
            if (!Keepsakes.Has("RS_Ks_FlintheadArrow") || ProjOwner.Invoke(p) != Player.m_localPlayer || collider == null) return false;
            ItemDrop.ItemData ammo = ProjAmmo.Invoke(p);
            if (ammo?.m_shared == null || ammo.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo || ammo.m_dropPrefab == null) return false;
            GameObject hit = Projectile.FindHitObject(collider);
            return hit != null && IsAnimal(hit.GetComponent<Character>());
        }

        // ---------- giving ----------

        private static void Give(List<KeyValuePair<string, int>> items)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ObjectDB.instance == null) return;
            Inventory inv = p.GetInventory();
            foreach (KeyValuePair<string, int> pair in items)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(pair.Key);
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                int left = pair.Value;
                // Max(1, …) keeps the loop moving when an item reports a max stack of 0.
                int maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                while (left > 0)
                {
                    int n = Mathf.Min(left, maxStack);
                    if (!inv.CanAddItem(prefab, n) || !inv.AddItem(prefab, n))
                        for (int i = 0; i < n; i++)
                            UnityEngine.Object.Instantiate(prefab,
                                p.transform.position + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.3f,
                                Quaternion.identity);
                    left -= n;
                }
                Sprite icon = drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0
                    ? drop.m_itemData.m_shared.m_icons[0] : null;
                // One pickup message per item type, with the total amount, whether it went to the
                // inventory or the ground.
                p.Message(MessageHud.MessageType.TopLeft, "$msg_added " + drop.m_itemData.m_shared.m_name, pair.Value, icon);
            }
        }

        // ---------- Lox pack & saddle ----------

        private static void RPC_Skin(long sender, ZPackage pkg)
        {
            try
            {
                if (Player.m_localPlayer == null) return;
                int count = pkg.ReadInt();
                var items = new List<KeyValuePair<string, int>>();
                for (int i = 0; i < count; i++)
                {
                    string name = pkg.ReadString();
                    int qty = pkg.ReadInt();
                    items.Add(new KeyValuePair<string, int>(name, qty));
                }
                Give(items);
            }
            catch (Exception e)
            {
                RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 642);
            }
        }

        /// <summary>
        /// Returns null for a null character or one without the RS_LoxPack child.
        /// </summary>
        private static Container Pack(Character c)
        {
            Transform t = c != null ? c.transform.Find(PackName) : null;
            return t != null ? t.GetComponent<Container>() : null;
        }

        /// <summary>
        /// Raises the inventory's auto-close distance to at least 10 m while the pack is open; for
        /// example, 4 becomes 10 and 12 stays 12. The original is saved only when none is saved
        /// yet, so opening the pack again doesn't save the raised value.
        /// </summary>
        private static void OpenPack(Character lox, Player p)
        {
            Container pack = Pack(lox);
            if (pack == null) return;
            InventoryGui igui = InventoryGui.instance;
            if (igui != null)
            {
                if (packCloseDistance < 0f) packCloseDistance = igui.m_autoCloseDistance;
                igui.m_autoCloseDistance = Mathf.Max(packCloseDistance, 10f);
                // Scan waits until more than a second after this before restoring the distance,
                // and only while the inventory is not visible.
                packOpenedAt = Time.time;
            }
            pack.Interact(p, false, false);
        }

        private const string PackName = "RS_LoxPack";

        private static float packOpenedAt;

        /// <summary>
        /// Recognises clones made by AddSaddle by the name they are given there.
        /// </summary>
        private static bool IsOurSaddle(Sadle s) =>
            s != null && s.gameObject.name.StartsWith("RS_KsSaddle");

        /// <summary>
        /// Adds a saddle if the creature has none. A creature's own saddle that is not yet on is
        /// put on for free, marked with FreeSaddleHash and broadcast with SetSaddle. The saddle
        /// must be active before Interact is called, or the player is told it can't be ridden.
        /// </summary>
        private static void Ride(Character c, Tameable tm, Player p)
        {
            ZNetView nv = c.GetComponent<ZNetView>();
            ZDO z = nv.GetZDO();
            Sadle saddle = tm.m_saddle;
            if (saddle == null)
            {
                AddSaddle(c, tm);
                saddle = tm.m_saddle;
            }
            if (saddle == null)
            {
                p.Message(MessageHud.MessageType.Center, "It can't be ridden.");
                return;
            }
            if (!IsOurSaddle(saddle) && !z.GetBool(ZDOVars.s_haveSaddleHash, false))
            {
                // Ownership is claimed first so that the ZDO writes below are made by the owner.
                nv.ClaimOwnership();
                z.Set(ZDOVars.s_haveSaddleHash, true);
                z.Set(FreeSaddleHash, true);
                nv.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
            }
            if (!saddle.gameObject.activeInHierarchy)
            {
                p.Message(MessageHud.MessageType.Center, "It can't be ridden.");
                return;
            }
            saddle.Interact(p, false, false);
        }

        // Gives a tame creature with a MonsterAI a saddle copied from the template, set on top of its collider.
        private static void AddSaddle(Character c, Tameable tm)
        {
            // Does nothing without a template, without a Tameable, when a saddle already exists,
            // or for creatures without a MonsterAI.
            if (saddleTemplate == null || tm == null || tm.m_saddle != null || !(c.GetBaseAI() is MonsterAI)) return;
            GameObject attach = UnityEngine.Object.Instantiate(saddleTemplate, c.transform);
            attach.name = "RS_KsSaddle";
            attach.transform.localPosition = Vector3.zero;
            attach.transform.localRotation = Quaternion.identity;
            Sadle saddle = attach.GetComponent<Sadle>();
            // Base the saddle height on the creature's collider top rather than a hardcoded per-creature offset.
            CapsuleCollider col = c.GetComponent<CapsuleCollider>();
            // Without a CapsuleCollider, the top is taken as the creature's position plus
            // GetHeight.
            float colTop = col != null ? col.bounds.max.y : c.transform.position.y + c.GetHeight();
            Vector3 colCenter = col != null ? col.bounds.center : c.transform.position;
            // For example, a collider top at y = 2.3 puts the seat at 2.2, above the collider's
            // centre on x and z.
            saddle.m_attachPoint.position = new Vector3(colCenter.x, colTop - 0.1f, colCenter.z);
            attach.SetActive(true);
            tm.m_saddle = saddle;
            BaseAI ai = c.GetBaseAI();
            // Fills the AI's m_tamable only when it is empty, so an existing link stays as it is.
            if (ai != null && AiTamable.Invoke(ai) == null) AiTamable.Invoke(ai) = tm;
        }

        // A saddle put on for free comes off without an item.
        private static void RemoveFreeSaddle(ZNetView nv, ZDO z)
        {
            // Clears both flags in the ZDO and tells every peer to hide the saddle. No item is
            // involved, so none is dropped.
            z.Set(ZDOVars.s_haveSaddleHash, false);
            z.Set(FreeSaddleHash, false);
            nv.InvokeRPC(ZNetView.Everybody, "SetSaddle", false);
        }

        // ---------- Eikthyr's Antler ----------

        // The nearest item on the ground that a boar would eat.
        private static ItemDrop FindFood(Vector3 pos, BoarInfo b)
        {
            // Returns null when the boar has no foods. Otherwise it returns the closest ItemDrop
            // within SearchRange whose shared name matches one of them.
            if (b.Food.Count == 0) return null;
            if (itemMask == 0) itemMask = LayerMask.GetMask("item");
            ItemDrop best = null;
            float bestDist = float.MaxValue;
            foreach (Collider col in Physics.OverlapSphere(pos, b.SearchRange, itemMask))
            {
                // Items are found through their attached rigidbody, so colliders on child objects
                // map to the item's root; colliders with no rigidbody are skipped.
                ItemDrop drop = col.attachedRigidbody != null ? col.attachedRigidbody.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData?.m_shared == null) continue;
                bool eats = false;
                foreach (ItemDrop food in b.Food)
                {
                    if (food != null && food.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name)
                    {
                        eats = true;
                        break;
                    }
                }
                if (!eats) continue;
                float d = Vector3.Distance(pos, drop.transform.position);
                if (d < bestDist)
                {
                    best = drop;
                    bestDist = d;
                }
            }
            return best;
        }

        // ---------- Morgen's Sinew ----------

        // A wild, grounded, persistent creature that is neither a boss nor a miniboss.
        private static bool CanMorgen(Character c)
        {
            if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || c.IsBoss() || !string.IsNullOrEmpty(c.m_bossEvent)) return false;
            BaseAI ai = c.GetBaseAI();
            ZDO z = Zdo(c);
            if (ai == null || z == null || !z.Persistent) return false;
            if (c.m_flying || c.IsFlying() || ai.m_randomFly) return false;
            string name = PrefabName(c);
            foreach (string f in Fliers) if (name.StartsWith(f)) return false;
            foreach (string m in Minibosses) if (name.StartsWith(m)) return false;
            return true;
        }

        // The hashes of every character prefab but the player's, to pick tamed creatures out of all ZDOs.
        private static HashSet<int> CharPrefabs()
        {
            if (charPrefabs != null || ZNetScene.instance == null) return charPrefabs;
            charPrefabs = new HashSet<int>();
            foreach (GameObject go in ZNetScene.instance.m_prefabs) AddCharPrefab(go);
            var named = NamedPrefabs.Invoke(ZNetScene.instance);
            if (named != null) foreach (GameObject go in named.Values) AddCharPrefab(go);
            return charPrefabs;
        }

        private static HashSet<int> charPrefabs;

        internal static void AddCharPrefab(GameObject go)
        {
            // charPrefabs must already exist when this is called; CharPrefabs creates it before
            // its first call.
            if (go != null && go.GetComponent<Character>() != null && go.GetComponent<Player>() == null) charPrefabs.Add(go.name.GetStableHashCode());
        }

        // ---------- the Horn of Celebration ----------

        private static void RPC_Move(long sender, ZPackage pkg)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
                long tamer = pkg.ReadLong();
                Vector3 pos = pkg.ReadVector3();
                string follower = pkg.ReadString();
                int n = pkg.ReadInt();
                var ids = new List<KeyValuePair<ZDO, bool>>();
                for (int i = 0; i < n; i++)
                {
                    ZDOID id = pkg.ReadZDOID();
                    bool tag = pkg.ReadBool();
                    ZDO z = ZDOMan.instance.GetZDO(id);
                    // IDs the server no longer knows are dropped here rather than failing later.
                    if (z != null) ids.Add(new KeyValuePair<ZDO, bool>(z, tag));
                }

                // For the horn, find every persistent tamed creature of the tamer's among all ZDOs.
                if (tamer != 0L)
                {
                    HashSet<int> prefabs = CharPrefabs();
                    var all = AllZdos.Invoke(ZDOMan.instance);
                    if (prefabs != null && all != null)
                        foreach (ZDO z in all.Values)
                            if (z != null && prefabs.Contains(z.GetPrefab()) && z.GetLong(TamerHash, 0L) == tamer
                                && z.GetBool(ZDOVars.s_tamed, false) && z.Persistent)
                                ids.Add(new KeyValuePair<ZDO, bool>(z, false));
                }

                int moved = 0;
                foreach (KeyValuePair<ZDO, bool> entry in ids)
                {
                    ZDO z = entry.Key;
                    // Skips invalid ZDOs, creatures indoors, and any whose ZDO has a user set,
                    // which is how a rider shows.
                    if (!z.IsValid() || Character.InInterior(z.GetPosition()) || z.GetLong(ZDOVars.s_user, 0L) != 0L) continue;

                    float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    float d = UnityEngine.Random.Range(2.5f, 4.5f);
                    // A random point on a ring 2.5 to 4.5 m from the target, 0.3 m up; for
                    // example, angle 0 and distance 3 give pos + (3, 0.3, 0).
                    Vector3 at = pos + new Vector3(Mathf.Cos(a) * d, 0.3f, Mathf.Sin(a) * d);

                    // The server takes ownership to write the position, then hands ownership to
                    // the sender, so the calling player's peer runs the creature from here on.
                    z.SetOwner(ZDOMan.GetSessionID());
                    z.SetPosition(at);
                    // Only portal entries flagged as following get s_follow set to the player's
                    // name; horn entries never do.
                    if (entry.Value && !string.IsNullOrEmpty(follower)) z.Set(ZDOVars.s_follow, follower);
                    z.SetOwner(sender);

                    ZNetView nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                    // A creature also loaded on the server is moved in the scene too, not just in
                    // its ZDO.
                    if (nv != null) Place(nv.gameObject, at);
                    moved++;
                }
                // Replies to the sender with how many were moved and whether it was the horn, for
                // RPC_Moved's message.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcMoved, moved, tamer != 0L);
            }
            catch (Exception e)
            {
                RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 1111);
            }
        }

        /// <summary>
        /// The horn always gets a message, including when none answered; the portal only reports
        /// when at least one came along.
        /// </summary>
        private static void RPC_Moved(long sender, int moved, bool horn)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (horn) p.Message(MessageHud.MessageType.Center,
                moved > 0 ? $"Your animals answer the horn ({moved})." : "None of your animals answer the horn.");
            else if (moved > 0) p.Message(MessageHud.MessageType.Center,
                moved == 1 ? "One of your animals came with you." : $"{moved} of your animals came with you.");
        }

        /// <summary>
        /// Sets the rigidbody's position and zeroes its velocity too, so physics doesn't carry the
        /// creature on from its old motion.
        /// </summary>
        private static void Place(GameObject go, Vector3 at)
        {
            go.transform.position = at;
            Rigidbody body = go.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = at;
                body.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Sent to the server peer's UID when this is a client, and to this peer's own UID when it
        /// is the server. If no server peer is known, nothing is sent.
        /// </summary>
        private static void SendMove(long tamer, Vector3 pos, string follower, List<KeyValuePair<ZDOID, bool>> ids)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(tamer);
            pkg.Write(pos);
            pkg.Write(follower ?? "");
            pkg.Write(ids?.Count ?? 0);
            if (ids != null) foreach (KeyValuePair<ZDOID, bool> e in ids) { pkg.Write(e.Key); pkg.Write(e.Value); }
            long server = ZNet.instance != null && !ZNet.instance.IsServer()
                ? ZNet.instance.GetServerPeer()?.m_uid ?? 0L : ZNet.GetUID();
            if (server != 0L) ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcMove, pkg);
        }

        /// <summary>
        /// Refuses while on cooldown, indoors, or without a player ID. The cooldown starts before
        /// any animal is moved, so it runs even if none answer.
        /// </summary>
        private static void BlowHorn(Player p)
        {
            if (!KeepsakeStatus.CooldownReady("RS_Ks_HornOfCelebration"))
            {
                p.Message(MessageHud.MessageType.Center, "The horn isn't ready (" + KeepsakeStatus.Clock(KeepsakeStatus.CooldownLeft("RS_Ks_HornOfCelebration")) + ").");
                return;
            }
            if (p.InInterior())
            {
                p.Message(MessageHud.MessageType.Center, "Your animals can't hear the horn in here.");
                return;
            }
            long me = p.GetPlayerID();
            if (me == 0L) return;
            KeepsakeStatus.StartCooldown("RS_Ks_HornOfCelebration", HornCooldown);

            // The ones loaded here are moved at once; the server then moves all of them by their ZDOs.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!IsRealTame(c) || Tamer(c) != me || c.InInterior()) continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) < 6f) continue;
                Tameable tm = c.GetComponent<Tameable>();
                if (tm != null && tm.HaveRider()) continue;

                c.GetComponent<ZNetView>().ClaimOwnership();
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float d = UnityEngine.Random.Range(2.5f, 4.5f);
                Place(c.gameObject, p.transform.position + new Vector3(Mathf.Cos(a) * d, 0.3f, Mathf.Sin(a) * d));
            }

            // No IDs are sent: the server finds every animal of this tamer itself, loaded or not.
            SendMove(me, p.transform.position, "", null);
        }

        /// <summary>
        /// Mouse buttons Mouse0 to Mouse6 are read with Input.GetKeyDown, and every other key
        /// through Keys.Down. A shortcut with no main key never counts.
        /// </summary>
        private static bool Pressed(KeyboardShortcut k)
        {
            return k.MainKey != KeyCode.None
                && ((int)k.MainKey < (int)KeyCode.Mouse0 || (int)k.MainKey > (int)KeyCode.Mouse6
                    ? Keys.Down(k) : Input.GetKeyDown(k.MainKey));
        }

        /// <summary>
        /// False while the player is dead, teleporting or in a cutscene, or while chat has focus or
        /// any listed menu or screen is open, so the horn key does nothing then.
        /// </summary>
        private static bool InputFree(Player p)
        {
            if (p.IsDead() || p.IsTeleporting() || p.InCutscene()) return false;
            return !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !Menu.IsVisible()
                && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !LevelScreen.IsOpen && !TextInput.IsVisible()
                && !StoreGui.IsVisible();
        }

        // ---------- continuous work, done by whoever owns the creature or the player ----------

        private static void Scan(Player p, float dt)
        {
            // Put the inventory's auto-close distance back once the pack has been closed for a moment.
            if (packCloseDistance >= 0f && InventoryGui.instance != null && !InventoryGui.IsVisible() && Time.time - packOpenedAt > 1f)
            {
                // Restores the distance saved by OpenPack and marks it as no longer saved with -1.
                InventoryGui.instance.m_autoCloseDistance = packCloseDistance;
                packCloseDistance = -1f;
            }

            // Keepsake state is read once for the whole scan instead of once per creature.
            bool regen = Keepsakes.Has("RS_Ks_LoxSaddle");
            bool antler = Keepsakes.Has("RS_Ks_EikthyrsAntler");
            Vector3 myPos = p.transform.position;
            int down = 0;

            // Removes destroyed characters, which compare equal to null in Unity.
            skipped.RemoveWhere(x => x == null);
            // Forget creatures that are gone or have stopped fleeing.
            if (fleeing.Count > 0)
                foreach (BaseAI ai in new List<BaseAI>(fleeing.Keys))
                    if (ai == null || Time.time - fleeing[ai] > 5f) fleeing.Remove(ai);
            if (slowed.Count > 0)
                foreach (Character c in new List<Character>(slowed.Keys))
                    if (c == null) slowed.Remove(c);
            // Clearing past 256 entries keeps the map bounded; saddles that were counted just
            // start again from zero.
            if (idleSaddles.Count > 256) idleSaddles.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                ZNetView nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                ZDO z = nv.GetZDO();
                float dist = Vector3.Distance(c.transform.position, myPos);

                // Wild or non-persistent creatures take no further part in this scan, apart from
                // the Antler step below.
                if (!c.IsTamed() || !z.Persistent)
                {
                    // Eikthyr's Antler: wild deer and hares near you become tameable.
                    if (antler && dist < 40f && IsDeerOrHare(c) && c.GetComponent<Tameable>() == null)
                        AddTameable(c);
                    continue;
                }

                Tameable tm = c.GetComponent<Tameable>();
                // Tamed creatures that lack a Tameable, such as ones tamed through Morgen's Sinew
                // without one, get one here.
                if (tm == null) tm = AddTameable(c);
                // A saddle is added to a tamed MonsterAI creature once any player within 40 m
                // wears Lox Rider.
                if (tm.m_saddle == null && c.GetBaseAI() is MonsterAI && WearerNear(c, 40f, "RS_Ks_LoxRider"))
                    AddSaddle(c, tm);

                // A free saddle comes off once its owner has found it without a rider on two scans running.
                if (nv.IsOwner() && z.GetBool(FreeSaddleHash, false))
                {
                    // Occupied needs both a rider and a user in the ZDO. An idle saddle counts 1
                    // on the first scan and is removed on the second, so a free saddle left empty
                    // comes off after about two seconds.
                    bool occupied = tm.HaveRider() && z.GetLong(ZDOVars.s_user, 0L) != 0L;
                    if (occupied)
                        idleSaddles.Remove(z);
                    else if (idleSaddles.TryGetValue(z, out int idle) && idle + 1 >= 2)
                    {
                        RemoveFreeSaddle(nv, z);
                        idleSaddles.Remove(z);
                    }
                    else idleSaddles[z] = (idleSaddles.TryGetValue(z, out int c0) ? c0 : 0) + 1;
                }

                bool lying = z.GetLong(DownHash, 0L) != 0L;
                if (lying)
                {
                    // Sets m_aiSkipTarget on a creature that is down and records it in skipped, so
                    // only this scan's flag is cleared when it wakes.
                    c.m_aiSkipTarget = true;
                    skipped.Add(c);
                    // Only this player's animals within 60 m count toward downCount.
                    if (IsMine(c) && dist < 60f) down++;
                }
                else if (skipped.Remove(c)) c.m_aiSkipTarget = false;

                // Lox Saddle: your tame animals within 10 m mend 2 health a second.
                if (regen && !lying && dist <= 10f && IsMine(c) && c.GetHealth() < c.GetMaxHealth())
                    c.Heal(2.0f * dt, false);
            }

            // 0 when Moder Scale is not worn, which blanks its icon and detail text.
            downCount = Keepsakes.Has("RS_Ks_ModerScale") ? down : 0;
        }

        // ---------- patches ----------

        [HarmonyPatch(typeof(Tameable), "Tame")]
        private static class RecordTame
        {
            /// <summary>
            /// Runs after the game's Tame. Only the ZDO's owner records, only if the creature is
            /// now tamed and has no tamer yet, and it credits the closest player within 30 m, if
            /// there is one.
            /// </summary>
            private static void Postfix(Tameable __instance)
            {
                try
                {
                    Character c = __instance.GetComponent<Character>();
                    ZDO z = Zdo(__instance);
                    if (c == null || z == null || !z.IsOwner() || !c.IsTamed() || z.GetLong(TamerHash, 0L) != 0L) return;
                    RecordTamer(z, Player.GetClosestPlayer(c.transform.position, 30f));
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 281);
                }
            }
        }

        [HarmonyPatch(typeof(Procreation), "Procreate")]
        private static class Breeding
        {
            /// <summary>
            /// __state packs the changes: x = 1 when the values were changed, y = the old pregnancy
            /// chance, z = the old pregnancy duration. x = -1 tells the postfix there is nothing to
            /// restore.
            /// </summary>
            private static void Prefix(Procreation __instance, out Vector3 __state)
            {
                __state = new Vector3(-1f, 0f, 0f);
                try
                {
                    Character c = __instance.GetComponent<Character>();
                    // birthFrom is set for every Procreate call; Inherit later copies only when
                    // this parent has a recorded tamer.
                    birthFrom = Zdo(__instance);
                    birthStar = c != null && TamerWears(c, "RS_Ks_WolfTrophy");
                    if (c != null && TamerWears(c, "RS_Ks_HenFeather"))
                    {
                        __state = new Vector3(1f, __instance.m_pregnancyChance, __instance.m_pregnancyDuration);
                        // For example, 0.5 becomes 1 - 0.75 = 0.25 and 0.8 becomes 0.7; any chance
                        // of 1/3 or less becomes 0.
                        __instance.m_pregnancyChance = 1f - Mathf.Min(1f, (1f - __instance.m_pregnancyChance) * 1.5f);
                        // The pregnancy duration is divided by 1.5, so 60 s becomes 40 s for this
                        // call.
                        __instance.m_pregnancyDuration /= 1.5f;
                    }
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 308);
                }
            }

            /// <summary>
            /// Clears the birth state and restores the values after Procreate returns. It also does
            /// so when the prefix threw, because __state then still holds x = -1.
            /// </summary>
            private static void Postfix(Procreation __instance, Vector3 __state)
            {
                birthFrom = null;
                birthStar = false;
                if (__state.x > 0f)
                {
                    __instance.m_pregnancyChance = __state.y;
                    __instance.m_pregnancyDuration = __state.z;
                }
            }
        }

        [HarmonyPatch(typeof(Growup), "GrowUpdate")]
        private static class GrowingUp
        {
            /// <summary>
            /// growTime is halved only for this call and restored in the postfix, so the prefab's
            /// value is never changed for good; for example, 3000 s is 1500 s during the call.
            /// </summary>
            private static void Prefix(Growup __instance, out float __state)
            {
                __state = -1f;
                try
                {
                    growFrom = Zdo(__instance);
                    Character c = __instance.GetComponent<Character>();
                    if (c != null && TamerWears(c, "RS_Ks_Egg"))
                    {
                        __state = __instance.m_growTime;
                        __instance.m_growTime *= 0.5f;
                    }
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 330);
                }
            }

            private static void Postfix(Growup __instance, float __state)
            {
                growFrom = null;
                if (__state >= 0f) __instance.m_growTime = __state;
            }
        }

        [HarmonyPatch(typeof(EggGrow), "GrowUpdate")]
        private static class Hatching
        {
            /// <summary>
            /// Eggs only hand on their tamer; they have no growth speed-up.
            /// </summary>
            private static void Prefix(EggGrow __instance)
            {
                try
                {
                    growFrom = Zdo(__instance);
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 343);
                }
            }

            private static void Postfix()
            {
                growFrom = null;
            }
        }

        [HarmonyPatch(typeof(Character), "SetLevel")]
        private static class NewbornLevel
        {
            /// <summary>
            /// Birth takes precedence over growth. A star is added only below level 3, so 1 becomes
            /// 2, 2 becomes 3 and 3 stays 3.
            /// </summary>
            private static void Prefix(Character __instance, ref int level)
            {
                try
                {
                    if (birthFrom != null)
                    {
                        Inherit(__instance, birthFrom);
                        if (birthStar && level < 3) level = level + 1;
                    }
                    else if (growFrom != null)
                    {
                        Inherit(__instance, growFrom);
                    }
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 371);
                }
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "SetQuality")]
        private static class NewEgg
        {
            /// <summary>
            /// Runs for an item whose quality is set during a Procreate call, which gets the same
            /// tamer hand-over and star as a newborn creature.
            /// </summary>
            private static void Prefix(ItemDrop __instance, ref int quality)
            {
                try
                {
                    if (birthFrom == null) return;
                    Inherit(__instance, birthFrom);
                    if (birthStar && quality < 3) quality = quality + 1;
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 386);
                }
            }
        }

        [HarmonyPatch(typeof(BaseAI), "Flee")]
        private static class NeckFlee
        {
            private static void Prefix(BaseAI __instance)
            {
                try
                {
                    // Records when each animal last called Flee; NeckSlow treats it as running for
                    // 0.6 s after that.
                    if (IsAnimal(AiChar.Invoke(__instance))) fleeing[__instance] = Time.time;
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 400);
                }
            }
        }

        [HarmonyPatch(typeof(BaseAI), "UpdateAI")]
        private static class NeckSlow
        {
            private static void Postfix(BaseAI __instance, bool __result)
            {
                // Returns at once when nothing is fleeing or slowed, so the per-frame cost for
                // most AIs is this one check.
                if (fleeing.Count == 0 && slowed.Count == 0) return;
                try
                {
                    Character c = AiChar.Invoke(__instance);
                    if (c == null) return;
                    // A creature is running only if UpdateAI returned true and Flee was called in
                    // the last 0.6 s; an AI skipped by ModerDown returns false and so counts as
                    // not running.
                    bool running = __result && fleeing.TryGetValue(__instance, out float since) && Time.time - since < 0.6f;
                    if (!running) fleeing.Remove(__instance);
                    bool slow = running && WearerNear(c, 60f, "RS_Ks_NeckTail");
                    if (slow && !slowed.ContainsKey(c))
                    {
                        // Saves the speeds before cutting them to 75% once, so a run speed of 8
                        // becomes 6 and later frames don't cut it again.
                        slowed[c] = new Vector3(c.m_walkSpeed, c.m_speed, c.m_runSpeed);
                        c.m_walkSpeed *= 0.75f;
                        c.m_speed *= 0.75f;
                        c.m_runSpeed *= 0.75f;
                    }
                    else if (!slow && slowed.TryGetValue(c, out Vector3 speeds))
                    {
                        c.m_walkSpeed = speeds.x;
                        c.m_speed = speeds.y;
                        c.m_runSpeed = speeds.z;
                        slowed.Remove(c);
                    }
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 428);
                }
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeight")]
        private static class PeltWeight
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                try
                {
                    // Multiplies by 0.7, so a 10-unit stack weighs 7. The same cut is made in
                    // PeltWeightOne, so stacked and single weights agree.
                    if (Keepsakes.Has("RS_Ks_LoxPelt") && IsHuntGood(__instance)) __result = __result * 0.7f;
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 439);
                }
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetNonStackedWeight")]
        private static class PeltWeightOne
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                try
                {
                    if (Keepsakes.Has("RS_Ks_LoxPelt") && IsHuntGood(__instance)) __result = __result * 0.7f;
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 449);
                }
            }
        }

        [HarmonyPatch(typeof(Tameable), "DecreaseRemainingTime")]
        private static class FangTaming
        {
            private static void Prefix(Tameable __instance, ref float time)
            {
                try
                {
                    // The time step is raised by 25% (3 s becomes 3.75 s) when a Wolf Fang wearer
                    // is within the Tameable's own taming-speed range.
                    if (WearerNear(__instance, __instance.m_tamingSpeedMultiplierRange, "RS_Ks_WolfFang")) time = time * 1.25f;
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 460);
                }
            }
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class ArrowBack
        {
            /// <summary>
            /// If the projectile would spawn an ItemDrop on hit, that chance is set to 0 for the
            /// call so the game drops no arrow of its own; __state keeps the old chance, or -1 when
            /// nothing was changed.
            /// </summary>
            private static void Prefix(Projectile __instance, Collider collider, out float __state)
            {
                __state = -1f;
                try
                {
                    if (ArrowCounts(__instance, collider) && __instance.m_spawnOnHit != null
                        && __instance.m_spawnOnHit.GetComponent<ItemDrop>() != null)
                    {
                        __state = __instance.m_spawnOnHitChance;
                        __instance.m_spawnOnHitChance = 0f;
                    }
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 488);
                }
            }

            private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, float __state)
            {
                try
                {
                    if (__state >= 0f) __instance.m_spawnOnHitChance = __state;
                    if (!ArrowCounts(__instance, collider)) return;
                    // Remembers each projectile's instance ID so that a second OnHit for the same
                    // arrow drops nothing more; the set is cleared once it passes 512 entries.
                    if (arrowsDropped.Count > 512) arrowsDropped.Clear();
                    if (!arrowsDropped.Add(__instance.GetInstanceID())) return;
                    // Drops one of the fired ammo half a metre above the hit point, turned at a
                    // random angle about the vertical axis.
                    ItemDrop.DropItem(ProjAmmo.Invoke(__instance), 1, hitPoint + Vector3.up * 0.5f,
                        Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 501);
                }
            }
        }

        [HarmonyPatch(typeof(Tameable), "IsHungry")]
        private static class BerryHunger
        {
            private static void Postfix(Tameable __instance, ref bool __result)
            {
                // Only reconsiders a hungry answer, so a fed animal is never made hungry here.
                if (!__result) return;
                try
                {
                    Character c = __instance.GetComponent<Character>();
                    if (c == null || !TamerWears(c, "RS_Ks_Cloudberry") || ZNet.instance == null) return;
                    DateTime fed = new DateTime(Zdo(c).GetLong(ZDOVars.s_tameLastFeeding, 0L));
                    // Hungry only after twice the fed duration since the last feeding; for
                    // example, a 600 s duration makes it 1200 s.
                    __result = (ZNet.instance.GetTime() - fed).TotalSeconds > __instance.m_fedDuration * 2f;
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 519);
                }
            }
        }

        [HarmonyPatch(typeof(Fish), "Escape")]
        private static class RodTire
        {
            private static void Postfix(Fish __instance)
            {
                try
                {
                    ZNetView nv = __instance.GetComponent<ZNetView>();
                    // Only the fish's owner acts, only while it is hooked, and only when the local
                    // player wears the Fishing Rod.
                    if (nv == null || !nv.IsValid() || !nv.IsOwner() || !__instance.IsHooked() || !Keepsakes.Has("RS_Ks_FishingRod")) return;
                    float escape = FishEscape.Invoke(__instance) * 0.5f;
                    FishEscape.Invoke(__instance) = escape;
                    // Writes the halved time to the ZDO as well, so other peers read the same
                    // value; for example, 10 s becomes 5 s.
                    nv.GetZDO().Set(ZDOVars.s_escape, escape);
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 537);
                }
            }
        }

        [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
        private static class BridleWalk
        {
            private static void Prefix(Sadle __instance)
            {
                // Reset before the try so that an exception leaves stamina draining normally.
                walkNoDrain = false;
                try
                {
                    Player p = Player.m_localPlayer;
                    if (p == null || SadleSpeed == null || !Keepsakes.Has("RS_Ks_AsksvinBridle")) return;
                    ZNetView nv = SadleView.Invoke(__instance);
                    // Only for the saddle the local player is riding, as shown by the user stored
                    // in its ZDO.
                    if (nv == null || !nv.IsValid() || nv.GetZDO().GetLong(ZDOVars.s_user, 0L) != p.GetPlayerID()) return;
                    int speed = Convert.ToInt32(SadleSpeed.GetValue(__instance));
                    walkNoDrain = speed == 1 || (speed == 2 && __instance.GetStamina() <= 0f);
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 559);
                }
            }

            private static void Postfix()
            {
                walkNoDrain = false;
            }
        }

        [HarmonyPatch(typeof(Sadle), "UseStamina")]
        private static class BridleStamina
        {
            /// <summary>
            /// Skips the game's UseStamina while walkNoDrain is set, which happens only inside
            /// UpdateRiding.
            /// </summary>
            private static bool Prefix()
            {
                return !walkNoDrain;
            }
        }

        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static class KnifeSkin
        {
            /// <summary>
            /// Runs last, so goods added by other postfixes are skinned too.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
            {
                try
                {
                    Character c = DropOwner.Invoke(__instance);
                    if (c == null || __result == null || __result.Count == 0
                        || (!c.IsDead() && !(c.GetHealth() <= 0f)) || !IsAnimal(c)) return;
                    Player killer = LastHit.Invoke(c)?.GetAttacker() as Player;
                    if (killer == null || !Keepsakes.Worn(killer, "RS_Ks_FlintKnife")) return;

                    var skinned = new List<KeyValuePair<string, int>>();
                    // Walks backwards so that RemoveAt doesn't shift entries not yet checked; hunt
                    // goods and trophies leave the ground drop.
                    for (int i = __result.Count - 1; i >= 0; i--)
                    {
                        GameObject prefab = __result[i].Key;
                        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                        if (drop == null) continue;
                        ItemDrop.ItemData item = drop.m_itemData;
                        if (IsHuntGood(item, prefab.name) || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                        {
                            skinned.Add(new KeyValuePair<string, int>(prefab.name, __result[i].Value));
                            __result.RemoveAt(i);
                        }
                    }
                    if (skinned.Count == 0) return;

                    // A local killer gets the goods at once; otherwise they go by RPC to the peer
                    // that owns the killer's ZDO.
                    if (killer == Player.m_localPlayer)
                    {
                        Give(skinned);
                        return;
                    }
                    long owner = killer.GetComponent<ZNetView>()?.GetZDO()?.GetOwner() ?? 0L;
                    if (owner == 0L || ZRoutedRpc.instance == null)
                    {
                        // With no owning peer or no RPC system, the goods go back into the drop
                        // list, looked up by prefab name, so they drop on the ground as usual.
                        foreach (KeyValuePair<string, int> pair in skinned)
                            __result.Add(new KeyValuePair<GameObject, int>(ZNetScene.instance.GetPrefab(pair.Key), pair.Value));
                        return;
                    }
                    ZPackage pkg = new ZPackage();
                    pkg.Write(skinned.Count);
                    foreach (KeyValuePair<string, int> pair in skinned)
                    {
                        pkg.Write(pair.Key);
                        pkg.Write(pair.Value);
                    }
                    ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcSkin, pkg);
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 604);
                }
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class TameDamage
        {
            /// <summary>
            /// Runs first, so the damage cut happens before other patches see the hit.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Character __instance, HitData hit)
            {
                try
                {
                    if (hit == null || !IsRealTame(__instance)) return true;
                    // Returning false skips the game's RPC_Damage, so an unconscious animal takes
                    // no damage at all.
                    if (Zdo(__instance).GetLong(DownHash, 0L) != 0L) return false;
                    // Halves the hit's damage, so 40 becomes 20, when the animal's tamer wears the
                    // Wolf Pelt.
                    if (TamerWears(__instance, "RS_Ks_WolfPelt")) hit.ApplyModifier(0.5f);
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 658);
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Character), "CheckDeath")]
        private static class ModerDeath
        {
            /// <summary>
            /// Catches a tamed animal at 0 health before the game can kill it. One already down is
            /// held at 1 hp; otherwise, if its tamer wears the Moder Scale, it goes down for 60 s.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                try
                {
                    if (__instance.IsPlayer() || !__instance.IsTamed() || __instance.IsDead() || __instance.GetHealth() > 0f
                        || !IsRealTame(__instance)) return;
                    ZDO z = Zdo(__instance);
                    if (z.GetLong(DownHash, 0L) != 0L)
                    {
                        __instance.SetHealth(1f);
                        return;
                    }
                    if (!TamerWears(__instance, "RS_Ks_ModerScale") || ZNet.instance == null) return;
                    __instance.SetHealth(1f);
                    // Stores the wake time in ticks: now plus 60 s × 10,000,000 ticks a second, or
                    // 600,000,000 ticks. ModerDown compares against it.
                    z.Set(DownHash, ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(60d).Ticks);
                    BaseAI ai = __instance.GetBaseAI();
                    if (ai != null) ai.StopMoving();
                    // MonsterAI creatures are also put to sleep, through the reflected Sleep
                    // method when it exists.
                    if (ai is MonsterAI monster && MonsterSleep != null) MonsterSleep.Invoke(monster, null);
                    __instance.m_aiSkipTarget = true;
                    Player p = Player.m_localPlayer;
                    // Only players within 60 m see the message.
                    if (p != null && Vector3.Distance(p.transform.position, __instance.transform.position) < 60f)
                        p.Message(MessageHud.MessageType.Center, Localization.instance.Localize(__instance.GetHoverName()) + " falls unconscious.");
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 687);
                }
            }
        }

        [HarmonyPatch(typeof(BaseAI), "UpdateAI")]
        private static class ModerDown
        {
            /// <summary>
            /// Runs first so that an unconscious animal's AI is skipped before other prefixes act.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(BaseAI __instance, ref bool __result)
            {
                try
                {
                    ZNetView nv = AiView.Invoke(__instance);
                    // Only the owner acts, so one peer decides when the animal wakes.
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) return true;
                    Character c = AiChar.Invoke(__instance);
                    if (c == null || !c.IsTamed()) return true;
                    long until = nv.GetZDO().GetLong(DownHash, 0L);
                    if (until == 0L) return true;
                    if (ZNet.instance != null && ZNet.instance.GetTime().Ticks >= until)
                    {
                        nv.GetZDO().Set(DownHash, 0L);
                        if (__instance is MonsterAI monster && MonsterWake != null) MonsterWake.Invoke(monster, null);
                        // On waking, health is raised to at least a quarter of the maximum; for
                        // example, 1 hp of 200 becomes 50.
                        c.SetHealth(Mathf.Max(c.GetHealth(), c.GetMaxHealth() * 0.25f));
                        c.m_aiSkipTarget = false;
                        return true;
                    }
                    // Returning false with __result false skips the game's UpdateAI; the postfixes
                    // still run and see false, so NeckSlow and DeerTaming take no action.
                    __instance.StopMoving();
                    __result = false;
                    return false;
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 717);
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class PackDrop
        {
            private static void Prefix(Character __instance)
            {
                try
                {
                    // Runs before the Lox's OnDeath, and only on its owner, so the pack's items
                    // are dropped once while the pack still exists.
                    if (!IsLox(__instance) || ContainerDropAll == null) return;
                    ZNetView nv = __instance.GetComponent<ZNetView>();
                    Container pack = Pack(__instance);
                    if (nv == null || !nv.IsValid() || !nv.IsOwner() || pack == null || pack.GetInventory() == null
                        || pack.GetInventory().NrOfItems() == 0) return;
                    ContainerDropAll.Invoke(pack, null);
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 758);
                }
            }
        }

        [HarmonyPatch(typeof(Tameable), "Interact")]
        private static class TameUse
        {
            private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
            {
                try
                {
                    // Only a plain press by the local player on a real tame is handled; everything
                    // else goes to the game's Interact.
                    if (hold || user == null || user != Player.m_localPlayer) return true;
                    Character c = __instance.GetComponent<Character>();
                    if (!IsRealTame(c)) return true;
                    Player p = (Player)user;
                    // The ride check comes first, so an alt press on a Lox rides it rather than
                    // opening its pack.
                    if (alt && Keepsakes.Has("RS_Ks_LoxRider") && IsMine(c) && c.GetBaseAI() is MonsterAI)
                    {
                        Ride(c, __instance, p);
                        __result = true;
                        // Returning false with __result true replaces the game's interaction,
                        // petting included.
                        return false;
                    }
                    if (!alt && Keepsakes.Has("RS_Ks_LoxHide") && IsLox(c) && Pack(c) != null)
                    {
                        OpenPack(c, p);
                        __result = true;
                        return false;
                    }
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 779);
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        private static class TameHover
        {
            private static void Postfix(Tameable __instance, ref string __result)
            {
                try
                {
                    if (string.IsNullOrEmpty(__result) || Localization.instance == null) return;
                    Character c = __instance.GetComponent<Character>();
                    // A wild deer or hare with a Tameable shows no hover text while the local
                    // player does not wear the Antler.
                    if (c != null && !c.IsTamed() && IsDeerOrHare(c) && !Keepsakes.Has("RS_Ks_EikthyrsAntler"))
                    {
                        __result = "";
                        return;
                    }
                    if (!IsRealTame(c)) return;
                    if (Keepsakes.Has("RS_Ks_LoxHide") && IsLox(c) && Pack(c) != null)
                        __result = __result.Replace(Localization.instance.Localize("$hud_pet"), "Open pack");
                    if (Keepsakes.Has("RS_Ks_LoxRider") && IsMine(c) && c.GetBaseAI() is MonsterAI)
                        __result = __result.Replace(Localization.instance.Localize("$hud_rename"), "Ride");
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 801);
                }
            }
        }

        [HarmonyPatch(typeof(Tameable), "DropSaddle")]
        private static class FreeSaddleNoItem
        {
            private static bool Prefix(Tameable __instance, ref bool __result)
            {
                try
                {
                    ZNetView nv = __instance.GetComponent<ZNetView>();
                    ZDO z = Zdo(__instance);
                    // A saddle put on with an item is left to the game; a free one comes off
                    // through RemoveFreeSaddle and drops nothing.
                    if (z == null || !z.GetBool(FreeSaddleHash, false)) return true;
                    RemoveFreeSaddle(nv, z);
                    __result = false;
                    return false;
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 866);
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(Tameable), "OnDeath")]
        private static class FreeSaddleDeath
        {
            private static void Prefix(Tameable __instance)
            {
                try
                {
                    ZDO z = Zdo(__instance);
                    // Clears both flags before the game's OnDeath runs, keeping the rule that a
                    // free saddle comes off without an item.
                    if (z == null || !z.GetBool(FreeSaddleHash, false)) return;
                    z.Set(ZDOVars.s_haveSaddleHash, false);
                    z.Set(FreeSaddleHash, false);
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 882);
                }
            }
        }

        [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
        private static class DeerTaming
        {
            /// <summary>
            /// Drives feeding for deer and hares, tamed or wild near an Antler wearer, and taming
            /// for wild ones, using the boar's values. It runs only when UpdateAI returned true.
            /// </summary>
            private static void Postfix(AnimalAI __instance, float dt, bool __result)
            {
                if (!__result) return;
                try
                {
                    Character c = AiChar.Invoke(__instance);
                    if (!IsDeerOrHare(c)) return;
                    bool tamed = c.IsTamed();
                    if (!tamed && !WearerNear(c, 60f, "RS_Ks_EikthyrsAntler")) return;
                    BoarInfo b = Boar;
                    ZDO z = Zdo(c);
                    if (b == null || z == null || ZNet.instance == null) return;
                    // The per-animal state is keyed by instance ID and cleared whole past 512
                    // entries.
                    if (deer.Count > 512) deer.Clear();
                    if (!deer.TryGetValue(c.GetInstanceID(), out DeerState state))
                        deer[c.GetInstanceID()] = state = new DeerState();
                    if (__instance.IsAlerted() || __instance.HaveTarget())
                    {
                        // An alerted animal, or one with a target, drops the food it was heading
                        // for.
                        state.Food = null;
                        return;
                    }

                    DateTime now = ZNet.instance.GetTime();
                    // A deer that was never fed reads a last feeding of tick 0, so it counts as
                    // hungry until it first eats.
                    bool hungry = (now - new DateTime(z.GetLong(ZDOVars.s_tameLastFeeding, 0L))).TotalSeconds > b.Fed;
                    if (hungry)
                    {
                        if (state.Food == null && Time.time >= state.NextSearch)
                        {
                            // Searches at most every min(SearchInterval, 3) seconds, so at most
                            // every 3 s even when the boar's interval is 10.
                            state.NextSearch = Time.time + Mathf.Min(b.SearchInterval, 3f);
                            state.Food = FindFood(c.transform.position, b);
                        }
                        if (state.Food != null)
                        {
                            ZNetView foodView = state.Food.GetComponent<ZNetView>();
                            if (foodView == null || !foodView.IsValid())
                            {
                                state.Food = null;
                                return;
                            }
                            // Walks toward the food and stops within max(0.5, ConsumeRange)
                            // metres. Only when it has arrived and one unit is taken does it
                            // record the feeding time and play the soothe effect.
                            if (MoveTo != null && MoveTo(__instance, dt, state.Food.transform.position, Mathf.Max(0.5f, b.ConsumeRange), false)
                                && state.Food.RemoveOne())
                            {
                                z.Set(ZDOVars.s_tameLastFeeding, now.Ticks);
                                b.Tame?.m_sootheEffect.Create(c.GetCenterPoint(), Quaternion.identity);
                                state.Food = null;
                            }
                            return;
                        }
                    }

                    // A hungry animal makes no taming progress, and a tamed one needs none; steps
                    // come at most every 3 s.
                    if (tamed || hungry || Time.time < state.NextTame) return;
                    state.NextTame = Time.time + 3f;
                    // Each step takes 3 s off the time left, raised by 25% for a Wolf Fang wearer
                    // and doubled for each player within 60 m who has TamingBoost. For example,
                    // fang plus two boosted players gives 3 × 1.25 × 2 × 2 = 15 s, so 1800 s takes
                    // 120 steps, or 6 minutes.
                    float step = 3f;
                    if (WearerNear(c, 60f, "RS_Ks_WolfFang")) step *= 1.25f;
                    var players = new List<Player>();
                    Player.GetPlayersInRange(c.transform.position, 60f, players);
                    foreach (Player p in players)
                        if (p.GetSEMan().HaveStatusAttribute(StatusEffect.StatusAttribute.TamingBoost)) step *= 2f;
                    float left = z.GetFloat(ZDOVars.s_tameTimeLeft, b.Taming) - step;
                    if (left > 0f)
                    {
                        z.Set(ZDOVars.s_tameTimeLeft, left);
                        b.Tame?.m_sootheEffect.Create(c.transform.position, c.transform.rotation);
                        return;
                    }
                    // The creature is tamed once the time left reaches zero. The tamer recorded is
                    // the closest player within 30 m, who also gets the message.
                    z.Set(ZDOVars.s_tameTimeLeft, 0f);
                    c.SetTamed(true);
                    b.Tame?.m_tamedEffect.Create(c.transform.position, c.transform.rotation);
                    Player closest = Player.GetClosestPlayer(c.transform.position, 30f);
                    RecordTamer(z, closest);
                    if (closest != null) closest.Message(MessageHud.MessageType.Center, c.m_name + " $hud_tamedone");
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 954);
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class MorgenFeed
        {
            /// <summary>
            /// High priority lets this prefix run before lower-priority ones and, by returning
            /// false, skip eating the food.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
            {
                try
                {
                    // Only food used from the hotbar by the local player counts; use from the
                    // inventory window is left to the game.
                    if (fromInventoryGui || item?.m_shared == null || __instance != Player.m_localPlayer || !Keepsakes.Has("RS_Ks_MorgenSinew"))
                        return true;
                    ItemDrop.ItemData.SharedData sh = item.m_shared;
                    if (sh.m_itemType != ItemDrop.ItemData.ItemType.Consumable
                        || (sh.m_food <= 0f && sh.m_foodStamina <= 0f && sh.m_foodEitr <= 0f)) return true;
                    GameObject hover = __instance.GetHoverObject();
                    Character c = hover != null ? hover.GetComponentInParent<Character>() : null;
                    // The creature under the cursor must be a calm, grounded, persistent wild
                    // creature, not a boss or miniboss, and the item must still be in the
                    // inventory.
                    if (!CanMorgen(c)) return true;
                    BaseAI ai = c.GetBaseAI();
                    if (ai.IsAlerted() || ai.HaveTarget()) return true;
                    Inventory inv = inventory ?? __instance.GetInventory();
                    if (!inv.ContainsItem(item)) return true;

                    // One food is always consumed. A roll below 0.1 tames, so nine feedings in ten
                    // only feed the creature.
                    inv.RemoveOneItem(item);
                    Player p = (Player)__instance;
                    string name = Localization.instance.Localize(c.GetHoverName());
                    BoarInfo b = Boar;
                    if (b != null) b.Tame?.m_sootheEffect.Create(c.GetCenterPoint(), Quaternion.identity);
                    if (UnityEngine.Random.value >= 0.1f)
                    {
                        p.Message(MessageHud.MessageType.Center, name + " eats the " + Localization.instance.Localize(sh.m_name) + ".");
                        return false;
                    }

                    ZNetView nv = c.GetComponent<ZNetView>();
                    // Ownership is claimed before taming so that the tamed state and tamer record
                    // are written by the owner.
                    nv.ClaimOwnership();
                    if (ai is MonsterAI monster)
                    {
                        monster.MakeTame();
                        monster.SetDespawnInDay(false);
                        monster.SetEventCreature(false);
                    }
                    else c.SetTamed(true);
                    // The creature stops hunting players and records the feeder as its tamer.
                    ai.SetHuntPlayer(false);
                    RecordTamer(nv.GetZDO(), p);
                    if (b != null) b.Tame?.m_tamedEffect.Create(c.transform.position, c.transform.rotation);
                    p.Message(MessageHud.MessageType.Center, name + " is tamed!");
                    return false;
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 1031);
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class RegisterRpcs
        {
            /// <summary>
            /// Registered on every peer once ZNet wakes, so the server can take RpcMove and any
            /// peer can take RpcMoved and RpcSkin.
            /// </summary>
            private static void Postfix()
            {
                try
                {
                    if (ZRoutedRpc.instance == null) return;
                    ZRoutedRpc.instance.Register<ZPackage>(RpcMove, RPC_Move);
                    ZRoutedRpc.instance.Register<int, bool>(RpcMoved, RPC_Moved);
                    ZRoutedRpc.instance.Register<ZPackage>(RpcSkin, RPC_Skin);
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 1048);
                }
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        private static class ClawPortal
        {
            /// <summary>
            /// Records whether the player was already teleporting, so the postfix acts only on a
            /// teleport this call started.
            /// </summary>
            private static void Prefix(Player player, out bool __state)
            {
                __state = player != null && player.IsTeleporting();
            }

            private static void Postfix(Player player, bool __state)
            {
                try
                {
                    if (__state || player == null || player != Player.m_localPlayer || !player.IsTeleporting()
                        || !Keepsakes.Has("RS_Ks_FenringClaw")) return;
                    var near = new List<KeyValuePair<Character, bool>>();
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        // Takes this player's real tames within 20 m that nobody is riding, noting
                        // whether a MonsterAI is following the player.
                        if (!IsRealTame(c) || !IsMine(c) || Vector3.Distance(c.transform.position, player.transform.position) > 20f) continue;
                        Tameable tm = c.GetComponent<Tameable>();
                        if (tm != null && tm.HaveRider()) continue;
                        bool following = c.GetBaseAI() is MonsterAI ai && ai.GetFollowTarget() == player.gameObject;
                        near.Add(new KeyValuePair<Character, bool>(c, following));
                    }
                    // Followers first, then the nearest.
                    Vector3 at = player.transform.position;
                    // Followers come first and then the nearest; for example, followers at 15 m
                    // and 5 m and others at 2 m and 10 m give 5, 15, 2, 10, and the first three
                    // are kept.
                    near.Sort((x, y) =>
                    {
                        if (x.Value == y.Value)
                            return Vector3.Distance(x.Key.transform.position, at).CompareTo(Vector3.Distance(y.Key.transform.position, at));
                        return x.Value ? -1 : 1;
                    });
                    portalTames = new List<KeyValuePair<ZDOID, bool>>();
                    for (int i = 0; i < near.Count && i < 3; i++)
                        portalTames.Add(new KeyValuePair<ZDOID, bool>(near[i].Key.GetZDOID(), near[i].Value));
                    // Null means nothing is pending, so Tick sends nothing.
                    if (portalTames.Count == 0) portalTames = null;
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 1194);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Tick
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's Update drives the scan, horn and portal sends.
                if (__instance != Player.m_localPlayer) return;
                try
                {
                    // Sent once the teleport has ended, so the position is the destination; tamer
                    // 0 means the server moves only these IDs and sets s_follow from the player
                    // name for the followers.
                    if (portalTames != null && !__instance.IsTeleporting())
                    {
                        List<KeyValuePair<ZDOID, bool>> tames = portalTames;
                        portalTames = null;
                        SendMove(0L, __instance.transform.position, __instance.GetPlayerName(), tames);
                    }
                    if (HornKey != null && Keepsakes.Has("RS_Ks_HornOfCelebration") && Pressed(HornKey.Value) && InputFree(__instance))
                        BlowHorn(__instance);
                    // Runs the scan once a second and always passes dt = 1, whatever time has
                    // actually passed, so healing is counted per scan.
                    if (Time.time >= nextScan)
                    {
                        nextScan = Time.time + 1f;
                        Scan(__instance, 1f);
                    }
                }
                catch (Exception e)
                {
                    RhSafe.Swallowed(e, "IxleVik\\KeepsakeEffects.Hunting.cs", 1220);
                }
            }
        }
    }
}
