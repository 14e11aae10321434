// Stand-in for Jotunn.Managers (prefabs, items, pieces, console commands): they keep what a mod adds until
// Jotunn.Main.LoadIntoGame hands it to the game, and hand it over at once after that.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Registry;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    /// <summary>Finds, clones and adds prefabs; raises <see cref="OnVanillaPrefabsAvailable"/> once the game's prefabs exist.</summary>
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised once, when the game has loaded its prefabs and before the mods' additions are registered.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        internal readonly List<CustomPrefab> Prefabs = new List<CustomPrefab>();
        // Clones of every manager, by name, so a mod finds its own new prefabs before they are registered.
        internal readonly Dictionary<string, GameObject> Clones = new Dictionary<string, GameObject>();
        private GameObject _container;

        /// <summary>A prefab by name: the mods' own clones first, then the game's.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Clones.TryGetValue(name, out GameObject clone) && clone != null) return clone;
            return Cache.GetPrefab<GameObject>(name);
        }

        /// <summary>A copy of a prefab under a new name, kept inactive (outside the world) until the game spawns it.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (prefab == null) return null;
            if (_container == null)
            {
                _container = new GameObject("Jotunn prefabs");
                _container.SetActive(false);
                Object.DontDestroyOnLoad(_container);
            }
            GameObject clone = Object.Instantiate(prefab, _container.transform);
            clone.name = name;
            Clones[name] = clone;
            return clone;
        }

        public GameObject CreateClonedPrefab(string name, string baseName) => CreateClonedPrefab(name, GetPrefab(baseName));

        /// <summary>Adds a prefab to the game's network scene (now, if the game is loaded).</summary>
        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab?.Prefab == null || Prefabs.Any(p => p.Prefab.name == customPrefab.Prefab.name)) return;
            Prefabs.Add(customPrefab);
            Clones[customPrefab.Prefab.name] = customPrefab.Prefab;
            if (GameRegistry.Loaded) GameRegistry.AddPrefab(customPrefab.Prefab);
        }

        public void AddPrefab(GameObject prefab) => AddPrefab(new CustomPrefab(prefab, false));

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable.SafeInvoke(nameof(OnVanillaPrefabsAvailable));

        /// <summary>Look-ups among the game's own prefabs (its network scene and its object database).</summary>
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object => GetPrefab(typeof(T), name) as T;

            public static Object GetPrefab(Type type, string name) =>
                GetPrefabs(type).TryGetValue(name, out Object o) ? o : null;

            /// <summary>
            /// Every object of a type among the game's prefabs, by name: the prefabs themselves for GameObject, else
            /// the components of that type on them and on their children. The first of a name is kept.
            /// </summary>
            public static Dictionary<string, Object> GetPrefabs(Type type)
            {
                var found = new Dictionary<string, Object>();
                foreach (GameObject prefab in GameRegistry.VanillaPrefabs())
                {
                    if (type == typeof(GameObject)) { found.TryAdd(prefab.name, prefab); continue; }
                    foreach (Component c in prefab.GetComponentsInChildren<Component>(true))
                        if (type.IsInstanceOfType(c)) found.TryAdd(c.name, c);
                }
                return found;
            }
        }
    }

    /// <summary>Items and status effects; raises <see cref="OnItemsRegistered"/> after they are in the game's object database.</summary>
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Raised each time the mods' items have been registered into a (new) object database.</summary>
        public static event Action OnItemsRegistered;

        internal readonly List<CustomItem> Items = new List<CustomItem>();
        internal readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || GetItem(customItem.ItemPrefab.name) != null)
                return Refuse("item", customItem?.ToString());
            Items.Add(customItem);
            if (GameRegistry.Loaded) GameRegistry.AddItem(customItem);
            return true;
        }

        public CustomItem GetItem(string itemName) => Items.FirstOrDefault(i => i.ItemPrefab != null && i.ItemPrefab.name == itemName);

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            StatusEffect se = customStatusEffect?.StatusEffect;
            if (se == null || StatusEffects.Any(s => s.StatusEffect.name == se.name))
                return Refuse("status effect", se != null ? se.name : null);
            StatusEffects.Add(customStatusEffect);
            if (GameRegistry.Loaded) GameRegistry.AddStatusEffect(se);
            return true;
        }

        internal static void RaiseItemsRegistered() => OnItemsRegistered.SafeInvoke(nameof(OnItemsRegistered));

        internal static bool Refuse(string what, string name)
        {
            Main.Log.LogWarning($"Not adding {what} {name ?? "(none)"}: missing or added twice.");
            return false;
        }
    }

    /// <summary>Pieces for the game's piece tables.</summary>
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        internal readonly List<CustomPiece> Pieces = new List<CustomPiece>();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || Pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
                return ItemManager.Refuse("piece", customPiece?.ToString());
            Pieces.Add(customPiece);
            if (GameRegistry.Loaded) GameRegistry.AddPiece(customPiece);
            return true;
        }
    }

    /// <summary>Console commands for the game's console.</summary>
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        internal readonly List<ConsoleCommand> Commands = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || Commands.Any(c => c.Name == cmd.Name)) { ItemManager.Refuse("console command", cmd?.Name); return; }
            Commands.Add(cmd);
            if (GameRegistry.Loaded) GameRegistry.AddCommand(cmd);
        }
    }
}
