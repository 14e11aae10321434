/*
 * Lets the character-control engine work alongside the PoV plugin (a BepInEx plugin) by calling
 * that plugin's Harmony patches itself, through reflection. Init scans the plugin's assembly once.
 * It collects the patch classes aimed at attack, dodge, jump and control methods, sorted by
 * priority, and it finds static members by name. Later the engine calls Swing, Close,
 * SlamBegin/SlamEnd, BeginHit/EndHit, Dodge, DodgeTaken and Jumped around its own moves, and those
 * run the matching prefixes, postfixes and finalizers. Shared statics carry a swing from its start
 * to its close: the cloned attack, the open hit window and each prefix's __state. The query
 * methods mostly fall back to a neutral value when a member was not found or Active is false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;               /* the leap animation choice rides with Souls Combat */
using CaldeNia.Sim;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    // ============================================================================
    //
    //  Path of Valheiman, with Souls Combat Only.
    //
    //  Path of Valheiman's Harmony patch classes are found by reflection, and
    //  their prefixes, postfixes and finalizers are run by hand around the
    //  engine's own moves: an attack's start, its trigger and sweep, a slam's
    //  area hit, the dodge and the jump. Its stamina cost, swing speed, area
    //  and range factors, dashes and dodge speed are read back the same way.
    //  Whatever is not found stays off.
    //
    // ============================================================================
    public static class PovCompat
    {
        /// <summary>
        /// Key looked up in the BepInEx chainloader's plugin table, both by PovInstalled and by
        /// Init.
        /// </summary>
        private const string PovGuid = "treextr.pathofvalheiman";
        /// <summary>
        /// Tri-state cache for PovInstalled: -1 until the first check, then 1 if the plugin is
        /// loaded and 0 if not.
        /// </summary>
        private static int povInstalled = -1;
        /// <summary>
        /// Unscaled time of the last FreeDualWield lookup, -1 before the first one. HasFreePair
        /// reuses the cached answer for 0.25 s after this.
        /// </summary>
        private static float freePairAt = -1f;     /* Valheiman.Api.Stats.Has, cached for a quarter second */
        /// <summary>
        /// Unscaled time of the last HeavyGrip lookup, used the same way by HasHeavyGrip.
        /// </summary>
        private static float heavyGripAt = -1f;

        /* PoV's own stat checks: FreeDualWield gates the power stance,
           HeavyGrip holding a two-handed weapon in one hand. */
        private static MethodInfo statsHas;
        /// <summary>
        /// Set on the first StatHas call, so the type and method lookup runs once even when it
        /// finds nothing.
        /// </summary>
        private static bool statsLooked;

        /// <summary>
        /// True when the player may use the power stance. Without PoV it is always true. With PoV
        /// it asks StatHas("FreeDualWield") at most once per 0.25 s of unscaled time. For example,
        /// calls at 10.0 s and 10.2 s share one lookup, and a call at 10.3 s looks again.
        /// </summary>
        public static bool HasFreePair()
        {
            if (!PovInstalled) { return true; }
            if (Time.unscaledTime - freePairAt < 0.25f && freePairAt >= 0f) { return freePair; }
            freePairAt = Time.unscaledTime;
            freePair = StatHas("FreeDualWield");
            return freePair;
        }
        /// <summary>
        /// Same pattern as HasFreePair, for the HeavyGrip stat that allows a two-handed weapon in
        /// one hand.
        /// </summary>
        public static bool HasHeavyGrip()
        {
            if (!PovInstalled) { return true; }
            if (Time.unscaledTime - heavyGripAt < 0.25f && heavyGripAt >= 0f) { return heavyGrip; }
            heavyGripAt = Time.unscaledTime;
            heavyGrip = StatHas("HeavyGrip");
            return heavyGrip;
        }
        /// <summary>
        /// Asks PoV's public Stats.Has(string) whether a stat is unlocked. A missing method, or any
        /// exception, counts as unlocked, so those features are never locked by a failed lookup.
        /// </summary>
        private static bool StatHas(string stat)
        {
            try
            {
                if (!statsLooked)
                {
                    statsLooked = true;
                    // AccessTools.TypeByName searches the loaded assemblies by full name and gives
                    // null when no type matches. That null leaves statsHas null.
                    Type t = AccessTools.TypeByName("Valheiman.Api.Stats");
                    statsHas = t == null ? null
                        : t.GetMethod("Has", BindingFlags.Public | BindingFlags.Static,
                            null, new Type[] { typeof(string) }, null);
                    if (statsHas == null)
                    {
                        Plugin.Log.LogWarning("Path of Valheiman: no Valheiman.Api.Stats.Has, so power stance and one-handed two-handers stay unlocked.");
                    }
                }
                // When statsHas is null this short-circuits to true, the unlocked answer described
                // in the warning above.
                return statsHas == null || (bool)statsHas.Invoke(null, new object[] { stat });
            }
            catch (Exception e)
            {
                RhSafe.Swallowed(e, "IxleVik\\PovCompat.cs", 67, "StatHas");

                // Treated as unlocked after an error as well.
                return true;
            }
        }
        /// <summary>
        /// Cached result for HasFreePair. It is valid only while freePairAt is less than 0.25 s
        /// old.
        /// </summary>
        private static bool freePair;              /* Valheiman.Api.Stats.Has("FreeDualWield") */
        private static bool heavyGrip;             /* Valheiman.Api.Stats.Has("HeavyGrip") */
        /// <summary>
        /// Player-facing text for when HeavyGripLocked is true.
        /// </summary>
        public const string HeavyGripText = "Holding a two-handed weapon in one hand needs Path of Valheiman's Heavy Grip mastery";
        public const string DualLockedText = "Power stance needs Path of Valheiman's Free Pair mastery";
        /// <summary>
        /// Locked only when PoV is installed and the stat check says no. Without PoV neither lock
        /// applies.
        /// </summary>
        public static bool DualLocked { get { return PovInstalled && !HasFreePair(); } }
        public static bool HeavyGripLocked { get { return PovInstalled && !HasHeavyGrip(); } }

        /// <summary>
        /// Set true at the end of a successful Init, even when some members are missing, and false
        /// if Init throws. Almost every public entry point returns its neutral value while this is
        /// false.
        /// </summary>
        public static bool Active { get; private set; } /* the hooks are found and Path of Valheiman is on this combat */

        /// <summary>
        /// Looks up the plugin once and then answers from povInstalled. Unlike Active, it does not
        /// depend on CombatOnly or on Init.
        /// </summary>
        public static bool PovInstalled
        {
            get
            {
                if (povInstalled < 0)
                {
                    povInstalled = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PovGuid) ? 1 : 0;
                }
                return povInstalled == 1;
            }
        }

        /// <summary>
        /// The two choices for the leap config entry. Both values are bound in Bind, but this file
        /// reads neither.
        /// </summary>
        public enum LeapStyle { JumpingHeavy = 0, LionsClaw = 1 }
        public static ConfigEntry<LeapStyle> Leap;

        /// <summary>
        /// Which of a patch class's three methods Run calls.
        /// </summary>
        enum Part { Pre, Post, Fin }
        /// <summary>
        /// One PoV patch class. Cls is the nested patch type. Pre, Post and Fin are its Prefix,
        /// Postfix and Finalizer methods, any of which may be null. Name is "Outer.Inner" when the
        /// class is nested and otherwise just its own name. Name is the key used by NotMeleeClass,
        /// the Calls counts and the Errors entries.
        /// </summary>
        class Hook { public Type Cls; public MethodInfo Pre, Post, Fin; public int Priority; public string Name { get { return (Cls.DeclaringType != null ? Cls.DeclaringType.Name + "." : "") + Cls.Name; } } }
        /// <summary>
        /// What BeginHit changed, so EndHit can undo it: the previous Assume value and whether it
        /// was set, the attack that was current before, whether Override was set, and the player.
        /// </summary>
        class HitToken { public object Assume; public bool SetAssume; public Attack Current; public bool SetOverride; public Player P; }
        /// <summary>
        /// Writable accessors to the private fields of the engine's Attack, Humanoid and Character
        /// types. They let a cloned Attack get an owner and weapon, and let the current attack,
        /// held items and blocking flag be read and swapped temporarily.
        /// </summary>
        static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner = RhSafe.FieldRef<Attack, Humanoid>("m_character", "IxleVik\\PovCompat.cs", 119); /* The attack's wielder */
        static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = RhSafe.FieldRef<Attack, ItemDrop.ItemData>("m_weapon", "IxleVik\\PovCompat.cs", 120);
        static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = RhSafe.FieldRef<Humanoid, Attack>("m_currentAttack", "IxleVik\\PovCompat.cs", 121);
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem", "IxleVik\\PovCompat.cs", 122);
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem = RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_rightItem", "IxleVik\\PovCompat.cs", 123);
        static readonly AccessTools.FieldRef<Character, bool> Blocking = RhSafe.FieldRef<Character, bool>("m_blocking", "IxleVik\\PovCompat.cs", 124);
        /// <summary>
        /// Names of PoV's outer classes whose attack hooks are kept out of the melee lists
        /// (attackStartMelee, humanStart, trigger, melee). attackStart keeps all of them, because
        /// it is used for the start postfixes.
        /// </summary>
        static readonly HashSet<string> NotMelee = new HashSet<string> /* declaring classes whose hooks are not run as melee */
        {
            "MeadJarl", "Companions", "Resurrection", "PetCarry",
            "CraftSaddle", "LinkStaves", "StaffCurse", "StarterStaves", "ShieldThrow",
            "ThrownWeapons", "CrossbowMagazine", "Marksman", "ShieldOps",
            "ForgeHost", "MinionSacrifice", "CastEvents", "Farming", "MinionReach",
            "MoveSlows", "MeleeAim", "AoeWalls", "AreaReach", "BlightBlood", "Blasts", "Grips",
        };
        /// <summary>
        /// Single nested patch classes, matched by the full "Outer.Inner" name, that are kept out
        /// of the melee lists even though their outer class is not in NotMelee.
        /// </summary>
        static readonly HashSet<string> NotMeleeClass = new HashSet<string>
        {
            "MovementOps.Draw", "MovementOps.Recoils", "ResourceOps.Mark",
            "JotunHeir.WaitForGround",
        };
        /// <summary>
        /// Only DoAreaAttack hooks whose outer class is named here go into the area list. All other
        /// area hooks are ignored.
        /// </summary>
        static readonly HashSet<string> SlamHooks = new HashSet<string> { "Slams", "Spores", "JotunHeir" }; /* declaring classes whose area hooks run for a slam */
        /// <summary>
        /// Keyed by the hook's Prefix, or by the method itself when there is no prefix. Run stores
        /// the prefix's __state argument here and hands it to that hook's postfix and finalizer.
        /// The finalizer removes the entry. There is one slot per hook, so two overlapping calls of
        /// the same hook would overwrite each other. Swing closes the previous window first for
        /// that reason.
        /// </summary>
        static readonly Dictionary<MethodInfo, object> states = new Dictionary<MethodInfo, object>(); /* __state, Pre's to Post's, one call at a time */
        /// <summary>
        /// Filled by Count only while Trace is true. Keys look like "swing Pre Outer.Inner".
        /// </summary>
        public static readonly Dictionary<string, int> Calls = new Dictionary<string, int>(); /* what ran, and how often (with Trace) */
        /// <summary>
        /// The last error text for each hook call and part, plus a "missing ..." entry for each
        /// member Init could not find.
        /// </summary>
        public static readonly Dictionary<string, string> Errors = new Dictionary<string, string>(); /* what did not work */
        public static bool Trace;
        /// <summary>
        /// Set by Run when any prefix returns false. SlamBegin clears it before and after its own
        /// run so it can read the result of that run alone.
        /// </summary>
        static bool Skipped;                      /* a prefix returned false */
        /// <summary>
        /// PoV's stamina cost for the current swing divided by the engine's plain formula, set by
        /// Swing and used by Cost. It is reset to 1 at the start of every Swing.
        /// </summary>
        static float costRatio = 1;
        /// <summary>
        /// Static layer-mask fields on Attack, read and written with a null target by AttackMasks.
        /// </summary>
        static readonly FieldInfo maskAll = AccessTools.Field(typeof(Attack), "m_attackMask");
        static readonly FieldInfo maskTerrain = AccessTools.Field(typeof(Attack), "m_attackMaskTerrain");
        static readonly FieldInfo maskCharacters = AccessTools.Field(typeof(Attack), "m_attackMaskCharacters");
        /// <summary>
        /// Built by Swing and left in place after Close. Open, Close, BeginHit and SlamBegin use
        /// it, and SlamBegin needs it to be set.
        /// </summary>
        static Attack swing;                      /* the attack the current swing was built from */
        static bool swingHeavy;
        /// <summary>
        /// True from Open until Close. While it is true the trigger and sweep prefixes have run and
        /// their postfixes and finalizers have not.
        /// </summary>
        static bool windowOpen;
        static ItemDrop.ItemData swingWeapon;

        /* memoized for a quarter second */
        static ItemDrop.ItemData factorFor;
        /// <summary>
        /// Together with factorFor, the key of the Factors cache. A different weapon or a different
        /// heavy flag forces a new lookup even within 0.25 s.
        /// </summary>
        static bool factorHeavy;
        /// <summary>
        /// The last area and range factors computed by Factors (cached results are returned without
        /// updating them); 1 means unchanged.
        /// </summary>
        public static float LastArea = 1, LastRange = 1;
        /// <summary>
        /// Starts at -10 so the first call, at any game time, is past the 0.25 s window.
        /// </summary>
        static float factorAt = -10f;
        static float areaCached = 1, rangeCached = 1;
        static ItemDrop.ItemData speedFor;
        static bool speedHeavy;
        /// <summary>
        /// Same cache pattern as factorAt, for AttackSpeed, keyed by speedFor and speedHeavy.
        /// </summary>
        static float speedAt = -10f;
        static float speed = 1;

        /* the hooks, by the method they patch */
        static List<Hook> attackStart, attackStartMelee, humanStart, trigger, melee, area, dodge;
        /// <summary>
        /// Dodge start, jump and control hooks, filled by FindBody. setControls holds only the
        /// ChopSeries hooks.
        /// </summary>
        static List<Hook> onJump, charJump, dodgeStart, setControls;

        /* PoV's own members, found by name */
        static MethodInfo isLeap;
        /// <summary>
        /// Each member below stays null when Init does not find it, and every use checks for null
        /// first. This is how a missing part stays off.
        /// </summary>
        static MethodInfo swingFactor;
        static MethodInfo affixFor;
        static MethodInfo affixForAttack;
        static MethodInfo categoryFor;
        static MethodInfo isSlam;
        static MethodInfo statGet;
        static MethodInfo getStamina;
        static MethodInfo areaFactor;
        static MethodInfo rangeFactor;
        static MethodInfo swingScope;
        static MethodInfo madeBy;
        static PropertyInfo progressCurrent;
        static FieldInfo progressStatsF;
        static PropertyInfo progressStatsP;
        static FieldInfo assume;
        static FieldInfo struckF;
        static FieldInfo swingingF;
        static FieldInfo overrideF;
        static FieldInfo madeF;
        static FieldInfo pairF;
        static FieldInfo motionVel;
        static FieldInfo motionUntil;
        static PropertyInfo motionActiveP;
        static FieldInfo motionActiveF;
        static FieldInfo lungeF;
        static FieldInfo fistActive;
        static FieldInfo fistDest;
        static FieldInfo fistTarget;
        static FieldInfo fistReach;
        static FieldInfo fistStarted;
        static FieldInfo flightF;
        static FieldInfo levitateF;
        static FieldInfo slidingF;
        static PropertyInfo ledgeBusy;
        static PropertyInfo shieldCharging;
        static PropertyInfo oilRubbing;
        static MethodInfo groundOn;
        /// <summary>
        /// The "Frost" value of the enum that GroundEffects.On takes as its second argument, boxed,
        /// so FrostGround can pass it.
        /// </summary>
        static object frostType;

        /// <summary>
        /// The engine's own private movement-factor methods, which already include any PoV patches.
        /// MoveFactors divides out the plain parts.
        /// </summary>
        static readonly MethodInfo JogF = AccessTools.Method(typeof(Player), "GetJogSpeedFactor");
        static readonly MethodInfo RunF = AccessTools.Method(typeof(Player), "GetRunSpeedFactor");
        static readonly AccessTools.FieldRef<Player, bool> InDodge = RhSafe.FieldRef<Player, bool>("m_inDodge", "IxleVik\\PovCompat.cs", 674); /* set while a roll is on */
        /// <summary>
        /// Time of the last MoveFactors lookup. -10 makes the first call compute.
        /// </summary>
        static float moveAt = -10f;
        static float jogCached = 1, runCached = 1;

        /// <summary>
        /// Registers the "Colossus Leap animation" setting in the given config file and keeps the
        /// entry in Leap.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            Leap = c.Bind("Path of Valheiman", "Colossus Leap animation", LeapStyle.JumpingHeavy,
                "Souls Combat Only with Path of Valheiman: how Jotun Heir's Colossus Leap plays. JumpingHeavy (default): your heavy attack jumps and lands in the Elden Ring jumping heavy. LionsClaw: the Lion's Claw flip slam (uses the jumping heavy until it's added).");
        }

        public static bool LeapMode(Player p, ItemDrop.ItemData w)
        {
            // False unless PoV hooks are active, the leap check was found, the player is the local
            // one and the weapon has a secondary attack. The check runs on the weapon's shared
            // secondary attack itself, not on a clone.
            if (!Active || isLeap == null || p == null || w == null || p != Player.m_localPlayer || !w.HaveSecondaryAttack()) { return false; }
            try { return (bool)isLeap.Invoke(null, new object[] { w.m_shared.m_secondaryAttack }); }
            catch { return false; }
        }

        /* ---------- the loaded mods, by name ---------- */

        public static void Init()
        {
            BepInEx.PluginInfo info;
            // Runs only when CombatOnly is active and the PoV plugin is loaded with a live
            // instance. Otherwise every member stays null and Active stays false.
            if (!CombatOnly.Active || !BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(PovGuid, out info) || info?.Instance == null) { return; }
            try
            {
                // All scanning happens in the assembly that defines the plugin's instance type.
                Assembly asm = info.Instance.GetType().Assembly;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException r) { types = r.Types.Where(t => t != null).ToArray(); }

                // The attack start hooks, both filtered and unfiltered. Swing runs start prefixes
                // and finalizers from the melee-filtered list and start postfixes from the full
                // list.
                attackStart = Hooks(types, typeof(Attack), "Start");
                attackStartMelee = attackStart.Where(Melee).ToList();
                humanStart = Hooks(types, typeof(Humanoid), "StartAttack").Where(Melee).ToList();
                trigger = Hooks(types, typeof(Attack), "OnAttackTrigger").Where(Melee).ToList();
                melee = Hooks(types, typeof(Attack), "DoMeleeAttack").Where(Melee).ToList();
                // Area hooks are selected by their outer class name in SlamHooks, not by the Melee
                // filter.
                area = Hooks(types, typeof(Attack), "DoAreaAttack")
                    .Where(h => h.Cls.DeclaringType != null && SlamHooks.Contains(h.Cls.DeclaringType.Name)).ToList();
                dodge = Hooks(types, typeof(Player), "UpdateDodge");

                // Matches static members of any visibility. Every lookup below is for static
                // fields, methods or properties.
                BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
                foreach (Type t in types)
                {
                    try
                    {
                        switch (t.Name)
                        {
                            // Most cases keep the first match with ??, so a later type with the
                            // same short name cannot replace it. The Blasts, Grips, ArenaSpearman,
                            // FistDash and JotunHeir cases assign directly, so the last type with
                            // that name wins.
                            case "Effects": swingFactor = swingFactor ?? Meth(t, "SwingFactor"); break;
                            case "WeaponAffixes":
                                // Picks the For overload whose first two parameters are an item
                                // and a bool and whose other parameters are optional. Call later
                                // fills those optional parameters with their default values.
                                affixFor = affixFor ?? t.GetMethods(any)
                                    .FirstOrDefault(m => m.Name == "For" && Lead(m, typeof(ItemDrop.ItemData), typeof(bool)));
                                affixForAttack = affixForAttack ?? t.GetMethods(any)
                                    .FirstOrDefault(m => m.Name == "For" && Sig(m, typeof(Attack)));
                                break;
                            case "CombatCategories":
                                categoryFor = categoryFor ?? t.GetMethods(any)
                                    .FirstOrDefault(m => m.Name == "For" && Sig(m, typeof(Skills.SkillType), typeof(bool)));
                                break;
                            case "Slams":
                                isSlam = isSlam ?? t.GetMethods(any)
                                    .FirstOrDefault(m => m.Name == "IsSlam" && Sig(m, typeof(Attack)));
                                break;
                            case "Progress":
                                if (progressCurrent == null)
                                {
                                    progressCurrent = Prop(t, "Current");
                                    // Stats may be either a field or a property. Stats() tries the
                                    // field first and then the property.
                                    progressStatsF = t.GetField("Stats");
                                    progressStatsP = t.GetProperty("Stats");
                                }
                                break;
                            case "SecondaryAttacks": assume = assume ?? t.GetField("Assume", any); break;
                            case "Blasts":
                                struckF = t.GetField("struck", any);
                                swingingF = t.GetField("swinging", any);
                                areaFactor = t.GetMethods(any).FirstOrDefault(m => m.Name == "AreaFactor" && m.GetParameters().Length == 2);
                                rangeFactor = t.GetMethods(any).FirstOrDefault(m => m.Name == "RangeFactor" && m.GetParameters().Length == 2);
                                swingScope = Meth(t, "SwingScope");
                                break;
                            case "Grips": pairF = t.GetField("pairAttacks", any); break;
                            case "Motion":
                                if (motionVel == null)
                                {
                                    FieldInfo vel = t.GetField("velocity", any);
                                    // Only a type named Motion with a Vector3 "velocity" and an
                                    // "until" field is taken. Active is then read as either a
                                    // property or a field.
                                    if (vel != null && vel.FieldType == typeof(Vector3) && t.GetField("until", any) != null)
                                    {
                                        motionVel = vel;
                                        motionUntil = t.GetField("until", any);
                                        motionActiveP = Prop(t, "Active");
                                        motionActiveF = t.GetField("Active", any);
                                    }
                                }
                                break;
                            case "ArenaSpearman": lungeF = t.GetField("lunge", any); break;
                            case "FistDash":
                                fistActive = t.GetField("active", any);
                                fistDest = t.GetField("dest", any);
                                fistTarget = t.GetField("target", any);
                                fistReach = t.GetField("reach", any);
                                fistStarted = t.GetField("started", any);
                                break;
                            case "JotunHeir":
                                flightF = t.GetField("flight", any);
                                isLeap = t.GetMethods(any).FirstOrDefault(m => m.Name == "IsLeap" && Sig(m, typeof(Attack)));
                                break;
                        }
                        // Matched by full name, so only that one type supplies Get(string).
                        if (statGet == null && t.FullName == "Valheiman.Api.Stats")
                        {
                            statGet = t.GetMethod("Get", any, null, new Type[] { typeof(string) }, null);
                        }
                        if (overrideF == null && t.Name == "WeaponAffixes")
                        {
                            overrideF = t.GetField("Override", any);
                        }
                        // The first type with a static MadeBy(Attack) and a generic "made" field
                        // supplies both. AttackFor uses the pair to register cloned attacks.
                        if (madeBy == null)
                        {
                            MethodInfo mb = t.GetMethod("MadeBy", any, null, new Type[] { typeof(Attack) }, null);
                            if (mb != null)
                            {
                                FieldInfo mf = t.GetField("made", any);
                                if (mf != null && mf.FieldType.IsGenericType) { madeBy = mb; madeF = mf; }
                            }
                        }
                    }
                    catch (Exception e) { Plugin.Log.LogDebug("PoV scan " + t.FullName + ": " + e.Message); }
                }
                // Falls back to any type's static Override field of item type when WeaponAffixes
                // had none.
                if (overrideF == null)
                {
                    overrideF = types.Select(t => t.GetField("Override", any))
                        .FirstOrDefault(f => f != null && f.FieldType == typeof(ItemDrop.ItemData));
                }
                // The engine's parameterless stamina method. Invoking it runs whatever PoV patched
                // onto it.
                getStamina = AccessTools.Method(typeof(Attack), "GetAttackStamina", new Type[0]);
                FindBody(types);

                // Logs and records each member that was not found. Finding nothing here does not
                // stop Init. Active still becomes true and only those parts stay off.
                foreach ((string, object) need in new (string, object)[]
                {
                    ("Effects.SwingFactor", swingFactor), ("WeaponAffixes.For(item)", affixFor),
                    ("WeaponAffixes.For(attack)", affixForAttack), ("CombatCategories.For", categoryFor),
                    ("Slams.IsSlam", isSlam), ("Api.Stats.Get", statGet), ("Progress.Current", progressCurrent),
                    ("SecondaryAttacks.Assume", assume), ("Blasts.struck", struckF), ("Blasts.AreaFactor", areaFactor),
                    ("Blasts.RangeFactor", rangeFactor), ("Blasts.SwingScope", swingScope),
                    ("WeaponAffixes.Override", overrideF), ("Grips.pairAttacks", pairF),
                    ("MovementOps.Motion", motionVel), ("JotunHeir.IsLeap", isLeap),
                })
                {
                    if (need.Item2 == null)
                    {
                        Errors["missing " + need.Item1] = "not found in this Path of Valheiman version";
                        Plugin.Log.LogWarning("Path of Valheiman compatibility: " + need.Item1 + " not found (that part stays off)");
                    }
                }
                // Reached only if no exception escaped the scan. Failures of single types were
                // already caught and logged inside the loop.
                Active = true;
                Plugin.Log.LogInfo(string.Format("Path of Valheiman with Souls Combat Only: hooks run by the engine: attack start {0}+{1}, trigger {2}, sweep {3}, slam {4}, dodge {5}; ",
                        humanStart.Count, attackStart.Count, trigger.Count, melee.Count, area.Count, dodge.Count)
                    + "speed " + (swingFactor != null ? "on" : "off")
                    + ", dodge speed " + (statGet != null ? "on" : "off")
                    + ", alt " + (assume != null ? "on" : "off")
                    + ", struck list " + (struckF != null && swingingF != null ? "on" : "off")
                    + ", area " + (areaFactor != null && swingScope != null ? "on" : "off")
                    + ", twin " + (pairF != null && overrideF != null ? "on" : "off")
                    + ", dashes " + (motionVel != null ? "on" : "off")
                    + "/" + (lungeF != null ? "on" : "off")
                    + "/" + (fistActive != null ? "on" : "off")
                    + "/" + (flightF != null ? "on" : "off"));
                // Lists only the hooks from the melee-filtered lists and the area list.
                Plugin.Log.LogDebug("PoV hooks: " + string.Join(", ", humanStart.Concat(trigger).Concat(melee).Concat(area).Select(h => h.Name)));
            }
            catch (Exception e)
            {
                // Any unexpected failure turns everything off, though members found before the
                // failure keep their values.
                Active = false;
                Plugin.Log.LogWarning("Path of Valheiman compatibility: " + e);
            }
        }

        /// <summary>
        /// The first static method declared on this exact type with that name, of any visibility.
        /// Overloads are not told apart.
        /// </summary>
        static MethodInfo Meth(Type t, string name)
        {
            return t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == name);
        }
        /// <summary>
        /// The first static property declared on this exact type with that name, of any visibility.
        /// </summary>
        static PropertyInfo Prop(Type t, string name)
        {
            return t.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == name);
        }
        /* the leading parameters match, the rest are optional */
        static bool Lead(MethodInfo m, params Type[] ts)
        {
            // For example, with ts = (ItemData, bool), a method (ItemData, bool, int x = 0)
            // matches. A method (ItemData, bool, int x) does not, because its third parameter is
            // not optional. A method (ItemData) fails at once on the length check.
            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length < ts.Length) { return false; }
            for (int i = 0; i < ps.Length; i++)
            {
                if (i < ts.Length ? ps[i].ParameterType != ts[i] : !ps[i].IsOptional) { return false; }
            }
            return true;
        }
        /// <summary>
        /// Passes the given values for the leading parameters and each remaining parameter's
        /// DefaultValue, which fits methods matched with Lead.
        /// </summary>
        static object Call(MethodInfo m, params object[] lead)
        {
            ParameterInfo[] ps = m.GetParameters();
            object[] args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++) { args[i] = i < lead.Length ? lead[i] : ps[i].DefaultValue; }
            return m.Invoke(null, args);
        }
        /// <summary>
        /// Exact match: the same parameter count and identical types in order, with no optional
        /// parameters.
        /// </summary>
        static bool Sig(MethodInfo m, params Type[] ts)
        {
            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length != ts.Length) { return false; }
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i].ParameterType != ts[i]) { return false; }
            }
            return true;
        }
        static bool Melee(Hook h)
        {
            // A top-level patch class has no outer class, so its owner is "" and only the
            // NotMeleeClass check can drop it.
            string owner = h.Cls.DeclaringType?.Name ?? "";
            return !NotMelee.Contains(owner) && !NotMeleeClass.Contains(h.Name);
        }
        /* every patch class on target.method, highest priority first */
        static List<Hook> Hooks(Type[] types, Type target, string method)
        {
            // A class counts once, on its first attribute naming target.method. A class with none
            // of Prefix, Postfix and Finalizer is skipped.
            List<Hook> found = new List<Hook>();
            foreach (Type t in types)
            {
                foreach (HarmonyPatch patch in t.GetCustomAttributes(typeof(HarmonyPatch), false).Cast<HarmonyPatch>())
                {
                    if (patch.info.declaringType != target || patch.info.methodName != method) { continue; }
                    Hook hook = new Hook { Cls = t, Pre = Meth(t, "Prefix"), Post = Meth(t, "Postfix"), Fin = Meth(t, "Finalizer") };
                    if (hook.Pre == null && hook.Post == null && hook.Fin == null) { break; }
                    // The priority is read from the Postfix, then the Prefix, then the Finalizer,
                    // and defaults to Priority.Normal. OrderByDescending is stable, so hooks with
                    // equal priority keep the order in which the types were scanned.
                    HarmonyPriority prio = (hook.Post ?? hook.Pre ?? hook.Fin)
                        .GetCustomAttributes(typeof(HarmonyPriority), false).Cast<HarmonyPriority>().FirstOrDefault();
                    hook.Priority = prio != null ? prio.info.priority : Priority.Normal;
                    found.Add(hook);
                    break;
                }
            }
            return found.OrderByDescending(h => h.Priority).ToList();
        }

        static void Run(List<Hook> hooks, Part part, object instance, Dictionary<string, object> args, object result, string what, object fixedState = null)
        {
            // Lists are null before Init fills them, and then nothing runs.
            if (hooks == null) { return; }
            foreach (Hook hook in hooks)
            {
                MethodInfo m = part == Part.Pre ? hook.Pre : part == Part.Post ? hook.Post : hook.Fin;
                if (m == null) { continue; }
                try
                {
                    ParameterInfo[] ps = m.GetParameters();
                    object state = fixedState;
                    // Each hook's state slot is keyed by its prefix when it has one, so its
                    // postfix and finalizer find what that prefix saved.
                    MethodInfo key = hook.Pre ?? m;
                    object saved;
                    // A fixedState replaces any saved state. For example, Dodge passes false, so
                    // those postfixes get false rather than a stored value.
                    if (part != Part.Pre && fixedState == null && states.TryGetValue(key, out saved)) { state = saved; }
                    object[] call = Args(ps, instance, args, result, state);
                    object ret = m.Invoke(null, call);
                    // Any prefix that returns false sets Skipped, but the remaining hooks still
                    // run. Nothing here skips them.
                    if (part == Part.Pre && ret is bool && !(bool)ret) { Skipped = true; }
                    Count(what + " " + part + " " + hook.Name);
                    if (part == Part.Pre)
                    {
                        // Read after Invoke so that a __state the prefix set by ref is what gets
                        // stored.
                        int s = Array.FindIndex(ps, x => x.Name == "__state");
                        if (s >= 0) { states[key] = call[s]; }
                    }
                    // A finalizer ends the call, so the stored state is dropped even when Invoke
                    // throws before this point. An exception leaves the entry in place.
                    if (part == Part.Fin) { states.Remove(key); }
                }
                catch (Exception e) { Fail(string.Format("{0} {1} {2}", what, part, hook.Name), e); }
            }
        }
        static void Count(string key)
        {
            // Calls stays empty unless Trace is on.
            if (!Trace) { return; }
            int n;
            Calls.TryGetValue(key, out n);
            Calls[key] = n + 1;
        }
        static void Fail(string key, Exception e)
        {
            // For a reflected call the real exception is the inner one.
            Exception inner = e.InnerException ?? e;
            string text = inner.GetType().Name + ": " + inner.Message;
            Errors[key] = text;
            Plugin.Log.LogDebug("PoV " + key + ": " + text);
        }
        /// <summary>
        /// Builds a patch method's arguments by parameter name, as Harmony would. __instance,
        /// __result and __state come from the caller, __exception is always null, and other names
        /// are looked up in args. Names that are missing get null.
        /// </summary>
        static object[] Args(ParameterInfo[] ps, object instance, Dictionary<string, object> args, object result, object state)
        {
            object[] values = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                ParameterInfo p = ps[i];
                // A ref parameter is filled with a value of its element type. Invoke copies
                // changes back into the array.
                Type type = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;
                object v;
                if (p.Name == "__instance") { v = instance; }
                else if (p.Name == "__result") { v = result; }
                else if (p.Name == "__state") { v = state; }
                else if (p.Name == "__exception") { v = null; }
                else if (args == null || !args.TryGetValue(p.Name, out v)) { v = null; }
                // A value-type parameter never gets null: a missing value becomes its default. For
                // example, a missing float becomes 0f, and a boxed float given for an int
                // parameter becomes 0.
                if (v == null && type.IsValueType) { v = Activator.CreateInstance(type); }
                if (v != null && !type.IsInstanceOfType(v) && type.IsValueType) { v = Activator.CreateInstance(type); }
                values[i] = v;
            }
            return values;
        }

        /* a copy of the weapon's attack, owned by the player */
        static Attack AttackFor(Player p, ItemDrop.ItemData w, bool heavy)
        {
            // Uses the secondary attack only when heavy is asked for and the weapon has one.
            // Otherwise it uses the primary attack. The clone is what PoV's hooks receive, so the
            // shared attack data is not handed to them.
            if (p == null || w == null) { return null; }
            Attack src = heavy && w.HaveSecondaryAttack() ? w.m_shared.m_secondaryAttack : w.m_shared.m_attack;
            if (src == null) { return null; }
            Attack a = src.Clone();
            AttackOwner(a) = p;
            AttackWeapon(a) = w;
            try
            {
                // Adds the clone to PoV's "made" table under what MadeBy reports for the source
                // attack, so PoV links the clone to the same origin. A failure here is swallowed
                // and the clone is still returned.
                if (madeBy != null && madeF != null)
                {
                    object made = madeBy.Invoke(null, new object[] { src });
                    if (made != null)
                    {
                        object table = madeF.GetValue(null);
                        table.GetType().GetMethod("Add").Invoke(table, new object[] { a, made });
                    }
                }
            }
            catch (Exception e) { RhSafe.Swallowed(e, "IxleVik\\PovCompat.cs", 350, "AttackFor"); }
            return a;
        }
        /// <summary>
        /// Makes a the player's current attack for the duration of act and restores the previous
        /// one even if act throws. Hooks that read the current attack then see the clone.
        /// </summary>
        static void WithAttack(Player p, Attack a, Action act)
        {
            Attack prev = CurrentAttack(p);
            CurrentAttack(p) = a;
            try { act(); }
            finally { CurrentAttack(p) = prev; }
        }

        /* an attack begins: build the Attack, run the start hooks on it, and open its hit window */
        public static void Swing(Player p, ItemDrop.ItemData w, bool heavy, bool paired, bool fromGuard = false)
        {
            // Reset before the guard, so Cost uses a ratio of 1 for any attack that returns early
            // here.
            costRatio = 1;
            if (!Active || p == null || p != Player.m_localPlayer || w == null) { return; }
            AttackMasks();
            // Runs the previous swing's sweep and trigger postfixes and finalizers before this
            // swing's prefixes overwrite their __state slots.
            Close(p);
            Attack a = AttackFor(p, w, heavy);
            if (a == null) { return; }
            swing = a;
            swingHeavy = heavy;
            swingWeapon = w;
            costRatio = CostRatio(p, a, w);
            ItemDrop.ItemData left = LeftItem(p);
            // For a paired swing, the left-hand weapon (never a shield) is recorded in PoV's
            // pairAttacks table against this attack.
            if (paired && pairF != null && left != null && left.IsWeapon() && left.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
            {
                try
                {
                    object pairs = pairF.GetValue(null);
                    pairs.GetType().GetMethod("Add").Invoke(pairs, new object[] { a, left });
                }
                catch (Exception e) { RhSafe.Swallowed(e, "IxleVik\\PovCompat.cs", 385, "Swing"); }
            }
            // Arguments for the Humanoid.StartAttack and Attack.Start patches, by parameter name.
            // There is no previous attack, 1 s since the last one, a draw of 0 and no target.
            Dictionary<string, object> args = new Dictionary<string, object>
            {
                ["character"] = p,
                ["body"] = p.GetComponent<Rigidbody>(),
                ["zanim"] = p.GetComponent<ZSyncAnimation>(),
                ["animEvent"] = p.GetComponentInChildren<CharacterAnimEvent>(),
                ["visEquipment"] = p.GetComponent<VisEquipment>(),
                ["weapon"] = w,
                ["previousAttack"] = null,
                ["timeSinceLastAttack"] = 1f,
                ["attackDrawPercentage"] = 0f,
                ["target"] = null,
                ["secondaryAttack"] = heavy,
            };
            object assumed = assume?.GetValue(null);
            // For a heavy swing the static Assume flag is true while the hooks run. The finally
            // below puts back whatever value it had before.
            if (heavy) { assume?.SetValue(null, true); }
            try
            {
                WithAttack(p, a, () =>
                {
                    // Run order: StartAttack prefixes, Start prefixes, Start postfixes, Start
                    // finalizers, StartAttack postfixes, StartAttack finalizers. The finalizers
                    // are in finally blocks, so they run even if a postfix stage throws.
                    Run(humanStart, Part.Pre, p, args, true, "attack start");
                    bool blocking = Blocking(p);
                    // For a swing from guard, the character reads as blocking during the Start
                    // prefixes only, and the real flag is restored right after.
                    if (fromGuard) { Blocking(p) = true; }
                    try { Run(attackStartMelee, Part.Pre, a, args, true, "swing"); }
                    finally { Blocking(p) = blocking; }
                    try { Run(attackStart, Part.Post, a, args, true, "swing"); }
                    finally { Run(attackStartMelee, Part.Fin, a, args, true, "swing"); }
                    try { Run(humanStart, Part.Post, p, args, true, "attack start"); }
                    finally { Run(humanStart, Part.Fin, p, args, true, "attack start"); }
                    ChopPress(p, w);
                    // Opens the hit window while this attack is still current.
                    Open(p);
                });
            }
            finally
            {
                if (heavy) { assume?.SetValue(null, assumed); }
            }
        }
        static void Open(Player p)
        {
            windowOpen = true;
            try
            {
                (struckF?.GetValue(null) as IList)?.Clear();
                // The struck collection is emptied both as an IList and through any Clear method,
                // so it starts empty for each window.
                ClearSet(struckF);
                swingingF?.SetValue(null, true);
            }
            catch (Exception e) { RhSafe.Swallowed(e, "IxleVik\\PovCompat.cs", 422, "Open"); }
            // The trigger and sweep prefixes run once, when the window opens, on the swing's
            // attack. Their postfixes run in Close.
            Run(trigger, Part.Pre, swing, null, null, "trigger");
            Run(melee, Part.Pre, swing, null, null, "sweep");
        }
        static void ClearSet(FieldInfo f)
        {
            try
            {
                // Calls Clear on whatever object the static field holds, if it has such a method.
                // A null field or value does nothing.
                object set = f != null ? f.GetValue(null) : null;
                set?.GetType().GetMethod("Clear")?.Invoke(set, null);
            }
            catch (Exception e) { RhSafe.Swallowed(e, "IxleVik\\PovCompat.cs", 427, "ClearSet"); }
        }
        /* the vanilla attack masks, filled in once if no attack has set them yet */
        static void AttackMasks()
        {
            try
            {
                // The masks are filled only when the all-purpose mask is still 0. If the field is
                // missing or already set, nothing changes.
                if (maskAll == null || (int)maskAll.GetValue(null) != 0) { return; }
                maskAll.SetValue(null, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle"));
                maskTerrain?.SetValue(null, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle"));
                maskCharacters?.SetValue(null, LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle"));
            }
            catch (Exception e) { Fail("attack masks", e); }
        }
        static void Close(Player p)
        {
            // Does nothing unless a window is open. windowOpen is cleared first, so nested or
            // repeated calls close it only once.
            if (!windowOpen || swing == null) { return; }
            windowOpen = false;
            Attack a = swing;
            object assumed = assume?.GetValue(null);
            if (swingHeavy) { assume?.SetValue(null, true); }
            try
            {
                WithAttack(p, a, () =>
                {
                    try
                    {
                        // Postfixes run sweep then trigger, and the finalizers follow in finally
                        // in the same order, with the heavy Assume flag set as it was during the
                        // swing.
                        Run(melee, Part.Post, a, null, null, "sweep");
                        Run(trigger, Part.Post, a, null, null, "trigger");
                    }
                    finally
                    {
                        Run(melee, Part.Fin, a, null, null, "sweep");
                        Run(trigger, Part.Fin, a, null, null, "trigger");
                    }
                });
            }
            finally
            {
                if (swingHeavy) { assume?.SetValue(null, assumed); }
                try
                {
                    // The swinging flag goes off and the struck collection is emptied even if the
                    // hooks threw.
                    swingingF?.SetValue(null, false);
                    ClearSet(struckF);
                }
                catch (Exception e) { RhSafe.Swallowed(e, "IxleVik\\PovCompat.cs", 477, "Close"); }
            }
        }
        public static void Tick(Player p, bool attacking)
        {
            // Closes the window on the first update in which the player is no longer attacking.
            if (Active && windowOpen && !attacking) { Close(p); }
        }
        /// <summary>
        /// Lets the engine close the window once the swing's blows are done, before the attack
        /// itself ends.
        /// </summary>
        public static void BlowsDone(Player p)
        {
            if (Active && windowOpen && p == Player.m_localPlayer) { Close(p); }
        }

        /* the slam: its area prefixes run on the slam's own attack; took is set when one refused */
        public static object SlamBegin(Player p, ItemDrop.ItemData weapon, out bool took)
        {
            // Needs a current swing and at least one area hook. Otherwise it returns null, took
            // stays false and SlamEnd does nothing.
            took = false;
            if (!Active || swing == null || p != Player.m_localPlayer || area == null || area.Count == 0) { return null; }
            // Uses the weapon's slam attack when there is one, and otherwise the current swing's
            // attack.
            Attack a = SlamAttack(p, weapon ?? swingWeapon) ?? swing;
            bool refused = false;
            WithAttack(p, a, () =>
            {
                // Skipped is cleared before and after, so took reflects only these area prefixes.
                // For example, one area prefix returning false gives took = true.
                Skipped = false;
                Run(area, Part.Pre, a, null, null, "slam");
                refused = Skipped;
                Skipped = false;
            });
            took = refused;
            // The attack is returned as the token that SlamEnd needs to run the postfixes and
            // finalizers on the same object.
            return a;
        }
        static Attack SlamAttack(Player p, ItemDrop.ItemData w)
        {
            // Order of choice: the heavy attack if it is the leap, else the light attack if it is
            // a slam, else the heavy attack if it is a slam, else null.
            if (w == null || isSlam == null) { return null; }
            try
            {
                Attack a = AttackFor(p, w, true);
                if (a != null && isLeap != null && (bool)isLeap.Invoke(null, new object[] { a })) { return a; } /* the leap comes first */
                Attack s = AttackFor(p, w, false);
                if (s != null && (bool)isSlam.Invoke(null, new object[] { s })) { return s; }
                return a != null && (bool)isSlam.Invoke(null, new object[] { a }) ? a : null;
            }
            catch { return null; }
        }
        /// <summary>
        /// The attack itself is a slam, or, for a heavy swing, the weapon has any slam attack by
        /// SlamAttack's order.
        /// </summary>
        static bool Slams(Player p, ItemDrop.ItemData w, Attack a, bool heavy)
        {
            return isSlam != null
                && ((a != null && (bool)isSlam.Invoke(null, new object[] { a })) || (heavy && SlamAttack(p, w) != null));
        }
        /// <summary>
        /// Ends what SlamBegin started. The finalizers run even if a postfix throws. A null or
        /// non-Attack token does nothing.
        /// </summary>
        public static void SlamEnd(Player p, object token)
        {
            Attack a = token as Attack;
            if (a == null) { return; }
            WithAttack(p, a, () =>
            {
                try { Run(area, Part.Post, a, null, null, "slam"); }
                finally { Run(area, Part.Fin, a, null, null, "slam"); }
            });
        }

        /* the attack's stamina with PoV's patches, against the vanilla formula */
        static float CostRatio(Player p, Attack a, ItemDrop.ItemData w)
        {
            // Compares PoV's cost with the engine's plain cost and gives the factor between them.
            // For example, a plain cost of 20 and a PoV cost of 25 give 1.25.
            try
            {
                // Returns 1 when the stamina method was not found or the attack has no cost, so
                // Cost leaves the cost alone.
                if (getStamina == null || a.m_attackStamina <= 0f) { return 1f; }
                float withPov = 0f;
                // The stamina method runs with the clone as the current attack, so PoV's patches
                // on it see this attack.
                WithAttack(p, a, () => { withPov = (float)getStamina.Invoke(a, null); });
                float vanilla = a.m_attackStamina;
                // The plain formula: the base cost, then the equipment modifier, then status
                // effects, then up to 33% off by skill. For example, base 20, equipment +0.1 and
                // skill 0.5, with no status effects, gives 22 and then 22 − 22·0.33·0.5 ≈ 18.37.
                vanilla *= 1f + p.GetEquipmentAttackStaminaModifier();
                p.GetSEMan().ModifyAttackStaminaUsage(vanilla, ref vanilla, true);
                vanilla -= vanilla * 0.33f * p.GetSkillFactor(w.m_shared.m_skillType);
                // The ratio is clamped to 0–3. A plain cost near zero gives 1, to avoid dividing
                // by it.
                return vanilla > 0.01f ? Mathf.Clamp(withPov / vanilla, 0f, 3f) : 1f;
            }
            catch { return 1f; }
        }
        /// <summary>
        /// Scales the engine's stamina cost by the current swing's ratio. For example, 16 with a
        /// ratio of 1.25 gives 20.
        /// </summary>
        public static float Cost(float cost)
        {
            if (!Active) { return cost; }
            return cost * costRatio;
        }

        /* a hit: the swing's attack is current, the heavy flag assumed, and a left-hand weapon named */
        public static object BeginHit(Player p, ItemDrop.ItemData weapon, bool heavy)
        {
            // The returned token must be passed to EndHit, which puts back what this changes.
            // Outside PoV, or for other players, it returns null.
            if (!Active || p == null || p != Player.m_localPlayer) { return null; }
            HitToken token = new HitToken { P = p, Current = CurrentAttack(p) };
            // The current attack is switched only when a swing exists. The token still records the
            // previous one.
            if (swing != null) { CurrentAttack(p) = swing; }
            if (heavy && assume != null)
            {
                token.Assume = assume.GetValue(null);
                assume.SetValue(null, true);
                token.SetAssume = true;
            }
            ItemDrop.ItemData left = LeftItem(p);
            // Override is set only when the hitting weapon is the left-hand item and the right
            // hand holds something else, so PoV's affixes read from the off-hand weapon.
            if (overrideF != null && weapon != null && left != null && weapon == left && RightItem(p) != left)
            {
                overrideF.SetValue(null, weapon);
                token.SetOverride = true;
            }
            return token;
        }
        /// <summary>
        /// Undoes BeginHit: Assume gets its old value, Override is cleared to null, and the
        /// previous current attack is restored in finally.
        /// </summary>
        public static void EndHit(object token)
        {
            HitToken t = token as HitToken;
            if (t == null) { return; }
            try
            {
                if (t.SetAssume) { assume.SetValue(null, t.Assume); }
                if (t.SetOverride) { overrideF.SetValue(null, null); }
            }
            finally { CurrentAttack(t.P) = t.Current; }
        }

        public static void ScaleBlade(Player p, CaldeNia.Combat.Blade b, ItemDrop.ItemData w, bool heavy)
        {
            // Nothing happens unless the area members and the attack-affix lookup were found.
            // Pickaxe blades are never scaled.
            if (!Active || b == null || !b.Valid || w == null || p != Player.m_localPlayer
                || areaFactor == null || swingScope == null || affixForAttack == null) { return; }
            if (w.m_shared.m_skillType == Skills.SkillType.Pickaxes) { return; }
            float areaF, rangeF;
            Factors(p, w, heavy, out areaF, out rangeF);
            if (Mathf.Approximately(areaF, 1f) && Mathf.Approximately(rangeF, 1f)) { return; }
            // Endpoint B moves along the line from A by rangeF, and the radius scales by areaF.
            // For example, with A at 0 m, B at 2 m, rangeF 1.5 and areaF 1.2, B ends at 3 m and a
            // radius of 0.5 becomes 0.6.
            b.B = b.A + (b.B - b.A) * rangeF;
            b.Radius *= areaF;
        }
        static void Factors(Player p, ItemDrop.ItemData w, bool heavy, out float areaF, out float rangeF)
        {
            // Reuses the last result for 0.25 s of game time when the weapon and heavy flag are
            // the same.
            if (Time.time - factorAt < 0.25f && factorFor == w && factorHeavy == heavy)
            {
                areaF = areaCached; rangeF = rangeCached;
                return;
            }
            factorAt = Time.time;
            factorFor = w;
            factorHeavy = heavy;
            // Reset to 1 first, so any failure below leaves both factors neutral.
            areaCached = rangeCached = 1;
            try
            {
                object stats = Stats();
                Attack a = AttackFor(p, w, heavy);
                if (stats != null && a != null)
                {
                    bool slam = Slams(p, w, a, heavy);
                    // The scope comes from PoV's affixes for this attack, the heavy flag and
                    // whether it is a slam.
                    object scope = swingScope.Invoke(null, new object[] { affixForAttack.Invoke(null, new object[] { a }), heavy, slam });
                    // Both factors are clamped to 0.5–3. The range stays 1 for area-type attacks
                    // or when RangeFactor was not found.
                    areaCached = Mathf.Clamp((float)areaFactor.Invoke(null, new object[] { stats, scope }), 0.5f, 3f);
                    if (rangeFactor != null && a.m_attackType != Attack.AttackType.Area)
                    {
                        rangeCached = Mathf.Clamp((float)rangeFactor.Invoke(null, new object[] { stats, scope }), 0.5f, 3f);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("PoV area: " + (e.InnerException ?? e).Message); }
            areaF = areaCached; rangeF = rangeCached;
            // Kept for outside readers. Updated only on a fresh computation, not on a cache hit.
            LastArea = areaF;
            LastRange = rangeF;
        }
        public static float AttackSpeed(Player p, ItemDrop.ItemData w, bool heavy)
        {
            // Returns 1 unless all three PoV members exist and the player is the local one.
            if (!Active || swingFactor == null || affixFor == null || categoryFor == null
                || p == null || w == null || p != Player.m_localPlayer) { return 1f; }
            // Cached per weapon and heavy flag for 0.25 s of game time, like Factors.
            if (Time.time - speedAt < 0.25f && w == speedFor && heavy == speedHeavy) { return speed; }
            speedAt = Time.time;
            speedFor = w;
            speedHeavy = heavy;
            speed = 1;
            try
            {
                object stats = Stats();
                if (stats == null) { return speed; }
                Attack a = AttackFor(p, w, heavy);
                object affix = Call(affixFor, w, false);
                object category = categoryFor.Invoke(null, new object[] { w.m_shared.m_skillType, false });
                bool slam = Slams(p, w, a, heavy);
                // PoV's swing factor, fed the player, stats, weapon, affixes, category, heavy
                // flag, false, slam flag and whether the attack harvests, then clamped to 0.3–3.
                // For example, a raw 4 gives 3, and any failure leaves 1.
                speed = Mathf.Clamp((float)swingFactor.Invoke(null, new object[] { p, stats, w, affix, category, heavy, false, slam, a != null && a.m_harvest }), 0.3f, 3f);
            }
            catch (Exception e) { Plugin.Log.LogDebug("PoV attack speed: " + (e.InnerException ?? e).Message); }
            return speed;
        }
        /// <summary>
        /// PoV's current progress object and its Stats member, read as a field or a property. Null
        /// when there is no current progress.
        /// </summary>
        static object Stats()
        {
            object current = progressCurrent?.GetValue(null);
            if (current == null) { return null; }
            return progressStatsF != null ? progressStatsF.GetValue(current) : progressStatsP?.GetValue(current);
        }

        public static float DodgeSpeed()
        {
            if (!Active || statGet == null) { return 1f; }
            // The DodgeSpeedPct stat is clamped to −0.5..0.6 and added to 1. For example, 0.2
            // gives 1.2, 1.0 gives 1.6 and a failure gives 1.
            try { return 1f + Mathf.Clamp((float)statGet.Invoke(null, new object[] { "DodgeSpeedPct" }), -0.5f, 0.6f); }
            catch { return 1f; }
        }
        /* the dodge's update hooks, run with the roll flagged on */
        public static void Dodge(Player p)
        {
            if (!Active || p == null || p != Player.m_localPlayer || dodge == null || dodge.Count == 0) { return; }
            // The engine flag is on during these postfixes so PoV's dodge-update code sees a roll,
            // and it goes back to its old value after.
            bool was = InDodge(p);
            InDodge(p) = true;
            // Passes Time.deltaTime as dt, and false as a fixed state, so no saved __state is
            // used.
            try { Run(dodge, Part.Post, p, new Dictionary<string, object> { ["dt"] = Time.deltaTime }, null, "dodge", false); }
            finally { InDodge(p) = was; }
        }

        /* PoV's dashes as a flat velocity: its motion, the spear lunge, the fist dash and the leap's flight */
        public static Vector3 Push(Player p)
        {
            // Adds up PoV's active dashes into one horizontal velocity. Returns zero when there
            // are none or PoV is inactive.
            if (!Active || p == null || p != Player.m_localPlayer) { return Vector3.zero; }
            Vector3 push = Vector3.zero;
            try
            {
                // Motion counts only while its Active property, or its field when there is no
                // property, is true.
                bool moving = motionActiveP != null ? (bool)motionActiveP.GetValue(null)
                    : motionActiveF != null && (bool)motionActiveF.GetValue(null);
                if (moving)
                {
                    object vel = motionVel?.GetValue(null);
                    if (vel is Vector3) { push += (Vector3)vel; }
                }
                object lunge = lungeF?.GetValue(null);
                // The spear lunge and the leap flight each add Dir·Speed until their Until time
                // passes. Missing fields read as default values.
                if (lunge != null && Field<float>(lunge, "Until") > Time.time)
                {
                    push += Field<Vector3>(lunge, "Dir") * Field<float>(lunge, "Speed");
                }
                if (fistActive != null && (bool)fistActive.GetValue(null))
                {
                    // The fist dash aims at dest, or, with a live target, at a point reach short
                    // of it on the flat. Its speed is the distance divided by 0.15, capped at 20.
                    // For example, 1.5 m away gives 10 m/s and 6 m away gives 20.
                    float started = fistStarted != null ? (float)fistStarted.GetValue(null) : Time.time;
                    Vector3 dest = fistDest != null ? (Vector3)fistDest.GetValue(null) : p.transform.position;
                    Character target = fistTarget?.GetValue(null) as Character;
                    if (target != null && !target.IsDead())
                    {
                        float reach = fistReach != null ? (float)fistReach.GetValue(null) : 1f;
                        Vector3 to = target.transform.position - p.transform.position;
                        to.y = 0f;
                        if (to.sqrMagnitude > 0.0001f) { dest = target.transform.position - to.normalized * reach; }
                    }
                    Vector3 left = dest - p.transform.position;
                    left.y = 0f;
                    // The dash is switched off in PoV once it is within 0.25 m or 0.8 s have
                    // passed since it started.
                    if (left.magnitude < 0.25f || Time.time - started > 0.8f) { fistActive.SetValue(null, false); }
                    else { push += left.normalized * Mathf.Min(20f, left.magnitude / 0.15f); }
                }
                object flight = flightF?.GetValue(null);
                if (flight != null && Field<float>(flight, "Until") > Time.time)
                {
                    push += Field<Vector3>(flight, "Dir") * Field<float>(flight, "Speed");
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("PoV movement: " + e.Message); }
            push.y = 0f;
            // Vertical motion is dropped and the total is capped at 30. For example, pushes of 20
            // and 15 in the same direction give 30, not 35.
            return push.magnitude > 30f ? push.normalized * 30f : push;
        }

        static void FindBody(Type[] types)
        {
            // The jump, dodge start and control hooks, with control hooks kept only when the class
            // is ChopSeries or nested in it.
            onJump = Hooks(types, typeof(Player), "OnJump");
            charJump = Hooks(types, typeof(Character), "Jump");
            dodgeStart = Hooks(types, typeof(Player), "Dodge");
            setControls = Hooks(types, typeof(Player), "SetControls")
                .Where(h => (h.Cls.DeclaringType != null && h.Cls.DeclaringType.Name == "ChopSeries") || h.Cls.Name == "ChopSeries").ToList();
            foreach (Type t in types)
            {
                switch (t.Name)
                {
                    case "Levitate": levitateF = levitateF ?? t.GetField("Active", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static); break;
                    case "LedgeClimb": ledgeBusy = ledgeBusy ?? Prop(t, "Busy"); break;
                    case "ShieldOps": shieldCharging = shieldCharging ?? Prop(t, "Charging"); break;
                    case "Oils": oilRubbing = oilRubbing ?? Prop(t, "Rubbing"); break;
                    // Finds GroundEffects.On(Character, x), and then looks up "Frost" as a value
                    // of the second parameter's type. A failed lookup leaves frostType null.
                    case "GroundEffects": groundOn = groundOn ?? t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                        .FirstOrDefault(m => m.Name == "On" && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == typeof(Character)); 
                        if (groundOn != null && frostType == null)
                        {
                            try { frostType = Enum.Parse(groundOn.GetParameters()[1].ParameterType, "Frost"); } catch (Exception e) { RhSafe.Swallowed(e, "IxleVik\\PovCompat.cs", 748, "FindBody"); }
                        }
                        break;
                }
                // The static bool Sliding is taken from a type named Slide or from a type nested
                // in one.
                if (slidingF == null && (t.Name == "Slide" || (t.DeclaringType?.Name == "Slide")))
                {
                    FieldInfo sf = t.GetField("Sliding", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (sf != null && sf.FieldType == typeof(bool)) { slidingF = sf; }
                }
            }
        }

        /* one of PoV's stats, clamped; 0 when it cannot be read */
        static float Stat(string name, float min, float max)
        {
            // Returns 0 when the stat method is missing or throws, so callers treat it as "no
            // bonus".
            if (statGet == null) { return 0f; }
            try { return Mathf.Clamp((float)statGet.Invoke(null, new object[] { name }), min, max); }
            catch { return 0f; }
        }

        /* the player's jog and run factors, over their vanilla equipment and
           run-skill parts, so only what PoV adds is left */
        public static void MoveFactors(Player p, out float jog, out float run)
        {
            // Outputs default to 1 on every path, including a failure.
            jog = run = 1;
            if (!Active || p == null || p != Player.m_localPlayer) { return; }
            // Cached for 0.25 s of game time. Unlike Factors, the cache key ignores the player.
            if (Time.time - moveAt < 0.25f) { jog = jogCached; run = runCached; return; }
            moveAt = Time.time;
            jogCached = runCached = 1;
            try
            {
                // The plain parts removed are jog = 1 + load and run = (1 + run skill·0.25)·(1 +
                // 1.5·load). For example, with load 0, run skill 0.4 and a run factor of 1.32, the
                // divisor is 1.1 and the result is 1.2.
                float load = ((Character)p).GetEquipmentMovementModifier();
                float free = 1f + load;
                float sprint = (1f + ((Character)p).GetSkillFactor(Skills.SkillType.Run) * 0.25f)
                    * (1f + load * 1.5f);
                // Divisors at or below 0.05 are skipped, and the results are clamped to 0.3–3.
                if (JogF != null && free > 0.05f)
                { jogCached = Mathf.Clamp((float)JogF.Invoke(p, null) / free, 0.3f, 3f); }
                if (RunF != null && sprint > 0.05f)
                { runCached = Mathf.Clamp((float)RunF.Invoke(p, null) / sprint, 0.3f, 3f); }
            }
            catch (Exception e) { RhSafe.Swallowed(e, "IxleVik\\PovCompat.cs", 780, "MoveFactors"); }
            jog = jogCached; run = runCached;
        }

        /* JumpPct, squared */
        public static float JumpHeight()
        {
            // JumpPct is clamped to −0.5..3, so the result ranges from 0.25 to 16. For example,
            // 0.2 gives 1.44 and no stat gives 1.
            float jump = Stat("JumpPct", -0.5f, 3f);
            return (1f + jump) * (1f + jump);
        }
        public static float StaggerResist()
        {
            // Clamped to 0–0.9. Returns 0 while inactive or without the stat.
            if (!Active) { return 0f; }
            return Stat("StaggerResistPct", 0f, 0.9f);
        }
        /* the PoV move that drives the body right now, or null */
        public static string ValheimDrives()
        {
            if (!Active) { return null; }
            try
            {
                // Checked in a fixed order, and the first flag that is set names the move.
                if (levitateF != null && (bool)levitateF.GetValue(null)) { return "pov levitate"; }
                if (ledgeBusy != null && (bool)ledgeBusy.GetValue(null)) { return "pov ledge climb"; }
                if (slidingF != null && (bool)slidingF.GetValue(null)) { return "pov slide"; }
                if (shieldCharging != null && (bool)shieldCharging.GetValue(null)) { return "pov shield charge"; }
            }
            catch (Exception e) { RhSafe.Swallowed(e, "IxleVik\\PovCompat.cs", 801, "ValheimDrives"); }
            return null;
        }
        public static bool Oiling(out bool canMove)
        {
            // canMove is set from OilOnMove even when PoV is inactive. Stat gives 0, meaning no,
            // when the stat method is missing.
            canMove = Stat("OilOnMove", 0f, 1f) > 0f;
            try { return Active && oilRubbing != null && (bool)oilRubbing.GetValue(null); }
            catch { return false; }
        }
        public static bool FrostGround(Player p)
        {
            // Asks PoV whether the player stands on its frost ground effect, passing the parsed
            // Frost value.
            if (!Active || groundOn == null || frostType == null || p != Player.m_localPlayer) { return false; }
            try { return (bool)groundOn.Invoke(null, new object[] { p, frostType }); }
            catch { return false; }
        }
        /* the dodge's start prefixes; true when one refused it */
        public static bool DodgeTaken(Player p, Vector3 dir)
        {
            if (!Active || p != Player.m_localPlayer || dodgeStart == null) { return false; }
            bool taken = false;
            // Every prefix runs, even after one refuses. Only bool-returning prefixes can refuse.
            // Their __state is not stored and they are not counted.
            foreach (Hook h in dodgeStart)
            {
                if (h.Pre == null) { continue; }
                try
                {
                    // The player is __instance and the direction is dodgeDir. Other parameters get
                    // null or defaults through Args.
                    object[] args = Args(h.Pre.GetParameters(), p, new Dictionary<string, object> { ["dodgeDir"] = dir }, null, null);
                    if (h.Pre.ReturnType == typeof(bool))
                    {
                        if (!(bool)h.Pre.Invoke(null, args)) { taken = true; }
                    }
                    else { h.Pre.Invoke(null, args); }
                }
                catch (Exception e) { Plugin.Log.LogDebug("PoV dodge start " + h.Name + ": " + (e.InnerException ?? e).Message); }
            }
            return taken;
        }
        public static void Jumped(Player p)
        {
            if (!Active || p != Player.m_localPlayer) { return; }
            // Character.Jump postfixes run first with force = false, then Player.OnJump postfixes.
            Run(charJump, Part.Post, p, new Dictionary<string, object> { ["force"] = false }, null, "jump");
            Run(onJump, Part.Post, p, null, null, "jump");
        }
        static void ChopPress(Player p, ItemDrop.ItemData w)
        {
            // Only for axe weapons. It replays the ChopSeries control postfix as if attack were
            // pressed with no move direction.
            if (setControls == null || setControls.Count == 0 || w == null || w.m_shared.m_skillType != Skills.SkillType.Axes) { return; }
            Run(setControls, Part.Post, p, new Dictionary<string, object> { ["attack"] = true, ["movedir"] = Vector3.zero }, null, "chop");
        }
        static T Field<T>(object o, string name)
        {
            // Reads an instance field of any visibility. Gives default(T) when the field is
            // missing or holds another type.
            FieldInfo f = o.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f != null)
            {
                object v = f.GetValue(o);
                if (v is T) { return (T)v; }
            }
            return default(T);
        }

        /* a PoV air jump sets the engine's air velocity */
        [HarmonyPatch(typeof(Character), "ForceJump")]
        static class AirJumpPatch
        {
            /// <summary>
            /// Only while the engine's simulation for the local player is active and in the air
            /// state. The jump velocity is then converted to simulation space and replaces the air
            /// velocity.
            /// </summary>
            static void Postfix(Character __instance, Vector3 vel)
            {
                if (!Active || __instance != Player.m_localPlayer) { return; }
                CaldeNia.Controller c = CaldeNia.Controller.For((Player)__instance);
                if (c?.Sim == null || !c.Active || c.Sim.State != CaldeNia.Sim.StateKind.Air) { return; }
                c.Sim.Air.Vel = CaldeNia.Space.ToSim(vel);
            }
        }

        /* the engine's rolls and backsteps count as a dodge for PoV */
        [HarmonyPatch(typeof(Player), "InDodge")]
        static class InDodgePatch
        {
            /// <summary>
            /// Only adds true results: a roll-like action or a backstep in the engine's action
            /// state counts as dodging for the local player, and an existing true is left alone.
            /// </summary>
            static void Postfix(Player __instance, ref bool __result)
            {
                if (__result || !Active || __instance != Player.m_localPlayer) { return; }
                CaldeNia.Controller c = CaldeNia.Controller.For(__instance);
                CaldeNia.Sim.Player sim = c?.Sim;
                if (sim != null && c.Active && sim.State == CaldeNia.Sim.StateKind.Act
                    && (sim.Act.Id.IsRollLike || sim.Act.Id.Tag == CaldeNia.Sim.ActionTag.Backstep))
                {
                    __result = true;
                }
            }
        }
    }
}
