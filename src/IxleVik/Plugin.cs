/*
 * Loads the mod as a BepInEx plugin. Awake binds every setting, registers items, status effects
 * and console commands, and applies the patches that stay for the whole session. It then starts
 * one of two modes. In full mode, StartMode adds HUD, grace and lock-on components and
 * Harmony-patches the assembly. In combat-only mode, it patches only the weapon-slot, purge, POV
 * and dual-wield groups. Combat patch classes are kept in static lists so that ApplyCombat and
 * Dual can unpatch and re-patch them whenever the combat style or the EldenheimCompat state
 * changes. SwitchMode tears down the main and combat patches and the mode components, then
 * restarts in the other mode.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using IxleVik.ErPort;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// The hard dependencies mean BepInEx will not load this plugin unless Jotunn and the core
    /// plugin are present. The soft ones only make those mods load first when they are installed.
    /// NetworkCompatibility has Jotunn require every peer to run this mod with the version matching
    /// down to the patch number.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("welnelix.runeheimcore", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.modauthor.eldenheim", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// This is the BepInEx plugin id, which also names the config file. It is reused as the id
        /// of the main Harmony instance in Awake, so changing it moves both.
        /// </summary>
        public const string Guid = "welnelix.ixlevik";
        public const string ModName = "IxleVik";
        /// <summary>
        /// Under VersionStrictness.Patch, peers must report exactly this string to be network
        /// compatible.
        /// </summary>
        public const string Version = "0.52.6";
        /// <summary>
        /// Awake sets this. SwitchMode returns false while it is still null, and uses it to reach
        /// modeParts and StartMode from static code.
        /// </summary>
        public static Plugin Instance;
        public static ManualLogSource Log;

        /// <summary>
        /// All the ConfigEntry fields are static and only filled in Awake (mostly in BindConfig).
        /// Reading one before Awake gives null.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> FlaskKey;
        public static ConfigEntry<KeyboardShortcut> EitrFlaskKey;
        /// <summary>
        /// One pool of charges is shared by both flasks: the description gives 4 at the start and
        /// up to 14, one per Golden Seed.
        /// </summary>
        public static ConfigEntry<int> FlaskBaseCharges, FlaskMaxCharges, FlaskPotencyMax;
        public static ConfigEntry<float> AutoSaveMinutes;
        public static ConfigEntry<int> ClassMaxPerStat;
        public static ConfigEntry<float> SealCastSpeed, SealEffectSpeed, SealFireTime, SealAimRadius, SealModelSize;
        public static ConfigEntry<Vector3> SealModelOffset, SealModelRotation;
        public static ConfigEntry<bool> SealTuningKeys;
        public static ConfigEntry<float> FlaskHealPercent, EitrFlaskPercent, FlaskPotencyPerUp, FlaskDrinkTime, FlaskDrinkSpeed;

        /// <summary>
        /// This is a comma-separated list of item name tokens or prefab names that MeadRemoval
        /// works from.
        /// </summary>
        public static ConfigEntry<string> RemovedMeads;

        // Status buildup
        public static ConfigEntry<float> FrostPerDamage, PoisonPerDamage, AffinityBuildup, PowerAttackBuildup;
        /// <summary>
        /// Per the bound descriptions, a creature's meter is ResistBase + max health ×
        /// ResistPerHealth. For example, 100 + 500 × 0.08 = 140, doubled by BossResistMult for
        /// bosses, and each proc multiplies the next need by ResistGrowth.
        /// </summary>
        public static ConfigEntry<float> ResistBase, ResistPerHealth, BossResistMult, ResistGrowth, ResistResetTime;
        /// <summary>
        /// A meter starts draining DecayDelay seconds after the last hit, losing DecayPerSecond
        /// percent of the meter each second.
        /// </summary>
        public static ConfigEntry<float> DecayDelay, DecayPerSecond;
        public static ConfigEntry<float> BleedPercent, BleedBossPercent, FrostbitePercent, FrostbiteDamageTaken, FrostbiteDuration;
        public static ConfigEntry<float> PoisonPercent, RotPercent, PlayerResist;
        /// <summary>
        /// This is a comma-separated list of name fragments; a creature whose prefab name contains
        /// any of them can't bleed.
        /// </summary>
        public static ConfigEntry<string> BleedImmune;

        // Drops
        public static ConfigEntry<int> BossRuneArcsMin, BossRuneArcsMax;
        /// <summary>
        /// All three chances are percentages from 0 to 100, not fractions.
        /// </summary>
        public static ConfigEntry<float> ChestRuneArcChance, ChestTalismanChance, ChestSecondScrollChance;

        // Vanilla skills
        public static ConfigEntry<bool> DisableVanillaSkills;
        /// <summary>
        /// The AcceptableValueRange in BindConfig keeps this between 0 and 100.
        /// </summary>
        public static ConfigEntry<float> LockedSkillLevel;

        // HUD
        public static ConfigEntry<bool> ShowHud;
        /// <summary>
        /// This is an offset in screen units from the bottom-right corner; the default (-40, 40)
        /// moves the counter left and up.
        /// </summary>
        public static ConfigEntry<Vector2> HudPosition;
        // Runes
        public static ConfigEntry<float> RunesPerHealth, BossMultiplier, PickupRange;
        /// <summary>
        /// BindConfig fills this with one entry for each of the nine listed biomes. A biome outside
        /// that list has no key here.
        /// </summary>
        public static readonly Dictionary<Heightmap.Biome, ConfigEntry<float>> BiomeRuneMult = new Dictionary<Heightmap.Biome, ConfigEntry<float>>();

        // Graces
        public static ConfigEntry<bool> WorldGracesEnabled, GraceSystem, SmithingStones;
        /// <summary>
        /// This is the saved style. Code that should honour combat-only mode reads CombatNow
        /// instead.
        /// </summary>
        public static ConfigEntry<CombatStyle> Combat;
        /// <summary>
        /// In combat-only mode this is always CombatStyle.EldenRing, whatever Combat holds;
        /// otherwise it is the setting itself.
        /// </summary>
        public static CombatStyle CombatNow => CombatOnly.Active ? CombatStyle.EldenRing : Combat.Value;
        /// <summary>
        /// These are retired settings, still bound so the one-time migration in BindConfig can read
        /// their saved values.
        /// </summary>
        static ConfigEntry<bool> CombatOverhaul, EldenRingCombat;
        /// <summary>
        /// This reads the setting directly, not CombatNow. Both CombatStyle.EldenRing and
        /// CombatStyle.IxleVik count as true, so only GoosCombatOverhaul turns it off.
        /// </summary>
        public static bool RuneheimCombat => Combat.Value != CombatStyle.GoosCombatOverhaul;
        /// <summary>
        /// SyncModeSystems copies EldenRingMode into FlaskSystem (and GraceSystem), so these two
        /// only differ until that method runs.
        /// </summary>
        public static ConfigEntry<bool> FlaskSystem, EldenRingMode;
        /// <summary>
        /// The range is -1 to 20, where -1 means unlimited and 0 means none.
        /// </summary>
        public static ConfigEntry<int> GraceBuildLimit;
        public static ConfigEntry<GraceMapNames> MapNames;
        public static ConfigEntry<float> MinIslandSize, GraceSpacing, TraderGraceDistance, BridgeWater;
        public static ConfigEntry<float> SitDistance, CameraDistance, CameraHeight;
        /// <summary>
        /// Per the descriptions, GraceModelSize, GraceSink and GraceHeartHeight need a restart,
        /// while the guide values set mote range, speed and lifetime.
        /// </summary>
        public static ConfigEntry<float> GraceModelSize, GraceSink, GraceHeartHeight, GraceGuideRange, GraceGuideStrength, GraceGuideLifetime;
        internal static readonly string Notice = "IxleVik (c) 2026 Welnelix. All rights reserved. Not open source; no reuse of this code, by hand or by AI, without permission.";

        // Leveling
        public static ConfigEntry<float> CostBase, CostExponent;
        /// <summary>
        /// Points past SoftCap1 count half and points past SoftCap2 a quarter. A stat of 70
        /// therefore gives 40 + 20 × 0.5 + 10 × 0.25 = 52.5 points' worth.
        /// </summary>
        public static ConfigEntry<int> SoftCap1, SoftCap2;
        public static ConfigEntry<float> BaseEitr, HealthPerPoint, EitrPerPoint, StaminaPerPoint;
        public static ConfigEntry<float> DamagePerPoint, AttackSpeedPerPoint, FlaskFaithPerPoint, ArcaneBuildupPerPoint, LootPerPoint;

        // Runeheim skills
        public static ConfigEntry<int> CraftSkillMax, ExplorePixelsPerRune;
        /// <summary>
        /// Per the description, the next craft point costs CraftCostBase × (level + 1) ^
        /// CraftCostExponent. That is 50 at level 0, and at level 3 it is 50 × 4^1.4, about 348.
        /// </summary>
        public static ConfigEntry<float> CraftCostBase, CraftCostExponent;
        /// <summary>
        /// These are flat craft-rune amounts per action, before the tier, biome, food or distance
        /// multipliers bound further down.
        /// </summary>
        public static ConfigEntry<int> EarnCraft, EarnUpgrade, EarnCook, EarnBuild, EarnHarvest, EarnFish, EarnTreasure, EarnGatherHit, EarnGatherDone, EarnSmelt;
        public static ConfigEntry<float> EarnGatherTier, EarnMaterialTier, EarnFoodReference, EarnForageBiome, EarnTreasureBiome, EarnFishTier;
        public static ConfigEntry<float> EarnDistancePer1000, EarnDistanceMax, EarnHuntPerHealth;
        public static ConfigEntry<float> CraftingRefundPerPoint, CraftingSpeedPerPoint, BuildingRefundPerPoint, BuildingStaminaPerPoint;
        public static ConfigEntry<float> HuntingLootPerPoint, HuntingNoisePerPoint, CookingDurationPerPoint, CookingDoublePerPoint;
        public static ConfigEntry<float> FarmingHarvestPerPoint, FarmingStaminaPerPoint, ExploringCarryPerPoint, ExploringStaminaPerPoint, LuckPerPoint;

        // Requirements
        public static ConfigEntry<bool> UseRequirements;
        /// <summary>
        /// Per the descriptions, the requirement is 10 + (base damage − 20) /
        /// RequirementDamageStep. A 60-damage weapon needs 10 + 40 / 4 = 20; being 5 points short
        /// costs 5 × 4 = 20% damage, and the loss is capped at PenaltyCap.
        /// </summary>
        public static ConfigEntry<float> RequirementDamageStep, PenaltyPerPoint, PenaltyCap;

        /// <summary>
        /// Three Harmony ids, so each group can be removed alone with UnpatchAll(id). Main and combat
        /// get unpatched on mode and style changes. Nothing here unpatches shared, so its patches
        /// stay for the whole session.
        /// </summary>
        static Harmony main, combat, shared;

        /// <summary>
        /// The order below matters. Logging exists before anything can fail, settings are bound
        /// before the handlers that read them, and the shared patches are in place before StartMode
        /// chooses a mode.
        /// </summary>
        void Awake()
        {
            // Both are set first so every later step, and any static helper it calls, can log
            // through Plugin.Log.
            Instance = this;
            Log = Logger;
            // Translation files are looked up in a "translations" folder beside this plugin's DLL,
            // taken from Info.Location.
            RuneheimCore.RhLoc.AddFolder(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "translations"));
            // This is bound before StartMode and the final log line, both of which read
            // CombatOnly.Active.
            CombatOnly.Bind(Config);
            ErPad.Init(Config, gameObject);
            SoulsMenuBuild.Init(gameObject);
            SoulsSave.Create();
            // This must run before Combat.SettingChanged is subscribed further down: Combat is
            // null until BindConfig binds it.
            BindConfig();
            CombatConfig.Bind(Config);
            StatusBuildup.BindNew(Config);
            PovCompat.Bind(Config);
            // The status effect is built in code as a ScriptableObject and handed to Jotunn's
            // ItemManager. Passing false for fixReference means Jotunn does not resolve mock
            // references on it.
            var se = ScriptableObject.CreateInstance<SE_Souls>();
            se.name = "SE_IxleVik";
            se.m_name = ModName;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            // Handlers added to OnVanillaPrefabsAvailable do not run here. They run when Jotunn
            // reports that the vanilla prefabs exist, which is what they need for cloning and
            // lookup.
            PrefabManager.OnVanillaPrefabsAvailable += SiteOfGrace.Register;
            PrefabManager.OnVanillaPrefabsAvailable += Portals.Apply;
            // These two register at once instead of waiting for the vanilla prefab event.
            RuneBlessing.Register();
            Keepsakes.Register();
            PrefabManager.OnVanillaPrefabsAvailable += SoulsItems.Register;
            PrefabManager.OnVanillaPrefabsAvailable += SacredSeals.Register;
            PrefabManager.OnVanillaPrefabsAvailable += Spirits.Register;
            PrefabManager.OnVanillaPrefabsAvailable += Greases.Register;
            RegenRules.Init();
            MeadRemoval.Init();
            // The console commands are added once per session and stay through mode switches.
            CommandManager.Instance.AddConsoleCommand(new AffinityCommand());
            CommandManager.Instance.AddConsoleCommand(new GracesCommand());
            CommandManager.Instance.AddConsoleCommand(new RunesCommand());
            CommandManager.Instance.AddConsoleCommand(new CraftRunesCommand());
            CommandManager.Instance.AddConsoleCommand(new TalismanCommand());
            CommandManager.Instance.AddConsoleCommand(new KeepsakeCommand());
            CommandManager.Instance.AddConsoleCommand(new MimicCommand());
            CommandManager.Instance.AddConsoleCommand(new SpiritCommand());
            // Components added directly, like this one and WeaponSlots.Input, are not in
            // modeParts, so SwitchMode never destroys them.
            gameObject.AddComponent<SoulsSettings.PageWatch>();
            EldenheimCompat.Init();
            // Each group gets its own id so UnpatchAll(id) removes only that group's patches; main
            // reuses the plugin Guid.
            main = new Harmony(Guid);
            combat = new Harmony("welnelix.ixlevik.combat");
            shared = new Harmony("welnelix.ixlevik.shared");
            // These patches go through shared and are applied in both modes. SwitchMode,
            // ApplyCombat and Dual never unpatch shared.
            EldenheimMovesets.Init(shared, Config);
            EldenheimTwoHand.Init(shared, Config);
            EldenheimDefaults.Apply(Config);
            EldenheimCompat.PatchEmotes(shared);
            WeaponAuras.Init(shared);
            LockScroll.Init(shared, Config);
            gameObject.AddComponent<WeaponSlots.Input>();
            // In combat-only mode, a style change is ignored because CombatNow is fixed there.
            // Otherwise, lock-on and the left weapon are cleared first, so no state from the old
            // style outlives its patches, and then the style is applied and the combat patches
            // rebuilt.
            Combat.SettingChanged += (s, e) =>
            {
                if (CombatOnly.Active) return;
                EndCombatStates();
                EldenheimCompat.ApplyStyle(true);
                ApplyCombat();
            };
            // When the EldenheimCompat state flips, open combat states are cleared only if it
            // became active. Combat-only mode then rebuilds only the dual-wield patches, while
            // full mode rebuilds the whole combat set.
            EldenheimCompat.Changed += () =>
            {
                if (EldenheimCompat.Active) EndCombatStates();
                if (CombatOnly.Active) Dual(); else ApplyCombat();
            };
            // This runs last, so every setting, handler and shared patch exists before the mode's
            // components start.
            StartMode();
            Log.LogInfo(ModName + " " + Version + " loaded" + (CombatOnly.Active ? " (Souls Combat Only)" : "") + ".");
        }

        /// <summary>
        /// This holds the components owned by the current mode. SwitchMode destroys each of them
        /// and clears the list before the other mode starts.
        /// </summary>
        readonly List<Component> modeParts = new List<Component>();

        /// <summary>
        /// Adds a component to the plugin's GameObject and records it in modeParts, so a later mode
        /// switch removes it.
        /// </summary>
        T Part<T>() where T : Component
        {
            var c = gameObject.AddComponent<T>();
            modeParts.Add(c);
            return c;
        }

        /// <summary>
        /// Combat-only mode registers its two settings pages and patches a narrow set of groups,
        /// then returns before any full-mode component is added. Full mode adds the HUD, grace and
        /// lock-on components as mode parts, registers the full settings, and patches the whole
        /// assembly.
        /// </summary>
        void StartMode()
        {
            if (CombatOnly.Active)
            {
                SoulsSettings.RegisterCombatOnly();
                PovCompat.Init();
                SoulsSettings.RegisterPov();
                PatchCombatOnly();
                return;
            }
            Part<SoulsHud>();
            Part<StatusHud>();
            Part<WorldGraces>();
            Part<GraceGuide>();
            Part<LockOn>();
            SoulsSettings.Register();
            PatchAll();
        }

        /// <summary>
        /// Because this method is not inlined, a failure to resolve
        /// RuneheimCore.RhSettings.RemovePage surfaces when this call runs, where the try/catch in
        /// SwitchMode catches it, and not while SwitchMode itself is being compiled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void RemovePages()
        {
            // Only these two pages are removed, so that StartMode can register the pages for the
            // new mode.
            RuneheimCore.RhSettings.RemovePage("rs_difficulty");
            RuneheimCore.RhSettings.RemovePage("rs_pov");
        }

        // main menu only; returns false if it couldn't change
        public static bool SwitchMode(bool combatOnly)
        {
            // Switching is refused before Awake, while a local player exists (in a world), or when
            // there is no main-menu FejdStartup instance.
            if (Instance == null || Player.m_localPlayer != null || FejdStartup.instance == null) return false;
            // While PovInstalled holds, a request to leave combat-only mode returns true and
            // changes nothing.
            if (!combatOnly && CombatOnly.PovInstalled) return true;
            // Asking for the mode already active is a no-op that still reports success.
            if (combatOnly == CombatOnly.Active) return true;
            try
            {
                // Teardown runs in this order: clear combat state while its patches still exist,
                // remove the main and combat patches, then destroy the mode components.
                EndCombatStates();
                main.UnpatchAll(main.Id);
                combat.UnpatchAll(combat.Id);
                foreach (var c in Instance.modeParts)
                    if (c != null) Destroy(c);
                Instance.modeParts.Clear();
                // Both patch loops append to these lists without checking, so without clearing
                // them each switch would list types twice and ApplyCombat would patch them twice.
                combatTypes.Clear();
                overlapTypes.Clear();
                // The flag must change before StartMode, which branches on CombatOnly.Active.
                CombatOnly.SetActive(combatOnly);
                // A failure to remove the pages is passed to RhSafe.Swallowed, and the switch
                // continues.
                try { RemovePages(); } catch (Exception e) { RhSafe.Swallowed(e); }
                Instance.StartMode();
                // Portals and grace buildability are refreshed because both depend on which mode
                // is running.
                Portals.Changed();
                SiteOfGrace.UpdateBuildable();
                Log.LogInfo(combatOnly ? "Souls Combat Only turned on (live, main menu)." : "Souls Combat Only turned off: every IxleVik system is back (live, main menu).");
                return true;
            }
            catch (Exception e)
            {
                Log.LogError("Switching Souls Combat Only: " + e);
                return false;
            }
        }

        /// <summary>
        /// A type counts as combat when it, or any type it is nested in, has one of these simple
        /// names. Namespaces are not checked.
        /// </summary>
        static readonly HashSet<string> CombatRoots = new HashSet<string>
        {
            "EquipLoad", "PoisePatch", "AttackState", "CritPatch", "ParryPatch", "StanceBreak",
            "GuardPatch", "ControlsPatch", "Locomotion", "BackstepPatch", "DodgeCancelPatch",
            "DualWield", "EldenDamage"
        };
        /// <summary>
        /// This is filled by PatchAll (combat types that are not overlap types) or by
        /// PatchCombatOnly (the DualWield group). ApplyCombat or Dual patches it through the combat
        /// instance.
        /// </summary>
        static readonly List<Type> combatTypes = new List<Type>();
        /// <summary>
        /// This is filled only by PatchAll, with types named in EldenheimCompat.Overlap. It is
        /// patched only while EldenheimCompat is not active.
        /// </summary>
        static readonly List<Type> overlapTypes = new List<Type>();

        /// <summary>
        /// The walk goes from the type outward through its declaring types, and the first match
        /// decides. EldenDamage.BiomeDamagePatch.Inner reaches BiomeDamagePatch before EldenDamage,
        /// so it returns false. EldenDamage.Inner returns true.
        /// </summary>
        static bool IsCombat(Type t)
        {
            for (var o = t; o != null; o = o.DeclaringType)
            {
                if (o.Name == "BiomeDamagePatch") return false;
                if (CombatRoots.Contains(o.Name)) return true;
            }
            return false;
        }

        /// <summary>
        /// This compares Type identity, so LockOn itself and every class nested in it, at any
        /// depth, count.
        /// </summary>
        static bool IsLockOn(Type t)
        {
            for (var o = t; o != null; o = o.DeclaringType)
                if (o == typeof(LockOn)) return true;
            return false;
        }

        /// <summary>
        /// This matches by simple name against EldenheimCompat.Overlap at every nesting level, like
        /// IsCombat.
        /// </summary>
        static bool InOverlap(Type t)
        {
            for (var o = t; o != null; o = o.DeclaringType)
                if (EldenheimCompat.Overlap.Contains(o.Name)) return true;
            return false;
        }

        /// <summary>
        /// Types in the CaldeNia and ErPort namespaces are never patched by this loop. Combat and
        /// overlap types are only collected here; ApplyCombat patches them through the combat
        /// instance. A type that is both goes to overlapTypes. Types without Harmony attributes
        /// yield no patches.
        /// </summary>
        void PatchAll()
        {
            // The list includes nested types, and each one gets its own pass. A patch class nested
            // in a combat root is therefore sorted by its outer types' names.
            foreach (var t in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                if (t.Namespace != null && (t.Namespace.StartsWith("CaldeNia")
                    || t.Namespace.StartsWith("IxleVik.ErPort"))) continue;
                // A type that is both combat and overlap is treated as overlap, so it is patched
                // only while EldenheimCompat is inactive.
                if (IsCombat(t) || InOverlap(t))
                {
                    (InOverlap(t) ? overlapTypes : combatTypes).Add(t);
                    continue;
                }
                // Classes without a Harmony attribute are skipped: Harmony 2.4 would take their
                // Cleanup or Transpiler method as a patch method.
                if (!Attribute.IsDefined(t, typeof(HarmonyAttribute))) continue;
                // a class that fails to patch never fails the rest of the mod
                try { main.CreateClassProcessor(t).Patch(); }
                catch (Exception e) { Log.LogError("Patch " + t.FullName + " failed and was skipped: " + (e.InnerException?.Message ?? e.Message)); }
            }
            // Combat patches are applied only after the loop, when both lists are complete.
            ApplyCombat();
            // EldenheimLoad.Init only runs when the GameObject has no EldenheimLoad. The component
            // found afterwards is recorded as a mode part, so a mode switch destroys it.
            if (GetComponent<EldenheimLoad>() == null) EldenheimLoad.Init(gameObject);
            var eh = GetComponent<EldenheimLoad>();
            if (eh != null) modeParts.Add(eh);
            // The title logo exists only in full mode, as a mode part.
            Part<TitleLogo>();
        }

        /// <summary>
        /// Only WeaponSlots, CombatOnlyPurge and PovCompat (with their nested types) are patched
        /// here, through main. The DualWield group is collected for Dual, and every other type is
        /// left unpatched in this mode.
        /// </summary>
        void PatchCombatOnly()
        {
            foreach (var t in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                if (t.Namespace != null && (t.Namespace.StartsWith("CaldeNia")
                    || t.Namespace.StartsWith("IxleVik.ErPort"))) continue;
                if (Within(t, "WeaponSlots") || Within(t, "CombatOnlyPurge") || Within(t, "PovCompat"))
                    main.CreateClassProcessor(t).Patch();
                else if (Within(t, "DualWield"))
                    combatTypes.Add(t);
            }
            // Dual decides whether the collected dual-wield patches go on, based on
            // EldenheimCompat.Active.
            Dual();
        }

        /// <summary>
        /// Removes every combat patch first, so repeated calls never stack. It then patches
        /// combatTypes only while EldenheimCompat is inactive; in combat-only mode that list holds
        /// only the DualWield group.
        /// </summary>
        static void Dual()
        {
            try
            {
                combat.UnpatchAll(combat.Id);
                if (!EldenheimCompat.Active)
                    foreach (var t in combatTypes) combat.CreateClassProcessor(t).Patch();
            }
            catch (Exception e) { Log.LogWarning("Combat Only dual wielding: " + e.Message); }
        }

        /// <summary>
        /// This is an exact simple-name match against the type or any type it is nested in.
        /// </summary>
        static bool Within(Type t, string root)
        {
            for (var o = t; o != null; o = o.DeclaringType)
                if (o.Name == root) return true;
            return false;
        }

        /// <summary>
        /// Rebuilds the combat patches from scratch. With EldenheimCompat inactive and style
        /// IxleVik, it patches the combat types, then the non-LockOn overlap types, then the LockOn
        /// overlap types. With EldenheimCompat active, only combat types are patched and
        /// LockOn.Allowed is false. With CombatStyle.GoosCombatOverhaul and EldenheimCompat
        /// inactive, only the LockOn overlap types are patched.
        /// </summary>
        static void ApplyCombat()
        {
            try
            {
                // Unpatching first makes the method repeatable: each call leaves exactly the set
                // that matches the current style and EldenheimCompat state.
                combat.UnpatchAll(combat.Id);
                bool runehCombat = !EldenheimCompat.Active;
                LockOn.Allowed = runehCombat;
                // RuneheimCombat reads the raw Combat setting, not CombatNow.
                if (RuneheimCombat)
                {
                    foreach (var t in combatTypes) combat.CreateClassProcessor(t).Patch();
                    if (runehCombat)
                        foreach (var t in overlapTypes)
                            if (!IsLockOn(t)) combat.CreateClassProcessor(t).Patch();
                    Log.LogInfo(runehCombat ? "Combat style: IxleVik (Elden Ring engine " + (Combat.Value == CombatStyle.EldenRing ? "waiting for its data" : "off") + ")" : "Combat style: Elden Ring (plus the Runeheim combat it does not cover)");
                }
                else Log.LogInfo("Combat style: Goo's Combat Overhaul (Runeheim combat and the Elden Ring engine off)");
                // This sits outside the style check, so lock-on overlap patches are applied
                // whenever EldenheimCompat is inactive, whatever the combat style.
                if (runehCombat)
                    foreach (var t in overlapTypes)
                        if (IsLockOn(t)) combat.CreateClassProcessor(t).Patch();
            }
            catch (Exception e) { Log.LogWarning("Runeheim combat switch: " + e.Message); }
        }

        /// <summary>
        /// The lock-on target is cleared even with no local player. The left-hand weapon, read
        /// through DualWield.LeftWeapon, is unequipped so no dual-wield state is left once its
        /// patches go.
        /// </summary>
        internal static void EndCombatStates()
        {
            LockOn.Target = null;
            var p = Player.m_localPlayer;
            if (p == null) return;
            try
            {
                var left = DualWield.LeftWeapon(p);
                if (left != null) p.UnequipItem(left);
            }
            catch (Exception e) { Log.LogWarning("Runeheim combat off: " + e.Message); }
        }

        // the grace and flask systems follow Elden Ring mode
        internal static void SyncModeSystems()
        {
            if (GraceSystem.Value != EldenRingMode.Value) GraceSystem.Value = EldenRingMode.Value;
            if (FlaskSystem.Value != EldenRingMode.Value) FlaskSystem.Value = EldenRingMode.Value;
        }

        /// <summary>
        /// Each Bind returns the saved value, or the default for a new entry. The revision entries
        /// below then run one-time migrations over those values.
        /// </summary>
        void BindConfig()
        {
            Spirits.Bind(Config);
            // KeyboardShortcut entries match key combinations; Mouse3 and Mouse4 are the side
            // mouse buttons.
            FlaskKey = Config.Bind("Flask", "Health flask key", new KeyboardShortcut(KeyCode.Mouse4),
                "Drink from the Flask of Crimson Tears (health). Mouse3/Mouse4 are the mouse side buttons.");
            EitrFlaskKey = Config.Bind("Flask", "Eitr flask key", new KeyboardShortcut(KeyCode.Mouse3),
                "Drink from the Flask of Cerulean Tears (eitr).");
            FlaskBaseCharges = Config.Bind("Flask", "Starting charges", 4, "Charges before any upgrades (shared between the health and eitr flasks).");
            FlaskMaxCharges = Config.Bind("Flask", "Max charges", 14, "Most charges the flasks can have (each Golden Seed adds one).");
            FlaskHealPercent = Config.Bind("Flask", "Heal % of max health", 40f, "How much one drink heals before upgrades and Faith.");
            EitrFlaskPercent = Config.Bind("Flask", "Eitr restore % of max eitr", 40f, "How much one eitr flask drink restores before upgrades.");
            FlaskPotencyPerUp = Config.Bind("Flask", "Potency % per upgrade", 5f, "Extra restore % (health and eitr flasks) per potency upgrade.");
            FlaskPotencyMax = Config.Bind("Flask", "Max potency upgrades", 12, "Most potency upgrades (each Sacred Tear adds one).");
            FlaskDrinkTime = Config.Bind("Flask", "Drink time", 0.6f, "Seconds from pressing the key until the heal lands.");
            FlaskDrinkSpeed = Config.Bind("Flask", "Move speed while drinking", 0.5f, "Movement speed multiplier while drinking.");
            SoulsItems.BindConfig(Config);
            // The default list holds item name tokens; the description also allows prefab names.
            RemovedMeads = Config.Bind("Flask", "Removed meads", "$item_mead_hp_minor,$item_mead_hp_medium,$item_mead_hp_major,$item_mead_hp_lingering,$item_mead_eitr_minor,$item_mead_eitr_lingering,$item_meadbasehealth,$item_meadbasehealth_medium,$item_meadbasehealth_major,$item_meadbasehealth_lingering,$item_meadbaseeitr,$item_meadbaseeitr_lingering",
                "Items removed by the setting above: item name tokens or prefab names, comma separated. Add other mods' healing or eitr potions here.");

            FrostPerDamage = Config.Bind("Status buildup", "Frostbite buildup per frost damage", 0.6f, "Frost damage builds Frostbite at this rate.");
            PoisonPerDamage = Config.Bind("Status buildup", "Poison buildup per poison damage", 0.4f, "Poison damage builds Poison at this rate.");
            AffinityBuildup = Config.Bind("Status buildup", "Affinity buildup per hit", 25f, "Buildup per hit from a Blood / Cold / Poison / Rot affinity.");
            PowerAttackBuildup = Config.Bind("Status buildup", "Power attack buildup multiplier", 1.5f, "Power (secondary) attacks build this much more.");
            ResistBase = Config.Bind("Status buildup", "Resistance base", 100f, "A creature's meter size = this + max health x Resistance per health.");
            ResistPerHealth = Config.Bind("Status buildup", "Resistance per health", 0.08f, "Extra meter size per point of the creature's max health.");
            BossResistMult = Config.Bind("Status buildup", "Boss resistance multiplier", 2f, "Bosses' meters are this much bigger.");
            ResistGrowth = Config.Bind("Status buildup", "Resistance growth per proc", 1.5f, "After a proc, that status needs this much more buildup on the same target.");
            ResistResetTime = Config.Bind("Status buildup", "Resistance reset time", 30f, "Seconds without procs before resistance growth resets.");
            DecayDelay = Config.Bind("Status buildup", "Decay delay", 2f, "Seconds after the last hit before a meter starts draining.");
            DecayPerSecond = Config.Bind("Status buildup", "Decay % per second", 8f, "How fast meters drain (% of the meter per second).");
            BleedPercent = Config.Bind("Status buildup", "Bleed % of max health", 15f, "Bleed proc damage.");
            BleedBossPercent = Config.Bind("Status buildup", "Bleed % of max health (bosses)", 7f, "Bleed proc damage on bosses.");
            FrostbitePercent = Config.Bind("Status buildup", "Frostbite % of max health", 8f, "Frostbite proc damage.");
            FrostbiteDamageTaken = Config.Bind("Status buildup", "Frostbite extra damage taken %", 20f, "Frostbitten targets take this much more damage.");
            FrostbiteDuration = Config.Bind("Status buildup", "Frostbite duration", 30f, "Seconds the frostbite weakness lasts.");
            PoisonPercent = Config.Bind("Status buildup", "Poison % of max health", 8f, "Poison proc: this much poison damage over time.");
            RotPercent = Config.Bind("Status buildup", "Scarlet Rot % of max health", 20f, "Scarlet Rot proc: this much damage over time.");
            PlayerResist = Config.Bind("Status buildup", "Player resistance", 150f, "Your meter size, plus 2 per Endurance point (bleed, frostbite, poison, scarlet rot) or per Mind point (the other statuses).");
            // Per the description, this is a substring test on the prefab name, and undead are
            // immune as well.
            BleedImmune = Config.Bind("Status buildup", "Bleed immune creatures", "golem,ghost,wraith,blob,oozer,skeleton,draugr,gjall,tick,seeker,charred,morgen", "Creatures whose prefab name contains any of these can't bleed (undead can't either).");

            BossRuneArcsMin = Config.Bind("Drops", "Boss Rune Arcs min", 1, "Fewest Rune Arcs a boss drops.");
            BossRuneArcsMax = Config.Bind("Drops", "Boss Rune Arcs max", 2, "Most Rune Arcs a boss drops.");
            ChestRuneArcChance = Config.Bind("Drops", "Dungeon chest Rune Arc chance %", 5f, "Chance a dungeon chest holds a Rune Arc.");
            ChestTalismanChance = Config.Bind("Drops", "Dungeon chest scroll chance %", 50f, "Chance a dungeon chest holds a Talisman Scroll of its biome (biomes with talismans only).");
            ChestSecondScrollChance = Config.Bind("Drops", "Dungeon chest second scroll chance %", 25f, "When a chest has a scroll, the chance it holds a second one.");

            DisableVanillaSkills = Config.Bind("Vanilla skills", "Disable vanilla skills", true, "Vanilla skills are locked at a fixed level, never gain XP, are not lowered on death, and the Skills tab is hidden.");
            // AcceptableValueRange keeps the value between 0 and 100 when it is set through the
            // config system.
            LockedSkillLevel = Config.Bind("Vanilla skills", "Locked skill level", 0f, new ConfigDescription("Level every vanilla skill counts as while disabled. At 0, weapons roll 25-55% of their listed damage; at 100, always full damage.", new AcceptableValueRange<float>(0f, 100f)));

            ShowHud = Config.Bind("HUD", "Show runes and level", true, "Show the rune counter and level on the HUD.");
            HudPosition = Config.Bind("HUD", "Position", new Vector2(-40f, 40f), "Offset of the rune counter from the bottom-right corner of the screen.");

            RunesPerHealth = Config.Bind("Runes", "Runes per creature health", 1f, "Runes for a kill = the creature's base max health x its level (1 star x2, 2 stars x3) x the biome multiplier x this.");
            BossMultiplier = Config.Bind("Runes", "Boss multiplier", 1f, "Bosses give this many times more runes (on top of the biome multiplier).");
            // Each biome gets its own key, built from the enum name, such as "Biome multiplier
            // Meadows". Renaming an enum value therefore creates a new key and drops the saved
            // value.
            foreach (var b in new[]
            {
                (Heightmap.Biome.Meadows, 3f), (Heightmap.Biome.BlackForest, 5f), (Heightmap.Biome.Swamp, 8f),
                (Heightmap.Biome.Ocean, 8f), (Heightmap.Biome.Mountain, 12f), (Heightmap.Biome.Plains, 18f),
                (Heightmap.Biome.Mistlands, 25f), (Heightmap.Biome.AshLands, 15f), (Heightmap.Biome.DeepNorth, 15f)
            })
                BiomeRuneMult[b.Item1] = Config.Bind("Runes", "Biome multiplier " + b.Item1, b.Item2, "Kills in the " + b.Item1 + " pay this many times more runes.");
            PickupRange = Config.Bind("Runes", "Recovery range", 2.5f, "How close (meters) you must get to your lost runes to pick them up.");

            MapNames = Config.Bind("Site of Grace", "Map names", GraceMapNames.RenamedOnly,
                "Names of graces on the map. RenamedOnly = only graces you renamed show a name; HoverOnly = a grace's name shows while you hover its pin on the big map; Hidden = never.");
            // This is hidden from the settings browser and admin-only. SyncModeSystems keeps it
            // equal to EldenRingMode.
            GraceSystem = Config.Bind("Site of Grace", "Grace system", false, new ConfigDescription(
                "Follows Systems / Elden Ring mode. Server: the Site of Grace system. On = graces spawn across the world and building them is limited (by the difficulty). Off = no new world graces and no build limit: build as many as you like and travel between them. Resting, levels and respawn work either way. Portals follow Elden Ring mode.", null,
                new ConfigurationManagerAttributes { IsAdminOnly = true, Browsable = false }));
            GraceSystem.SettingChanged += (s, e) => SiteOfGrace.UpdateBuildable();
            FlaskSystem = Config.Bind("Flasks", "Flask system", false, new ConfigDescription("Follows Systems / Elden Ring mode. Server: Runeheim's flasks. On = heal with flasks, no health/eitr regen, health and eitr meads removed. Off = no flasks; regeneration and meads work as normal (fully applied the next time a world loads).", null,
                new ConfigurationManagerAttributes { IsAdminOnly = true, Browsable = false }));
            // A revision of 0, as in a new or older config, forces FlaskSystem off once and stores
            // 1, so later loads keep whatever the setting holds.
            var flaskRev = Config.Bind("Flasks", "Defaults revision", 0, new ConfigDescription("Internal: don't change.", null, new ConfigurationManagerAttributes { Browsable = false }));
            if (flaskRev.Value < 1) { FlaskSystem.Value = false; flaskRev.Value = 1; }
            EldenRingMode = Config.Bind("Systems", "Elden Ring mode", false, new ConfigDescription("EXPERIMENTAL, not recommended. Only switch it before starting a world, not in a world you've already played. Server: Elden Ring mode turns on the Site of Grace system, the flasks and the portal ban together. On: no portals (none to build, built ones don't teleport; travel between graces); graces spawn across the world; you heal with the Flask of Crimson Tears and refill eitr with the Flask of Cerulean Tears, and the difficulty decides health/eitr regen and the vanilla meads. Off (default): no new world graces, no travel between graces, no flasks, normal potions and regeneration (fully after the next world load). Off also means portals work as in vanilla, and you respawn at your bed as in vanilla. On: you respawn at the last Site of Grace you rested at (or a bed you slept in after it). Resting at graces and levels work either way.", null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            GraceBuildLimit = Config.Bind("Systems", "Built graces per world", 1, new ConfigDescription("Server, Elden Ring mode only: how many Sites of Grace can be built with the hammer per world, shared by everyone (-1 = unlimited, 0 = none). Off Elden Ring mode, building them is never limited.", new AcceptableValueRange<int>(-1, 20),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            var revision = Config.Bind("Systems", "Mode revision", 0, new ConfigDescription("Internal: don't change.", null, new ConfigurationManagerAttributes { Browsable = false }));
            // This is the same one-time migration for EldenRingMode: the first load with revision
            // 0 forces it off and marks revision 1.
            if (revision.Value < 1) { EldenRingMode.Value = false; revision.Value = 1; }
            // This runs after both migrations, so GraceSystem and FlaskSystem follow EldenRingMode
            // from the start. It also runs before the EldenRingMode handler below is attached, so
            // portals and flask upgrades are not touched at startup.
            SyncModeSystems();
            // After the systems are synced, Portals.Changed and FlaskUpgradePurge.PurgeLocal react
            // to the new mode, and grace buildability is updated last.
            EldenRingMode.SettingChanged += (s, e) => { SyncModeSystems(); Portals.Changed(); FlaskUpgradePurge.PurgeLocal(); SiteOfGrace.UpdateBuildable(); };
            // Changes to this entry are handled by the SettingChanged subscription in Awake, which
            // re-runs ApplyCombat outside combat-only mode.
            Combat = Config.Bind("Combat", "Combat style", CombatStyle.EldenRing, new ConfigDescription(
                "Server: which combat runs. Elden Ring: Elden Ring's own moves, rolls and animations (Eldenheim if installed, else IxleVik' built-in copy, built once from YOUR Elden Ring install), plus the Runeheim combat it doesn't cover (criticals, parries, stance, Elden Ring damage, status buildup). IxleVik: Runeheim's own combat (equip load rolls, poise, guard, attack extras, power stance, lock-on). Goo's Combat Overhaul: Runeheim combat off so Goo's mod can run. Levels, stats, flasks and graces stay in every style. Switches live.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // This single attribute object is shared by the retired entries and the revision
            // entry, and hides all of them from the settings browser.
            var oldOverhaul = new ConfigurationManagerAttributes { Browsable = false };
            CombatOverhaul = Config.Bind("Combat", "Runeheim combat", true, new ConfigDescription("Old setting: replaced by Combat style.", null, oldOverhaul));
            EldenRingCombat = Config.Bind("Elden Ring", "Elden Ring combat", true, new ConfigDescription("Old setting: replaced by Combat / Combat style.", null, oldOverhaul));
            var styleRev = Config.Bind("Combat", "Style revision", 0, new ConfigDescription("Internal: don't change.", null, oldOverhaul));
            // Maps the two retired booleans onto the style once. If CombatOverhaul is off, the
            // style becomes CombatStyle.GoosCombatOverhaul. Otherwise EldenRingCombat picks
            // CombatStyle.EldenRing or CombatStyle.IxleVik. Their old defaults, both true,
            // give CombatStyle.EldenRing.
            if (styleRev.Value < 1)
            {
                Combat.Value = !CombatOverhaul.Value ? CombatStyle.GoosCombatOverhaul : (EldenRingCombat.Value ? CombatStyle.EldenRing : CombatStyle.IxleVik);
                styleRev.Value = 1;
            }
            // These classes bind their own entries on the same ConfigFile before the grace,
            // leveling and craft settings below.
            ErBuild.Bind(Config);
            HardDeath.Bind(Config);
            TitleLogo.Bind(Config);
            BuildupFx.Bind(Config);
            MeshFx.Bind(Config);
            MeshFxSettings.Bind(Config);
            DungeonRespawn.Bind(Config);
            // Per its description, this setting currently has no effect.
            SmithingStones = Config.Bind("Smithing Stones", "Enabled", true,
                new ConfigDescription("Server: Souls-style weapon upgrades with Smithing Stones. Not in the game yet: this setting has no effect until the feature is added.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            EnemyScaling.Bind(Config);
            FallDamage.Bind(Config);
            Difficulty.Bind(Config);

            // These settings control where world graces spawn: island size, spacing, water
            // bridging and the offset from traders.
            WorldGracesEnabled = Config.Bind("World graces", "Enabled", true, "Spawn Sites of Grace across the world (every island, about every 1000 m, and at each trader).");
            MinIslandSize = Config.Bind("World graces", "Minimum island size", 150f, "Islands smaller than this many meters across get no grace.");
            GraceSpacing = Config.Bind("World graces", "Spacing", 1500f, "Roughly how far apart world graces are (meters).");
            BridgeWater = Config.Bind("World graces", "Bridge water narrower than", 250f, "Land split by rivers or straits narrower than this (meters) counts as one island.");
            TraderGraceDistance = Config.Bind("World graces", "Distance beside trader", 2.5f, "Trader graces stand this many meters to the trader's right.");
            SitDistance = Config.Bind("Site of Grace", "Sit distance", 1.3f, "How far from the grace (meters) you sit when resting.");
            CameraDistance = Config.Bind("Site of Grace", "Camera distance", 4.5f, "How far the resting camera pulls out (meters).");
            GraceHeartHeight = Config.Bind("Site of Grace", "Light height", 0.5f, "Where the heart light and rising motes sit, as a fraction of the model's height (restart to apply).");
            GraceGuideRange = Config.Bind("Site of Grace", "Guidance range", 500f, "Within this many meters, the grace's light motes drift toward you.");
            GraceGuideStrength = Config.Bind("Site of Grace", "Guidance speed", 5f, "How fast (m/s) the motes glide toward you.");
            // Lifetime × speed sets how far motes stream: 16 s × 5 m/s is 80 m of travel at full
            // speed.
            GraceGuideLifetime = Config.Bind("Site of Grace", "Guidance mote lifetime", 16f, "How long (s) guiding motes live; with the speed this sets how far they stream (16 s x 5 m/s = about 60-90 m).");
            GraceModelSize = Config.Bind("Site of Grace", "Model size", 1.44f, "Scale of the custom Site of Grace model (restart to apply).");
            GraceSink = Config.Bind("Site of Grace", "Sink into ground", 0.04f, "Meters the grace sits into the ground, so its uneven stone base doesn't float (only its lowest stone touched the floor). Restart to apply.");
            CameraHeight = Config.Bind("Site of Grace", "Camera height", 1.2f, "How high above you the resting camera sits (meters).");

            CostBase = Config.Bind("Leveling", "Cost base", 100f, "Runes for the next level = Cost base x level ^ Cost exponent.");
            CostExponent = Config.Bind("Leveling", "Cost exponent", 1.5f, "How fast level costs grow.");
            // Both caps are stat values, and SoftCap2 is expected to be above SoftCap1 for the
            // halving then quartering to hold.
            SoftCap1 = Config.Bind("Stats", "Soft cap 1", 40, "Stat value after which each point gives half value.");
            SoftCap2 = Config.Bind("Stats", "Soft cap 2", 60, "Stat value after which each point gives a quarter value.");
            BaseEitr = Config.Bind("Stats", "Base eitr", 20f, "Max eitr every player has without eitr food (Mind and food add on top).");
            HealthPerPoint = Config.Bind("Stats", "Vigor: health per point", 3f, "Max health per Vigor point above 10.");
            EitrPerPoint = Config.Bind("Stats", "Mind: eitr per point", 2f, "Max eitr per Mind point above 10.");
            StaminaPerPoint = Config.Bind("Stats", "Endurance: stamina per point", 2f, "Max stamina per Endurance point above 10.");
            // At grade S a point gives 2%, and lower grades take a fraction: grade B gives 2 × 0.6
            // = 1.2% per point.
            DamagePerPoint = Config.Bind("Stats", "Damage % per point", 2f, "Weapon damage % per point in a scaling stat at grade S (A 80%, B 60%, C 45%, D 30%, E 15% of this).");
            AttackSpeedPerPoint = Config.Bind("Stats", "Dexterity: attack speed % per point", 0.3f, "Attack speed % per Dexterity point, for weapons that scale with Dexterity.");
            FlaskFaithPerPoint = Config.Bind("Stats", "Faith: flask healing % per point", 1f, "Extra flask healing % per Faith point above 10.");
            ArcaneBuildupPerPoint = Config.Bind("Stats", "Arcane: bleed and poison buildup % per point", 2f, "Extra bleed, poison and scarlet rot buildup % per Arcane point above 10.");
            LootPerPoint = Config.Bind("Stats", "Arcane: extra loot chance % per point", 0.5f, "Chance % per Arcane point that each drop stack from your kills gives one extra.");

            CraftSkillMax = Config.Bind("Craft skills", "Max points per skill", 50, "Highest a craft skill can go.");
            CraftCostBase = Config.Bind("Craft skills", "Cost base", 50f, "Craft runes for the next point = Cost base x (craft level + 1) ^ Cost exponent.");
            CraftCostExponent = Config.Bind("Craft skills", "Cost exponent", 1.4f, "How fast craft point costs grow.");
            CraftingRefundPerPoint = Config.Bind("Craft skills", "Crafting: refund chance % per point", 1f, "Chance per material to get it back when crafting.");
            CraftingSpeedPerPoint = Config.Bind("Craft skills", "Crafting: speed % per point", 1f, "Faster crafting at stations.");
            BuildingRefundPerPoint = Config.Bind("Craft skills", "Building: refund chance % per point", 1f, "Chance per material to get it back when building.");
            BuildingStaminaPerPoint = Config.Bind("Craft skills", "Building: hammer stamina % per point", 1f, "Less stamina used by the hammer.");
            HuntingLootPerPoint = Config.Bind("Craft skills", "Hunting: extra loot chance % per point", 1.5f, "Chance per drop stack from animals to give one extra.");
            HuntingNoisePerPoint = Config.Bind("Craft skills", "Hunting: noise % per point", 1f, "Quieter movement.");
            CookingDurationPerPoint = Config.Bind("Craft skills", "Cooking: food duration % per point", 1f, "Food you eat lasts longer.");
            CookingDoublePerPoint = Config.Bind("Craft skills", "Cooking: double cook chance % per point", 1f, "Chance to get double food from cooking stations and cauldrons.");
            FarmingHarvestPerPoint = Config.Bind("Craft skills", "Farming: extra harvest chance % per point", 1.5f, "Chance of one extra crop, berry, mushroom or vine item.");
            FarmingStaminaPerPoint = Config.Bind("Craft skills", "Farming: tool stamina % per point", 1f, "Less stamina used by the hoe and cultivator.");
            ExploringCarryPerPoint = Config.Bind("Craft skills", "Exploring: carry weight per point", 5f, "Extra carry weight.");
            ExploringStaminaPerPoint = Config.Bind("Craft skills", "Exploring: travel stamina % per point", 0.8f, "Less stamina used running and swimming.");
            LuckPerPoint = Config.Bind("Craft skills", "Luck: extra drop chance % per point", 0.6f, "Chance for each drop (kills, rocks, trees, chests, pickables) to come twice.");

            EarnCraft = Config.Bind("Craft runes earned", "Per item crafted", 9, "Craft runes per crafted item.");
            EarnUpgrade = Config.Bind("Craft runes earned", "Per upgrade", 15, "Craft runes per item upgrade.");
            EarnCook = Config.Bind("Craft runes earned", "Per food cooked", 6, "Craft runes per food from a cooking station or cauldron.");
            EarnBuild = Config.Bind("Craft runes earned", "Per piece built", 3, "Craft runes per build piece placed.");
            // Smelting gives EarnSmelt × (1 + output tier): an output of tier 2 gives 3 × 3 = 9
            // craft runes.
            EarnSmelt = Config.Bind("Craft runes earned", "Per item smelted or processed", 3, "Craft runes per item put into a smelter, kiln, blast furnace, windmill, spinning wheel or eitr refinery, x (1 + the tier of what comes out).");
            SealTuningKeys = Config.Bind("Faith", "Seal tuning keys", false,
                "Dev: numpad keys move, turn and size the seal model in your hand (see the log for the values). Turn off when done.");
            SealModelOffset = Config.Bind("Faith", "Seal model offset", new Vector3(0f, 0f, -0.02f),
                "Where the seal model sits in the hand, in meters (x, y, z). Needs a game restart.");
            SealModelRotation = Config.Bind("Faith", "Seal model rotation", new Vector3(0f, -165f, 0f),
                "How the seal model is turned in the hand, in degrees (x, y, z). Needs a game restart.");
            // At 1 the model is 45 cm tall, so the default 0.783 gives about 35 cm.
            SealModelSize = Config.Bind("Faith", "Seal model size", 0.783f, "Size of the seal model (1 = 45 cm tall). Needs a game restart.");
            SealEffectSpeed = Config.Bind("Faith", "Explosion speed", 1f, "How fast Valkyrie's Strike's explosion plays (1 = as made). Needs a game restart.");
            SealFireTime = Config.Bind("Faith", "Fire time", 1f, "Seconds the magic fire burns on the target before it explodes and the strike lands. Needs a game restart.");
            SealAimRadius = Config.Bind("Faith", "Aim forgiveness", 0.3f, "How close (in meters) the crosshair must be to an enemy for a seal to cast at it. 0 = exactly on it.");
            SealCastSpeed = Config.Bind("Faith", "Seal cast speed", 0.8f, "Animation speed of a sacred seal's cast (1 = the Staff of Embers' own speed).");
            // Each stat is capped separately: a class with 14 in a stat gets 4 points, while one
            // with 18 gets 5, not 8.
            ClassMaxPerStat = Config.Bind("Classes", "Max class points per stat", 5, "A starting class gives its Elden Ring stats above 10, but never more than this in one stat.");
            // A value of 0 turns the timer off, and saves then happen only on rests, level-ups and
            // respawns.
            AutoSaveMinutes = Config.Bind("Saving", "Save every (minutes)", 5f, "Also save the character this often if IxleVik data changed (vanilla saves only every 30 minutes; a crash loses the rest). Grace rests, level-ups and respawns save too. 0 = only those.");
            EarnHarvest = Config.Bind("Craft runes earned", "Per harvest", 3, "Craft runes per crop, berry, mushroom, vine, honey or sap harvest.");
            EarnFish = Config.Bind("Craft runes earned", "Per fish caught", 15, "Craft runes per fish.");
            EarnGatherHit = Config.Bind("Craft runes earned", "Per chop or mining hit", 3, "Craft runes per axe hit on a tree or log, and per pickaxe hit on rock or ore.");
            EarnGatherDone = Config.Bind("Craft runes earned", "Per tree felled or rock mined out", 15, "Craft runes when a tree falls, a log is split, or a rock or ore deposit is mined out.");
            // Chop and mine runes are multiplied by (1 + this × tool tier): a tier-2 rock with the
            // defaults gives 3 × (1 + 2) = 9 per hit.
            EarnGatherTier = Config.Bind("Craft runes earned", "Chop and mine bonus per tool tier", 1f, "Harder materials give more: craft runes x (1 + this x the tool tier the tree or rock needs). Beech and stone are tier 0, oak and copper 1-2, ancient trees and silver higher.");
            EarnMaterialTier = Config.Bind("Craft runes earned", "Craft and build bonus per material tier", 1f, "Crafting, upgrading and building give craft runes x (1 + this x the richest material's tier). Tiers by biome (Meadows 0 ... Ashlands 6) in IxleVik.MaterialTiers.txt.");
            EarnForageBiome = Config.Bind("Craft runes earned", "Foraging bonus per biome", 1f, "Harvesting gives craft runes x (1 + this x the crop's tier) from IxleVik.MaterialTiers.txt (barley and flax are Plains crops wherever they grow). Things not listed there, and honey and sap, use the biome where you are: Meadows 0, Black Forest 1, Swamp and ocean 2, Mountains 3, Plains 4, Mistlands 5, Ashlands 6, Deep North 7.");
            EarnTreasureBiome = Config.Bind("Craft runes earned", "Treasure bonus per biome", 1f, "Treasure gives craft runes x (1 + this x the biome's tier where it's found).");
            EarnFishTier = Config.Bind("Craft runes earned", "Fish bonus per tier", 1f, "Fish give craft runes x (1 + this x the fish's tier): perch 0, pike 1, tuna, trollfish, herring, coral cod and pufferfish 2, tetra 3, grouper 4, anglerfish 5, magmafish 6, northern salmon 7.");
            // The distance bonus is 10% per 1000 m from the center: 4000 m gives +40%, while 15000
            // m would give +150% and is capped at EarnDistanceMax.
            EarnDistancePer1000 = Config.Bind("Craft runes earned", "Distance bonus % per 1000 m", 10f, "Exploring only: craft runes from revealing the map get this much more per 1000 m you are from the world center.");
            EarnDistanceMax = Config.Bind("Craft runes earned", "Distance bonus max %", 100f, "Most the distance bonus can add.");
            // A meal with 60 health, 20 stamina and 0 eitr gives 80 / 40 = ×2; a 30-point food
            // stays at ×1.
            EarnFoodReference = Config.Bind("Craft runes earned", "Cooking: food value for x1", 40f, "Cooking gives craft runes x (health + stamina + eitr of the food / this), never below x1. 0 = no scaling.");
            EarnTreasure = Config.Bind("Craft runes earned", "Per treasure found", 30, "Craft runes per buried treasure, dungeon chest or location treasure.");
            // Per the description, an animal with 200 max health gives 200 × 0.6 = 120 craft
            // runes.
            EarnHuntPerHealth = Config.Bind("Craft runes earned", "Hunting: per animal health", 0.6f, "Craft runes for an animal kill = its max health x this.");
            // With 20 pixels per rune, revealing 1000 new map pixels gives 50 craft runes before
            // the distance bonus.
            ExplorePixelsPerRune = Config.Bind("Craft runes earned", "Exploring: map pixels per rune", 20, "Newly revealed map pixels needed for one craft rune.");

            UseRequirements = Config.Bind("Requirements", "Enabled", true, "Weapons have a requirement on their main stat. Missing it lowers damage; nothing is locked.");
            // For weapons at or below 20 base damage, the requirement is 10 or less.
            RequirementDamageStep = Config.Bind("Requirements", "Damage per requirement point", 4f, "Requirement = 10 + (weapon base damage - 20) / this.");
            PenaltyPerPoint = Config.Bind("Requirements", "Penalty % per missing point", 4f, "Damage lost per point below the requirement.");
            // The penalty grows by PenaltyPerPoint per missing point until it reaches this cap: at
            // 4% per point, 10 missing points already hit the default 40%.
            PenaltyCap = Config.Bind("Requirements", "Max penalty %", 40f, "Most damage you can lose from missing a requirement.");
        }
    }
}
