/*
 * Keeps a status meter for each character hit by the local player, plus one for the player, and
 * fires a status burst when a meter reaches its threshold. DealPatch (a prefix on
 * Character.Damage) works out the buildup of each hit the player deals: the weapon's table row or
 * affinity, greases, talismans, elemental damage, and Arcane, Faith and power-attack scaling. It
 * adds this into a Meter in Meters and calls Proc once the meter passes Threshold. TakePatch feeds
 * elemental damage the player takes into PlayerMeter, and AddBuildup is another way in that checks
 * the same lockouts. Tick uses Time.deltaTime and so expects a per-frame call: it advances sleep,
 * holds Death Blight on marked targets, drains meters and resets the growth in resistance. The
 * inProc flag is up while a proc's own hit lands, so the damage prefix skips that hit.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace IxleVik
{
    public static class StatusBuildup
    {
        /// <summary>
        /// Size of every per-status array in this class; index i matches (int)StatusType for the
        /// ten statuses.
        /// </summary>
        public const int Count = 10;
        /// <summary>
        /// Display names, indexed like StatusType; used in log lines and the shrug-off message.
        /// </summary>
        public static readonly string[] Names = { "Bleed", "Frostbite", "Poison", "Scarlet Rot", "Burn", "Shock", "Banish", "Madness", "Sleep", "Death Blight" };
        /// <summary>
        /// Centre-screen text shown to the player when a status bursts on them, with the same
        /// indexing as Names.
        /// </summary>
        public static readonly string[] ProcText = { "BLOOD LOSS", "FROSTBITE", "POISONED", "SCARLET ROT", "BURNING", "SHOCKED", "BANISHED", "MADNESS", "SLEEP", "DEATH BLIGHT" };
        /// <summary>
        /// Tint for each status, indexed like Names; PlayerProc turns it into a hex colour tag for
        /// its messages.
        /// </summary>
        public static readonly Color[] Colors = {
            new Color(0.86f, 0.08f, 0.14f), new Color(0.45f, 0.82f, 1f), new Color(0.42f, 0.85f, 0.22f), new Color(0.95f, 0.36f, 0.2f), new Color(1f, 0.62f, 0.10f),
            new Color(0.62f, 0.56f, 1f), new Color(1f, 0.86f, 0.42f), new Color(0.96f, 0.92f, 0.2f), new Color(0.86f, 0.56f, 0.96f), new Color(0.62f, 0.6f, 0.56f) };

        /// <summary>
        /// Per-character buildup state, with one slot per status in each array.
        /// </summary>
        public class Meter
        {
            /// <summary>
            /// Current buildup per status. A proc sets it back to 0 and Decay drains it toward 0
            /// after a quiet spell.
            /// </summary>
            public readonly float[] Value = new float[Count];
            /// <summary>
            /// Scales the threshold per status. Each proc multiplies it by ResistGrowth; with a
            /// growth of 1.5 the second burst needs 1.5x and the third 2.25x. Tick puts it back to
            /// 1 after ResistResetTime.
            /// </summary>
            public readonly float[] ResistMult = { 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f };
            /// <summary>
            /// Time.time of the last buildup per status. Decay waits DecayDelay seconds after this
            /// before it drains the meter.
            /// </summary>
            public readonly float[] LastHit = new float[Count];
            /// <summary>
            /// Set while Tick is pinning the Death Blight meter of a marked target, so the meter
            /// can be cleared once when the mark ends.
            /// </summary>
            public bool BlightHeld;
            /// <summary>
            /// Time.time stamps. Each *Until value blocks new buildup of its status until it
            /// passes. SleepHealth and SleepGrace belong to the sleep logic, and LastProc feeds the
            /// resistance reset.
            /// </summary>
            public float SleepUntil, SleepHealth, SleepGrace, FrostbiteUntil, LastProc, BleedUntil, PoisonUntil, RotUntil, BurnUntil, ShockUntil, BanishUntil, MadnessUntil;
        }
        /// <summary>
        /// One Meter per enemy, created on its first buildup. Tick removes an entry once its
        /// character is dead or destroyed.
        /// </summary>
        public static readonly Dictionary<Character, Meter> Meters = new Dictionary<Character, Meter>();
        /// <summary>
        /// The local player's meter. It is separate from Meters and is checked against
        /// PlayerThreshold, not Threshold.
        /// </summary>
        public static readonly Meter PlayerMeter = new Meter();
        public static float PlayerFrostbiteUntil;
        /// <summary>
        /// Lockout stamps for the player, matching the *Until fields of Meter; PlayerSleepUntil is
        /// declared with the sleep code.
        /// </summary>
        public static float PlayerBleedUntil, PlayerPoisonUntil, PlayerRotUntil, PlayerBurnUntil, PlayerShockUntil, PlayerBanishUntil;
        /// <summary>
        /// Reads the game's private flag that says the current attack is the secondary (power)
        /// attack; DealPatch multiplies all buildup when it is set.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, bool> Secondary = RhSafe.FieldRef<Humanoid, bool>("m_currentAttackIsSecondary", "IxleVik\\StatusBuildup.cs", 202);
        /// <summary>
        /// Set only around a proc's own Damage call and inside InProc, so DealPatch skips those
        /// hits rather than building more status from them.
        /// </summary>
        private static bool inProc;
        /// <summary>True while a proc's (or a talisman's) own hits land.</summary>
        internal static bool Proccing => inProc;

        // === Innate and infused buildup ===
        public const string AffinityKey = "IxleVik.Affinity";
        /// <summary>
        /// Names a player can give to an infusion through SetAffinity, indexed like StatusType. The
        /// "-" entries mark statuses that can't be chosen.
        /// </summary>
        public static readonly string[] Affinities = { "Blood", "Cold", "Poison", "Rot", "Fire", "Lightning", "Spirit", "-", "-", "-" };
        /// <summary>
        /// Prefab name mapped to buildup per status. It stays null until the first Innate call
        /// loads it.
        /// </summary>
        private static Dictionary<string, float[]> weaponTable;

        // === Innate buildup table, kept in its own file ===
        private const string DefaultTable =
            "# IxleVik: innate status buildup per weapon (prefab name = Status:amount, ...).\n" +
            "# Status: Bleed, Frost, Poison, Rot, Burn, Shock, Holy, Madness, Sleep, Blight. Amount = buildup per hit before Arcane / power attack bonuses.\n" +
            "# Weapons not listed are pure power. Elemental DAMAGE also builds its status automatically (frost, poison, fire, lightning, spirit).\n" +
            "# Weapons with an innate status here cannot take an affinity.\n" +
            "\n# --- Bleed ---\nKnifeCopper = Bleed:18\nKnifeButcher = Bleed:15\nKnifeChitin = Bleed:25\nKnifeBlackMetal = Bleed:28\nKnifeSkollAndHati = Bleed:30\nSwordBlackmetal = Bleed:20\nAtgeirBlackmetal = Bleed:22\nMaceNeedle = Bleed:35\nSpearChitin = Bleed:25\nSpearWolfFang = Bleed:22\nFistBjornClaw = Bleed:20\nFistFenrirClaw = Bleed:25\nAxeBerzerkrBlood = Bleed:32\nSwordNiedhoggBlood = Bleed:35\nTHSwordSlayerBlood = Bleed:38\nMaceEldnerBlood = Bleed:32\nSpearSplitner_Blood = Bleed:32\nCrossbowRipperBlood = Bleed:30\nBowAshlandsBlood = Bleed:28\n" +
            "KnifeGold_BloodLightning = Bleed:30\nSwordGold_BloodLightning = Bleed:30\nTHSwordGold_BloodLightning = Bleed:34\nAxeGold_BloodLightning = Bleed:30\nBattleaxeGold_BloodLightning = Bleed:34\nMaceGold_BloodLightning = Bleed:30\nSledgeGold_BloodLightning = Bleed:34\nSpearGold_BloodLightning = Bleed:30\nAtgeirGold_BloodLightning = Bleed:30\nFistGold_BloodLightning = Bleed:30\nBowGold_BloodLightning = Bleed:28\nCrossbowGold_BloodLightning = Bleed:28\n" +
            "\n# --- Poison ---\nAxeBerzerkrNature = Poison:30\nSwordNiedhoggNature = Poison:30\nTHSwordSlayerNature = Poison:35\nMaceEldnerNature = Poison:30\nSpearSplitner_Nature = Poison:30\nCrossbowRipperNature = Poison:28\nBowAshlandsRoot = Poison:28\n" +
            "\n# --- Frost (on top of frost damage) ---\nKnifeSilver = Frost:20\n";
        /// <summary>
        /// The table lives in BepInEx's config folder, beside the plugin's other config.
        /// </summary>
        private static string TableFile => Path.Combine(BepInEx.Paths.ConfigPath, "IxleVik.WeaponStatus.txt");

        /// <summary>
        /// Parses the weapon table file, writing DefaultTable there first if the file is missing.
        /// Each line looks like "Prefab = Status:amount, ...". For example, "KnifeCopper =
        /// Bleed:18" gives the key KnifeCopper with a[0] = 18.
        /// </summary>
        private static void LoadTable()
        {
            // The dictionary is assigned before the try, so a read error still leaves it non-null
            // (possibly partly filled) and Innate does not try to load again.
            weaponTable = new Dictionary<string, float[]>();
            try
            {
                if (!File.Exists(TableFile)) File.WriteAllText(TableFile, DefaultTable);
                foreach (var raw in File.ReadAllLines(TableFile))
                {
                    // Anything after '#' is a comment, so a line that is only a comment ends up
                    // empty.
                    var line = raw.Split('#')[0].Trim();
                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' or with nothing before it, since there would be no
                    // prefab key.
                    if (eq <= 0) continue;
                    // A fresh row for each line. Statuses the line does not mention stay 0, and a
                    // line whose parts all fail to parse still gets an all-zero row, which
                    // HasInnate treats as no innate status.
                    var a = new float[Count];
                    foreach (var part in line.Substring(eq + 1).Split(','))
                    {
                        // Each part must be exactly "name:amount". Anything else, or an amount
                        // that does not parse with the invariant culture (so "1.5", never "1,5"),
                        // is skipped quietly.
                        var kv = part.Split(':');
                        if (kv.Length != 2 || !float.TryParse(kv[1].Trim(), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out float val)) continue;
                        // Status names match without regard to case, and "holy" is accepted as
                        // another name for banish. The list order follows StatusType, so "frost"
                        // lands in the Frostbite slot. Unknown names give -1 and are ignored.
                        int st = Array.FindIndex(new[] { "bleed", "frost", "poison", "rot", "burn", "shock", "banish", "madness", "sleep", "blight" },
                            s => s == (kv[0].Trim().ToLowerInvariant() == "holy" ? "banish" : kv[0].Trim().ToLowerInvariant()));
                        if (st >= 0) a[st] = val;
                    }
                    // If a prefab appears twice, the later line replaces the earlier row.
                    weaponTable[line.Substring(0, eq).Trim()] = a;
                }
                Plugin.Log.LogInfo($"Status buildup: {weaponTable.Count} weapons with innate statuses ({TableFile}).");
            }
            catch (Exception e) { Plugin.Log.LogError("Could not read the weapon status table: " + e); }
        }

        // Per-status config: flat + %, for the burst and for the over-time part.
        public static ConfigEntry<float> BleedFlat, BleedSeconds, BleedDotPercent, FrostFlat, FrostSeconds, FrostSlowPercent, FrostRadius;
        public static ConfigEntry<float> PoisonFlat, PoisonCloudSeconds, PoisonCloudRadius, PoisonCloudPercent, RotBurstPercent, RotCloudPercent;
        public static ConfigEntry<float> BurnFlat, BurnDotPercent, ShockFlat, ShockChainPercent, ShockChainRange, ShockChains, ShockLockSeconds;
        public static ConfigEntry<float> BanishFlat, BanishSeconds, BanishRadius, BanishGroundPercent, MadnessRadius, MadnessFlat, SleepPercent, SleepFlat;
        public static ConfigEntry<float> ElementPerDamage, BurnPercent, ShockPercent, HolyPercent, HolyUndeadPercent, MadnessPercent, MadnessEitrDrain;
        public static ConfigEntry<float> SleepTime, PlayerSleepTime, PoisonSeconds, RotSeconds, RotBuildupHarder;
        public static ConfigEntry<float> BurnSeconds, BurnSplashRange, HolyNoHealSeconds, MadnessSeconds, MadnessRange;
        public static ConfigEntry<float> BlightMarkDamage, BlightPercent, BlightFlat, BlightMarkSeconds, BlightRebornSeconds;

        /// <summary>
        /// Creates every ConfigEntry in this block. The fields stay null until this runs, so it has
        /// to come before any proc or buildup code reads their .Value.
        /// </summary>
        public static void BindNew(ConfigFile c)
        {
            // Used by both Proc and PlayerProc. The burst is max health × the bleed percent (the
            // boss percent on bosses) / 100, plus this value.
            BleedFlat = c.Bind("Status buildup", "Bleed flat damage", 10f, "Hemorrhage: added to its % of max health (Elden Ring adds 100 to a far bigger health bar).");
            BleedSeconds = c.Bind("Status buildup", "Bleed duration", 5f, "Seconds the target keeps bleeding after the burst; no bleed builds up on it meanwhile.");
            BleedDotPercent = c.Bind("Status buildup", "Bleed over time % of max health", 5f, "Damage of the bleeding after the burst, spread over its duration.");
            FrostFlat = c.Bind("Status buildup", "Frostbite flat damage", 3f, "Frostbite: added to its % of max health (Elden Ring adds 30 to a far bigger health bar).");
            FrostSeconds = c.Bind("Status buildup", "Frostbite slow duration", 5f, "Seconds the ground stays frozen after the burst; frost can't build up on the target meanwhile.");
            FrostSlowPercent = c.Bind("Status buildup", "Frostbite slow %", 20f, "How much slower everything on the frozen ground moves.");
            FrostRadius = c.Bind("Status buildup", "Frostbite frozen ground radius", 3.5f, "Meters around the target that freeze when frostbite bursts.");
            PoisonFlat = c.Bind("Status buildup", "Poison flat damage", 3f, "Poison: added to the burst's % of max health.");
            PoisonCloudSeconds = c.Bind("Status buildup", "Poison cloud duration", 5f, "Seconds the poison cloud lingers after the burst; poison can't build up on the target meanwhile.");
            PoisonCloudRadius = c.Bind("Status buildup", "Poison cloud radius", 3.5f, "Meters around the target the poison cloud covers.");
            PoisonCloudPercent = c.Bind("Status buildup", "Poison cloud % of max health per second", 1.5f, "Poison damage each second to everything hostile inside the cloud.");
            // Rot's burst reuses poison settings: PoisonFlat for its flat damage, and
            // PoisonCloudSeconds and PoisonCloudRadius for its cloud and lockout.
            RotBurstPercent = c.Bind("Status buildup", "Scarlet Rot burst % of max health", 8f, "Scarlet Rot: the burst (it works as poison: its flat damage, cloud size and time are poison's).");
            RotCloudPercent = c.Bind("Status buildup", "Scarlet Rot cloud % of max health per second", 1.5f, "Rot damage each second to everything hostile inside the rot cloud.");
            // Used by both patches: the fire, lightning and spirit damage of a hit, each
            // multiplied by this, becomes Burn, Shock and Banish buildup.
            ElementPerDamage = c.Bind("Status buildup", "Buildup per fire, lightning and spirit damage", 1f, "Burn / Shock / Banish buildup per point of that element's damage.");
            BurnPercent = c.Bind("Status buildup", "Burn proc percent", 15f, "Burn: fire burst as % of max health (vanilla burning follows).");
            ShockPercent = c.Bind("Status buildup", "Shock proc percent", 8f, "Shock: lightning burst as % of max health; it also staggers, and arcs to one enemy nearby for half.");
            HolyPercent = c.Bind("Status buildup", "Banish proc percent", 8f, "Banish: spirit burst as % of max health.");
            HolyUndeadPercent = c.Bind("Status buildup", "Banish proc percent vs undead", 12f, "Banish against the undead (skeletons, draugr, ghosts...).");
            MadnessPercent = c.Bind("Status buildup", "Madness proc percent", 8f, "Madness: damage as % of max health; it also staggers (and drains eitr from players).");
            MadnessEitrDrain = c.Bind("Status buildup", "Madness eitr drain", 50f, "Madness on you: % of your current eitr lost.");
            SleepTime = c.Bind("Status buildup", "Sleep time", 5f, "Seconds an enemy sleeps after the burst (a hit wakes it - with a critical); sleep can't build up on it meanwhile.");
            PlayerSleepTime = c.Bind("Status buildup", "Player drowsiness time", 5f, "Sleep on you: slowed this long after the burst.");
            SleepPercent = c.Bind("Status buildup", "Sleep burst % of max health", 15f, "Sleep: the burst before the sleep.");
            SleepFlat = c.Bind("Status buildup", "Sleep flat damage", 5f, "Sleep: added to the burst's % of max health.");
            PoisonSeconds = c.Bind("Status buildup", "Poison duration", 30f, "Poison: its damage is spread over this many seconds (slow and steady).");
            RotSeconds = c.Bind("Status buildup", "Scarlet Rot duration", 15f, "Scarlet Rot: its damage is spread over this many seconds, and the target can't heal meanwhile.");
            // Threshold multiplies the Rot threshold by this value.
            RotBuildupHarder = c.Bind("Status buildup", "Scarlet Rot buildup difficulty", 1.4f, "Scarlet Rot's meter is this much bigger (heavy, so slow to build).");
            BurnSeconds = c.Bind("Status buildup", "Burn duration", 5f, "Burn: seconds the target keeps burning after the burst; no burn builds up on it meanwhile.");
            BurnFlat = c.Bind("Status buildup", "Burn flat damage", 5f, "Burn: added to the burst's % of max health.");
            BurnDotPercent = c.Bind("Status buildup", "Burn over time % of max health", 5f, "Burn: damage of the burning after the burst, spread over its duration.");
            ShockFlat = c.Bind("Status buildup", "Shock flat damage", 3f, "Shock: added to the burst's % of max health.");
            ShockChainPercent = c.Bind("Status buildup", "Shock chain % of max health", 5f, "Shock: damage of each lightning strike that jumps on, as % of the struck target's max health.");
            ShockChainRange = c.Bind("Status buildup", "Shock chain range", 8f, "Shock: how far (meters) the lightning jumps to its next target.");
            ShockChains = c.Bind("Status buildup", "Shock chain targets", 2f, "Shock: how many more targets the lightning jumps to after the first.");
            BanishFlat = c.Bind("Status buildup", "Banish flat damage", 3f, "Banish: added to the burst's % of max health.");
            BanishSeconds = c.Bind("Status buildup", "Banish beam duration", 5f, "Banish: seconds the holy beam shines and the ground burns; banish can't build up on the target meanwhile.");
            BanishRadius = c.Bind("Status buildup", "Banish burning ground radius", 3.5f, "Banish: meters around the beam the holy fire covers.");
            BanishGroundPercent = c.Bind("Status buildup", "Banish burning ground % of max health per second", 2f, "Banish: holy damage each second to everything hostile in the burning ground (double on the undead).");
            // Shock's lockout is set from this value and not from a shock duration. The lingering
            // effect after a burst lasts this long as well.
            ShockLockSeconds = c.Bind("Status buildup", "Shock lockout", 2f, "Shock: seconds after a burst before shock can build up on that target again.");
            BurnSplashRange = c.Bind("Status buildup", "Burn splash range", 4f, "Burn: enemies this close take half the burst; burning singes those standing close.");
            HolyNoHealSeconds = c.Bind("Status buildup", "Banish no-heal time", 20f, "Banish: undead can't heal for this long.");
            MadnessSeconds = c.Bind("Status buildup", "Madness frenzy time", 5f, "Madness: seconds the enemies around the target turn on each other; madness can't build up on it meanwhile.");
            MadnessRadius = c.Bind("Status buildup", "Madness frenzy radius", 6f, "Madness: meters around the target within which enemies go mad.");
            MadnessFlat = c.Bind("Status buildup", "Madness flat damage", 3f, "Madness: added to the burst's % of max health.");
            MadnessRange = c.Bind("Status buildup", "Madness frenzy range", 15f, "Madness: how far a maddened enemy looks for another creature to attack.");
            // Read by TakePatch while the player is marked. With 25, the incoming hit is scaled by
            // 1.25; with the default 0, by 1.
            BlightMarkDamage = c.Bind("Status buildup", "Death Blight mark damage", 0f, "Death Blight: a marked target takes this % more damage while marked (0: none).");
            BlightPercent = c.Bind("Status buildup", "Death Blight burst % of max health", 15f, "Death Blight: the burst before the mark.");
            BlightFlat = c.Bind("Status buildup", "Death Blight flat damage", 5f, "Death Blight: added to the burst's % of max health.");
            BlightMarkSeconds = c.Bind("Status buildup", "Death Blight mark time", 10f, "Death Blight: seconds the target stays marked; death blight can't build up on it meanwhile.");
            BlightRebornSeconds = c.Bind("Status buildup", "Death Blight reborn time", 30f, "Death Blight: a marked target that dies rises in spectral form and fights for you this many seconds (never a boss).");
        }

        /// <summary>
        /// Returns the table row for the item's drop prefab, or null when the item, its prefab or a
        /// table entry is missing. The first call loads the table.
        /// </summary>
        public static float[] Innate(ItemDrop.ItemData item)
        {
            if (weaponTable == null) LoadTable();
            var prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            // The row is returned as stored and is not copied, so callers must not change it;
            // WeaponBuildup copies it before anything scales it.
            return prefab != null && weaponTable.TryGetValue(prefab, out var a) ? a : null;
        }

        /// Whether the weapon has an innate status of its own.
        public static bool HasInnate(ItemDrop.ItemData item)
        {
            // A weapon listed only with zero amounts counts as having no innate status.
            var a = Innate(item);
            if (a == null) return false;
            foreach (var v in a) if (v > 0) return true;
            return false;
        }

        /// Player's status imbued on their weapon: 0..6, or -1.
        public static int AffinityOf(ItemDrop.ItemData item)
        {
            // Items never infused, and a null item, give -1.
            if (item?.m_customData == null || !item.m_customData.TryGetValue(AffinityKey, out var n)) return -1;
            return Array.IndexOf(Affinities, n == "Holy" ? "Spirit" : n);      // old infusions: old naming
        }

        /// Buildup per hit: innate, plus the player's affinity.
        public static float[] WeaponBuildup(ItemDrop.ItemData item)
        {
            // A new array on every call, because DealPatch scales the result in place. Changing
            // the table row directly would alter every later hit.
            var a = new float[Count];
            var innate = Innate(item);
            if (innate != null) for (int i = 0; i < Count && i < innate.Length; i++) a[i] += innate[i];
            int aff = AffinityOf(item);
            // An affinity adds its flat AffinityBuildup only when the weapon has no innate status,
            // matching the rule SetAffinity enforces.
            if (aff >= 0 && !HasInnate(item)) a[aff] += Plugin.AffinityBuildup.Value;
            return a;
        }

        /// <summary>
        /// Decides immunity per status. The elemental statuses follow the target's Immune damage
        /// modifier: Rot uses the poison modifier, and Banish uses spirit.
        /// </summary>
        public static bool Immune(Character c, StatusType s)
        {
            var m = c.GetDamageModifiers();
            switch (s)
            {
                case StatusType.Frost: return m.GetModifier(HitData.DamageType.Frost) == HitData.DamageModifier.Immune;
                case StatusType.Poison: case StatusType.Rot: return m.GetModifier(HitData.DamageType.Poison) == HitData.DamageModifier.Immune;
                case StatusType.Burn: return m.GetModifier(HitData.DamageType.Fire) == HitData.DamageModifier.Immune;
                case StatusType.Shock: return m.GetModifier(HitData.DamageType.Lightning) == HitData.DamageModifier.Immune;
                case StatusType.Banish: return m.GetModifier(HitData.DamageType.Spirit) == HitData.DamageModifier.Immune;
                // Sleep and Death Blight never take on bosses.
                case StatusType.Sleep: return c.IsBoss();
                case StatusType.DeathBlight: return c.IsBoss();
                // Madness also spares the AnimalsVeg faction, and ForestMonsters whose prefab name
                // starts with "Wolf".
                case StatusType.Madness: return c.IsBoss() || c.m_faction == Character.Faction.AnimalsVeg || (c.m_faction == Character.Faction.ForestMonsters && Utils.GetPrefabName(c.gameObject).StartsWith("Wolf"));
            }
            // Reached only by a status not matched above, which is Bleed here. Undead are immune,
            // and so is any prefab whose lowercase name contains a token from the comma-separated
            // BleedImmune setting.
            if (c.m_faction == Character.Faction.Undead) return true;      // the undead don't bleed
            string pn = Utils.GetPrefabName(c.gameObject).ToLowerInvariant();
            // With the setting "skeleton,ghost", a prefab named "Skeleton_Poison" matches. Empty
            // tokens from stray commas are skipped so they don't match every name.
            foreach (var token in Plugin.BleedImmune.Value.ToLowerInvariant().Split(','))
                if (token.Trim().Length > 0 && pn.Contains(token.Trim())) return true;
            return false;
        }

        /// Buildup needed to burst: grows with max health, higher on bosses and for Scarlet Rot.
        public static float Threshold(Character c, Meter m, int s)
        {
            // For example, with a base of 100 and 0.5 per point of health, a target with 400 max
            // health needs 300. A boss multiplier of 2 raises that to 600, and the Rot multiplier
            // and ResistMult then scale it further.
            float t = Plugin.ResistBase.Value + c.GetMaxHealth() * Plugin.ResistPerHealth.Value;
            if (c.IsBoss()) t *= Plugin.BossResistMult.Value;
            if (s == (int)StatusType.Rot) t *= RotBuildupHarder.Value;      // heavy: slower to build
            return t * m.ResistMult[s];
        }

        /// A player's resistance to the statuses.
        public static Stat ResistStat(int s) { return s > (int)StatusType.Rot ? Stat.Mind : Stat.Endurance; }
        /// <summary>
        /// The player's threshold grows with twice the effective Endurance (Bleed through Rot) or
        /// Mind (Burn onward). With PlayerResist 100 and Endurance 15, a Bleed threshold is (100 +
        /// 30) × ResistMult.
        /// </summary>
        public static float PlayerThreshold(int s) { return (Plugin.PlayerResist.Value + Stats.Effective(SoulsData.EffStats[(int)ResistStat(s)]) * 2f) * PlayerMeter.ResistMult[s]; }

        /// <summary>
        /// Fires a status on a non-player target. It resets that meter, raises its ResistMult, sets
        /// the lockout and side effects for that status, then deals one burst hit credited to the
        /// player.
        /// </summary>
        private static void Proc(Character c, Meter m, StatusType s, Player by)
        {
            int i = (int)s;
            // The meter empties before the burst, so the burst hit cannot cross the threshold
            // again.
            m.Value[i] = 0f;
            m.ResistMult[i] *= Plugin.ResistGrowth.Value;
            m.LastProc = Time.time;
            float hp = c.GetMaxHealth();
            // A stagger multiplier of 0 means the burst itself does not stagger. Setting the
            // attacker credits the kill and effects to the player.
            var hit = new HitData { m_point = c.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit, m_staggerMultiplier = 0f };
            hit.SetAttacker(by);
            switch (s)
            {
                case StatusType.Bleed:
                    // With 500 max health, a bleed percent of 10 and the default flat 10, the
                    // burst is 50 + 10 = 60 generic damage, followed by a bleed over time of 5% of
                    // 500 = 25 spread over BleedSeconds.
                    hit.m_damage.m_damage = hp * (c.IsBoss() ? Plugin.BleedBossPercent.Value : Plugin.BleedPercent.Value) / 100f + BleedFlat.Value;
                    m.BleedUntil = Time.time + BleedSeconds.Value;
                    StatusEffects.AddDot(c, by, hp * BleedDotPercent.Value / 100f, BleedSeconds.Value, bleed: true);
                    StatusFx.Burst(c, s);
                    break;
                case StatusType.Frost:
                    hit.m_damage.m_damage = hp * Plugin.FrostbitePercent.Value / 100f + FrostFlat.Value;
                    m.FrostbiteUntil = Time.time + FrostSeconds.Value;
                    StatusZone.Make(StatusType.Frost, c, by, FrostSeconds.Value, FrostRadius.Value);
                    StatusFx.Burst(c, s);
                    break;
                case StatusType.Poison:
                    hit.m_damage.m_damage = hp * Plugin.PoisonPercent.Value / 100f + PoisonFlat.Value;
                    m.PoisonUntil = Time.time + PoisonCloudSeconds.Value;
                    StatusZone.Make(StatusType.Poison, c, by, PoisonCloudSeconds.Value, PoisonCloudRadius.Value);
                    StatusFx.Burst(c, s);
                    break;
                case StatusType.Rot:
                    // Rot bursts with its own percent but poison's flat damage and cloud settings,
                    // and its lockout lasts as long as the cloud.
                    hit.m_damage.m_damage = hp * RotBurstPercent.Value / 100f + PoisonFlat.Value;
                    m.RotUntil = Time.time + PoisonCloudSeconds.Value;
                    StatusZone.Make(StatusType.Rot, c, by, PoisonCloudSeconds.Value, PoisonCloudRadius.Value);
                    StatusFx.Burst(c, s);
                    break;
                case StatusType.Burn:
                    hit.m_damage.m_damage = hp * BurnPercent.Value / 100f + BurnFlat.Value;
                    m.BurnUntil = Time.time + BurnSeconds.Value;
                    StatusEffects.AddDot(c, by, hp * BurnDotPercent.Value / 100f, BurnSeconds.Value);
                    StatusFx.Burst(c, s);
                    StatusFx.Linger(c, s, BurnSeconds.Value);
                    break;
                case StatusType.Shock:
                    hit.m_damage.m_damage = hp * ShockPercent.Value / 100f + ShockFlat.Value;
                    // Shock blocks further buildup only for the short lockout, after the arc chain
                    // starts from the target.
                    m.ShockUntil = Time.time + ShockLockSeconds.Value;
                    StatusFx.Burst(c, s);
                    ShockChain.Start(c, by);
                    StatusFx.Linger(c, s, ShockLockSeconds.Value);
                    break;
                case StatusType.Banish:
                    bool undead = c.m_faction == Character.Faction.Undead;
                    if (undead) StatusEffects.BlockHealing(c, HolyNoHealSeconds.Value);
                    // Banish deals spirit damage, not generic damage, so the target's spirit
                    // modifiers apply. Undead take the larger percent and also lose healing for
                    // HolyNoHealSeconds.
                    hit.m_damage.m_spirit = hp * (undead ? HolyUndeadPercent.Value : HolyPercent.Value) / 100f + BanishFlat.Value;
                    m.BanishUntil = Time.time + BanishSeconds.Value;
                    StatusZone.Make(StatusType.Banish, c, by, BanishSeconds.Value, BanishRadius.Value);
                    StatusFx.Burst(c, s);
                    break;
                case StatusType.Madness:
                    hit.m_damage.m_damage = hp * MadnessPercent.Value / 100f + MadnessFlat.Value;
                    m.MadnessUntil = Time.time + MadnessSeconds.Value;
                    StatusFx.Burst(c, s);
                    // Maddens every live, non-player, untamed character that is not immune to
                    // Madness and is within MadnessRadius, the target included.
                    foreach (var other in Character.GetAllCharacters())             // nearby turn on each other
                        if (other != null && !other.IsDead() && !other.IsPlayer() && !other.IsTamed() && !Immune(other, StatusType.Madness)
                            && (other == c || Vector3.Distance(other.transform.position, c.transform.position) <= MadnessRadius.Value))
                        {
                            StatusEffects.Madden(other, MadnessSeconds.Value);
                            StatusFx.Linger(other, s, MadnessSeconds.Value);
                        }
                    break;
                // Sleep sets no timestamp here. Its SleepUntil is written by Sleep after the burst
                // hit, below.
                case StatusType.Sleep:
                    hit.m_damage.m_damage = hp * SleepPercent.Value / 100f + SleepFlat.Value;
                    StatusFx.Burst(c, s);
                    break;
                case StatusType.DeathBlight:
                    hit.m_damage.m_damage = hp * BlightPercent.Value / 100f + BlightFlat.Value;
                    StatusFx.Burst(c, s);
                    // Death Blight's lockout is the mark itself: DealPatch skips Death Blight on
                    // marked targets, and Tick holds the meter just under full.
                    StatusEffects.MarkForDeath(c, by);
                    StatusFx.Linger(c, s, BlightMarkSeconds.Value);
                    break;
            }
            // Raises the guard only for the burst hit, so DealPatch returns at once and the
            // burst's own damage adds no buildup. finally clears the guard even if Damage throws.
            inProc = true;
            try { c.Damage(hit); }
            finally { inProc = false; }
            // Sleep starts after the burst has landed, so the health recorded as SleepHealth is
            // the health after the burst.
            if (s == StatusType.Sleep)
            {
                Sleep(c, m);
                SleepMark.Put(c, SleepTime.Value);
            }
            StatusHud.Flash(c, s);
            Plugin.Log.LogInfo($"Status proc: {Names[i]} on {c.m_name}");
        }

        /// <summary>
        /// Fires a status on the local player. The damage matches Proc, except that bleed always
        /// uses the non-boss percent, banish has no undead case, and the hit has no attacker.
        /// </summary>
        private static void PlayerProc(Player p, StatusType s)
        {
            int i = (int)s;
            // When a talisman shrugs the status off, the meter still empties but ResistMult and
            // LastProc are left as they are, and the status has no effect.
            if (TalismanEffects.ShrugOff())
            {
                PlayerMeter.Value[i] = 0f;
                p.Message(MessageHud.MessageType.Center, $"<color=#{ColorUtility.ToHtmlStringRGB(Colors[i])}>{Names[i]}</color> shrugged off");
                Plugin.Log.LogInfo($"Status proc on you shrugged off (Bog Witch's Charm): {Names[i]}");
                return;
            }
            PlayerMeter.Value[i] = 0f;
            PlayerMeter.ResistMult[i] *= Plugin.ResistGrowth.Value;
            PlayerMeter.LastProc = Time.time;
            float hp = p.GetMaxHealth();
            // HitType EnemyHit with no attacker set, so the burst is not credited to any
            // character.
            var hit = new HitData { m_point = p.GetCenterPoint(), m_hitType = HitData.HitType.EnemyHit, m_staggerMultiplier = 0f };
            switch (s)
            {
                case StatusType.Bleed:
                    hit.m_damage.m_damage = hp * Plugin.BleedPercent.Value / 100f + BleedFlat.Value;
                    PlayerBleedUntil = Time.time + BleedSeconds.Value;
                    // The damage over time is passed a null source, since no character owns the
                    // player's bleed.
                    StatusEffects.AddDot(p, null, hp * BleedDotPercent.Value / 100f, BleedSeconds.Value, bleed: true);
                    StatusFx.Burst(p, s); break;
                case StatusType.Frost:
                    hit.m_damage.m_damage = hp * Plugin.FrostbitePercent.Value / 100f + FrostFlat.Value;
                    PlayerFrostbiteUntil = Time.time + FrostSeconds.Value;
                    StatusZone.Make(StatusType.Frost, p, null, FrostSeconds.Value, FrostRadius.Value);
                    StatusFx.Burst(p, s); break;
                case StatusType.Poison:
                    hit.m_damage.m_damage = hp * Plugin.PoisonPercent.Value / 100f + PoisonFlat.Value;
                    PlayerPoisonUntil = Time.time + PoisonCloudSeconds.Value;
                    StatusZone.Make(StatusType.Poison, p, null, PoisonCloudSeconds.Value, PoisonCloudRadius.Value);
                    StatusFx.Burst(p, s); break;
                case StatusType.Rot:
                    hit.m_damage.m_damage = hp * RotBurstPercent.Value / 100f + PoisonFlat.Value;
                    PlayerRotUntil = Time.time + PoisonCloudSeconds.Value;
                    StatusZone.Make(StatusType.Rot, p, null, PoisonCloudSeconds.Value, PoisonCloudRadius.Value);
                    StatusFx.Burst(p, s); break;
                case StatusType.Burn:
                    hit.m_damage.m_damage = hp * BurnPercent.Value / 100f + BurnFlat.Value;
                    PlayerBurnUntil = Time.time + BurnSeconds.Value;
                    StatusEffects.AddDot(p, null, hp * BurnDotPercent.Value / 100f, BurnSeconds.Value);
                    StatusFx.Burst(p, s);
                    StatusFx.Linger(p, s, BurnSeconds.Value);
                    break;
                case StatusType.Shock:
                    hit.m_damage.m_damage = hp * ShockPercent.Value / 100f + ShockFlat.Value;
                    PlayerShockUntil = Time.time + ShockLockSeconds.Value;
                    StatusFx.Burst(p, s);
                    ShockChain.Start(p, null);
                    StatusFx.Linger(p, s, ShockLockSeconds.Value);
                    break;
                case StatusType.Banish:
                    hit.m_damage.m_spirit = hp * HolyPercent.Value / 100f + BanishFlat.Value;
                    PlayerBanishUntil = Time.time + BanishSeconds.Value;
                    StatusZone.Make(StatusType.Banish, p, null, BanishSeconds.Value, BanishRadius.Value);
                    StatusFx.Burst(p, s); break;
                case StatusType.Madness:
                    hit.m_damage.m_damage = hp * MadnessPercent.Value / 100f + MadnessFlat.Value;
                    // Drains a share of current eitr, not of maximum: with 50% and 80 eitr, 40 is
                    // used.
                    p.UseEitr(p.GetEitr() * MadnessEitrDrain.Value / 100f);
                    StatusFx.Burst(p, s); break;
                case StatusType.Sleep:
                    hit.m_damage.m_damage = hp * SleepPercent.Value / 100f + SleepFlat.Value;
                    // Player sleep only sets this timestamp. Unlike Sleep for enemies, it does not
                    // stop any AI or animation here.
                    PlayerSleepUntil = Time.time + PlayerSleepTime.Value;
                    StatusFx.Burst(p, s); break;
                case StatusType.DeathBlight:
                    hit.m_damage.m_damage = hp * BlightPercent.Value / 100f + BlightFlat.Value;
                    // The player's mark is a timestamp in StatusEffects; TakePatch reads it to
                    // raise incoming damage.
                    StatusEffects.PlayerMarkUntil = Time.time + BlightMarkSeconds.Value;
                    StatusFx.Burst(p, s);
                    StatusFx.Linger(p, s, BlightMarkSeconds.Value);
                    break;
            }
            p.Damage(hit);
            p.Message(MessageHud.MessageType.Center, $"<color=#{ColorUtility.ToHtmlStringRGB(Colors[i])}>{ProcText[i]}</color>");
            Plugin.Log.LogInfo($"Status proc on you: {Names[i]}");
        }

        /// <summary>
        /// Per-frame upkeep. Sleep and StatusEffects advance first, then Death Blight holding, then
        /// decay and resistance resets for enemies and for the player.
        /// </summary>
        public static void Tick()
        {
            float now = Time.time, dt = Time.deltaTime;
            TickSleep();
            StatusEffects.Tick();
            // A marked target keeps its death blight meter full.
            foreach (var kv in Meters)
                if (kv.Key != null && StatusEffects.IsMarked(kv.Key))
                {
                    // Pins a marked target's Death Blight meter at 99.9% of its threshold, so it
                    // reads as nearly full but never reaches the proc line. LastHit is refreshed
                    // too, so Decay's delay never runs out while the mark lasts.
                    int d = (int)StatusType.DeathBlight;
                    kv.Value.Value[d] = Threshold(kv.Key, kv.Value, d) * 0.999f;
                    kv.Value.LastHit[d] = now;
                    kv.Value.BlightHeld = true;
                }
                else if (kv.Value.BlightHeld)
                {
                    // Clears the pinned meter once, on the first tick after the mark ends, rather
                    // than leaving it to decay.
                    kv.Value.Value[(int)StatusType.DeathBlight] = 0f;
                    kv.Value.BlightHeld = false;
                }
            // Dead characters are collected and removed after the loop, since removing from a
            // Dictionary while enumerating it throws.
            var gone = new List<Character>();
            foreach (var kv in Meters)
            {
                var c = kv.Key;
                // Unity's overloaded == reports a destroyed character as null. Its entry is still
                // removed, because the key is the same reference.
                if (c == null || c.IsDead()) { gone.Add(c); continue; }
                // The threshold is passed as a lambda, so Decay drains in proportion to this
                // target's own current threshold.
                Decay(kv.Value, now, dt, s => Threshold(c, kv.Value, s));
                // An enemy's resistance growth resets only when ResistResetTime has passed since
                // its last proc and every meter is empty.
                if (now - kv.Value.LastProc > Plugin.ResistResetTime.Value && Array.TrueForAll(kv.Value.Value, v => v <= 0f))
                    for (int i = 0; i < Count; i++) kv.Value.ResistMult[i] = 1f;
            }
            foreach (var c in gone) Meters.Remove(c);
            // Player meters update only when a local player exists and SoulsData.Ensure() returns
            // true, because PlayerThreshold reads SoulsData.EffStats.
            if (Player.m_localPlayer != null && SoulsData.Ensure())
            {
                Decay(PlayerMeter, now, dt, PlayerThreshold);
                // The player's reset checks only the time since the last proc, not whether the
                // meters are empty.
                if (now - PlayerMeter.LastProc > Plugin.ResistResetTime.Value)
                    for (int i = 0; i < Count; i++) PlayerMeter.ResistMult[i] = 1f;
            }
        }

        /// <summary>
        /// Drains each meter that has had no buildup for DecayDelay seconds. With a threshold of
        /// 300 and DecayPerSecond 10, it loses 30 per second and empties in 10 s. It never goes
        /// below 0.
        /// </summary>
        private static void Decay(Meter m, float now, float dt, Func<int, float> threshold)
        {
            for (int s = 0; s < Count; s++)
                if (m.Value[s] > 0f && now - m.LastHit[s] > Plugin.DecayDelay.Value)
                    m.Value[s] = Mathf.Max(0f, m.Value[s] - threshold(s) * Plugin.DecayPerSecond.Value / 100f * dt);
        }

        // === Sleep ===
        private static readonly HarmonyLib.AccessTools.FieldRef<Character, Animator> Anim = RhSafe.FieldRef<Character, Animator>("m_animator", "IxleVik\\StatusBuildup.cs", 506);
        /// <summary>
        /// Characters that Sleep has frozen and that TickSleep still has to watch.
        /// </summary>
        private static readonly List<Character> sleeping = new List<Character>();

        /// <summary>
        /// Time.time until which the player counts as asleep. AddBuildup and PlayerProc both use
        /// it.
        /// </summary>
        public static float PlayerSleepUntil = 0f;
        /// <summary>
        /// Puts an enemy to sleep by turning off its AI and setting its animator speed to 0. Wake
        /// reverses this.
        /// </summary>
        private static void Sleep(Character c, Meter m)
        {
            m.SleepUntil = Time.time + SleepTime.Value;
            m.SleepHealth = c.GetHealth();
            // The 0.5 s grace lets the stagger and hit reactions of the burst play out without
            // waking the target; TickSleep keeps resetting SleepHealth during it.
            m.SleepGrace = Time.time + 0.5f;          // the burst's own hit doesn't wake it
            var ai = c.GetBaseAI();
            if (ai != null) ai.enabled = false;
            var anim = Anim(c);
            if (anim != null) anim.speed = 0f;
            if (!sleeping.Contains(c)) sleeping.Add(c);
        }
        public static bool IsAsleep(Character c)
        {
            // Only characters with a Meter can be asleep; having no entry counts as awake.
            return c != null && Meters.TryGetValue(c, out var m) && Time.time < m.SleepUntil;
        }
        /// <summary>
        /// Undoes Sleep: it zeroes SleepUntil, turns the AI back on, restores a frozen animator and
        /// removes the sleep mark and the list entry. It can be called for a character that is not
        /// asleep.
        /// </summary>
        public static void Wake(Character c)
        {
            if (c == null) return;
            if (Meters.TryGetValue(c, out var m)) m.SleepUntil = 0f;
            var ai = c.GetBaseAI();
            if (ai != null) ai.enabled = true;
            var anim = Anim(c);
            // Only an animator slowed below 0.5 goes back to speed 1, so one that another effect
            // has set faster is left alone.
            if (anim != null && anim.speed < 0.5f) anim.speed = 1f;
            SleepMark.Remove(c);
            sleeping.Remove(c);
        }
        private static void TickSleep()
        {
            // Walks backwards because both RemoveAt and Wake remove the current entry from the
            // list.
            for (int i = sleeping.Count - 1; i >= 0; i--)
            {
                var c = sleeping[i];
                if (c == null || c.IsDead()) { sleeping.RemoveAt(i); continue; }
                // The burst's stagger-cancels (hit/stun/pushed/staggering) must not wake it.
                if (Meters.TryGetValue(c, out var grace) && Time.time < grace.SleepGrace)
                {
                    // During the grace period the current health becomes the new baseline, so
                    // damage from the burst cannot count as a waking hit.
                    grace.SleepHealth = c.GetHealth();
                    var animG = Anim(c); if (animG != null) animG.speed = 0f;
                    continue;
                }
                // Wakes when the sleep time runs out or health falls more than 0.5 below the
                // baseline. Chip damage under half a point lets it sleep on.
                if (!IsAsleep(c) || (Meters.TryGetValue(c, out var m) && c.GetHealth() < m.SleepHealth - 0.5f)) Wake(c);
                else
                {
                    var anim = Anim(c);
                    // Freezes the animator again each frame, in case something else has started
                    // it.
                    if (anim != null && anim.speed > 0f) anim.speed = 0f;
                }
            }
        }

        /// <summary>
        /// Adds a given amount of one status from any source other than DealPatch. The same
        /// immunity and lockout rules apply, and the target's own threshold decides whether a proc
        /// fires.
        /// </summary>
        public static void AddBuildup(Character target, StatusType s, float amount)
        {
            var player = Player.m_localPlayer;
            // A zero or negative amount, a dead target and an immune target are all ignored before
            // any meter is created.
            if (target == null || amount <= 0f || target.IsDead() || Immune(target, s)) return;
            // Each lockout line reads the player's static stamp when the target is the player, or
            // the target's Meter otherwise. A target with no Meter uses 0, which is never locked.
            if (s == StatusType.Bleed && Time.time < (target == player ? PlayerBleedUntil : Meters.TryGetValue(target, out var bleedMeter) ? bleedMeter.BleedUntil : 0f)) return;
            if (s == StatusType.Frost && Time.time < (target == player ? PlayerFrostbiteUntil : Meters.TryGetValue(target, out var frostMeter) ? frostMeter.FrostbiteUntil : 0f)) return;
            if (s == StatusType.Poison && Time.time < (target == player ? PlayerPoisonUntil : Meters.TryGetValue(target, out var poisonMeter) ? poisonMeter.PoisonUntil : 0f)) return;
            if (s == StatusType.Rot && Time.time < (target == player ? PlayerRotUntil : Meters.TryGetValue(target, out var rotMeter) ? rotMeter.RotUntil : 0f)) return;
            if (s == StatusType.Burn && Time.time < (target == player ? PlayerBurnUntil : Meters.TryGetValue(target, out var burnMeter) ? burnMeter.BurnUntil : 0f)) return;
            if (s == StatusType.Shock && Time.time < (target == player ? PlayerShockUntil : Meters.TryGetValue(target, out var shockMeter) ? shockMeter.ShockUntil : 0f)) return;
            if (s == StatusType.Banish && Time.time < (target == player ? PlayerBanishUntil : Meters.TryGetValue(target, out var banishMeter) ? banishMeter.BanishUntil : 0f)) return;
            if (s == StatusType.Madness && target != player && Meters.TryGetValue(target, out var madnessMeter) && Time.time < madnessMeter.MadnessUntil) return;
            if (s == StatusType.Sleep && (target == player ? Time.time < PlayerSleepUntil : Meters.TryGetValue(target, out var sleepMeter) && Time.time < sleepMeter.SleepUntil)) return;

            if (target == player)
            {
                // Player buildup goes straight into PlayerMeter and fires PlayerProc at
                // PlayerThreshold.
                PlayerMeter.Value[(int)s] += amount;
                PlayerMeter.LastHit[(int)s] = Time.time;
                if (PlayerMeter.Value[(int)s] >= PlayerThreshold((int)s)) PlayerProc(player, s);
                return;
            }
            // The first buildup on an enemy creates its Meter. The proc is credited to the local
            // player, who may be null.
            if (!Meters.TryGetValue(target, out var m)) Meters[target] = m = new Meter();
            m.Value[(int)s] += amount;
            m.LastHit[(int)s] = Time.time;
            if (m.Value[(int)s] >= Threshold(target, m, (int)s)) Proc(target, m, s, player);
        }

        /// Runs code with the proc guard on: the hits it deals are real, but they don't build more status.
        public static void InProc(Action a)
        {
            // Saves the previous flag and restores it afterwards, rather than clearing it, so
            // nested calls keep the guard up until the outermost one finishes.
            bool was = inProc;
            inProc = true;
            try { a(); }
            finally { inProc = was; }
        }

        /// <summary>
        /// Runs before Character.Damage for each hit, so it sees the hit's damage before the
        /// target's resistances apply.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        internal static class DealPatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Returns at once for a proc's own hit or an InProc hit, so status damage never
                // builds more status.
                if (inProc || hit == null) return;
                var player = Player.m_localPlayer;
                // Only hits the local player deals to other live characters count, and only once
                // the player's stats are available.
                if (player == null || __instance == player || __instance.IsDead() || hit.GetAttacker() != player || !SoulsData.Ensure()) return;
                try
                {
                    if (!Meters.TryGetValue(__instance, out var m)) Meters[__instance] = m = new Meter();

                    // Damage multipliers from status effects on the target scale the hit here. The
                    // elemental buildup below is read after this scaling.
                    float mult = StatusEffects.DamageTakenMult(__instance);
                    if (mult != 1f) hit.m_damage.Modify(mult);

                    var weapon = player.GetCurrentWeapon();
                    float[] buildup = WeaponBuildup(weapon);
                    // Greases add into the same array before any scaling, so Arcane, Faith and
                    // power attacks also boost grease buildup.
                    Greases.Add(player, buildup);                                    // a grease adds its status for a few hits
                    buildup[(int)StatusType.Bleed] *= TalismanEffects.BleedMult(weapon);    // a talisman's bleed
                    // Frost and poison damage already in the hit add buildup at their own
                    // per-damage rates, on top of the weapon's.
                    buildup[(int)StatusType.Frost] += hit.m_damage.m_frost * Plugin.FrostPerDamage.Value;
                    buildup[(int)StatusType.Poison] += hit.m_damage.m_poison * Plugin.PoisonPerDamage.Value;
                    TalismanEffects.Buildup(buildup);                                      // a talisman's statuses
                    buildup[(int)StatusType.Burn] += hit.m_damage.m_fire * ElementPerDamage.Value;
                    buildup[(int)StatusType.Shock] += hit.m_damage.m_lightning * ElementPerDamage.Value;
                    buildup[(int)StatusType.Banish] += hit.m_damage.m_spirit * ElementPerDamage.Value;

                    // With 20 effective Arcane and 2 per point, skill is 1 + 20 × 2 / 100 = 1.4.
                    // It scales only Bleed, Poison and Rot, after every source above has been
                    // added.
                    float skill = 1f + Stats.Effective(SoulsData.EffStats[(int)Stat.Arcane]) * Plugin.ArcaneBuildupPerPoint.Value / 100f;
                    buildup[(int)StatusType.Bleed] *= skill;        // Arcane raises the buildup from every source
                    buildup[(int)StatusType.Poison] *= skill;
                    buildup[(int)StatusType.Rot] *= skill;
                    // Runs after the Arcane step and before the Faith step.
                    TalismanEffects.BuildupOn(__instance, buildup);      // a talisman's status against this target

                    // Faith uses the same per-point rate as Arcane but scales only Burn, Shock and
                    // Banish. Frost, Madness, Sleep and Death Blight get neither stat bonus.
                    float elementSkill = 1f + Stats.Effective(SoulsData.EffStats[(int)Stat.Faith]) * Plugin.ArcaneBuildupPerPoint.Value / 100f;
                    buildup[(int)StatusType.Burn] *= elementSkill;        // Faith: the elemental statuses
                    buildup[(int)StatusType.Shock] *= elementSkill;
                    buildup[(int)StatusType.Banish] *= elementSkill;

                    // A power attack multiplies every status, after the stat scaling.
                    if (Secondary(player))
                        for (int i = 0; i < Count; i++) buildup[i] *= Plugin.PowerAttackBuildup.Value;

                    for (int i = 0; i < Count; i++)
                    {
                        // The same immunity and lockout checks as AddBuildup, applied to this
                        // target's Meter. Each status is checked and can proc on its own within
                        // one hit.
                        if (buildup[i] <= 0f || Immune(__instance, (StatusType)i)) continue;
                        if (i == (int)StatusType.DeathBlight && StatusEffects.IsMarked(__instance)) continue;   // already marked
                        if (i == (int)StatusType.Bleed && Time.time < m.BleedUntil) continue;       // one at a time per status
                        if (i == (int)StatusType.Frost && Time.time < m.FrostbiteUntil) continue;
                        if (i == (int)StatusType.Poison && Time.time < m.PoisonUntil) continue;
                        if (i == (int)StatusType.Rot && Time.time < m.RotUntil) continue;
                        if (i == (int)StatusType.Burn && Time.time < m.BurnUntil) continue;
                        if (i == (int)StatusType.Shock && Time.time < m.ShockUntil) continue;
                        if (i == (int)StatusType.Banish && Time.time < m.BanishUntil) continue;
                        if (i == (int)StatusType.Madness && Time.time < m.MadnessUntil) continue;
                        if (i == (int)StatusType.Sleep && Time.time < m.SleepUntil) continue;        // no sleep on a sleeper
                        m.Value[i] += buildup[i];
                        m.LastHit[i] = Time.time;
                        // Proc can run more than once for one hit if several meters cross their
                        // thresholds.
                        if (m.Value[i] >= Threshold(__instance, m, i)) Proc(__instance, m, (StatusType)i, player);
                    }
                }
                catch (Exception e) { Plugin.Log.LogError("Status buildup failed: " + e); }
            }
        }

        /// <summary>
        /// Runs before Character.ApplyDamage, to feed status buildup from damage the local player
        /// receives.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        internal static class TakePatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                var player = Player.m_localPlayer;
                // Only the local player, while alive and with stats loaded.
                if (__instance != player || hit == null || player.IsDead() || !SoulsData.Ensure()) return;
                var attacker = hit.GetAttacker();
                // Hits with no attacker, or from another player, build nothing here.
                if (attacker == null || attacker is Player) return;
                try
                {
                    if (Time.time < StatusEffects.PlayerMarkUntil)         // Death Blight's mark
                        hit.m_damage.Modify(1f + BlightMarkDamage.Value / 100f);
                    // Only the elemental statuses (Frost, Poison, Burn, Shock, Banish) build up
                    // from incoming hits. Other statuses reach the player only through AddBuildup.
                    float[] buildup = new float[Count];
                    buildup[(int)StatusType.Frost] = hit.m_damage.m_frost * Plugin.FrostPerDamage.Value;
                    buildup[(int)StatusType.Poison] = hit.m_damage.m_poison * Plugin.PoisonPerDamage.Value;
                    buildup = Grow(buildup);
                    buildup[(int)StatusType.Burn] = hit.m_damage.m_fire * ElementPerDamage.Value;
                    buildup[(int)StatusType.Shock] = hit.m_damage.m_lightning * ElementPerDamage.Value;
                    buildup[(int)StatusType.Banish] = hit.m_damage.m_spirit * ElementPerDamage.Value;
                    // Each status with positive buildup, not locked out, is added to PlayerMeter
                    // and checked against PlayerThreshold on its own.
                    for (int i = 0; i < Count; i++)
                    {
                        if (buildup[i] <= 0f) continue;
                        if (i == (int)StatusType.Bleed && Time.time < PlayerBleedUntil) continue;
                        if (i == (int)StatusType.Frost && Time.time < PlayerFrostbiteUntil) continue;
                        if (i == (int)StatusType.Poison && Time.time < PlayerPoisonUntil) continue;
                        if (i == (int)StatusType.Rot && Time.time < PlayerRotUntil) continue;
                        if (i == (int)StatusType.Burn && Time.time < PlayerBurnUntil) continue;
                        if (i == (int)StatusType.Shock && Time.time < PlayerShockUntil) continue;
                        if (i == (int)StatusType.Banish && Time.time < PlayerBanishUntil) continue;
                        PlayerMeter.Value[i] += buildup[i];
                        PlayerMeter.LastHit[i] = Time.time;
                        if (PlayerMeter.Value[i] >= PlayerThreshold(i)) PlayerProc(player, (StatusType)i);
                    }
                }
                catch (Exception e) { Plugin.Log.LogError("Player status buildup failed: " + e); }
            }
        }

        /// <summary>
        /// Pads an array to Count entries by copying it into a zeroed one. An array that is already
        /// long enough comes back unchanged.
        /// </summary>
        private static float[] Grow(float[] a)
        {
            if (a.Length >= Count) return a;
            var b = new float[Count]; Array.Copy(a, b, a.Length); return b;
        }

        /// Arcs lightning from a target to the nearest enemy within 6 meters.
        private static void Arc(Character from, Player by, float damage)
        {
            // The nearest qualifying enemy wins. Starting the search at 6 keeps anything 6 meters
            // or farther out.
            Character pick = null;
            float best = 6f;
            foreach (var other in Character.GetAllCharacters())
            {
                // Skips the source, the player and dead characters, and anything BaseAI does not
                // count as an enemy of the player.
                if (other == from || other == by || other.IsDead() || !BaseAI.IsEnemy(by, other)) continue;
                float d = Vector3.Distance(other.transform.position, from.transform.position);
                if (d < best) { best = d; pick = other; }
            }
            if (pick == null || damage <= 0f) return;
            // The arc is lightning damage credited to the player. It is not wrapped in InProc, so
            // DealPatch sees it like any other hit by the player.
            var hit = new HitData { m_point = pick.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
            hit.m_damage.m_lightning = damage;
            hit.SetAttacker(by);
            pick.Damage(hit);
        }

        // === Commands ===

        public static string SetAffinity(Player p, string name)
        {
            // Works on the weapon in hand. Items that Stats.ScalingOf gives no scaling entries are
            // refused.
            var weapon = p?.GetCurrentWeapon();
            if (weapon == null || Stats.ScalingOf(weapon).Length == 0) return "Equip a weapon first.";
            if (HasInnate(weapon)) return "This weapon has an innate status and can't take an affinity.";
            // "none" in any case removes the stored affinity.
            if (name.ToLowerInvariant() == "none") { weapon.m_customData.Remove(AffinityKey); return "Affinity removed."; }
            int i = Array.FindIndex(Affinities, a => a.ToLowerInvariant() == name.ToLowerInvariant());
            // Refuses names that match nothing as well as the "-" placeholders. It lists the first
            // seven affinities, which are the real ones, plus None.
            if (i < 0 || Affinities[i] == "-") return "Affinities: " + string.Join(", ", Affinities, 0, 7) + ", None";
            // Stored in the item's custom data under AffinityKey, so AffinityOf and WeaponBuildup
            // pick it up on the next hit.
            weapon.m_customData[AffinityKey] = Affinities[i];
            return Localization.instance.Localize(weapon.m_shared.m_name) + " now has the " + Affinities[i] + " affinity.";
        }
    }
}
