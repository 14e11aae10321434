// Stand-in for Jotunn's registration into the game: what the managers hold goes into the game stand-in's
// ObjectDB, ZNetScene, piece tables and console.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Registry
{
    /// <summary>Puts the mods' prefabs, items, recipes, status effects, pieces and commands into the running game.</summary>
    internal static class GameRegistry
    {
        private static ObjectDB _db;
        private static bool _vanillaRaised;

        /// <summary>True once the mods' additions are in the current object database; later additions go in at once.</summary>
        public static bool Loaded => _db != null && _db == ObjectDB.instance;

        /// <summary>See <see cref="Main.LoadIntoGame"/>.</summary>
        public static void Load()
        {
            if (ObjectDB.instance == null || ZNetScene.instance == null)
                throw new System.InvalidOperationException("The game's ObjectDB and ZNetScene must exist before Jotunn loads into it.");
            if (!_vanillaRaised)
            {
                _vanillaRaised = true;
                PrefabManager.RaiseVanillaPrefabsAvailable();
            }
            _db = ObjectDB.instance;
            foreach (CustomPrefab p in PrefabManager.Instance.Prefabs) AddPrefab(p.Prefab);
            foreach (CustomStatusEffect se in ItemManager.Instance.StatusEffects) AddStatusEffect(se.StatusEffect);
            foreach (CustomItem item in ItemManager.Instance.Items) AddItem(item);
            foreach (CustomPiece piece in PieceManager.Instance.Pieces) AddPiece(piece);
            foreach (ConsoleCommand cmd in CommandManager.Instance.Commands) AddCommand(cmd);
            Main.Log.LogInfo($"Registered {ItemManager.Instance.Items.Count} items, {PieceManager.Instance.Pieces.Count} pieces, " +
                $"{ItemManager.Instance.StatusEffects.Count} status effects, {PrefabManager.Instance.Prefabs.Count} prefabs and " +
                $"{CommandManager.Instance.Commands.Count} console commands.");
            ItemManager.RaiseItemsRegistered();
        }

        /// <summary>The game's own prefabs: its network scene's and its object database's items.</summary>
        public static IEnumerable<GameObject> VanillaPrefabs()
        {
            var all = new List<GameObject>();
            if (ZNetScene.instance != null) all.AddRange(ZNetScene.instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs));
            if (ObjectDB.instance != null) all.AddRange(ObjectDB.instance.m_items);
            return all.Where(p => p != null).Distinct();
        }

        public static void AddPrefab(GameObject prefab)
        {
            ZNetScene.instance.AddPrefab(prefab);
        }

        public static void AddStatusEffect(StatusEffect se)
        {
            if (!_db.m_StatusEffects.Contains(se)) _db.m_StatusEffects.Add(se);
        }

        public static void AddItem(CustomItem item)
        {
            AddPrefab(item.ItemPrefab);
            if (!_db.m_items.Contains(item.ItemPrefab)) _db.m_items.Add(item.ItemPrefab);
            ItemConfig config = item.Config;
            if (item.Recipe == null && config.Requirements != null && config.Requirements.Length > 0)
            {
                var recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + item.ItemPrefab.name;
                recipe.m_item = item.ItemDrop;
                recipe.m_amount = config.Amount;
                recipe.m_enabled = config.Enabled;
                recipe.m_minStationLevel = config.MinStationLevel;
                if (!string.IsNullOrEmpty(config.CraftingStation))
                    recipe.m_craftingStation = PrefabManager.Instance.GetPrefab(config.CraftingStation)?.GetComponent<CraftingStation>();
                recipe.m_resources = Requirements(config.Requirements, item.ItemPrefab.name);
                item.Recipe = recipe;
            }
            if (item.Recipe != null && !_db.m_recipes.Contains(item.Recipe)) _db.m_recipes.Add(item.Recipe);
            _db.UpdateRegisters();
        }

        public static void AddPiece(CustomPiece piece)
        {
            AddPrefab(piece.PiecePrefab);
            PieceTable table = PrefabManager.Instance.GetPrefab(piece.PieceTable)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (table == null) { Main.Log.LogWarning($"Piece {piece}: no piece table {piece.PieceTable}."); return; }
            if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
        }

        public static void AddCommand(ConsoleCommand cmd)
        {
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()), cmd.IsCheat,
                optionsFetcher: cmd.CommandOptionList);
        }

        /// <summary>The game's requirements for the configured ingredients; an ingredient with no item prefab is left out.</summary>
        public static Piece.Requirement[] Requirements(RequirementConfig[] configs, string forName)
        {
            var list = new List<Piece.Requirement>();
            foreach (RequirementConfig rc in configs)
            {
                ItemDrop item = PrefabManager.Instance.GetPrefab(rc.Item)?.GetComponent<ItemDrop>();
                if (item == null) { Main.Log.LogWarning($"{forName}: no item {rc.Item} for its cost."); continue; }
                list.Add(new Piece.Requirement { m_resItem = item, m_amount = rc.Amount, m_amountPerLevel = rc.AmountPerLevel, m_recover = rc.Recover });
            }
            return list.ToArray();
        }
    }
}
