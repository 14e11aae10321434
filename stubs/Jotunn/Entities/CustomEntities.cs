// Stand-in for Jotunn.Entities: a mod's new prefab, item, piece and status effect, waiting to be registered into the game.
using System;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Registry;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>The base of the custom entities: the plug-in that made it.</summary>
    public abstract class CustomEntity
    {
        /// <summary>The [BepInPlugin] of the mod whose code created the entity, or null if no loaded plug-in did.</summary>
        public BepInPlugin SourceMod { get; }

        protected CustomEntity()
        {
            SourceMod = CallingPlugin();
        }

        // The first frame outside this assembly is the mod's code; its assembly names the plug-in.
        private static BepInPlugin CallingPlugin()
        {
            var own = typeof(CustomEntity).Assembly;
            var caller = new StackTrace().GetFrames()
                .Select(f => f.GetMethod()?.DeclaringType?.Assembly)
                .FirstOrDefault(a => a != null && a != own);
            return Chainloader.PluginInfos.Values
                .FirstOrDefault(i => i.Instance != null && i.Instance.GetType().Assembly == caller)?.Metadata;
        }
    }

    /// <summary>A new prefab for the game's network scene (ZNetScene).</summary>
    public class CustomPrefab : CustomEntity
    {
        public GameObject Prefab { get; }
        public bool FixReference { get; }

        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
            FixReference = fixReference;
        }

        public override string ToString() => Prefab != null ? Prefab.name : "";
    }

    /// <summary>A new status effect for the object database.</summary>
    public class CustomStatusEffect : CustomEntity
    {
        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }

        public override string ToString() => StatusEffect != null ? StatusEffect.name : "";
    }

    /// <summary>
    /// A new item cloned from a game item. Its name and description are set at once; its recipe (from the
    /// config's requirements) is made when the item is registered, when every ingredient exists.
    /// </summary>
    public class CustomItem : CustomEntity
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig Config { get; }
        /// <summary>The item's recipe, once it is registered (null without requirements).</summary>
        public Recipe Recipe { get; internal set; }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            Config = itemConfig ?? new ItemConfig();
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null) throw new ArgumentException($"No prefab {basePrefabName} to clone for {name}.");
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop == null) throw new ArgumentException($"{basePrefabName} is not an item.");
            var shared = ItemDrop.m_itemData.m_shared;
            if (Config.Name != null) shared.m_name = Config.Name;
            if (Config.Description != null) shared.m_description = Config.Description;
        }

        public override string ToString() => ItemPrefab.name;
    }

    /// <summary>
    /// A new piece cloned from a game piece, for the config's piece table. Its name, description, icon, station and
    /// cost are set at once, so the mod may still change them before it adds the piece.
    /// </summary>
    public class CustomPiece : CustomEntity
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
        public string Category { get; }

        public CustomPiece(string name, string basePrefabName, PieceConfig pieceConfig)
        {
            var config = pieceConfig ?? new PieceConfig();
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (PiecePrefab == null) throw new ArgumentException($"No prefab {basePrefabName} to clone for {name}.");
            Piece = PiecePrefab.GetComponent<Piece>();
            if (Piece == null) throw new ArgumentException($"{basePrefabName} is not a piece.");
            PieceTable = config.PieceTable;
            Category = config.Category;
            if (config.Name != null) Piece.m_name = config.Name;
            if (config.Description != null) Piece.m_description = config.Description;
            if (config.Icon != null) Piece.m_icon = config.Icon;
            Piece.m_enabled = config.Enabled;
            if (Enum.TryParse(config.Category, true, out Piece.PieceCategory category)) Piece.m_category = category;
            if (!string.IsNullOrEmpty(config.CraftingStation))
                Piece.m_craftingStation = PrefabManager.Instance.GetPrefab(config.CraftingStation)?.GetComponent<CraftingStation>();
            if (config.Requirements != null && config.Requirements.Length > 0)
                Piece.m_resources = GameRegistry.Requirements(config.Requirements, name);
        }

        public override string ToString() => PiecePrefab.name;
    }
}
