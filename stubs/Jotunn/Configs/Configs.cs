// Stand-in for Jotunn.Configs: the plain settings a mod gives for a new item or piece, and the names of stations,
// piece tables and categories it may use.
namespace Jotunn.Configs
{
    /// <summary>One ingredient of a recipe or a piece's cost, named by its item prefab.</summary>
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    /// <summary>What a new item is called and how it is crafted; with no requirements it has no recipe.</summary>
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>Prefab name of the crafting station (see <see cref="CraftingStations"/>); empty crafts by hand.</summary>
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        /// <summary>Whether the recipe can be crafted.</summary>
        public bool Enabled { get; set; } = true;
        public int Amount { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    /// <summary>What a new piece is called, where it is built from and what it costs.</summary>
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>The piece table it is built from (see <see cref="PieceTables"/>).</summary>
        public string PieceTable { get; set; }
        /// <summary>The build menu's category (see <see cref="PieceCategories"/>).</summary>
        public string Category { get; set; }
        /// <summary>Prefab name of the station that must be near to build it.</summary>
        public string CraftingStation { get; set; }
        public UnityEngine.Sprite Icon { get; set; }
        public bool Enabled { get; set; } = true;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    /// <summary>Prefab names of the game's crafting stations.</summary>
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
        public const string Cauldron = "piece_cauldron";
    }

    /// <summary>Names of the game's piece tables, as the tool items that carry them are named.</summary>
    public static class PieceTables
    {
        public const string Hammer = "Hammer";
        public const string Cultivator = "Cultivator";
    }

    /// <summary>Names of the build menu's categories.</summary>
    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }

    /// <summary>What a settings menu reads from a setting's tags: shown or hidden, and settable by admins only.</summary>
    public class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public bool IsAdminOnly;
    }
}
