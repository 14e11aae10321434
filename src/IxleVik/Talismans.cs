/*
 * Holds the static catalogue of talismans and the state around wearing them. Each talisman is a
 * Def record in All, keyed by one of the string id constants. Its tier sets its display colour and
 * scroll icon. MoveMap can tie an id to the attack kinds it affects, and AffectedWeapons scans the
 * item database for craftable weapons with those moves, caching the names until the moveset
 * version changes. Equipped ids are stored per slot through SoulsData, and Owns, Equip, Has and
 * Options read and write that storage. Icons are loaded from PNG files beside the plugin assembly
 * and cached by file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CaldeNia.Sim;
using UnityEngine;

namespace IxleVik
{
    public static class Talismans
    {
        /// <summary>
        /// The order runs from Common to Legendary. TierName and TierScrollIcon use the member
        /// names through ToString, so renaming a member changes displayed text and the scroll icon
        /// file name, which becomes "scroll_" plus the lower-cased name.
        /// </summary>
        public enum Tier { Common, Uncommon, Rare, Epic, Legendary }

        /// <summary>
        /// Every id carries the same "RS_Tal_" prefix. Ids are the keys of MoveMap, the values
        /// saved in the "Talisman.&lt;slot&gt;" entries, and part of the icon file name
        /// "talisman_&lt;id&gt;.png". Changing one orphans saved slots and icons that use the old
        /// string.
        /// </summary>
        public const string GreydwarfPebble = "RS_Tal_GreydwarfPebble";
        public const string DeerHide = "RS_Tal_DeerHide";
        public const string BoarTusk = "RS_Tal_BoarTusk";
        public const string NeckScale = "RS_Tal_NeckScale";
        public const string Fletcher = "RS_Tal_Fletcher";
        public const string EikthyrAntler = "RS_Tal_EikthyrAntler";
        public const string TrollKnuckle = "RS_Tal_TrollKnuckle";
        public const string HuginFeather = "RS_Tal_HuginFeather";
        public const string CoreWood = "RS_Tal_CoreWood";
        public const string GreydwarfBrute = "RS_Tal_GreydwarfBrute";
        public const string ElderRootbind = "RS_Tal_ElderRootbind";
        public const string HildirStitch = "RS_Tal_HildirStitch";
        public const string BjornClaw = "RS_Tal_BjornClaw";
        public const string SkeletonArcher = "RS_Tal_SkeletonArcher";
        public const string BurialCandle = "RS_Tal_BurialCandle";
        public const string TrollHide = "RS_Tal_TrollHide";
        public const string HaldorDice = "RS_Tal_HaldorDice";
        public const string GhostLight = "RS_Tal_GhostLight";
        public const string BrennaEmber = "RS_Tal_BrennaEmber";
        public const string RancidRemains = "RS_Tal_RancidRemains";
        public const string ElderBrand = "RS_Tal_ElderBrand";
        public const string TrollSpite = "RS_Tal_TrollSpite";
        public const string HuginMuninPact = "RS_Tal_HuginMuninPact";
        public const string BlobJelly = "RS_Tal_BlobJelly";
        public const string DraugrArcher = "RS_Tal_DraugrArcher";
        public const string GuckSac = "RS_Tal_GuckSac";
        public const string LeechFang = "RS_Tal_LeechFang";
        public const string TurnipSeed = "RS_Tal_TurnipSeed";
        public const string DraugrBlade = "RS_Tal_DraugrBlade";
        public const string IronMaul = "RS_Tal_IronMaul";
        public const string Ooze = "RS_Tal_Ooze";
        public const string SunkenCrypt = "RS_Tal_SunkenCrypt";
        public const string WitheredBone = "RS_Tal_WitheredBone";
        public const string AbominationRoot = "RS_Tal_AbominationRoot";
        public const string Bloodbag = "RS_Tal_Bloodbag";
        public const string DraugrShiv = "RS_Tal_DraugrShiv";
        public const string SurtlingEmber = "RS_Tal_SurtlingEmber";
        public const string WraithStep = "RS_Tal_WraithStep";
        public const string AbominationGrip = "RS_Tal_AbominationGrip";
        public const string BogWitch = "RS_Tal_BogWitch";
        public const string DraugrElite = "RS_Tal_DraugrElite";
        public const string IronKnuckle = "RS_Tal_IronKnuckle";
        public const string LeechThirst = "RS_Tal_LeechThirst";
        public const string WishboneHeirloom = "RS_Tal_WishboneHeirloom";
        public const string WraithVeil = "RS_Tal_WraithVeil";
        public const string BonemassExultation = "RS_Tal_BonemassExultation";
        public const string UlvFang = "RS_Tal_UlvFang";
        public const string WolfPelt = "RS_Tal_WolfPelt";
        public const string BatWing = "RS_Tal_BatWing";
        public const string SilverOre = "RS_Tal_SilverOre";
        public const string DrakeScale = "RS_Tal_DrakeScale";
        public const string GolemKnuckle = "RS_Tal_GolemKnuckle";
        public const string FenringClaw = "RS_Tal_FenringClaw";
        public const string CultistHand = "RS_Tal_CultistHand";
        public const string ModerEggshell = "RS_Tal_ModerEggshell";
        public const string UlvPack = "RS_Tal_UlvPack";
        public const string DrakeTrophy = "RS_Tal_DrakeTrophy";
        public const string GolemHeart = "RS_Tal_GolemHeart";
        public const string CultistHood = "RS_Tal_CultistHood";
        public const string SilverSword = "RS_Tal_SilverSword";
        public const string CaveBat = "RS_Tal_CaveBat";
        public const string ModerWing = "RS_Tal_ModerWing";
        public const string CrystalGolem = "RS_Tal_CrystalGolem";
        public const string FenringTwin = "RS_Tal_FenringTwin";
        public const string FrozenDrakeHeart = "RS_Tal_FrozenDrakeHeart";
        public const string SilverWolf = "RS_Tal_SilverWolf";
        public const string ModerExultation = "RS_Tal_ModerExultation";
        public const string FenringPact = "RS_Tal_FenringPact";
        public const string GolemOath = "RS_Tal_GolemOath";
        public const string BarleySheaf = "RS_Tal_BarleySheaf";
        public const string DeathsquitoNeedle = "RS_Tal_DeathsquitoNeedle";
        public const string Tar = "RS_Tal_Tar";
        public const string DeathsquitoSwarm = "RS_Tal_DeathsquitoSwarm";
        public const string FulingTotem = "RS_Tal_FulingTotem";
        public const string Porcupine = "RS_Tal_Porcupine";
        public const string LoxHide = "RS_Tal_LoxHide";
        public const string BlackMetalAtgeir = "RS_Tal_BlackMetalAtgeir";
        public const string LoxPelt = "RS_Tal_LoxPelt";
        public const string ZilsTorch = "RS_Tal_ZilsTorch";
        public const string BlackMetalBlade = "RS_Tal_BlackMetalBlade";
        public const string FulingBerserker = "RS_Tal_FulingBerserker";
        public const string FulingShaman = "RS_Tal_FulingShaman";
        public const string FulingBanner = "RS_Tal_FulingBanner";
        public const string BlackMetalShield = "RS_Tal_BlackMetalShield";
        public const string ThungrsClub = "RS_Tal_ThungrsClub";
        public const string FulingShamansWard = "RS_Tal_FulingShamansWard";
        public const string LoxStampede = "RS_Tal_LoxStampede";
        public const string TarPit = "RS_Tal_TarPit";
        public const string BlackMetalTwin = "RS_Tal_BlackMetalTwin";
        public const string YagluthExultation = "RS_Tal_YagluthExultation";
        public const string GoblinKingBrand = "RS_Tal_GoblinKingBrand";
        public const string ZilThungrPact = "RS_Tal_ZilThungrPact";
        public const string SeekerChitin = "RS_Tal_SeekerChitin";
        public const string Magecap = "RS_Tal_Magecap";
        public const string RefinedEitr = "RS_Tal_RefinedEitr";
        public const string Sap = "RS_Tal_Sap";
        public const string BlackMarble = "RS_Tal_BlackMarble";
        public const string Wisplight = "RS_Tal_Wisplight";
        public const string TickCharm = "RS_Tal_TickCharm";
        public const string RoyalJelly = "RS_Tal_RoyalJelly";
        public const string Bilebag = "RS_Tal_Bilebag";
        public const string DvergrExtractor = "RS_Tal_DvergrExtractor";
        public const string DvergrMage = "RS_Tal_DvergrMage";
        public const string YggdrasilSap = "RS_Tal_YggdrasilSap";
        public const string JadeScale = "RS_Tal_JadeScale";
        public const string CarapaceShield = "RS_Tal_CarapaceShield";
        public const string Mistwalker = "RS_Tal_Mistwalker";
        public const string SeekerSoldier = "RS_Tal_SeekerSoldier";
        public const string JotunBane = "RS_Tal_JotunBane";
        public const string Spinesnap = "RS_Tal_Spinesnap";
        public const string GjallHeart = "RS_Tal_GjallHeart";
        public const string SeekerBrood = "RS_Tal_SeekerBrood";
        public const string QueenExultation = "RS_Tal_QueenExultation";
        public const string DvergrElderRune = "RS_Tal_DvergrElderRune";
        public const string YggdrasilPact = "RS_Tal_YggdrasilPact";
        public const string Ashwood = "RS_Tal_Ashwood";
        public const string AsksvinHide = "RS_Tal_AsksvinHide";
        public const string VoltureFeather = "RS_Tal_VoltureFeather";
        public const string Grausten = "RS_Tal_Grausten";
        public const string Sulfur = "RS_Tal_Sulfur";
        public const string CharredArcher = "RS_Tal_CharredArcher";
        public const string CharredTwitcher = "RS_Tal_CharredTwitcher";
        public const string MoltenCore = "RS_Tal_MoltenCore";
        public const string CelestialFeather = "RS_Tal_CelestialFeather";
        public const string FlametalShard = "RS_Tal_FlametalShard";
        public const string AsksvinTail = "RS_Tal_AsksvinTail";
        public const string CharredMage = "RS_Tal_CharredMage";
        public const string DyrnwynEmber = "RS_Tal_DyrnwynEmber";
        public const string GraustenWall = "RS_Tal_GraustenWall";
        public const string Ripper = "RS_Tal_Ripper";
        public const string GraustenBulwark = "RS_Tal_GraustenBulwark";
        public const string AshenEffigy = "RS_Tal_AshenEffigy";
        public const string MorgenHeart = "RS_Tal_MorgenHeart";
        public const string Bonemaw = "RS_Tal_Bonemaw";
        public const string FallenValkyrieFeather = "RS_Tal_FallenValkyrieFeather";
        public const string FaderExultation = "RS_Tal_FaderExultation";
        public const string FallenValkyriePact = "RS_Tal_FallenValkyriePact";
        public const string MorgenMirror = "RS_Tal_MorgenMirror";
        public const string Lingonberry = "RS_Tal_Lingonberry";
        public const string SealBlubber = "RS_Tal_SealBlubber";
        public const string Timberwood = "RS_Tal_Timberwood";
        public const string MooseSinew = "RS_Tal_MooseSinew";
        public const string FrozenBranch = "RS_Tal_FrozenBranch";
        public const string ElakingLantern = "RS_Tal_ElakingLantern";
        public const string LongClaw = "RS_Tal_LongClaw";
        public const string ThunderbloodCharm = "RS_Tal_ThunderbloodCharm";
        public const string Nornathread = "RS_Tal_Nornathread";
        public const string Gammeltroll = "RS_Tal_Gammeltroll";
        public const string FrostfireInsignia = "RS_Tal_FrostfireInsignia";
        public const string BarkaBark = "RS_Tal_BarkaBark";
        public const string HexenCharm = "RS_Tal_HexenCharm";
        public const string KrigenInsignia = "RS_Tal_KrigenInsignia";
        public const string EyelessOne = "RS_Tal_EyelessOne";
        public const string PetrifiedTissue = "RS_Tal_PetrifiedTissue";
        public const string SpiritCallerMedallion = "RS_Tal_SpiritCallerMedallion";
        public const string ThunderbloodHeart = "RS_Tal_ThunderbloodHeart";
        public const string BloodgoldInsignia = "RS_Tal_BloodgoldInsignia";
        public const string NorthernVengeance = "RS_Tal_NorthernVengeance";
        public const string FimbulExultation = "RS_Tal_FimbulExultation";
        public const string HexenKrigenPact = "RS_Tal_HexenKrigenPact";
        public const string NornathreadWeave = "RS_Tal_NornathreadWeave";

        /// <summary>
        /// Short biome aliases, used only to keep the Pool arguments in All brief. BF is also the
        /// default pool in T.
        /// </summary>
        const Heightmap.Biome BF = Heightmap.Biome.BlackForest;
        const Heightmap.Biome SW = Heightmap.Biome.Swamp;
        const Heightmap.Biome MT = Heightmap.Biome.Mountain;
        const Heightmap.Biome PL = Heightmap.Biome.Plains;
        const Heightmap.Biome ML = Heightmap.Biome.Mistlands;
        const Heightmap.Biome AL = Heightmap.Biome.AshLands;
        const Heightmap.Biome DN = Heightmap.Biome.DeepNorth;

        /// <summary>
        /// Describes one talisman: its constant text, tier and pool, plus properties that compute
        /// the rest from the other tables in this class on each read.
        /// </summary>
        public class Def
        {
            /// <summary>
            /// Works is an optional weapon-class label. It prefixes the effect text in Full, and
            /// WorksSkills turns it into the skill filter used by AffectedWeapons.
            /// </summary>
            public string Id, Name, Effect, Works;
            public Tier Tier;
            /// <summary>
            /// When true, Full appends a grey tag to the effect text. Nothing else in this class
            /// reads the flag.
            /// </summary>
            public bool Er;
            /// <summary>
            /// The biome this talisman is grouped under in All. T sets it to BlackForest unless a
            /// pool argument is passed.
            /// </summary>
            public Heightmap.Biome Pool;
            /// <summary>
            /// Returns the array stored in MoveMap, which several talismans share, so callers must
            /// not modify it. Talismans without an entry give null, and AffectedWeapons then
            /// reports no weapons.
            /// </summary>
            public AttackKind[] Moves => MoveMap.TryGetValue(Id, out var m) ? m : null;
            public string Detail => TalismanDetails.For(Id);
            /// <summary>
            /// Example: Fletcher has Works "Bows" and Er false, so Full is "Bows: Drawing costs 15%
            /// less stamina." A null or empty Works leaves the plain effect text.
            /// </summary>
            public string Full => (string.IsNullOrEmpty(Works) ? Effect : Works + ": " + Effect)
                + (Er ? " <color=#8a8478>(Elden Ring combat)</color>" : "");
            public string TierName => Tier.ToString();
            public string ColoredName => Talismans.Colored(Tier, Name);
        }

        /// <summary>
        /// These move groups must be declared above MoveMap. Static initialisers run in textual
        /// order, so a group declared later would still be null when the dictionary is built.
        /// </summary>
        static readonly AttackKind[] Running = { AttackKind.RunLight, AttackKind.RunHeavy, AttackKind.PairedRun };
        static readonly AttackKind[] Counter = { AttackKind.GuardCounter };
        static readonly AttackKind[] Jump = { AttackKind.JumpLightLand, AttackKind.JumpLightLandShort, AttackKind.JumpHeavyLand,
                                              AttackKind.JumpHeavyLandShort, AttackKind.PairedJumpLand, AttackKind.PairedJumpLandShort };
        static readonly AttackKind[] Charged = { AttackKind.Heavy1Charge, AttackKind.Heavy2Charge };
        /// <summary>
        /// Heavy covers plain and charged heavies, the running heavy, and both heavy jump landings.
        /// Charged is only the two charge variants.
        /// </summary>
        static readonly AttackKind[] Heavy = { AttackKind.Heavy1, AttackKind.Heavy2, AttackKind.Heavy1Charge, AttackKind.Heavy2Charge,
                                               AttackKind.RunHeavy, AttackKind.JumpHeavyLand, AttackKind.JumpHeavyLandShort };
        static readonly AttackKind[] Roll = { AttackKind.RollAttack, AttackKind.PairedRoll };
        static readonly AttackKind[] Backstep = { AttackKind.BackstepAttack, AttackKind.PairedBackstep };
        static readonly AttackKind[] Crouch = { AttackKind.CrouchAttack };
        static readonly AttackKind[] Feint = { AttackKind.Feint1, AttackKind.Feint2 };
        static readonly AttackKind[] LightLate = { AttackKind.Light3, AttackKind.Light4, AttackKind.Light5, AttackKind.Light6 };
        /// <summary>
        /// Only the even-numbered light hits. This lets Black Metal Blade mark every other hit of a
        /// combo.
        /// </summary>
        static readonly AttackKind[] LightEven = { AttackKind.Light2, AttackKind.Light4, AttackKind.Light6 };
        /// <summary>
        /// Every paired move, including the paired run, roll, backstep and jump landings, for
        /// power-stance talismans.
        /// </summary>
        static readonly AttackKind[] Paired = { AttackKind.PairedLight1, AttackKind.PairedLight2, AttackKind.PairedLight3, AttackKind.PairedLight4,
                                                AttackKind.PairedLight5, AttackKind.PairedLight6, AttackKind.PairedRun,
                                                AttackKind.PairedRoll, AttackKind.PairedBackstep, AttackKind.PairedJumpLand,
                                                AttackKind.PairedJumpLandShort };

        /// <summary>
        /// Builds a Def from positional arguments. Works defaults to null, the flag to false, and
        /// the pool to BlackForest. That is why the first block of All passes no pool argument.
        /// </summary>
        static Def T(string id, string name, Tier tier, string effect, string works = null, bool er = false,
                     Heightmap.Biome pool = BF) =>
            new Def { Id = id, Name = name, Tier = tier, Effect = effect, Works = works, Er = er, Pool = pool };

        /// <summary>
        /// The full catalogue, grouped by pool biome and roughly by tier within each group. Find
        /// scans this array in order, and Options lists owned talismans in the same order. Each id
        /// must appear once, since Find returns the first match.
        /// </summary>
        public static readonly Def[] All = {
            T(GreydwarfPebble, "Greydwarf Pebble Charm", Tier.Common, "Running attacks deal +10% damage.", null, true),
            T(DeerHide, "Deer Hide Talisman", Tier.Common, "Rolls cost 12% less stamina.", null, true),
            T(BoarTusk, "Boar Tusk Talisman", Tier.Common, "Poise +15%."),
            T(NeckScale, "Neck Scale Charm", Tier.Common, "Guard counters deal +10% damage.", null, true),
            T(Fletcher, "Fletcher's Charm", Tier.Common, "Drawing costs 15% less stamina.", "Bows"),
            T(EikthyrAntler, "Eikthyr's Antler Talisman", Tier.Uncommon, "Jump attacks deal +15% damage.", null, true),
            T(TrollKnuckle, "Troll Knuckle Talisman", Tier.Uncommon, "Charged heavy attacks deal +15% damage.", "Maces and sledges", true),
            T(HuginFeather, "Hugin's Feather Talisman", Tier.Uncommon, "Roll attacks deal +15% damage.", null, true),
            T(CoreWood, "Core Wood Charm", Tier.Uncommon, "+12% damage while two-handing (one weapon in both hands).", "Axes", true),
            T(GreydwarfBrute, "Greydwarf Brute Medallion", Tier.Uncommon, "Attacks in power stance (a weapon in each hand) deal +10% damage.", null, true),
            T(ElderRootbind, "Elder's Rootbind Talisman", Tier.Rare, "A jump attack slows enemies around where you land by 25% for 2 s.", null, true),
            T(HildirStitch, "Hildir's Last Stitch", Tier.Epic, "Below 25% health, rolls and backsteps have longer i-frames.", null, true),
            T(BjornClaw, "Bjorn's Claw Talisman", Tier.Rare, "Each hit of a combo adds +3% damage, up to +15%. Rolling resets it.", "Fists and claws"),
            T(SkeletonArcher, "Skeleton Archer's Medallion", Tier.Rare, "Arrows on staggered enemies are criticals (x1.25).", "Bows"),
            T(BurialCandle, "Burial Candle Icon", Tier.Epic, "A spell cast within 1 s of a roll costs no eitr.", "Sacred seals"),
            T(TrollHide, "Troll Hide Talisman", Tier.Rare, "Poise is doubled while you charge a heavy attack.", null, true),
            T(HaldorDice, "Haldor's Loaded Dice", Tier.Epic, "Feinting a heavy restores 10 stamina, and your next light attack deals +15% stance damage.", null, true),
            T(GhostLight, "Ghost Light Talisman", Tier.Rare, "Rolling through an attack gives +10% damage for 3 s.", null, true),
            T(BrennaEmber, "Brenna's Ember Charm", Tier.Epic, "Roll right after attacking, and the roll attack costs no stamina.", null, true),
            T(RancidRemains, "Rancid Remains Medallion", Tier.Epic, "Backstabs with a knife also work from an enemy's side, not only its back.", "Knives"),
            T(ElderBrand, "The Elder's Brand", Tier.Legendary, "A perfect guard makes your next heavy attack start fully charged.", null, true),
            T(TrollSpite, "Troll's Spite Talisman", Tier.Legendary, "Hits taken while charging a heavy can't knock you down, and 30% of the damage is added to the heavy.", null, true),
            T(HuginMuninPact, "Hugin and Munin's Pact", Tier.Legendary, "A backstab makes nearby enemies lose track of you for 2 s."),

            T(BlobJelly, "Blob Jelly Talisman", Tier.Common, "Poise +20% while guarding.", null, false, SW),
            T(DraugrArcher, "Draugr Archer's Charm", Tier.Common, "Arrows deal +8% to enemies 20 m or more away.", "Bows", false, SW),
            T(GuckSac, "Guck Sac Talisman", Tier.Common, "Jumping costs 15% less stamina.", null, false, SW),
            T(LeechFang, "Leech Fang Charm", Tier.Common, "Backstep attacks deal +12% damage.", null, true, SW),
            T(TurnipSeed, "Turnip Seed Charm", Tier.Common, "Sneaking drains 30% less stamina.", null, false, SW),
            T(DraugrBlade, "Draugr Blade Charm", Tier.Uncommon, "The 3rd and later hits of a light combo deal +12% damage.", "Swords", true, SW),
            T(IronMaul, "Iron Maul Talisman", Tier.Uncommon, "Jump attacks deal +20% stance damage.", "Maces and sledges", true, SW),
            T(Ooze, "Ooze Talisman", Tier.Uncommon, "Poison buildup from your weapons +15% (only weapons that already poison).", null, false, SW),
            T(SunkenCrypt, "Sunken Crypt Medallion", Tier.Uncommon, "Hits on an enemy that hasn't noticed you deal +20%.", null, false, SW),
            T(WitheredBone, "Withered Bone Talisman", Tier.Uncommon, "Guard counters cost 20% less stamina.", null, true, SW),
            T(AbominationRoot, "Abomination Root Charm", Tier.Rare, "Heavy attacks root the enemies they hit: 40% slower for 1.5 s.", "Atgeirs", false, SW),
            T(Bloodbag, "Bloodbag Talisman", Tier.Rare, "Hitting an enemy that's building up bleed heals you 1% of your max health (once a second).", null, false, SW),
            T(DraugrShiv, "Draugr Shiv Insignia", Tier.Rare, "Each backstab within 10 s of the last adds +5% to backstabs, up to +20%.", "Knives", false, SW),
            T(SurtlingEmber, "Surtling Ember Icon", Tier.Rare, "Each spell you cast adds +5% spell damage for 10 s, up to +20%.", "Sacred seals", false, SW),
            T(WraithStep, "Wraith Step Charm", Tier.Rare, "Rolling through an attack gives back that roll's stamina.", null, true, SW),
            T(AbominationGrip, "Abomination Grip Talisman", Tier.Epic, "While two-handing (one weapon in both hands), blocked hits cost 30% less stamina.", null, false, SW),
            T(BogWitch, "Bog Witch's Charm", Tier.Epic, "Once every 30 s, the next status buildup that would fill on you is shrugged off.", null, false, SW),
            T(DraugrElite, "Draugr Elite's Medallion", Tier.Epic, "In power stance, every 4th hit in a row deals +25% stance damage.", null, true, SW),
            T(IronKnuckle, "Iron Knuckle Insignia", Tier.Epic, "Each punch that lands on a staggered enemy keeps it staggered 0.3 s longer.", "Fists and claws", false, SW),
            T(LeechThirst, "Leech's Thirst Talisman", Tier.Epic, "A quarter of each hit you take comes off your stamina instead of your health.", null, false, SW),
            T(BonemassExultation, "Bonemass's Exultation", Tier.Legendary, "While you have poison buildup on you, or are poisoned, you deal +20% damage.", null, false, SW),
            T(WishboneHeirloom, "Wishbone Heirloom", Tier.Legendary, "Once every 2 minutes, a hit that would kill you leaves you at 1 health.", null, false, SW),
            T(WraithVeil, "Wraith's Concealing Veil", Tier.Legendary, "While crouching, enemies more than 10 m away can't see you, and your first attack from a crouch is a critical (x2).", null, false, SW),

            T(UlvFang, "Ulv Fang Charm", Tier.Common, "Hitting an enemy within 1 s after its attack ends deals +15% damage.", null, false, MT),
            T(WolfPelt, "Wolf Pelt Talisman", Tier.Common, "Hits to an enemy's back or side (not backstabs) deal +12% damage.", null, false, MT),
            T(BatWing, "Bat Wing Charm", Tier.Common, "Backsteps have 4 more i-frames.", null, true, MT),
            T(SilverOre, "Silver Ore Charm", Tier.Common, "Guard counters deal +20% stance damage.", null, true, MT),
            T(DrakeScale, "Drake Scale Charm", Tier.Common, "Each hit you take lowers the next one's damage by 4%, up to 20%. Resets after 5 s without being hit.", null, false, MT),
            T(GolemKnuckle, "Stone Golem Knuckle Talisman", Tier.Uncommon, "A charged heavy that's blocked still deals its full stance damage.", "Maces and sledges", true, MT),
            T(FenringClaw, "Fenring Claw Charm", Tier.Uncommon, "Every 5th hit in a row heals 2% of your max health.", "Fists and claws", false, MT),
            T(CultistHand, "Cultist's Severed Hand", Tier.Uncommon, "After you take a hit, your next attack within 2 s deals +20% damage.", null, false, MT),
            T(ModerEggshell, "Moder's Eggshell Charm", Tier.Uncommon, "A thrown spear that hits gives back the stamina it cost, and is a critical (x1.25) on a staggered enemy.", "Spears", false, MT),
            T(UlvPack, "Ulv Pack Medallion", Tier.Uncommon, "+5% damage for each enemy within 8 m that's targeting you, up to +20%.", null, false, MT),
            T(DrakeTrophy, "Drake Trophy Talisman", Tier.Epic, "Arrows released mid-jump deal +25% damage.", "Bows", false, MT),
            T(GolemHeart, "Stone Golem Heart Talisman", Tier.Rare, "A perfect guard gives back all the stamina it cost and deals 30% stance damage to the attacker.", "Shields", false, MT),
            T(CultistHood, "Cultist's Hood Charm", Tier.Rare, "A spell that kills its target gives back 50% of its eitr.", "Sacred seals", false, MT),
            T(SilverSword, "Silver Sword Insignia", Tier.Rare, "The first light attack after a guard counter is a critical (x1.3).", "Swords", true, MT),
            T(CaveBat, "Mountain Cave Bat Charm", Tier.Rare, "Stamina keeps regenerating while you guard, at half speed.", null, false, MT),
            T(ModerWing, "Moder's Wing Talisman", Tier.Epic, "Jump attacks take no fall damage, and half the fall damage you'd have taken is added to the attack.", null, true, MT),
            T(CrystalGolem, "Crystal Golem Talisman", Tier.Epic, "Every 20 s, the next hit you take can't stagger you or knock you down.", null, false, MT),
            T(FenringTwin, "Fenring Twin Insignia", Tier.Rare, "Hitting the same enemy with both weapons within 0.5 s deals +25% stance damage.", "Power stance", true, MT),
            T(FrozenDrakeHeart, "Frozen Drake Heart", Tier.Epic, "Below 30% stamina your attacks cost 30% less stamina, but you take 10% more damage.", null, false, MT),
            T(SilverWolf, "Silver Wolf Medallion", Tier.Epic, "A heavy attack that hits 3 or more enemies deals +20% to all of them.", "Atgeirs", false, MT),
            T(ModerExultation, "Moder's Exultation", Tier.Legendary, "Killing an enemy refills your stamina, and your next roll within 3 s has double i-frames.", null, true, MT),
            T(FenringPact, "Fenring's Moonlit Pact", Tier.Legendary, "At night, backstabs and ripostes deal +20% damage and heal you for 10% of your max health.", null, false, MT),
            T(GolemOath, "The Stone Golem's Oath", Tier.Legendary, "While you stand still and guard, your guard can't be broken, and each blocked hit adds +5% to your next attack, up to +40%.", null, false, MT),

            T(BarleySheaf, "Barley Sheaf Charm", Tier.Common, "Running attacks cost 15% less stamina.", null, true, PL),
            T(DeathsquitoNeedle, "Deathsquito Needle Charm", Tier.Common, "Your first hit on an enemy deals +15% damage.", null, false, PL),
            T(Tar, "Tar Charm", Tier.Common, "Blocked hits push you back 50% less.", null, false, PL),
            T(DeathsquitoSwarm, "Deathsquito Swarm Charm", Tier.Common, "Attacks on a staggered enemy deal +12% damage.", null, false, PL),
            T(FulingTotem, "Fuling Totem Charm", Tier.Common, "Hitting an enemy in the middle of its attack deals +12% damage.", null, false, PL),
            T(Porcupine, "Porcupine Talisman", Tier.Uncommon, "Charged heavy attacks deal +20% stance damage.", "Maces and sledges", true, PL),
            T(LoxHide, "Lox Hide Charm", Tier.Uncommon, "Roll attacks deal +20% stance damage.", null, true, PL),
            T(BlackMetalAtgeir, "Black Metal Atgeir Insignia", Tier.Uncommon, "Running heavy attacks deal +20% damage.", "Atgeirs", true, PL),
            T(LoxPelt, "Lox Pelt Talisman", Tier.Uncommon, "Poise +25% while at full health.", null, false, PL),
            T(ZilsTorch, "Zil's Torch Charm", Tier.Uncommon, "Your first attack after sprinting 2 s or more deals +25% damage.", null, false, PL),
            T(BlackMetalBlade, "Black Metal Blade Charm", Tier.Rare, "Every other light attack in a combo costs no stamina.", "Swords", true, PL),
            T(FulingBerserker, "Fuling Berserker Medallion", Tier.Rare, "+2% damage for every 10% of health you're missing, up to +16%.", null, false, PL),
            T(FulingShaman, "Fuling Shaman's Charm", Tier.Rare, "Spells cast at full eitr deal +15% damage.", "Sacred seals", false, PL),
            T(FulingBanner, "Fuling Village Banner", Tier.Rare, "Each kill within 10 s of the last adds +6% damage for 10 s, up to +30%.", null, false, PL),
            T(BlackMetalShield, "Black Metal Shield Insignia", Tier.Rare, "Each blocked hit adds +10% to your next guard counter, up to +30%.", "Shields", true, PL),
            T(ThungrsClub, "Thungr's Club Medallion", Tier.Epic, "An enemy your charged heavy staggers takes +30% damage from you for 3 s.", "Maces and sledges", true, PL),
            T(FulingShamansWard, "Fuling Shaman's Ward", Tier.Epic, "A perfect guard throws 50% of the blocked damage back at the attacker.", null, false, PL),
            T(LoxStampede, "Lox Stampede Talisman", Tier.Epic, "Sprinting into an enemy smaller than you staggers it (once every 8 s).", null, false, PL),
            T(TarPit, "Tar Pit Talisman", Tier.Epic, "Staggering an enemy makes its allies within 8 m hesitate: they won't attack you for 1.5 s.", null, false, PL),
            T(BlackMetalTwin, "Black Metal Twin Insignia", Tier.Epic, "Every roll attack is followed by a free strike with your other weapon for 40% damage.", "Power stance", true, PL),
            T(YagluthExultation, "Yagluth's Exultation", Tier.Legendary, "For 5 s after you're hit, the hits you land win back up to 20% of the health you lost.", null, false, PL),
            T(GoblinKingBrand, "The Goblin King's Brand", Tier.Legendary, "Charged heavy attacks send out a shockwave that hits enemies within 3 m for 30% of the damage.", null, true, PL),
            T(ZilThungrPact, "Zil and Thungr's Pact", Tier.Legendary, "When an enemy knocks you down you spring straight back up, and for 4 s your attacks cost no stamina (once every 30 s).", null, true, PL),

            T(SeekerChitin, "Seeker Chitin Charm", Tier.Common, "Crouch attacks deal +15% damage.", null, true, ML),
            T(Magecap, "Magecap Charm", Tier.Common, "Spells reach 20% further.", "Sacred seals", false, ML),
            T(RefinedEitr, "Refined Eitr Charm", Tier.Common, "Spells and staff attacks cost 8% less eitr.", null, false, ML),
            T(Sap, "Sap Charm", Tier.Common, "Crossbows reload 15% faster.", "Crossbows", false, ML),
            T(BlackMarble, "Black Marble Charm", Tier.Common, "Hits you take in the middle of an attack deal 10% less damage.", null, false, ML),
            T(Wisplight, "Wisplight Talisman", Tier.Uncommon, "Staff attacks cost 15% less eitr.", "Elemental magic staffs", false, ML),
            T(TickCharm, "Tick Charm", Tier.Uncommon, "Blood magic costs 20% less health.", "Blood magic staffs", false, ML),
            T(RoyalJelly, "Royal Jelly Talisman", Tier.Uncommon, "A guard counter that lands heals you 3% of your max health.", null, true, ML),
            T(Bilebag, "Bilebag Talisman", Tier.Uncommon, "Status buildup from your weapons and spells is +20% on staggered enemies (only buildup they already cause).", null, false, ML),
            T(DvergrExtractor, "Dvergr Extractor Charm", Tier.Uncommon, "Bolts deal +15% to enemies within 5 m.", "Crossbows", false, ML),
            T(DvergrMage, "Dvergr Mage's Charm", Tier.Rare, "Each staff hit within 3 s of the last adds +4% to staff damage, up to +20%.", "Elemental magic staffs", false, ML),
            T(YggdrasilSap, "Yggdrasil Sap Talisman", Tier.Rare, "A spell cast within 2 s of a perfect guard costs no eitr.", "Sacred seals", false, ML),
            T(JadeScale, "Jade Scale Talisman", Tier.Rare, "A perfect guard makes your next roll within 2 s cost no stamina.", null, true, ML),
            T(CarapaceShield, "Carapace Shield Insignia", Tier.Rare, "Arrows, bolts and spells you block are thrown back at the shooter for half their damage.", "Shields", false, ML),
            T(Mistwalker, "Mistwalker Insignia", Tier.Rare, "The first hit after a backstep is a critical (x1.25).", "Swords", true, ML),
            T(SeekerSoldier, "Seeker Soldier Insignia", Tier.Epic, "While two-handing (one weapon in both hands), heavy attacks drag the enemies they hit toward you.", null, true, ML),
            T(JotunBane, "Jotun Bane Insignia", Tier.Epic, "Every 5th hit in a row on the same enemy staggers it.", "Axes", false, ML),
            T(Spinesnap, "Spinesnap Talisman", Tier.Epic, "An arrow in an enemy's back is a backstab: a critical hit.", "Bows", false, ML),
            T(GjallHeart, "Gjall Heart Talisman", Tier.Epic, "With your eitr empty, spells and staff attacks take their cost from your stamina instead.", null, false, ML),
            T(SeekerBrood, "Seeker Brood Talisman", Tier.Epic, "Skeletons you raise and spirits you call burst when they die, staggering enemies within 3 m.", null, false, ML),
            T(QueenExultation, "The Queen's Exultation", Tier.Legendary, "When you kill an enemy, every enemy within 6 m of it staggers.", null, false, ML),
            T(DvergrElderRune, "The Dvergr Elder's Rune", Tier.Legendary, "A perfect guard freezes every enemy within 5 m in place for 1 s (once every 10 s).", null, false, ML),
            T(YggdrasilPact, "Yggdrasil's Pact", Tier.Legendary, "Your melee hits restore 3 eitr, and spells and staff attacks paid with that eitr deal +20% damage.", null, false, ML),

            T(Ashwood, "Ashwood Charm", Tier.Common, "Heavy attacks cost 12% less stamina.", null, true, AL),
            T(AsksvinHide, "Asksvin Hide Talisman", Tier.Common, "Poise +20% while sprinting.", null, false, AL),
            T(VoltureFeather, "Volture Feather Charm", Tier.Common, "Jump attacks cost 20% less stamina.", null, true, AL),
            T(Grausten, "Grausten Charm", Tier.Common, "Hits on an enemy that's guarding deal +15% stance damage.", null, false, AL),
            T(Sulfur, "Sulfur Charm", Tier.Common, "Fire damage you deal +10% (only fire your weapon or spell already has).", null, false, AL),
            T(CharredArcher, "Charred Archer's Charm", Tier.Uncommon, "Fully drawn arrows fly 25% faster.", "Bows", false, AL),
            T(CharredTwitcher, "Charred Twitcher Talisman", Tier.Uncommon, "Hits on an enemy in the middle of its attack deal +20% stance damage.", "Knives", false, AL),
            T(MoltenCore, "Molten Core Talisman", Tier.Uncommon, "Roll attacks cost 20% less stamina.", null, true, AL),
            T(CelestialFeather, "Celestial Feather Charm", Tier.Uncommon, "While you're in the air, hits you take deal 15% less damage.", null, false, AL),
            T(FlametalShard, "Flametal Shard Insignia", Tier.Uncommon, "+15% stance damage while two-handing (one weapon in both hands).", null, true, AL),
            T(AsksvinTail, "Asksvin Tail Charm", Tier.Rare, "A roll within 1 s of being hit costs 40% less stamina (once every 10 s).", null, true, AL),
            T(CharredMage, "Charred Mage's Charm", Tier.Rare, "Skeletons you raise and spirits you call deal +20% damage.", "Blood magic staffs", false, AL),
            T(DyrnwynEmber, "Dyrnwyn Ember Insignia", Tier.Rare, "A heavy attack within 0.5 s of a light attack deals +20% damage.", "Swords", true, AL),
            T(GraustenWall, "Grausten Wall Talisman", Tier.Rare, "Your guard breaks 30% slower.", null, false, AL),
            T(Ripper, "Ripper Charm", Tier.Rare, "A bolt that hits a staggered enemy reloads your crossbow at once.", "Crossbows", false, AL),
            T(GraustenBulwark, "Grausten Bulwark Talisman", Tier.Epic, "While you guard, attacks from behind are blocked too.", null, false, AL),
            T(AshenEffigy, "Ashen Effigy", Tier.Epic, "Killing an enemy makes your next hit within 5 s a critical (x1.5).", null, false, AL),
            T(MorgenHeart, "Morgen Heart Talisman", Tier.Epic, "For 3 s after you stagger an enemy, the status buildup your attacks cause on it is +50% (only buildup they already cause, a grease included).", null, false, AL),
            T(Bonemaw, "Bonemaw Insignia", Tier.Epic, "Heavy attacks pierce: they also hit the enemy behind your target for 50% damage.", "Spears", true, AL),
            T(FallenValkyrieFeather, "Fallen Valkyrie Feather Talisman", Tier.Epic, "Arrows curve toward a staggered enemy.", "Bows", false, AL),
            T(FaderExultation, "Fader's Exultation", Tier.Legendary, "When you fall below 30% health, every enemy within 20 m slows to half speed for 3 s (once every 60 s).", null, false, AL),
            T(FallenValkyriePact, "The Fallen Valkyrie's Pact", Tier.Legendary, "Perfect guards, rolls through attacks and backstabs each store a feather (up to 3); your next charged heavy spends them for +25% damage each.", null, true, AL),
            T(MorgenMirror, "The Morgen's Mirror", Tier.Legendary, "Once every 10 s, an enemy whose attack you roll through is staggered (not bosses).", null, true, AL),

            T(Lingonberry, "Lingonberry Charm", Tier.Common, "Backstep attacks cost 15% less stamina.", null, true, DN),
            T(SealBlubber, "Seal Blubber Talisman", Tier.Common, "Poise +20% while you're Cold or Freezing.", null, false, DN),
            T(Timberwood, "Timberwood Charm", Tier.Common, "Guard counters cost 15% less stamina.", null, true, DN),
            T(MooseSinew, "Moose Sinew Charm", Tier.Common, "Sprinting costs 12% less stamina.", null, false, DN),
            T(FrozenBranch, "Frozen Branch Charm", Tier.Common, "Frost damage you deal +10% (only frost you already deal).", null, false, DN),
            T(ElakingLantern, "Elaking Lantern Charm", Tier.Uncommon, "At night, your attacks deal +8% damage.", null, false, DN),
            T(LongClaw, "Long Claw Talisman", Tier.Uncommon, "Hits that land on a staggered enemy restore 3 stamina.", null, false, DN),
            T(ThunderbloodCharm, "Thunderblood Charm", Tier.Uncommon, "Lightning damage you deal +12% (only lightning you already deal).", null, false, DN),
            T(Nornathread, "Nornathread Talisman", Tier.Uncommon, "While your eitr is full, your attacks deal +8% damage.", null, false, DN),
            T(Gammeltroll, "Gammeltroll Talisman", Tier.Uncommon, "Poise +30% while you stand still.", null, false, DN),
            T(FrostfireInsignia, "Frostfire Insignia", Tier.Rare, "Hits that deal two or more elements deal +10% of each (only elements they already deal).", null, false, DN),
            T(BarkaBark, "Barka Bark Talisman", Tier.Rare, "Each hit you take adds +5% stance damage to your next attack, up to +25%.", null, false, DN),
            T(HexenCharm, "Hexen Charm", Tier.Rare, "Hits on an enemy that isn't targeting you deal +15% damage.", null, false, DN),
            T(KrigenInsignia, "Krigen Insignia", Tier.Rare, "Killing two enemies within 3 s refills 30% of your stamina.", null, false, DN),
            T(EyelessOne, "Eyeless One Talisman", Tier.Rare, "Hits on an enemy that isn't facing you build 20% more status buildup (only buildup you already cause).", null, false, DN),
            T(PetrifiedTissue, "Petrified Tissue Talisman", Tier.Epic, "Every 20 s, the next hit you take deals half damage.", null, false, DN),
            T(SpiritCallerMedallion, "Spirit Caller Medallion", Tier.Epic, "While a skeleton you raised or a spirit you called is near, it takes 20% of the damage meant for you.", null, false, DN),
            T(ThunderbloodHeart, "Thunderblood Heart", Tier.Epic, "Lightning you deal arcs to one more enemy within 4 m for 25% of it (once per attack).", null, false, DN),
            T(BloodgoldInsignia, "Bloodgold Insignia", Tier.Epic, "Every 4th hit in a row on the same enemy is a critical (x1.5).", null, false, DN),
            T(NorthernVengeance, "Northern Vengeance Insignia", Tier.Epic, "Enemies you hit deal 10% less damage to you for 3 s.", null, false, DN),
            T(FimbulExultation, "Kall Fimbulbringer's Exultation", Tier.Legendary, "A kill brings the Fimbulwinter: for 8 s, enemies within 8 m move 30% slower (once every 15 s).", null, false, DN),
            T(HexenKrigenPact, "The Hexen and Krigen's Pact", Tier.Legendary, "Hitting with one weapon then the other adds +10% damage, up to +30%; hitting twice with the same weapon resets it.", "Power stance", true, DN),
            T(NornathreadWeave, "The Nornathread Weave", Tier.Legendary, "Status buildup you cause also builds on enemies within 3 m of your target at 30% (only buildup you already cause).", null, false, DN),
        };

        /// <summary>
        /// Links a talisman id to the attack kinds its effect applies to. Talismans not listed here
        /// affect no specific move, so their Moves is null and AffectedWeapons returns an empty
        /// array for them. Group arrays are shared between entries, for example Charged serves
        /// eight talismans.
        /// </summary>
        static readonly Dictionary<string, AttackKind[]> MoveMap = new Dictionary<string, AttackKind[]>
        {
            [GreydwarfPebble] = Running,
            [NeckScale] = Counter,
            [EikthyrAntler] = Jump,
            [TrollKnuckle] = Charged,
            [HuginFeather] = Roll,
            [ElderRootbind] = Jump,
            [TrollHide] = Charged,
            [HaldorDice] = Feint,
            [BrennaEmber] = Roll,
            [ElderBrand] = Charged,
            [TrollSpite] = Charged,
            [LeechFang] = Backstep,
            [DraugrBlade] = LightLate,
            [IronMaul] = Jump,
            [WitheredBone] = Counter,
            [AbominationRoot] = Heavy,
            [DraugrElite] = Paired,
            [SilverOre] = Counter,
            [GolemKnuckle] = Charged,
            [SilverSword] = Counter,
            [ModerWing] = Jump,
            [FenringTwin] = Paired,
            [SilverWolf] = Heavy,
            [BarleySheaf] = Running,
            [Porcupine] = Charged,
            [LoxHide] = Roll,
            [BlackMetalAtgeir] = new[] { AttackKind.RunHeavy },
            [BlackMetalBlade] = LightEven,
            [BlackMetalShield] = Counter,
            [ThungrsClub] = Charged,
            [BlackMetalTwin] = new[] { AttackKind.PairedRoll },
            [GoblinKingBrand] = Charged,
            [SeekerChitin] = Crouch,
            [RoyalJelly] = Counter,
            [SeekerSoldier] = Heavy,
            [Mistwalker] = Backstep,
            [Ashwood] = Heavy,
            [VoltureFeather] = Jump,
            [MoltenCore] = Roll,
            [DyrnwynEmber] = Heavy,
            [Bonemaw] = Heavy,
            [FallenValkyriePact] = Charged,
            [Lingonberry] = Backstep,
            [Timberwood] = Counter,
        };

        /// <summary>
        /// Maps a tier to a rich-text hex colour. Legendary has no case of its own and takes the
        /// default branch, as would any cast value outside the enum.
        /// </summary>
        public static string TierColor(Tier t)
        {
            switch (t)
            {
                case Tier.Epic: return "#b77ae6";
                case Tier.Rare: return "#5d9be8";
                case Tier.Uncommon: return "#6cc46c";
                case Tier.Common: return "#b4b0a8";
                default: return "#e6bc4c";
            }
        }

        /// <summary>
        /// Wraps text in a Unity rich-text colour tag for the tier. Def.ColoredName uses it on the
        /// talisman's name.
        /// </summary>
        public static string Colored(Tier t, string text)
        {
            return "<color=" + TierColor(t) + ">" + text + "</color>";
        }

        /// <summary>
        /// A linear scan of All by exact string equality. A null or unknown id matches nothing and
        /// gives null. Every caller here either checks for null or uses the null-conditional
        /// operator.
        /// </summary>
        public static Def Find(string id)
        {
            foreach (var c in All)
                if (c.Id == id) return c;
            return null;
        }

        /// <summary>
        /// Turns a Works label into the weapon skills it limits a talisman to. Labels without a
        /// case, such as "Bows", "Shields", "Power stance", "Sacred seals" or null, give an empty
        /// array. AffectedWeapons treats an empty array as no skill filter, so it checks every
        /// weapon. A new array is built on each call.
        /// </summary>
        internal static Skills.SkillType[] WorksSkills(string works)
        {
            switch (works)
            {
                case "Maces and sledges": return new[] { Skills.SkillType.Clubs };
                case "Swords": return new[] { Skills.SkillType.Swords };
                case "Knives": return new[] { Skills.SkillType.Knives };
                case "Axes": return new[] { Skills.SkillType.Axes };
                case "Atgeirs": return new[] { Skills.SkillType.Polearms };
                case "Spears": return new[] { Skills.SkillType.Spears };
                case "Fists and claws": return new[] { Skills.SkillType.Unarmed };
                default: return new Skills.SkillType[0];
            }
        }

        // id -> weapon prefab names, rebuilt when the move overrides change.
        static readonly Dictionary<string, string[]> affected = new Dictionary<string, string[]>();
        /// <summary>
        /// Starts at -1 so the first call sees a version mismatch and clears the cache, unless
        /// Settings.MovesetVersion itself is -1.
        /// </summary>
        static int affectedVersion = -1;

        // null = the engine couldn't answer yet: the caller must NOT rebalance off this.
        public static string[] AffectedWeapons(string id)
        {
            // The order of the checks sets the meaning of the result. An unknown id or one without
            // moves gives an empty array, which is a firm answer. A missing ObjectDB gives null,
            // which means ask again later.
            var def = Find(id);
            var moves = def?.Moves;
            if (moves == null) return new string[0];
            var odb = ObjectDB.instance;
            if (odb == null) return null;
            // Any change of the moveset version drops every cached list at once. Lists built
            // against old move data are never reused.
            if (affectedVersion != CaldeNia.Settings.MovesetVersion) { affected.Clear(); affectedVersion = CaldeNia.Settings.MovesetVersion; }
            // A cached list is returned as the stored array instance, shared by every caller
            // asking for the same id.
            if (affected.TryGetValue(id, out var got)) return got;

            // For example, Troll Knuckle ("Maces and sledges") only checks Clubs weapons. Fenring
            // Twin ("Power stance") gets an empty skill array, so every weapon is checked.
            var skills = WorksSkills(def.Works);
            var hit = new List<(int key, string name)>();
            foreach (var item in odb.m_items)
            {
                var itemData = item != null ? item.GetComponent<ItemDrop>()?.m_itemData : null;
                // Skips empty entries, prefabs without an ItemDrop, and non-weapons before any
                // recipe lookup.
                if (itemData == null || !itemData.IsWeapon()) continue;
                // Weapons for which EldenheimMovesets.Dreanegade returns true are left out of the
                // list.
                if (EldenheimMovesets.Dreanegade(item.name)) continue;
                if (skills.Length > 0 && Array.IndexOf(skills, itemData.m_shared.m_skillType) < 0) continue;
                var recipe = odb.GetRecipe(itemData);
                // Only weapons with an enabled recipe are listed. Uncraftable drops never appear,
                // even if they have the move.
                if (recipe == null || !recipe.m_enabled) continue;
                // HasMove gets a clone of the item data with m_dropPrefab set to the prefab being
                // scanned.
                var roll = itemData.Clone();
                roll.m_dropPrefab = item;
                var affects = CaldeNia.Controller.HasMove(roll, moves);
                // Returning here stores nothing in the cache. A later call starts the scan again
                // from the first item, rather than keeping a half-built list.
                if (affects == null) return null;        // not scanned yet: don't rebalance off it
                // The sort key puts the station rank in the thousands and the station level in the
                // tens. A forge recipe at level 2 gives 1*1000 + 20 = 1020, and a workbench recipe
                // at level 3 gives 30, so it sorts first. Ranks stay apart only while
                // m_minStationLevel is below 100.
                if (affects.Value) hit.Add((StationRank(recipe) * 1000 + recipe.m_minStationLevel * 10, item.name));
            }
            // Weapons with the same key are ordered by prefab name, so the result stays the same
            // from one scan to the next.
            var names = hit.OrderBy(f => f.key).ThenBy(f => f.name).Select(f => f.name).ToArray();
            affected[id] = names;
            return names;
        }

        // Bench < Forge < Black forge; within a station, a lower station level first.
        static int StationRank(Recipe r)
        {
            // A recipe without a crafting station gets an empty name and falls through to rank 3,
            // after every named station.
            var s = r.m_craftingStation ? r.m_craftingStation.name.ToLowerInvariant() : "";
            if (s.Contains("workbench")) return 0;
            // The "blackforge" test must come before "forge". A black forge name also contains
            // "forge" and would otherwise rank as 1.
            if (s.Contains("blackforge")) return 2;
            if (s.Contains("forge")) return 1;
            return 3;
        }

        /// <summary>
        /// Upper bound for Slots, in both the getter and the setter.
        /// </summary>
        public const int MaxSlots = 4;

        /// <summary>
        /// An optional callback that returns one more talisman id counted as worn by Has, besides
        /// the numbered slots. Has reads it first.
        /// </summary>
        public static System.Func<string> InventorySlot;

        public static int Slots
        {
            // A stored value below 1, including 0 when nothing has been saved, reads as 1. A value
            // above MaxSlots reads as 4. For example, a stored 7 gives 4.
            get { return Mathf.Clamp(Mathf.Max(1, SoulsData.GetInt("TalismanSlots")), 1, MaxSlots); }
            // The setter clamps before saving, so out-of-range values are never stored through
            // this property.
            set { SoulsData.SetInt("TalismanSlots", Mathf.Clamp(value, 1, MaxSlots)); }
        }

        public static string InSlot(int slot)
        {
            // Slot keys are "Talisman." plus the zero-based slot index. A missing entry reads as
            // an empty string, never null, and callers compare against "".
            return SoulsData.GetString("Talisman." + slot) ?? "";
        }

        public static bool Has(string id)
        {
            try
            {
                // An exception thrown by the callback is passed to RhSafe.Swallowed, and the check
                // then goes on to the stored slots.
                if (InventorySlot != null && InventorySlot() == id) return true;
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
            // When SoulsData.Ensure returns false, the slots are not read and the answer is false,
            // even if the callback above could have matched.
            if (!SoulsData.Ensure()) return false;
            // Only slots below the current Slots count are checked. A talisman saved in a slot
            // above that count does not count as worn.
            for (int i = 0; i < Slots; i++)
                if (InSlot(i) == id) return true;
            return false;
        }

        public static bool Owns(string id)
        {
            // All three conditions must hold. The id must be non-empty, must name a Def in All,
            // and must appear in TalismanScrolls.Found(). An id in that set without a catalogue
            // entry is not owned.
            return !string.IsNullOrEmpty(id) && Find(id) != null && TalismanScrolls.Found().Contains(id);
        }

        public static void Equip(Player p, int slot, string id)
        {
            // Re-equipping what a slot already holds does nothing and writes no log line.
            if (InSlot(slot) == id) return;
            // A null or empty id always passes and clears the slot. A non-empty id is stored only
            // if owned. Equip does not check whether the same id is in another slot. Options is
            // what keeps duplicates out of the picker.
            if (!string.IsNullOrEmpty(id) && !Owns(id)) return;
            // Null is saved as an empty string, which InSlot reads back as an empty slot.
            SoulsData.SetString("Talisman." + slot, id ?? "");
            var def = Find(id);
            // The log shows the slot number starting at 1, while the stored key uses the
            // zero-based index.
            Plugin.Log.LogInfo($"Talisman slot {slot + 1}: {(def != null ? def.Name : "empty")}");
        }

        // Returns null while `icons/talisman_<id>.png` doesn't exist.
        public static Sprite Icon(string id)
        {
            // Empty or null ids give null without touching the disk.
            return string.IsNullOrEmpty(id) ? null : Png("talisman_" + id);
        }

        public static Sprite TierScrollIcon(Tier t)
        {
            // The name is lower-cased, so Tier.Legendary loads "icons/scroll_legendary.png".
            return Png("scroll_" + t.ToString().ToLowerInvariant());
        }

        /// <summary>
        /// The cache holds failures as null sprites too. A missing or broken file is only checked
        /// once, and adding the file later has no effect until the dictionary is rebuilt.
        /// </summary>
        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        /// <summary>
        /// ImageConversion.LoadImage is found through reflection by type and method name. If the
        /// lookup fails, the field is null and Png still builds a sprite, but from the untouched
        /// 2x2 texture.
        /// </summary>
        static readonly MethodInfo LoadImage = Type
            .GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
            ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });

        internal static Sprite Png(string name)
        {
            if (icons.TryGetValue(name, out var cached)) return cached;
            Sprite s = null;
            try
            {
                // Icons live in an "icons" folder next to the plugin assembly, found through
                // Plugin.Instance.Info.Location.
                var path = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "icons", name + ".png");
                if (File.Exists(path))
                {
                    // The 2x2 size is replaced by the image size once LoadImage runs. Mipmaps are
                    // off.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name };
                    LoadImage?.Invoke(null, new object[] { tex, File.ReadAllBytes(path) });
                    // The sprite covers the whole texture and is pivoted at its centre.
                    s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception e)
            {
                // A failure is logged with the icon name. Null is then cached like a missing file.
                Plugin.Log.LogWarning($"Icon {name}: {e.Message}");
            }
            icons[name] = s;
            return s;
        }

        // Talismans currently worn in other slots are excluded.
        public static List<string> Options(Player p, int slot)
        {
            // The leading empty string is the choice that clears the slot, and it is always first.
            var list = new List<string> { "" };
            var current = InSlot(slot);
            // The slot's current talisman comes right after it, without an ownership check, so it
            // stays selectable while equipped.
            if (current != "") list.Add(current);
            foreach (var c in All)
            {
                // list.Contains keeps the current talisman from being added twice. Talismans that
                // are not owned are skipped.
                if (list.Contains(c.Id) || !Owns(c.Id)) continue;
                bool taken = false;
                // Example: slot 0 holds Deer Hide, slot 1 holds Boar Tusk, and the player owns
                // both plus Neck Scale. The options for slot 1 are then "", Boar Tusk, and Neck
                // Scale.
                for (int i = 0; i < Slots; i++)
                    if (i != slot && InSlot(i) == c.Id) taken = true;
                if (!taken) list.Add(c.Id);
            }
            return list;
        }

        /// <summary>
        /// These multipliers are fixed at 1, so multiplying a stat by them leaves it as it is.
        /// </summary>
        public static float HealthMult { get { return 1f; } }
        public static float EitrMult { get { return 1f; } }
        public static float StaminaMult { get { return 1f; } }

        /// <summary>
        /// Five entries, one for each Tier member, adding up to 100.
        /// </summary>
        public static readonly int[] TierOdds = { 35, 27, 20, 13, 5 };
        /// <summary>
        /// Five entries, matching the number of Tier members.
        /// </summary>
        public static readonly int[] TierArcs = { 1, 1, 2, 2, 3 };
    }
}
