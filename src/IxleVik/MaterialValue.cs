using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace IxleVik;

/// How rare a material is, kept in a config file of its own. 0 Meadows, 1 Black Forest, 2 Swamp/ocean,
/// 3 Mountains, 4 Plains, 5 Mistlands, 6 Ashlands.
public static class MaterialValue
{
  /// <summary>
  /// Holds only tiers derived from recipes; file tiers stay in table.
  /// </summary>
  private static readonly Dictionary<string, int> cache = new();
  private static readonly HashSet<string> visiting = new();
  private static Dictionary<string, int>? table;

  private static string FilePath => System.IO.Path.Combine(Paths.ConfigPath, "IxleVik.MaterialTiers.txt");

  private static void Load()
  {
    // Loaded once per session; ClearCache sets table back to null to force a reread.
    if (table != null) { return; }
    table = new Dictionary<string, int>();
    try
    {
      // The file is written only when missing, so user edits are kept and defaults added later
      // never reach an existing file.
      if (!System.IO.File.Exists(FilePath))
      {
        var lines = new List<string>
        {
          "# Material tiers for craft runes (IxleVik). One item per line: PrefabName = tier.",
          "# 0 Meadows, 1 Black Forest, 2 Swamp/ocean, 3 Mountains, 4 Plains, 5 Mistlands, 6 Ashlands (higher numbers are fine).",
          "# Items not listed: crafted ones take the highest tier of their recipe, everything else counts as 0.",
        };
        for (var t = 0; t < Defaults.Length; t++)
        {
          foreach (var name in Defaults[t]) { lines.Add($"{name} = {t}"); }
        }
        System.IO.File.WriteAllLines(FilePath, lines);
      }
      foreach (var raw in System.IO.File.ReadAllLines(FilePath))
      {
        var line = raw.Trim();
        if (line.Length == 0 || line.StartsWith("#")) { continue; }
        // A line with a second '=' or a non-integer tier is skipped; a name listed twice keeps its
        // last value.
        var kv = line.Split('=');
        if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out var v)) { table[kv[0].Trim()] = v; }
      }
    }
    catch (System.Exception e) { Plugin.Log.LogWarning("Material tiers: " + e.Message); }
  }

  /// Source tier of an item prefab: the config (and the defaults) pin materials, anything else takes the highest
  /// tier of its own recipe, so new materials get a number too.
  public static int Tier(string? prefab)
  {
    if (string.IsNullOrEmpty(prefab)) { return 0; }
    Load();
    // A file entry always wins over recipe derivation, even one with tier 0.
    if (table!.TryGetValue(prefab!, out var t)) { return t; }
    if (cache.TryGetValue(prefab!, out t)) { return t; }
    t = 0;
    // Cycle guard, in case two items ever craft each other.
    if (visiting.Add(prefab!))
    {
      try
      {
        var db = ObjectDB.instance;
        if (db != null)
        {
          // An item with several recipes takes the highest tier over all of them.
          foreach (var recipe in db.m_recipes)
          {
            if (recipe != null && recipe.m_item != null && recipe.m_item!.name == prefab)
            {
              t = Mathf.Max(t, MaxTier(recipe.m_resources));
            }
          }
        }
      }
      finally { visiting.Remove(prefab!); }
      // The result is cached even when ObjectDB was missing, so only ClearCache recomputes it.
      cache[prefab!] = t;
    }
    return t;
  }

  /// <summary>
  /// Null or empty requirements give 0.
  /// </summary>
  public static int MaxTier(Piece.Requirement[] reqs)
  {
    var a = 0;
    if (reqs != null)
    {
      foreach (var req in reqs)
      {
        if (req != null && req.m_resItem != null) { a = Mathf.Max(a, Tier(req.m_resItem.name)); }
      }
    }
    return a;
  }

  /// Craft runes: bonus per point of material tier of the broken piece (highest requirement).
  public static long ScaleByMaterials(long runes, Piece.Requirement[] reqs) =>
    Mathf.Max(1, Mathf.RoundToInt(runes * (1 + Plugin.EarnMaterialTier.Value * MaxTier(reqs))));

  /// Forage: bonus for satiating food, relative to the configured reference.
  public static long ScaleByFood(long runes, ItemDrop? item)
  {
    // A reference of 0 or less turns the food bonus off.
    if (item == null || Plugin.EarnFoodReference.Value <= 0) { return runes; }
    var sh = item!.m_itemData.m_shared;
    var sat = sh.m_food + sh.m_foodStamina + sh.m_foodEitr;
    // The factor never drops below 1, so food under the reference earns the base. With reference
    // 50 and health 60, stamina 40, eitr 0, satiety is 100 and 10 runes become 20.
    return Mathf.Max(1, Mathf.RoundToInt(runes * Mathf.Max(1f, sat / Plugin.EarnFoodReference.Value)));
  }

  /// Biome tier for the world-pickup sources: meadows and anything unlisted 0, black forest 1, swamp and ocean 2,
  /// mountains 3, plains 4, mistlands 5, ashlands 6, deep north 7.
  public static int BiomeTier(Vector3 pos) => Heightmap.FindBiome(pos) switch
  {
    Heightmap.Biome.BlackForest => 1,
    Heightmap.Biome.Swamp or Heightmap.Biome.Ocean => 2,
    Heightmap.Biome.Mountain => 3,
    Heightmap.Biome.Plains => 4,
    Heightmap.Biome.Mistlands => 5,
    Heightmap.Biome.AshLands => 6,
    Heightmap.Biome.DeepNorth => 7,
    _ => 0,
  };

  /// Forage and gathering: bonus per biome tier.
  public static long ScaleByBiome(long runes, Vector3 pos) => Mathf.Max(1, Mathf.RoundToInt(runes * (1 + Plugin.EarnForageBiome.Value * BiomeTier(pos))));

  /// Crops: a crop listed in the material tiers uses its own tier; any other takes its biome.
  public static long ScaleByCrop(long runes, string? itemPrefab, Vector3 pos)
  {
    Load();
    // Listed in the file means its tier is used even when it is lower than the biome's.
    var t = itemPrefab != null && table!.TryGetValue(itemPrefab!, out var v) ? v : BiomeTier(pos);
    return Mathf.Max(1, Mathf.RoundToInt(runes * (1 + Plugin.EarnForageBiome.Value * t)));
  }

  /// Treasure: bonus per biome tier, with its own rate.
  public static long ScaleByTreasure(long runes, Vector3 pos) => Mathf.Max(1, Mathf.RoundToInt(runes * (1 + Plugin.EarnTreasureBiome.Value * BiomeTier(pos))));

  /// Farm: per fish species; fish not listed take their biome.
  public static long ScaleByFish(long runes, string? fishPrefab, Vector3 pos)
  {
    // With a fish rate of 0.2, Fish7 at tier 4 turns 10 runes into 10 × 1.8 = 18.
    var t = fishPrefab != null && FishTiers.TryGetValue(fishPrefab!, out var v) ? v : BiomeTier(pos);
    return Mathf.Max(1, Mathf.RoundToInt(runes * (1 + Plugin.EarnFishTier.Value * t)));
  }

  /// Distance multiplier for the distance sources: grows with the distance from the world centre, up to the
  /// configured maximum.
  public static float DistanceMult(Vector3 pos)
  {
    var xz = new Vector2(pos.x, pos.z);
    // Height is ignored. At x 3000, z 4000 the distance is 5000; at 10 per 1000 that gives 50
    // percent, cut to the maximum if lower.
    var pct = Mathf.Min(Plugin.EarnDistanceMax.Value, xz.magnitude / 1000f * Plugin.EarnDistancePer1000.Value);
    return 1 + pct / 100f; // the config values are in percent
  }

  /// Forget cached tiers (call on config load if the file was edited at runtime), incl. the file's own.
  public static void ClearCache()
  {
    // Derived tiers depend on the file's tiers, so both are dropped together.
    cache.Clear();
    table = null;
  }

  /// The default materials by tier, 0 to 6 as above.
  private static readonly string[][] Defaults =
  {
    new[] { "Wood", "Stone", "Flint", "Resin", "LeatherScraps", "DeerHide", "Feathers", "HardAntler",
      "Raspberry", "Mushroom", "Honey", "NeckTail", "Dandelion", "RawMeat", "DeerMeat", "QueenBee" },
    new[] { "CopperOre", "Copper", "TinOre", "Tin", "Bronze", "RoundLog", "FineWood", "TrollHide",
      "GreydwarfEye", "SurtlingCore", "AncientSeed", "Thistle", "Blueberries", "Carrot", "CarrotSeeds",
      "Coal", "BoneFragments", "CryptKey", "MushroomYellow" },
    new[] { "IronScrap", "Iron", "IronNails", "ElderBark", "Guck", "Chain", "WitheredBone", "Ooze", "Bloodbag",
      "Entrails", "Root", "Turnip", "TurnipSeeds", "Chitin", "SerpentScale", "SerpentMeat", "Wishbone" },
    new[] { "SilverOre", "Silver", "WolfPelt", "WolfFang", "WolfClaw", "Obsidian", "Crystal", "FreezeGland",
      "DragonTear", "DragonEgg", "Onion", "OnionSeeds", "JuteRed", "WolfMeat" },
    new[] { "BlackMetalScrap", "BlackMetal", "Barley", "BarleyFlour", "Flax", "LinenThread", "Needle", "LoxPelt",
      "LoxMeat", "Tar", "GoblinTotem", "Cloudberry" },
    new[] { "Eitr", "Sap", "Softtissue", "Carapace", "BlackMarble", "YggdrasilWood", "ScaleHide", "Bilebag",
      "RoyalJelly", "Mandible", "BlackCore", "Wisp", "JuteBlue", "MushroomJotunPuffs", "MushroomMagecap",
      "HareMeat", "ChickenMeat", "GiantBloodSack", "DvergrNeedle" },
    new[] { "FlametalOre", "Flametal", "FlametalOreNew", "FlametalNew", "Blackwood", "Grausten", "CharredBone",
      "AskHide", "AsksvinMeat", "VoltureMeat", "MoltenCore", "SulfurStone", "Bell", "CelestialFeather",
      "MorgenSinew", "MorgenHeart", "FiddleheadFern", "Vineberry", "VineberrySeeds", "PowderedDragonEgg",
      "MushroomSmokePuff" },
  };

  /// Farm tiers by fish species.
  internal static readonly Dictionary<string, int> FishTiers = new()
  {
    { "Fish1", 0 }, { "Fish2", 1 }, { "Fish3", 2 }, { "Fish5", 2 }, { "Fish6", 2 }, { "Fish8", 2 }, { "Fish12", 2 },
    { "Fish4_cave", 3 }, { "Fish7", 4 }, { "Fish9", 5 }, { "Fish11", 6 }, { "Fish10", 7 },
  };
}
