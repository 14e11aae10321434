/*
 * Turns the seven per-skill point counts held in an int array into a level, a point cost and
 * effect values, scaling each by a per-point setting read from Plugin config. Each effect method
 * reads one entry of the array through P and divides percentage settings by 100, so 0.25 means
 * 25%, and most results are clamped to a fixed cap. Effect formats those values for display, and
 * Current returns the array held by SoulsData.
 */
namespace IxleVik;

/// <summary>
/// Seven crafting skills and the effects their points give.
/// </summary>
public static class CraftSkills
{
    public const int Count = 7;

    public static readonly string[] Names =
    {
        "Crafting", "Building", "Hunting", "Cooking", "Farming", "Exploring", "Luck",
    };

    public static readonly string[] Blurbs =
    {
        "Chance to get materials back when crafting; faster crafting",
        "Chance to get materials back when building; less hammer stamina",
        "More meat and hides from animals; quieter footsteps",
        "Food lasts longer; chance to cook double",
        "Chance of an extra harvest; less hoe and cultivator stamina",
        "More carry weight; less stamina running and swimming",
        "Better drop chances on everything",
    };

    /// <summary>
    /// Read from config on every access rather than stored here.
    /// </summary>
    public static int Max => Plugin.CraftSkillMax.Value;

    /// <summary>
    /// The level is the total of points across all skills, so an empty array gives 0.
    /// </summary>
    public static int Level(int[] skills)
    {
        int n = 0;
        foreach (var s in skills) n += s;
        return n;
    }

    /// <summary>
    /// The cost grows as a power of the next level: with a base of 10 and an exponent of 2, level 3
    /// costs round(10 × 4²) = 160.
    /// </summary>
    public static int Cost(int level) =>
        UnityEngine.Mathf.RoundToInt(Plugin.CraftCostBase.Value
            * UnityEngine.Mathf.Pow(level + 1, Plugin.CraftCostExponent.Value));

    /// <summary>Points spent in one skill.</summary>
    private static int P(int[] v, CraftSkill s) => v[(int)s];

    /// <summary>
    /// With 10 points and a per-point setting of 5, this gives 10 × 5 / 100 = 0.5. With 20 points
    /// it would give 1.0, which is clamped to 0.75. The array is indexed by the CraftSkill value,
    /// so it needs an entry at that index.
    /// </summary>
    public static float CraftRefund(int[] v) =>
        UnityEngine.Mathf.Min(0.75f, P(v, CraftSkill.Crafting) * Plugin.CraftingRefundPerPoint.Value / 100f);
    public static float CraftSpeed(int[] v) =>
        UnityEngine.Mathf.Min(0.75f, P(v, CraftSkill.Crafting) * Plugin.CraftingSpeedPerPoint.Value / 100f);
    public static float BuildRefund(int[] v) =>
        UnityEngine.Mathf.Min(0.75f, P(v, CraftSkill.Building) * Plugin.BuildingRefundPerPoint.Value / 100f);
    public static float BuildStamina(int[] v) =>
        UnityEngine.Mathf.Min(0.9f, P(v, CraftSkill.Building) * Plugin.BuildingStaminaPerPoint.Value / 100f);
    /// <summary>
    /// Hunting loot, food duration, carry and luck have no cap and keep growing with points.
    /// </summary>
    public static float HuntingLoot(int[] v) => P(v, CraftSkill.Hunting) * Plugin.HuntingLootPerPoint.Value / 100f;
    public static float HuntingNoise(int[] v) =>
        UnityEngine.Mathf.Min(0.9f, P(v, CraftSkill.Hunting) * Plugin.HuntingNoisePerPoint.Value / 100f);
    public static float FoodDuration(int[] v) => P(v, CraftSkill.Cooking) * Plugin.CookingDurationPerPoint.Value / 100f;
    public static float DoubleCook(int[] v) =>
        UnityEngine.Mathf.Min(1.0f, P(v, CraftSkill.Cooking) * Plugin.CookingDoublePerPoint.Value / 100f);
    public static float ExtraHarvest(int[] v) =>
        UnityEngine.Mathf.Min(1.0f, P(v, CraftSkill.Farming) * Plugin.FarmingHarvestPerPoint.Value / 100f);
    public static float FarmStamina(int[] v) =>
        UnityEngine.Mathf.Min(0.9f, P(v, CraftSkill.Farming) * Plugin.FarmingStaminaPerPoint.Value / 100f);
    /// <summary>
    /// Carry is not divided by 100, so it is a flat amount rather than a fraction.
    /// </summary>
    public static float Carry(int[] v) => P(v, CraftSkill.Exploring) * Plugin.ExploringCarryPerPoint.Value;
    public static float TravelStamina(int[] v) =>
        UnityEngine.Mathf.Min(0.9f, P(v, CraftSkill.Exploring) * Plugin.ExploringStaminaPerPoint.Value / 100f);
    public static float Luck(int[] v) => P(v, CraftSkill.Luck) * Plugin.LuckPerPoint.Value / 100f;

    public static int[] Current => SoulsData.CraftValues;

    /// <summary>
    /// Any value outside the six named arms, Luck included, takes the default arm. Only the luck
    /// figure is shown with one decimal place.
    /// </summary>
    public static string Effect(CraftSkill s, int[] v) => s switch
    {
        CraftSkill.Crafting => $"{CraftRefund(v) * 100f:0}% refund, {CraftSpeed(v) * 100f:0}% faster",
        CraftSkill.Building => $"{BuildRefund(v) * 100f:0}% refund, -{BuildStamina(v) * 100f:0}% stamina",
        CraftSkill.Hunting => $"+{HuntingLoot(v) * 100f:0}% loot, -{HuntingNoise(v) * 100f:0}% noise",
        CraftSkill.Cooking => $"+{FoodDuration(v) * 100f:0}% duration, {DoubleCook(v) * 100f:0}% double",
        CraftSkill.Farming => $"{ExtraHarvest(v) * 100f:0}% extra, -{FarmStamina(v) * 100f:0}% stamina",
        CraftSkill.Exploring => $"+{Carry(v):0} carry, -{TravelStamina(v) * 100f:0}% stamina",
        _ => $"+{Luck(v) * 100f:0.#}% drops",
    };
}
