/*
 * Keeps a catalogue of keepsake perks, each tied to a craft skill and a level, and tracks which
 * ones the player has unlocked, which of the eight slots each one fills, and which are active
 * right now. A keepsake is unlocked when the stored craft value plus any LevelBonus reaches its
 * level. Equipping writes its id to SoulsData under a per-slot key and invalidates a per-frame
 * cache of active ids, which Has, Any and Active read. A Harmony postfix on Player.Update calls
 * Sync at most twice a second; Sync publishes the active list to the player's ZDO, so other
 * clients can test it through Worn and ZdoHas, and adds or removes one status effect per active
 * keepsake. A second patch records the owned set before SetCraftValues and shows unlock popups
 * afterwards. Register has to run first, because Sync can only add status effects that Register
 * created and handed to Jotunn.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace IxleVik
{
    /// <summary>Keepsakes: perks unlocked by craft skill levels and worn in 8 slots, one
    /// slot each. Unlocking reads the same skill value the skill menu shows.
    /// </summary>
    public static class Keepsakes
    {
        /// <summary>
        /// Every id has the "RS_Ks_" prefix and is the single key for a keepsake: it keys byId, is
        /// stored as a slot's value, joins the comma-separated ZDO row, names the status effect as
        /// "SE_" + id and names the icon as "keepsake_" + id. No id contains a comma, and the ZDO
        /// row depends on that when it is split and matched.
        /// </summary>
        public const string WorkbenchChisel   = "RS_Ks_WorkbenchChisel";
        public const string AntlerPickaxe     = "RS_Ks_AntlerPickaxe";
        public const string SmithsAnvil       = "RS_Ks_SmithsAnvil";
        public const string SurtlingCore      = "RS_Ks_SurtlingCore";
        public const string HildirsNeedle     = "RS_Ks_HildirsNeedle";
        public const string BlastFurnace      = "RS_Ks_BlastFurnace";
        public const string IronNail          = "RS_Ks_IronNail";
        public const string ForgeBellows      = "RS_Ks_ForgeBellows";
        public const string TanningRack       = "RS_Ks_TanningRack";
        public const string LeatherScraps     = "RS_Ks_LeatherScraps";
        public const string BlackMetal        = "RS_Ks_BlackMetal";
        public const string GaldrTable        = "RS_Ks_GaldrTable";
        public const string DvergrMender      = "RS_Ks_DvergrMender";
        public const string YmirFlesh         = "RS_Ks_YmirFlesh";
        public const string IronScrap         = "RS_Ks_IronScrap";
        public const string GrindingWheel     = "RS_Ks_GrindingWheel";
        public const string EitrRefinery      = "RS_Ks_EitrRefinery";
        public const string DvergrExtractor   = "RS_Ks_DvergrExtractor";
        public const string BlackForge        = "RS_Ks_BlackForge";
        public const string Flametal          = "RS_Ks_Flametal";
        /// <summary>
        /// The Building ids start here. The constants themselves hold no skill or level; only their
        /// entries in All give them one.
        /// </summary>
        public const string WoodenHammer      = "RS_Ks_WoodenHammer";
        public const string WoodBeam          = "RS_Ks_WoodBeam";
        public const string Sconce            = "RS_Ks_Sconce";
        public const string StonePile         = "RS_Ks_StonePile";
        public const string RavenThrone       = "RS_Ks_RavenThrone";
        public const string Hearth            = "RS_Ks_Hearth";
        public const string StonePillar       = "RS_Ks_StonePillar";
        public const string Stonecutter       = "RS_Ks_Stonecutter";
        public const string ArtisanTable      = "RS_Ks_ArtisanTable";
        public const string Chain             = "RS_Ks_Chain";
        public const string Cart              = "RS_Ks_Cart";
        public const string ReinforcedChest   = "RS_Ks_ReinforcedChest";
        public const string EldersRoot        = "RS_Ks_EldersRoot";
        public const string Portal            = "RS_Ks_Portal";
        public const string Stakewall         = "RS_Ks_Stakewall";
        public const string Longship          = "RS_Ks_Longship";
        public const string BlackMarble       = "RS_Ks_BlackMarble";
        public const string Campfire          = "RS_Ks_Campfire";
        public const string DragonBed         = "RS_Ks_DragonBed";
        public const string YggdrasilBeam     = "RS_Ks_YggdrasilBeam";
        /// <summary>
        /// The Hunting ids start here. Their order in this block matches their order in All.
        /// </summary>
        public const string NeckTail          = "RS_Ks_NeckTail";
        public const string LoxPelt           = "RS_Ks_LoxPelt";
        public const string WolfFang          = "RS_Ks_WolfFang";
        public const string FlintheadArrow    = "RS_Ks_FlintheadArrow";
        public const string Cloudberry        = "RS_Ks_Cloudberry";
        public const string FishingRod        = "RS_Ks_FishingRod";
        public const string LoxSaddle         = "RS_Ks_LoxSaddle";
        public const string AsksvinBridle     = "RS_Ks_AsksvinBridle";
        public const string HenFeather        = "RS_Ks_HenFeather";
        public const string Egg               = "RS_Ks_Egg";
        public const string FlintKnife        = "RS_Ks_FlintKnife";
        public const string WolfPelt          = "RS_Ks_WolfPelt";
        public const string EikthyrsAntler    = "RS_Ks_EikthyrsAntler";
        public const string FenringClaw       = "RS_Ks_FenringClaw";
        public const string LoxHide           = "RS_Ks_LoxHide";
        public const string WolfTrophy        = "RS_Ks_WolfTrophy";
        public const string HornOfCelebration = "RS_Ks_HornOfCelebration";
        public const string ModerScale        = "RS_Ks_ModerScale";
        public const string MorgenSinew       = "RS_Ks_MorgenSinew";
        public const string LoxRider          = "RS_Ks_LoxRider";
        /// <summary>
        /// The Cooking ids start here. Renaming a value here changes the saved slot strings and the
        /// ZDO row, so keepsakes already worn under the old string would stop matching.
        /// </summary>
        public const string CauldronLadle      = "RS_Ks_CauldronLadle";
        public const string MortarAndPestle    = "RS_Ks_MortarAndPestle";
        public const string Fermenter          = "RS_Ks_Fermenter";
        public const string Honey              = "RS_Ks_Honey";
        public const string BogWitchsSpice     = "RS_Ks_BogWitchsSpice";
        public const string MeadHorn           = "RS_Ks_MeadHorn";
        public const string ServingTray        = "RS_Ks_ServingTray";
        public const string IronCookingStation = "RS_Ks_IronCookingStation";
        public const string Bonfire            = "RS_Ks_Bonfire";
        public const string MeadBase           = "RS_Ks_MeadBase";
        public const string Sausages           = "RS_Ks_Sausages";
        public const string FishWraps          = "RS_Ks_FishWraps";
        public const string Ooze               = "RS_Ks_Ooze";
        public const string BogWitchsKettle    = "RS_Ks_BogWitchsKettle";
        public const string ValkyriePlatter    = "RS_Ks_ValkyriePlatter";
        public const string FeastTable         = "RS_Ks_FeastTable";
        public const string LoxPie             = "RS_Ks_LoxPie";
        public const string Bread              = "RS_Ks_Bread";
        public const string YggdrasilPorridge  = "RS_Ks_YggdrasilPorridge";
        public const string MeadOfYmir         = "RS_Ks_MeadOfYmir";
        /// <summary>
        /// The Farming ids start here.
        /// </summary>
        public const string Cultivator         = "RS_Ks_Cultivator";
        public const string QueenBee           = "RS_Ks_QueenBee";
        public const string CarrotSeeds        = "RS_Ks_CarrotSeeds";
        public const string Scythe             = "RS_Ks_Scythe";
        public const string RaspberryBush      = "RS_Ks_RaspberryBush";
        public const string BirchSeed          = "RS_Ks_BirchSeed";
        public const string AncientSeed        = "RS_Ks_AncientSeed";
        public const string SeedCart           = "RS_Ks_SeedCart";
        public const string Beehive            = "RS_Ks_Beehive";
        public const string FineWood           = "RS_Ks_FineWood";
        public const string Barley             = "RS_Ks_Barley";
        public const string Windmill           = "RS_Ks_Windmill";
        public const string Yggshoot           = "RS_Ks_Yggshoot";
        public const string Magecap            = "RS_Ks_Magecap";
        public const string Dandelion          = "RS_Ks_Dandelion";
        public const string BlueberryBush      = "RS_Ks_BlueberryBush";
        public const string Onion              = "RS_Ks_Onion";
        public const string Barrel             = "RS_Ks_Barrel";
        public const string HarvestFeast       = "RS_Ks_HarvestFeast";
        public const string YggdrasilSapling   = "RS_Ks_YggdrasilSapling";
        /// <summary>
        /// The Exploring ids start here.
        /// </summary>
        public const string Feather            = "RS_Ks_Feather";
        public const string CartographyTable   = "RS_Ks_CartographyTable";
        public const string KarveSail          = "RS_Ks_KarveSail";
        public const string SerpentScale       = "RS_Ks_SerpentScale";
        public const string FenrisLeggings     = "RS_Ks_FenrisLeggings";
        public const string Vegvisir           = "RS_Ks_Vegvisir";
        public const string Runestone          = "RS_Ks_Runestone";
        public const string Misthare           = "RS_Ks_Misthare";
        public const string CryptKey           = "RS_Ks_CryptKey";
        public const string Raft               = "RS_Ks_Raft";
        public const string Amber              = "RS_Ks_Amber";
        public const string Drakkar            = "RS_Ks_Drakkar";
        public const string MuninsWing         = "RS_Ks_MuninsWing";
        public const string Bedroll            = "RS_Ks_Bedroll";
        public const string ModerWing          = "RS_Ks_ModerWing";
        public const string OdinsPortal        = "RS_Ks_OdinsPortal";
        public const string DrakeWing          = "RS_Ks_DrakeWing";
        public const string DraugrPickaxe      = "RS_Ks_DraugrPickaxe";
        public const string Lightfoot          = "RS_Ks_Lightfoot";
        public const string ValkyrieWing       = "RS_Ks_ValkyrieWing";
        /// <summary>
        /// The Luck ids start here and run through LokisDice, which makes 140 ids in all: 20 for
        /// each of the seven skills.
        /// </summary>
        public const string FishingBait        = "RS_Ks_FishingBait";
        public const string Ruby               = "RS_Ks_Ruby";
        public const string SilverNecklace     = "RS_Ks_SilverNecklace";
        public const string Thistle            = "RS_Ks_Thistle";
        public const string RavenFeather       = "RS_Ks_RavenFeather";
        public const string Pike               = "RS_Ks_Pike";
        public const string SeagullFeather     = "RS_Ks_SeagullFeather";
        public const string HaldorsCoin        = "RS_Ks_HaldorsCoin";
        public const string Thunderstone       = "RS_Ks_Thunderstone";
        public const string Greyling           = "RS_Ks_Greyling";
        public const string SilverOre          = "RS_Ks_SilverOre";
        public const string Perch              = "RS_Ks_Perch";
        public const string WishboneShard      = "RS_Ks_WishboneShard";
        public const string WoodenBed          = "RS_Ks_WoodenBed";
        public const string FulingTotem        = "RS_Ks_FulingTotem";
        public const string Pukeberries        = "RS_Ks_Pukeberries";
        public const string Valkyrie           = "RS_Ks_Valkyrie";
        public const string OdinsEye           = "RS_Ks_OdinsEye";
        public const string HaldorsMap         = "RS_Ks_HaldorsMap";
        public const string LokisDice          = "RS_Ks_LokisDice";

        /// <summary>
        /// One catalogue entry. Only the fields hold data; each property is worked out again every
        /// time it is read, so Detail always reflects the current skill level.
        /// </summary>
        public class Def
        {
            /// <summary>
            /// Id is the lookup key used by Find, Owns and the slots. Name is the display name that
            /// keeps its " Keepsake" suffix. Effect is the full effect sentence shown in tooltips
            /// and popups.
            /// </summary>
            public string Id, Name, Effect;
            /// <summary>
            /// Skill is cast to int to index CraftSkills.Names and SoulsData.CraftValues, so each
            /// enum value has to be a valid position in Names.
            /// </summary>
            public CraftSkill Skill;
            public int Level;
            /// <summary>
            /// Option is 'A' or 'B' in All and tells apart the two keepsakes that share a skill and
            /// level.
            /// </summary>
            public char Option;
            public Talismans.Tier Tier;
            /// <summary>
            /// Builds the unlock requirement from the skill's display name and the level. A Cooking
            /// keepsake at level 25 gives the Cooking entry of Names followed by " 25".
            /// </summary>
            public string Works      => $"{CraftSkills.Names[(int)Skill]} {Level}";
            public string Pool       => CraftSkills.Names[(int)Skill];
            public bool Er           => false;
            public string Full       => Effect;
            /// <summary>
            /// Calls Owns on every read, so it becomes empty as soon as the skill level reaches
            /// Level, and it shows the "Unlocks at" hint again if the level later drops below it.
            /// </summary>
            public string Detail     => Owns(Id) ? "" : "Unlocks at " + Works + ".";
            /// <summary>
            /// Uses the enum member's name as it stands, with no separate display text.
            /// </summary>
            public string TierName   => Tier.ToString();
            /// <summary>
            /// Colouring by tier is left to Talismans, so keepsakes and talismans share the same
            /// tier colours.
            /// </summary>
            public string ColoredName => Talismans.Colored(Tier, Name);
        }

        /// <summary>
        /// Short positional factory for the All table. Its argument order is id, name, skill,
        /// level, option, tier, effect, which is not the order the fields are declared in Def.
        /// </summary>
        static Def K(string id, string name, CraftSkill skill, int level, char option, Talismans.Tier tier, string effect) =>
            new Def { Id = id, Name = name, Skill = skill, Level = level, Option = option, Tier = tier, Effect = effect };

        /// <summary>Two keepsakes, options A and B, for every 5 levels of each craft skill up
        /// to 50, in unlock order within a skill.</summary>
        public static readonly Def[] All =
        {
            K(WorkbenchChisel,   "Workbench Chisel Keepsake",   CraftSkill.Crafting,   5, 'A', Talismans.Tier.Common,    "Crafting stations reach 4 m further."),
            K(AntlerPickaxe,     "Antler Pickaxe Keepsake",     CraftSkill.Crafting,   5, 'B', Talismans.Tier.Common,    "Tools (axes, pickaxes, hoe, hammer, cultivator) lose durability 15% slower."),
            K(SmithsAnvil,       "Smith's Anvil Keepsake",      CraftSkill.Crafting,  10, 'A', Talismans.Tier.Common,    "Repair items at a station one level lower than they need."),
            K(SurtlingCore,      "Surtling Core Keepsake",      CraftSkill.Crafting,  10, 'B', Talismans.Tier.Common,    "Smelters, kilns, spinning wheels and windmills work 15% faster while you're within 20 m."),
            K(HildirsNeedle,     "Hildir's Needle Keepsake",    CraftSkill.Crafting,  15, 'A', Talismans.Tier.Uncommon,  "Weapons and armor you craft weigh 15% less."),
            K(BlastFurnace,      "Blast Furnace Keepsake",      CraftSkill.Crafting,  15, 'B', Talismans.Tier.Uncommon,  "Smelters, kilns and furnaces hold 50% more ore, coal and wood."),
            K(IronNail,          "Iron Nail Keepsake",          CraftSkill.Crafting,  20, 'A', Talismans.Tier.Uncommon,  "Arrows, bolts, nails and other stack crafts make 50% more per craft."),
            K(ForgeBellows,      "Forge Bellows Keepsake",      CraftSkill.Crafting,  20, 'B', Talismans.Tier.Uncommon,  "One press at a station repairs every item it can fix."),
            K(TanningRack,       "Tanning Rack Keepsake",       CraftSkill.Crafting,  25, 'A', Talismans.Tier.Rare,      "Station extensions within 30 m count, wherever they stand."),
            K(LeatherScraps,     "Leather Scraps Keepsake",     CraftSkill.Crafting,  25, 'B', Talismans.Tier.Rare,      "Broken items still work, at half strength, until you repair them."),
            K(BlackMetal,        "Black Metal Keepsake",        CraftSkill.Crafting,  30, 'A', Talismans.Tier.Rare,      "Smelters and furnaces give one extra bar for every 10 ore."),
            K(GaldrTable,        "Galdr Table Keepsake",        CraftSkill.Crafting,  30, 'B', Talismans.Tier.Rare,      "Recipes need one station level less."),
            K(DvergrMender,      "Dvergr Mender Keepsake",      CraftSkill.Crafting,  35, 'A', Talismans.Tier.Epic,      "Your equipped gear repairs 1% of its durability every minute."),
            K(YmirFlesh,         "Ymir Flesh Keepsake",         CraftSkill.Crafting,  35, 'B', Talismans.Tier.Epic,      "Items you craft come out one upgrade level higher, free."),
            K(IronScrap,         "Iron Scrap Keepsake",         CraftSkill.Crafting,  40, 'A', Talismans.Tier.Epic,      "Ore, scrap and metal bars weigh 50% less."),
            K(GrindingWheel,     "Grinding Wheel Keepsake",     CraftSkill.Crafting,  40, 'B', Talismans.Tier.Epic,      "Break down a crafted item at its station for 75% of what it actually cost you. Every item remembers the materials really spent on it (after refunds), so craft-and-salvage can never give back more than went in; items with no record (found, bought or older) count the recipe's full cost."),
            K(EitrRefinery,      "Eitr Refinery Keepsake",      CraftSkill.Crafting,  45, 'A', Talismans.Tier.Legendary, "Masterwork: weapons you craft deal 15% more damage and armor you craft gives 15% more armor."),
            K(DvergrExtractor,   "Dvergr Extractor Keepsake",   CraftSkill.Crafting,  45, 'B', Talismans.Tier.Legendary, "At its station, move an item's upgrade levels onto a newer item of the same kind (sword to sword, helmet to helmet). The old item loses them: moved, never copied."),
            K(BlackForge,        "Black Forge Keepsake",        CraftSkill.Crafting,  50, 'A', Talismans.Tier.Legendary, "Items can be upgraded two levels past their maximum."),
            K(Flametal,          "Flametal Keepsake",           CraftSkill.Crafting,  50, 'B', Talismans.Tier.Legendary, "Everything you craft is made in pairs: two for the price of one (not stack crafts). The free copy is marked Echo and remembers a cost of nothing, so it salvages for nothing."),

            K(WoodenHammer,      "Wooden Hammer Keepsake",      CraftSkill.Building,   5, 'A', Talismans.Tier.Common,    "Pieces rotate in half steps, for finer angles."),
            K(WoodBeam,          "Wood Beam Keepsake",          CraftSkill.Building,   5, 'B', Talismans.Tier.Common,    "Place pieces 3 m further away."),
            K(Sconce,            "Sconce Keepsake",             CraftSkill.Building,  10, 'A', Talismans.Tier.Common,    "Torches, sconces and fires you build light up 50% further."),
            K(StonePile,         "Stone Pile Keepsake",         CraftSkill.Building,  10, 'B', Talismans.Tier.Common,    "Removing a piece puts its materials straight into your inventory."),
            K(RavenThrone,       "Raven Throne Keepsake",       CraftSkill.Building,  15, 'A', Talismans.Tier.Uncommon,  "+1 comfort while you rest in a house you built."),
            K(Hearth,            "Hearth Keepsake",             CraftSkill.Building,  15, 'B', Talismans.Tier.Uncommon,  "Fires you build burn their fuel 50% slower."),
            K(StonePillar,       "Stone Pillar Keepsake",       CraftSkill.Building,  20, 'A', Talismans.Tier.Uncommon,  "Pieces you build hold 20% more weight before they collapse."),
            K(Stonecutter,       "Stonecutter Keepsake",        CraftSkill.Building,  20, 'B', Talismans.Tier.Uncommon,  "Repairing a piece also repairs every piece within 4 m."),
            K(ArtisanTable,      "Artisan Table Keepsake",      CraftSkill.Building,  25, 'A', Talismans.Tier.Rare,      "Workbenches, forges and other stations work without a roof."),
            K(Chain,             "Chain Keepsake",              CraftSkill.Building,  25, 'B', Talismans.Tier.Rare,      "Pick up anything you built and set it down somewhere else, as it is: chests with everything inside, stations with their upgrades, damaged pieces with their health, no materials lost."),
            K(Cart,              "Cart Keepsake",               CraftSkill.Building,  30, 'A', Talismans.Tier.Rare,      "Carts you build hold 50% more and are 30% easier to pull."),
            K(ReinforcedChest,   "Reinforced Chest Keepsake",   CraftSkill.Building,  30, 'B', Talismans.Tier.Rare,      "Chests you build hold 50% more."),
            K(EldersRoot,        "Elder's Root Keepsake",       CraftSkill.Building,  35, 'A', Talismans.Tier.Epic,      "Workbenches you build let you build three times as far around them."),
            K(Portal,            "Portal Keepsake",             CraftSkill.Building,  35, 'B', Talismans.Tier.Epic,      "Portals you build need no Surtling cores."),
            K(Stakewall,         "Stakewall Keepsake",          CraftSkill.Building,  40, 'A', Talismans.Tier.Epic,      "Raids on your base come 50% less often."),
            K(Longship,          "Longship Keepsake",           CraftSkill.Building,  40, 'B', Talismans.Tier.Epic,      "Ships you build take no damage from rocks and shallows."),
            K(BlackMarble,       "Black Marble Keepsake",       CraftSkill.Building,  45, 'A', Talismans.Tier.Legendary, "While you're within 50 m, creatures can't damage anything you built."),
            K(Campfire,          "Campfire Keepsake",           CraftSkill.Building,  45, 'B', Talismans.Tier.Legendary, "Resting by any fire, even out in the wild, gives you the Rested and comfort of the best house you've built."),
            K(DragonBed,         "Dragon Bed Keepsake",         CraftSkill.Building,  50, 'A', Talismans.Tier.Legendary, "Inside a house you built you regain 5% health a second and are never Wet or Cold."),
            K(YggdrasilBeam,     "Yggdrasil Beam Keepsake",     CraftSkill.Building,  50, 'B', Talismans.Tier.Legendary, "Pieces you place need no support: build floating."),

            K(NeckTail,          "Neck Tail Keepsake",          CraftSkill.Hunting,    5, 'A', Talismans.Tier.Common,    "Fleeing animals run 25% slower."),
            K(LoxPelt,           "Lox Pelt Keepsake",           CraftSkill.Hunting,    5, 'B', Talismans.Tier.Common,    "Meat, hides and pelts weigh 30% less."),
            K(WolfFang,          "Wolf Fang Keepsake",          CraftSkill.Hunting,   10, 'A', Talismans.Tier.Common,    "Animals tame 25% faster."),
            K(FlintheadArrow,    "Flinthead Arrow Keepsake",    CraftSkill.Hunting,   10, 'B', Talismans.Tier.Common,    "Arrows that hit an animal always drop back to be picked up."),
            K(Cloudberry,        "Cloudberry Keepsake",         CraftSkill.Hunting,   15, 'A', Talismans.Tier.Uncommon,  "Your tamed animals get hungry 50% less often."),
            K(FishingRod,        "Fishing Rod Keepsake",        CraftSkill.Hunting,   15, 'B', Talismans.Tier.Uncommon,  "Hooked fish tire 50% faster."),
            K(LoxSaddle,         "Lox Saddle Keepsake",         CraftSkill.Hunting,   20, 'A', Talismans.Tier.Uncommon,  "Your tamed animals within 10 m heal 2 health a second."),
            K(AsksvinBridle,     "Asksvin Bridle Keepsake",     CraftSkill.Hunting,   20, 'B', Talismans.Tier.Uncommon,  "Mounts lose no stamina while walking."),
            K(HenFeather,        "Hen Feather Keepsake",        CraftSkill.Hunting,   25, 'A', Talismans.Tier.Rare,      "Your tamed animals breed 50% faster."),
            K(Egg,               "Egg Keepsake",                CraftSkill.Hunting,   25, 'B', Talismans.Tier.Rare,      "Young of your tamed animals grow up twice as fast."),
            K(FlintKnife,        "Flint Knife Keepsake",        CraftSkill.Hunting,   30, 'A', Talismans.Tier.Rare,      "Animals you kill are skinned on the spot: their meat, hides and trophies go straight into your inventory."),
            K(WolfPelt,          "Wolf Pelt Keepsake",          CraftSkill.Hunting,   30, 'B', Talismans.Tier.Rare,      "Your tamed animals take 50% less damage."),
            K(EikthyrsAntler,    "Eikthyr's Antler Keepsake",   CraftSkill.Hunting,   35, 'A', Talismans.Tier.Epic,      "Deer and hares can be tamed, fed like boar."),
            K(FenringClaw,       "Fenring Claw Keepsake",       CraftSkill.Hunting,   35, 'B', Talismans.Tier.Epic,      "Up to three of your tamed animals follow you through portals."),
            K(LoxHide,           "Lox Hide Keepsake",           CraftSkill.Hunting,   40, 'A', Talismans.Tier.Epic,      "Open a tamed Lox like a chest: it carries 8 slots of your things."),
            K(WolfTrophy,        "Wolf Trophy Keepsake",        CraftSkill.Hunting,   40, 'B', Talismans.Tier.Epic,      "Animals you tame are born with one more star."),
            K(HornOfCelebration, "Horn of Celebration Keepsake", CraftSkill.Hunting,   45, 'A', Talismans.Tier.Legendary, "Call every animal you tamed to your side, from anywhere in the world (not into dungeons)."),
            K(ModerScale,        "Moder Scale Keepsake",        CraftSkill.Hunting,   45, 'B', Talismans.Tier.Legendary, "Your tamed animals never die: they fall unconscious and get back up after a minute."),
            K(MorgenSinew,       "Morgen Sinew Keepsake",       CraftSkill.Hunting,   50, 'A', Talismans.Tier.Legendary, "Feed a creature before it notices you: 10% chance it's tamed. Any creature but bosses and fliers."),
            K(LoxRider,          "Lox Rider Keepsake",          CraftSkill.Hunting,   50, 'B', Talismans.Tier.Legendary, "Ride any of your tamed animals, no saddle needed."),

            K(CauldronLadle,     "Cauldron Ladle Keepsake",     CraftSkill.Cooking,    5, 'A', Talismans.Tier.Common,    "Cooking stations cook 20% faster."),
            K(MortarAndPestle,   "Mortar and Pestle Keepsake",  CraftSkill.Cooking,    5, 'B', Talismans.Tier.Common,    "Food on cooking stations takes 50% longer to burn."),
            K(Fermenter,         "Fermenter Keepsake",          CraftSkill.Cooking,   10, 'A', Talismans.Tier.Common,    "Meads ferment 25% faster."),
            K(Honey,             "Honey Keepsake",              CraftSkill.Cooking,   10, 'B', Talismans.Tier.Common,    "Cooking stations hold one more piece of food."),
            K(BogWitchsSpice,    "Bog Witch's Spice Keepsake",  CraftSkill.Cooking,   15, 'A', Talismans.Tier.Uncommon,  "You can eat a food again once it's down to half (not near empty)."),
            K(MeadHorn,          "Mead Horn Keepsake",          CraftSkill.Cooking,   15, 'B', Talismans.Tier.Uncommon,  "Each mead you drink refills 10% of your stamina."),
            K(ServingTray,       "Serving Tray Keepsake",       CraftSkill.Cooking,   20, 'A', Talismans.Tier.Uncommon,  "Feasts you set down serve 5 more portions."),
            K(IronCookingStation,"Iron Cooking Station Keepsake",CraftSkill.Cooking,  20, 'B', Talismans.Tier.Uncommon,  "Cauldrons cook without a fire under them."),
            K(Bonfire,           "Bonfire Keepsake",            CraftSkill.Cooking,   25, 'A', Talismans.Tier.Rare,      "Eating while Rested adds 2 minutes to Rested."),
            K(MeadBase,          "Mead Base Keepsake",          CraftSkill.Cooking,   25, 'B', Talismans.Tier.Rare,      "Mead and potion cooldowns are 30% shorter."),
            K(Sausages,          "Sausages Keepsake",           CraftSkill.Cooking,   30, 'A', Talismans.Tier.Rare,      "Food you eat gives 10% more health and stamina."),
            K(FishWraps,         "Fish Wraps Keepsake",         CraftSkill.Cooking,   30, 'B', Talismans.Tier.Rare,      "Cooked food stacks up to 50."),
            K(Ooze,              "Ooze Keepsake",               CraftSkill.Cooking,   35, 'A', Talismans.Tier.Epic,      "Cauldron recipes need one less of their most-used ingredient (minimum 1)."),
            K(BogWitchsKettle,   "Bog Witch's Kettle Keepsake", CraftSkill.Cooking,   35, 'B', Talismans.Tier.Epic,      "Food you cook gives a random small bonus while it lasts: +5% move speed, carry weight or health regen."),
            K(ValkyriePlatter,   "Valkyrie Platter Keepsake",   CraftSkill.Cooking,   40, 'A', Talismans.Tier.Epic,      "A fourth food slot."),
            K(FeastTable,        "Feast Table Keepsake",        CraftSkill.Cooking,   40, 'B', Talismans.Tier.Epic,      "A feast you eat counts as two foods."),
            K(LoxPie,            "Lox Pie Keepsake",            CraftSkill.Cooking,   45, 'A', Talismans.Tier.Legendary, "Eating a food heals 30% of its health over 10 s."),
            K(Bread,             "Bread Keepsake",              CraftSkill.Cooking,   45, 'B', Talismans.Tier.Legendary, "You can eat the same food twice, in two slots."),
            K(YggdrasilPorridge, "Yggdrasil Porridge Keepsake", CraftSkill.Cooking,   50, 'A', Talismans.Tier.Legendary, "Food you've eaten stays at full strength until it ends, no fading."),
            K(MeadOfYmir,        "Mead of Ymir Keepsake",       CraftSkill.Cooking,   50, 'B', Talismans.Tier.Legendary, "Meads that aren't healing, stamina or eitr meads last until you die."),

            K(Cultivator,        "Cultivator Keepsake",         CraftSkill.Farming,    5, 'A', Talismans.Tier.Common,    "Plants need 30% less space around them."),
            K(QueenBee,          "Queen Bee Keepsake",          CraftSkill.Farming,    5, 'B', Talismans.Tier.Common,    "Beehives make honey 25% faster."),
            K(CarrotSeeds,       "Carrot Seeds Keepsake",       CraftSkill.Farming,   10, 'A', Talismans.Tier.Common,    "Crops grow 20% faster while you're within 20 m."),
            K(Scythe,            "Scythe Keepsake",             CraftSkill.Farming,   10, 'B', Talismans.Tier.Common,    "Your scythe's swing reaches 50% wider, harvesting more crops with each swing."),
            K(RaspberryBush,     "Raspberry Bush Keepsake",     CraftSkill.Farming,   15, 'A', Talismans.Tier.Uncommon,  "Berry bushes, mushrooms and thistle grow back 30% faster."),
            K(BirchSeed,         "Birch Seed Keepsake",         CraftSkill.Farming,   15, 'B', Talismans.Tier.Uncommon,  "Trees you planted grow back from their stumps after you fell them."),
            K(AncientSeed,       "Ancient Seed Keepsake",       CraftSkill.Farming,   20, 'A', Talismans.Tier.Uncommon,  "Crops grow under a roof."),
            K(SeedCart,          "Seed Cart Keepsake",          CraftSkill.Farming,   20, 'B', Talismans.Tier.Uncommon,  "Unlocks the planting cart: load it with seeds and pull it over cultivated ground, and it plants them in neat rows as it rolls."),
            K(Beehive,           "Beehive Keepsake",            CraftSkill.Farming,   25, 'A', Talismans.Tier.Rare,      "Beehives you build while wearing it hold twice as much honey, for everyone, for good."),
            K(FineWood,          "Fine Wood Keepsake",          CraftSkill.Farming,   25, 'B', Talismans.Tier.Rare,      "Creatures don't damage your crops."),
            K(Barley,            "Barley Keepsake",             CraftSkill.Farming,   30, 'A', Talismans.Tier.Rare,      "Crops grow in any biome (not Ashlands or Deep North)."),
            K(Windmill,          "Windmill Keepsake",           CraftSkill.Farming,   30, 'B', Talismans.Tier.Rare,      "Barley comes in as barley flour and flax as linen thread."),
            K(Yggshoot,          "Yggshoot Keepsake",           CraftSkill.Farming,   35, 'A', Talismans.Tier.Epic,      "Crops you harvest replant themselves."),
            K(Magecap,           "Magecap Keepsake",            CraftSkill.Farming,   35, 'B', Talismans.Tier.Epic,      "Mistlands magecaps and jotun puffs can be planted."),
            K(Dandelion,         "Dandelion Keepsake",          CraftSkill.Farming,   40, 'A', Talismans.Tier.Epic,      "Sleeping ripens every crop within 30 m."),
            K(BlueberryBush,     "Blueberry Bush Keepsake",     CraftSkill.Farming,   40, 'B', Talismans.Tier.Epic,      "Dig up wild berry bushes, mushrooms and thistle and replant them at home."),
            K(Onion,             "Onion Keepsake",              CraftSkill.Farming,   45, 'A', Talismans.Tier.Legendary, "One in 50 crops you plant grows golden: eating it raises your max health by 1 for good, up to +25."),
            K(Barrel,            "Barrel Keepsake",             CraftSkill.Farming,   45, 'B', Talismans.Tier.Legendary, "Ripe crops harvest themselves into a chest within 10 m."),
            K(HarvestFeast,      "Harvest Feast Keepsake",      CraftSkill.Farming,   50, 'A', Talismans.Tier.Legendary, "Every different crop you harvest in a day gives +5 max health and stamina until you sleep, up to +40."),
            K(YggdrasilSapling,  "Yggdrasil Sapling Keepsake",  CraftSkill.Farming,   50, 'B', Talismans.Tier.Legendary, "Plant Yggdrasil shoots and ancient trees: grow Yggdrasil wood and ancient bark at home."),

            K(Feather,           "Feather Keepsake",            CraftSkill.Exploring,  5, 'A', Talismans.Tier.Common,    "Fall damage 30% lower."),
            K(CartographyTable,  "Cartography Table Keepsake",  CraftSkill.Exploring,  5, 'B', Talismans.Tier.Common,    "You reveal the map 30% further around you."),
            K(KarveSail,         "Karve Sail Keepsake",         CraftSkill.Exploring, 10, 'A', Talismans.Tier.Common,    "Ships sail 10% faster with the wind behind them."),
            K(SerpentScale,      "Serpent Scale Keepsake",      CraftSkill.Exploring, 10, 'B', Talismans.Tier.Common,    "Swim 25% faster."),
            K(FenrisLeggings,    "Fenris Leggings Keepsake",    CraftSkill.Exploring, 15, 'A', Talismans.Tier.Uncommon,  "Jump 20% higher."),
            K(Vegvisir,          "Vegvisir Keepsake",           CraftSkill.Exploring, 15, 'B', Talismans.Tier.Uncommon,  "Reading a Vegvisir also reveals the map for 200 m around the place it points to."),
            K(Runestone,         "Runestone Keepsake",          CraftSkill.Exploring, 20, 'A', Talismans.Tier.Uncommon,  "Dungeon entrances within 150 m show on your map."),
            K(Misthare,          "Misthare Keepsake",           CraftSkill.Exploring, 20, 'B', Talismans.Tier.Uncommon,  "Climb slopes too steep to walk up."),
            K(CryptKey,          "Crypt Key Keepsake",          CraftSkill.Exploring, 25, 'A', Talismans.Tier.Rare,      "Inside a dungeon, its chests show on your minimap."),
            K(Raft,              "Raft Keepsake",               CraftSkill.Exploring, 25, 'B', Talismans.Tier.Rare,      "Ships you sail hold 50% more cargo."),
            K(Amber,             "Amber Keepsake",              CraftSkill.Exploring, 30, 'A', Talismans.Tier.Rare,      "Dungeon chests hold one more roll of loot."),
            K(Drakkar,           "Drakkar Keepsake",            CraftSkill.Exploring, 30, 'B', Talismans.Tier.Rare,      "Your ship's hull repairs itself while you sail."),
            K(MuninsWing,        "Munin's Wing Keepsake",       CraftSkill.Exploring, 35, 'A', Talismans.Tier.Epic,      "Once per visit, return to a dungeon's entrance from anywhere inside it."),
            K(Bedroll,           "Bedroll Keepsake",            CraftSkill.Exploring, 35, 'B', Talismans.Tier.Epic,      "Lie down to sleep anywhere out in the world, no bed needed: it sets your spawn point there."),
            K(ModerWing,         "Moder Wing Keepsake",         CraftSkill.Exploring, 40, 'A', Talismans.Tier.Epic,      "Your ship sails at half speed even with no wind."),
            K(OdinsPortal,       "Odin's Portal Keepsake",      CraftSkill.Exploring, 40, 'B', Talismans.Tier.Epic,      "Portals let you carry ore and metal."),
            K(DrakeWing,         "Drake Wing Keepsake",         CraftSkill.Exploring, 45, 'A', Talismans.Tier.Legendary, "Jump a second time in mid-air."),
            K(DraugrPickaxe,     "Draugr Pickaxe Keepsake",     CraftSkill.Exploring, 45, 'B', Talismans.Tier.Legendary, "Muddy scrap piles, roots and dungeon rubble break in one hit."),
            K(Lightfoot,         "Lightfoot Keepsake",          CraftSkill.Exploring, 50, 'A', Talismans.Tier.Legendary, "The weather can't touch you: never Wet, Cold or Freezing, no Mistlands choke, no burning Ashlands ground."),
            K(ValkyrieWing,      "Valkyrie Wing Keepsake",      CraftSkill.Exploring, 50, 'B', Talismans.Tier.Legendary, "Once a day, call a Valkyrie to fly you to any place on your map you've already explored, like the flight at the start of the game."),

            K(FishingBait,       "Fishing Bait Keepsake",       CraftSkill.Luck,       5, 'A', Talismans.Tier.Common,    "Fish bite 25% sooner."),
            K(Ruby,              "Ruby Keepsake",               CraftSkill.Luck,       5, 'B', Talismans.Tier.Common,    "Selling to Haldor and Hildir pays 15% more coins."),
            K(SilverNecklace,    "Silver Necklace Keepsake",    CraftSkill.Luck,      10, 'A', Talismans.Tier.Common,    "Buried treasure within 25 m shows on your minimap."),
            K(Thistle,           "Thistle Keepsake",            CraftSkill.Luck,      10, 'B', Talismans.Tier.Common,    "Creatures around you get stars 25% less often."),
            K(RavenFeather,      "Raven Feather Keepsake",      CraftSkill.Luck,      15, 'A', Talismans.Tier.Uncommon,  "Once a day, a fall that would kill you leaves you at 1 health."),
            K(Pike,              "Pike Keepsake",               CraftSkill.Luck,      15, 'B', Talismans.Tier.Uncommon,  "Catches have a 20% chance to bring in a second fish."),
            K(SeagullFeather,    "Seagull Feather Keepsake",    CraftSkill.Luck,      20, 'A', Talismans.Tier.Uncommon,  "When you take a ship's helm, the wind turns behind you (once every 10 minutes)."),
            K(HaldorsCoin,       "Haldor's Coin Keepsake",      CraftSkill.Luck,      20, 'B', Talismans.Tier.Uncommon,  "Haldor, Hildir and the Bog Witch sell 10% cheaper."),
            K(Thunderstone,      "Thunderstone Keepsake",       CraftSkill.Luck,      25, 'A', Talismans.Tier.Rare,      "Thunderstorms and fog around you end 50% sooner."),
            K(Greyling,          "Greyling Keepsake",           CraftSkill.Luck,      25, 'B', Talismans.Tier.Rare,      "25% fewer creatures spawn around you at night."),
            K(SilverOre,         "Silver Ore Keepsake",         CraftSkill.Luck,      30, 'A', Talismans.Tier.Rare,      "Each axe or pickaxe hit has a 5% chance to bring the whole tree or rock down at once."),
            K(Perch,             "Perch Keepsake",              CraftSkill.Luck,      30, 'B', Talismans.Tier.Rare,      "Rare fish bite three times as often."),
            K(WishboneShard,     "Wishbone Shard Keepsake",     CraftSkill.Luck,      35, 'A', Talismans.Tier.Epic,      "Once a day, an item that would break is fully repaired instead."),
            K(WoodenBed,         "Wooden Bed Keepsake",         CraftSkill.Luck,      35, 'B', Talismans.Tier.Epic,      "Sleeping gives a random blessing for the day: +10% carry weight, move speed or craft rune gain."),
            K(FulingTotem,       "Fuling Totem Keepsake",       CraftSkill.Luck,      40, 'A', Talismans.Tier.Epic,      "Each day, one random craft skill counts as 5 levels higher (it can unlock keepsakes early)."),
            K(Pukeberries,       "Pukeberries Keepsake",        CraftSkill.Luck,      40, 'B', Talismans.Tier.Epic,      "The world's own dangers (fire, poison clouds, thorns, burning ground; not creatures) miss you 25% of the time."),
            K(Valkyrie,          "Valkyrie Keepsake",           CraftSkill.Luck,      45, 'A', Talismans.Tier.Legendary, "When you die, a 25% chance you lose nothing: no tombstone and no skill loss."),
            K(OdinsEye,          "Odin's Eye Keepsake",         CraftSkill.Luck,      45, 'B', Talismans.Tier.Legendary, "Anything that earns runes or craft runes can pay out far more: 5% chance for x5, 1% for x25, 0.1% for x100."),
            K(HaldorsMap,        "Haldor's Map Keepsake",       CraftSkill.Luck,      50, 'A', Talismans.Tier.Legendary, "Every morning a buried treasure chest appears somewhere within 300 m, marked on your map: coins, gems and rare materials of your best biome."),
            K(LokisDice,         "Loki's Dice Keepsake",        CraftSkill.Luck,      50, 'B', Talismans.Tier.Legendary, "Each morning rolls a blessing for the whole day: +25% damage, 25% less damage taken, +25% move speed, or double stamina and eitr regen."),
        };

        /// <summary>
        /// Id-to-Def map. It stays null until the first Find with a non-empty id builds it from
        /// All.
        /// </summary>
        static Dictionary<string, Def> byId;
        /// <summary>
        /// Returns null for a null or empty id before it builds anything. On the first real call it
        /// fills the map from All, where a repeated id would keep the later entry. An unknown id
        /// returns null, so callers such as Owns and Equip treat it as not owned.
        /// </summary>
        public static Def Find(string id) { return string.IsNullOrEmpty(id) ? null : (byId ?? (byId = ((Func<Dictionary<string, Def>>)(() => { var d = new Dictionary<string, Def>(); foreach (var x in All) d[x.Id] = x; return d; }))())).TryGetValue(id, out var r) ? r : null; }

        /// <summary>
        /// Fixed count of wearable slots. Slot keys run from "Keepsake.0" to "Keepsake.7", and
        /// every loop over slots uses this bound.
        /// </summary>
        public const int MaxSlots = 8;
        /// <summary>
        /// Exposes the slot count as a property. It always equals MaxSlots here.
        /// </summary>
        public static int Slots => MaxSlots;
        /// <summary>Extra levels added on top of a skill's value by Level(); null when unused.</summary>
        public static Func<CraftSkill, int> LevelBonus;
        /// <summary>
        /// An index outside 0..7 reads as "", and so does a slot that SoulsData has no string for.
        /// The empty string is the one value that means an empty slot throughout this class.
        /// </summary>
        public static string InSlot(int slot) => slot < 0 || slot >= MaxSlots ? "" : SoulsData.GetString("Keepsake." + slot) ?? "";

        /// <summary>The player's level in a skill right now: the stored craft value plus
        /// whatever LevelBonus reports.</summary>
        public static int Level(CraftSkill s)
        {
            // A skill whose index falls past the end of the stored array counts as level 0 instead
            // of throwing.
            int v = (int)s < SoulsData.CraftValues.Length ? SoulsData.CraftValues[(int)s] : 0;
            // A bonus delegate that throws is logged through RhSafe and ignored, so v keeps the
            // stored value. With a stored value of 38 and a bonus of 5 the result is 43, which
            // meets a level-40 keepsake but not a level-45 one.
            try { if (LevelBonus != null) v += LevelBonus(s); } catch (Exception ex) { RhSafe.Swallowed(ex); }
            return v;
        }

        /// <summary>Unlocked: the skill is at or above the keepsake's level.</summary>
        public static bool Owns(string id)
        {
            // An unknown or empty id gives null here, so the method returns false without touching
            // SoulsData.
            var k = Find(id);
            // SoulsData.Ensure must succeed before levels are read; if it fails, nothing counts as
            // owned. The test uses >=, so Crafting at exactly 35 owns both level-35 Crafting
            // keepsakes and every lower one, and a drop below the level takes ownership away
            // again.
            return k != null && SoulsData.Ensure() && Level(k.Skill) >= k.Level;
        }

        /// <summary>How many keepsakes the player has unlocked, out of All.Length.</summary>
        public static int OwnedCount()
        {
            // Each Owns call does a Find lookup and a Level read that includes LevelBonus, so the
            // count covers bonus levels too.
            int n = 0;
            foreach (var k in All) if (Owns(k.Id)) n++;
            return n;
        }

        /// <summary>Put the keepsake in the slot, or empty it with null. One slot each.</summary>
        public static void Equip(Player p, int slot, string id)
        {
            // Leaves straight away for a slot outside range, or when the slot already holds the
            // requested value. A null id compares as "", so clearing an empty slot changes nothing
            // and raises no Changed event.
            if (slot < 0 || slot >= MaxSlots || InSlot(slot) == (id ?? "")) return;
            // A non-empty id has to be unlocked first; an unowned or unknown id leaves every slot
            // as it is.
            if (!string.IsNullOrEmpty(id) && !Owns(id)) return;
            if (!string.IsNullOrEmpty(id))
            {
                // Clears the same id from any other slot before writing, so a keepsake moved from
                // slot 2 to slot 5 leaves slot 2 empty and is never worn twice.
                for (int s = 0; s < MaxSlots; s++)
                    if (s != slot && InSlot(s) == id) SoulsData.SetString("Keepsake." + s, "");
            }
            // Stores "" for null so that InSlot and Rebuild see the slot as empty.
            SoulsData.SetString("Keepsake." + slot, id ?? "");
            // Setting the cache frame to -1 makes the next Has, Any or Active call rebuild, even
            // within the current frame, so the change takes effect at once.
            builtFrame = -1;
            // Find(null) returns null, which logs the slot as "empty". The logged slot number is
            // one-based.
            var k = Find(id);
            Plugin.Log.LogInfo($"Keepsake slot {slot + 1}: {(k != null ? k.Name : "empty")}");
            // Raised only after a real change has been stored, never on the early returns above.
            Changed?.Invoke();
        }
        /// <summary>
        /// Subscribers hear only about equips made through Equip. A skill change that makes a
        /// slotted keepsake inactive does not raise this event.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Loads the image named "keepsake_" plus the full id through Talismans.Png; an empty or
        /// null id gives a null sprite without a lookup.
        /// </summary>
        public static Sprite Icon(string id) { return string.IsNullOrEmpty(id) ? null : Talismans.Png("keepsake_" + id); }

        /// <summary>
        /// Ids that are both slotted and owned for the local player, valid for the frame stored in
        /// builtFrame. Rebuild clears and refills this same instance.
        /// </summary>
        static readonly HashSet<string> active = new HashSet<string>();
        /// <summary>
        /// The frame of the last rebuild. -1 never matches Time.frameCount, so it forces a rebuild
        /// on the next read.
        /// </summary>
        static int builtFrame = -1;
        /// <summary>Has(id) for the local player: the keepsake is slotted and unlocked.
        /// The set is rebuilt at most once a frame.</summary>
        public static bool Has(string id)
        {
            // While CombatOnly is active, every keepsake reads as not worn, and the cache is not
            // even checked.
            if (CombatOnly.Active) return false;
            if (Time.frameCount != builtFrame) Rebuild();
            return active.Contains(id);
        }
        /// <summary>
        /// Same frame check and CombatOnly gate as Has. It is true when at least one slotted
        /// keepsake is also owned.
        /// </summary>
        public static bool Any { get { if (CombatOnly.Active) return false; if (Time.frameCount != builtFrame) Rebuild(); return active.Count > 0; } }
        /// <summary>
        /// Answers only for the local player and false for every other character. Worn is the
        /// method that reads remote players' ZDOs.
        /// </summary>
        public static bool Has(Character c, string id)
        {
            return c != null && c == Player.m_localPlayer && Has(id);
        }
        static void Rebuild()
        {
            // The frame is stored before the early return below, so with no local player, or with
            // SoulsData unavailable, the empty set stays cached for the rest of the frame.
            builtFrame = Time.frameCount;
            active.Clear();
            // Without a local player or loaded SoulsData the set stays empty.
            if (Player.m_localPlayer == null || !SoulsData.Ensure()) return;
            // Owns is checked again here, so a keepsake that stays slotted after its skill falls
            // below the level remains in its slot but does not count as active until the level
            // comes back.
            for (int s = 0; s < MaxSlots; s++) { string id = InSlot(s); if (id != "" && Owns(id)) active.Add(id); }
        }
        /// <summary>Whether a character is wearing it right now: the local player's own set,
        /// or for other players the list published in their ZDO.</summary>
        public static bool Worn(Character c, string id)
        {
            // A null character and CombatOnly mode both count as not wearing anything.
            if (c == null || CombatOnly.Active) return false;
            // The local player uses the fresh per-frame set instead of its own published ZDO,
            // which can lag behind by up to half a second.
            if (c == Player.m_localPlayer) return Has(id);
            // Non-player characters get a null view and so return false. Only Player objects can
            // wear keepsakes through this path.
            var zn = c is Player ? c.GetComponent<ZNetView>() : null;
            // A view with no valid ZDO, such as one that is being destroyed, counts as not
            // wearing.
            return zn != null && zn.IsValid() && ZdoHas(zn.GetZDO(), id);
        }
        /// <summary>
        /// ZDO field that holds the worn ids as one comma-joined string, written by Publish and
        /// read by ZdoHas.
        /// </summary>
        public const string ZdoKey = "rs_ks_active";

        /// <summary>Whether a character ZDO carries a keepsake.</summary>
        public static bool ZdoHas(ZDO z, string id)
        {
            // A missing ZDO or an empty id matches nothing.
            if (z == null || string.IsNullOrEmpty(id)) return false;
            string list = z.GetString(ZdoKey, "");
            // Wrapping both the list and the id in commas matches whole entries only. Given a list
            // "RS_Ks_ValkyrieWing", a plain Contains would find "RS_Ks_Valkyrie", but
            // ",RS_Ks_ValkyrieWing," does not contain ",RS_Ks_Valkyrie,".
            return list.Length > 0 && ("," + list + ",").Contains("," + id + ",");
        }
        /// <summary>Is someone wearing the keepsake within `range` of a position: the local
        /// player, or any character whose ZDO carries it.</summary>
        public static bool AnyPlayerNear(Vector3 pos, float range, string id)
        {
            // In CombatOnly mode no one counts as wearing anything, including remote players.
            if (CombatOnly.Active) return false;
            var lp = Player.m_localPlayer;
            // The local player is checked first against its fresh set, and the distance test
            // includes the exact range.
            if (lp != null && Has(id) && Vector3.Distance(lp.transform.position, pos) <= range) return true;
            var net = ZNet.instance;
            // With no network instance there are no remote ZDOs to scan, so only the local result
            // above counts.
            if (net == null) return false;
            // Scans every character ZDO the client knows about, including the local player's own
            // published row. Only ZDOs carrying the id in ZdoKey pass, and the first one within
            // range ends the search.
            foreach (var z in net.GetAllCharacterZDOS())
                if (z != null && Vector3.Distance(z.GetPosition(), pos) <= range && ZdoHas(z, id)) return true;
            return false;
        }
        /// <summary>Keep the worn list in the owned player ZDO, written only when it changes.</summary>
        static string published;
        static void Publish(Player p)
        {
            // Only the owner of the player's ZDO writes it, so a view that is invalid or not owned
            // leaves the row alone.
            var nv = p.GetComponent<ZNetView>();
            var z = nv != null && nv.IsValid() && nv.IsOwner() ? nv.GetZDO() : null;
            if (z == null) return;
            // The join follows the HashSet's iteration order, which ZdoHas does not depend on
            // because it matches single entries.
            string row = string.Join(",", active);
            // Writing is skipped only when the row matches both the cache and the ZDO's stored
            // value. A ZDO holding something else, such as a new ZDO that still has the default
            // "", gets written even though the cache matches.
            if (row == published && z.GetString(ZdoKey, "") == row) return;
            published = row;
            z.Set(ZdoKey, row);
        }

        /// <summary>
        /// Returns the cached set itself, not a copy. Unlike Has and Any it does not check
        /// CombatOnly, and its contents change at the next rebuild, so callers should read it
        /// within the same frame.
        /// </summary>
        public static IEnumerable<string> Active()
        {
            if (Time.frameCount != builtFrame) Rebuild();
            return active;
        }

        /// <summary>
        /// The status effect created for each id in Register. Sync uses it to set a missing icon.
        /// </summary>
        static readonly Dictionary<string, SE_Keepsake> ses = new Dictionary<string, SE_Keepsake>();
        /// <summary>
        /// Ids whose status effect Sync last found or added on the player. Sync uses it to work out
        /// which effects to take off.
        /// </summary>
        static readonly HashSet<string> shown = new HashSet<string>();
        /// <summary>Worn keepsakes ride on the player as status effects, one per keepsake:
        /// m_icon is the keepsake's icon, m_name its name, m_tooltip its effect line.</summary>
        public static int Hash(string id) => SEName(id).GetStableHashCode();
        static string SEName(string id) => "SE_" + id;
        /// <summary>
        /// Two passes: it runs the hooks of every KsEffects type in the assembly, then creates and
        /// registers one status effect per entry in All.
        /// </summary>
        public static void Register()
        {
            // Picks up every type whose name starts with "KsEffects", so a new effects class joins
            // by name alone and needs no list to be edited.
            foreach (var t in AccessTools.GetTypesFromAssembly(typeof(Keepsakes).Assembly))
            {
                if (!t.Name.StartsWith("KsEffects")) continue;
                // Only a static, parameterless Init is found; an overload that takes parameters is
                // ignored.
                var init = t.GetMethod("Init", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                var ovp = t.GetMethod("OnVanillaPrefabs", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                // Each Init runs now, in assembly type order. A failure is logged with the inner
                // exception, which reflection wraps, and the loop goes on to the next type.
                try { init?.Invoke(null, null); }
                catch (Exception ex) { Plugin.Log.LogError($"Keepsake effects {t.Name}.Init: {ex.InnerException ?? ex}"); }
                // OnVanillaPrefabs is deferred to Jotunn's event, for code that needs the game's
                // prefabs; its failures are logged the same way.
                if (ovp != null) PrefabManager.OnVanillaPrefabsAvailable += () => {
                    try { ovp.Invoke(null, null); }
                    catch (Exception ex) { Plugin.Log.LogError($"Keepsake effects {t.Name}.OnVanillaPrefabs: {ex.InnerException ?? ex}"); }
                };
            }
            // Gives one status effect to each of the 140 entries, named so that Hash(id) matches
            // it.
            foreach (var d in All)
            {
                var se = ScriptableObject.CreateInstance<SE_Keepsake>();
                se.name = SEName(d.Id);
                // Strips the trailing " Keepsake" for the effect's display name, so "Raven Throne
                // Keepsake" is shown as "Raven Throne".
                se.m_name = d.Name.EndsWith(" Keepsake") ? d.Name.Substring(0, d.Name.Length - " Keepsake".Length) : d.Name;
                se.m_tooltip = d.Effect;
                // Sync's final sweep uses KeepsakeId to match effects on the player back to
                // keepsakes.
                se.KeepsakeId = d.Id;
                // Sync fills m_icon whenever an effect shown is missing it.
                ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
                // Kept so that Sync can later set the icon on this same instance.
                ses[d.Id] = se;
            }
        }
        /// <summary>
        /// Time.time before which Sync does nothing. It is shared by all players because it is
        /// static.
        /// </summary>
        static float nextSync;
        internal static void Sync(Player p)
        {
            // Throttles the work to twice a second, although the patch calls this method every
            // frame.
            if (Time.time < nextSync) return;
            nextSync = Time.time + 0.5f;
            var sem = p.GetSEMan();
            if (sem == null) return;
            // This is the live cached set, so it reflects any Equip or skill change made this
            // frame.
            var want = Active();
            // Publishing runs on every throttled pass, so other clients see a change within about
            // half a second.
            Publish(p);
            foreach (var id in want)
            {
                // An effect already on the player is only recorded as shown; it is not added
                // again.
                if (sem.HaveStatusEffect(Hash(id))) { shown.Add(id); continue; }
                // A null icon is filled both on the registered instance and on whatever ObjectDB
                // returns for the hash before the effect is added.
                if (ses.TryGetValue(id, out var z) && z.m_icon == null) z.m_icon = Icon(id);
                var proto = ObjectDB.instance?.GetStatusEffect(Hash(id));
                if (proto != null && proto.m_icon == null) proto.m_icon = Icon(id);
                // Adds by hash, so the effect must already be known through Register. If the hash
                // is unknown, shown still records the id on the next line.
                sem.AddStatusEffect(Hash(id), false, 0, 0, -1);
                shown.Add(id);
            }
            // Takes off the effects of ids that are no longer wanted and drops them from shown.
            // Each check scans want in a loop because want is only available as an IEnumerable.
            shown.RemoveWhere(id => {
                foreach (var w in want) if (w == id) return false;
                // Removal is asked for only if the effect is still present; the id leaves shown
                // either way because the predicate returns true.
                if (sem.HaveStatusEffect(Hash(id))) sem.RemoveStatusEffect(Hash(id), true);
                return true;
            });
            // Any keepsake effect the player carries that isn't shown any more goes too.
            foreach (var se in sem.GetStatusEffects().ToArray())
                if (se is SE_Keepsake k && !shown.Contains(k.KeepsakeId)) sem.RemoveStatusEffect(se, true);
        }


        /// <summary>Announces keepsakes newly unlocked by a change of craft values; more than
        /// two at once are shown as one popup.</summary>
        [HarmonyPatch(typeof(SoulsData), "SetCraftValues")]
        static class UnlockPatch
        {
            /// <summary>
            /// Records every owned id before the craft values change. If this throws partway, the
            /// set holds only the ids gathered so far, and the postfix will treat the rest as new.
            /// </summary>
            static void Prefix(out HashSet<string> __state)
            {
                __state = new HashSet<string>();
                try { foreach (var k in All) if (Owns(k.Id)) __state.Add(k.Id); }
                catch (Exception ex) { RhSafe.Swallowed(ex); }
            }
            /// <summary>
            /// Compares the new ownership with the snapshot. Ids that are owned now but were absent
            /// before count as newly unlocked; ids that were lost are ignored.
            /// </summary>
            static void Postfix(HashSet<string> __state)
            {
                try
                {
                    // Clears the frame cache so that the new values apply to Has and Sync without
                    // waiting for the next frame.
                    builtFrame = -1;
                    var fresh = new List<Def>();
                    // Collects new keepsakes in All order, so by skill, then level, then A before
                    // B.
                    foreach (var k in All) if (!__state.Contains(k.Id) && Owns(k.Id)) fresh.Add(k);
                    // Three or more new keepsakes give one summary popup, using the icon of the
                    // last in All order. A jump in Crafting from 0 to 10 unlocks four and shows "4
                    // new keepsakes" with the Surtling Core icon; one or two new keepsakes each
                    // get their own popup.
                    if (fresh.Count > 2)
                        TalismanPopup.Show("KEEPSAKES UNLOCKED", fresh.Count + " new keepsakes",
                            "Wear them at a Site of Grace (Keepsakes tab).", fresh[fresh.Count - 1].Id);
                    else foreach (var k in fresh)
                        TalismanPopup.Show("KEEPSAKE UNLOCKED", k.Name, k.Effect + "\nWear it at a Site of Grace.", k.Id);
                }
                catch (Exception ex) { RhSafe.Swallowed(ex); }
            }
        }

        /// <summary>
        /// Runs after every Player.Update on every player object, so the body below filters for the
        /// local player.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        static class SyncPatch
        {
            static void Postfix(Player __instance)
            {
                // Only the local player is synced. While CombatOnly is active Sync is skipped, so
                // status effects and the published row keep their last state until the mode ends.
                // Exceptions are logged through RhSafe so a fault here cannot break Player.Update.
                try { if (__instance == Player.m_localPlayer && !CombatOnly.Active) Sync(__instance); } catch (Exception ex) { RhSafe.Swallowed(ex); }
            }
        }
    }
}
