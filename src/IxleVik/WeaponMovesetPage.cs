/*
 * Builds a settings page where weapon movesets are chosen from the game's item database. Build
 * collects weapons and groups them by type key, keeping only keys found in Families. It then adds
 * a server-only switch, and for each type a section holding a type-default row. Each weapon of
 * that type gets a moveset row and, where the type has ashes, an Ash of War row. Two Harmony
 * postfixes call Build at main menu start and on the local player's spawn. Build skips the work
 * when the item count has not changed since the last build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using IxleVik.ErPort;
using RuneheimCore;

namespace IxleVik
{
    // Weapon movesets page. Each weapon type gets a row for its default
    // moveset, and each weapon a row of its own where "Type default" means
    // it has no moveset of its own.
    public static class WeaponMovesetPage
    {
        /// <summary>
        /// Label shown as option 0 in weapon rows. Options are compared against it by string, so it
        /// must not equal any moveset option.
        /// </summary>
        private const string TypeDefaultName = "Type default";

        /// <summary>
        /// Item count at the last build. It starts at -1 so the first call that passes the null
        /// checks always builds.
        /// </summary>
        private static int builtFor = -1;

        public static void Build()
        {
            // Returning here leaves builtFor unchanged, so a later call retries once the server
            // list and item database exist.
            if (CaldeNia.WeaponMovesets.ServerList == null || ObjectDB.instance == null || ObjectDB.instance.m_items == null) return;

            int n = ObjectDB.instance.m_items.Count;
            // With 500 items at the menu and 500 again at spawn, only the first call builds. A
            // change in count builds again.
            if (n == builtFor) return;
            builtFor = n;

            var byType = new Dictionary<string, List<ItemDrop>>();
            foreach (var go in ObjectDB.instance.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData?.m_shared == null) continue;

                var shared = drop.m_itemData;
                // Sets the item's drop prefab to its own GameObject when it is unset. This writes
                // to the item data as it scans.
                shared.m_dropPrefab = shared.m_dropPrefab ?? go;
                // Items without an icon are left off the page.
                if (shared.m_shared.m_icons == null || shared.m_shared.m_icons.Length == 0) continue;

                // An item is kept if it has a recipe or if PovWeapon accepts its prefab name.
                if (ObjectDB.instance.GetRecipe(shared) == null && !CaldeNia.WeaponMovesets.PovWeapon(go.name)) continue;

                string t = CaldeNia.Controller.TypeKey(shared);
                // A null type key, or one missing from Families, drops the item.
                if (t == null || !CaldeNia.WeaponMovesets.Families.ContainsKey(t)) continue;

                if (!byType.TryGetValue(t, out var list)) byType[t] = list = new List<ItemDrop>();
                list.Add(drop);
            }

            var page = RhSettings.AddPage("rs_weapon_movesets", "Weapon movesets", "Mods", 101);
            page.Info(() => CaldeNia.WeaponMovesets.Status);

            page.Add(new RhSettings.Row
            {
                Kind = RhSettings.Kind.Switch, Title = "Players choose movesets", Server = true,
                Desc = "Server: players pick their own weapon movesets. Off (default): everyone uses the server's list, the one below. Single player: you are the server, so the list is simply yours.",
                Get = () => CaldeNia.WeaponMovesets.PlayersChoose.Value,
                Set = v =>
                {
                    // The setter writes only offline or on the server, matching Active and Reset,
                    // so a client's change has no effect.
                    if (ZNet.instance == null || ZNet.instance.IsServer()) CaldeNia.WeaponMovesets.PlayersChoose.Value = v;
                },
                Active = () => ZNet.instance == null || ZNet.instance.IsServer(),
                IsDefault = () => !CaldeNia.WeaponMovesets.PlayersChoose.Value,
                Reset = () => { if (ZNet.instance == null || ZNet.instance.IsServer()) CaldeNia.WeaponMovesets.PlayersChoose.Value = false; },
            });

            // Sections follow the key order of Families. Types with no collected weapons get no
            // section.
            foreach (string type in CaldeNia.WeaponMovesets.Families.Keys)
            {
                if (!byType.TryGetValue(type, out var weapons)) continue;

                // Uses the raw key when TypeNames has no display name.
                string typeName = CaldeNia.WeaponMovesets.TypeNames.TryGetValue(type, out var nm) ? nm : type;

                page.Section(typeName);
                TypeRow(page, type, typeName);
                // Weapons are listed by localized name.
                foreach (var d in weapons.OrderBy(x => Localization.instance.Localize(x.m_itemData.m_shared.m_name)))
                    WeaponRow(page, type, typeName, d);
            }
        }

        private static void TypeRow(RhSettings.Page p, string type, string typeName)
        {
            // The option list is fixed when the row is built. If the type default later falls
            // outside it, IndexOf in GetI returns -1.
            string[] opts = CaldeNia.WeaponMovesets.Options(type, CaldeNia.WeaponMovesets.TypeDefault(type));
            // The "@" prefix keeps the type-level key apart from per-weapon prefab keys in Set and
            // Starting.
            string key = "@" + type;

            p.Add(new RhSettings.Row
            {
                Kind = RhSettings.Kind.Select, Title = $"All {typeName.ToLowerInvariant()} (type default)",
                Desc = $"The moveset every {typeName.ToLowerInvariant()} plays unless it has its own below.",
                Options = opts.Select(CaldeNia.WeaponMovesets.Label).ToArray(), OptionTips = opts.Select(CaldeNia.WeaponMovesets.SharedBy).ToArray(),
                GetI = () => Array.IndexOf(opts, CaldeNia.WeaponMovesets.TypeDefault(type)),
                SetI = i => { if (i >= 0 && i < opts.Length) CaldeNia.WeaponMovesets.Set(key, opts[i]); },
                Active = () => CaldeNia.WeaponMovesets.CanEdit,
                IsDefault = () => CaldeNia.WeaponMovesets.TypeDefault(type) == (CaldeNia.WeaponMovesets.Starting(key) ?? opts[0]),
                Reset = () => CaldeNia.WeaponMovesets.Set(key, CaldeNia.WeaponMovesets.Starting(key) ?? opts[0]),
            });
        }

        private static void WeaponRow(RhSettings.Page p, string type, string typeName, ItemDrop d)
        {
            // The prefab name is the key for this weapon's moveset and ash.
            string prefab = d.gameObject.name;

            string[] own = CaldeNia.WeaponMovesets.Options(type, CaldeNia.WeaponMovesets.Own(prefab));
            // Index 0 means "no own moveset". Own options ["a","b"] give ["Type default","a","b"],
            // so picking 2 stores "b" and picking 0 stores null.
            string[] opts = new[] { TypeDefaultName }.Concat(own).ToArray();

            p.Add(new RhSettings.Row
            {
                Kind = RhSettings.Kind.Select, Title = Localization.instance.Localize(d.m_itemData.m_shared.m_name),
                Desc = $"{typeName}. \"Type default\" plays whatever the {typeName.ToLowerInvariant()} default is.",
                Indent = true,
                Options = opts.Select(o => o == TypeDefaultName ? o : CaldeNia.WeaponMovesets.Label(o)).ToArray(),
                OptionTips = opts.Select(o => o == TypeDefaultName ? "" : CaldeNia.WeaponMovesets.SharedBy(o)).ToArray(),
                GetI = () => { string o = CaldeNia.WeaponMovesets.Own(prefab); return o == null ? 0 : Math.Max(0, Array.IndexOf(opts, o)); },
                SetI = i => { if (i >= 0 && i < opts.Length) CaldeNia.WeaponMovesets.Set(prefab, i == 0 ? null : opts[i]); },
                Active = () => CaldeNia.WeaponMovesets.CanEdit,
                IsDefault = () => CaldeNia.WeaponMovesets.Own(prefab) == CaldeNia.WeaponMovesets.Starting(prefab),
                Reset = () => CaldeNia.WeaponMovesets.Set(prefab, CaldeNia.WeaponMovesets.Starting(prefab)),
            });

            // Each weapon row is followed by its ash row, when the type has ashes.
            AshRow(p, type, d);
        }

        // One row picking the Ash of War that replaces a weapon's middle mouse
        // attack; "None" hands the middle mouse back to the weapon itself.
        private static void AshRow(RhSettings.Page p, string type, ItemDrop d)
        {
            string prefab = d.gameObject.name;
            int[] ashes = CaldeNia.WeaponMovesets.AshOptions(type);
            // A type with no ashes gets no ash row.
            if (ashes.Length == 0) return;

            // The entries of ashes are indices into this list.
            var all = ErAshes.All;

            p.Add(new RhSettings.Row
            {
                Kind = RhSettings.Kind.Select, Title = $"{Localization.instance.Localize(d.m_itemData.m_shared.m_name)}: Ash of War",
                Desc = $"Replaces this weapon's middle mouse attack. Costs {(CombatOnly.Active ? "stamina" : "eitr")}.",
                Indent = true,
                Options = new[] { "None" }.Concat(ashes.Select(i => all[i].Name)).ToArray(),
                OptionTips = new[] { "" }.Concat(ashes.Select(i => CaldeNia.WeaponMovesets.AshTip(type, i))).ToArray(),
                GetI = () => { string n = CaldeNia.WeaponMovesets.AshName(prefab); return (n == null ? -1 : Array.FindIndex(ashes, i => all[i].Name == n)) + 1; },
                SetI = i => { if (i >= 0 && i <= ashes.Length) CaldeNia.WeaponMovesets.SetAsh(prefab, i == 0 ? null : all[ashes[i - 1]].Name); },
                Active = () => CaldeNia.WeaponMovesets.CanEdit,
                IsDefault = () => CaldeNia.WeaponMovesets.AshName(prefab) == null,
                Reset = () => CaldeNia.WeaponMovesets.SetAsh(prefab, null),
            });
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class OnSpawn
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's spawn builds the page. Any exception is logged as a
                // warning so the spawn postfix does not throw.
                try { if (__instance == Player.m_localPlayer) WeaponMovesetPage.Build(); }
                catch (Exception e) { Plugin.Log.LogWarning("Weapon movesets page: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(FejdStartup), "Start")]
        private static class OnMenu
        {
            private static void Postfix()
            {
                // Runs at main menu start. Build's own null checks return early when the item
                // database or server list is missing.
                try { WeaponMovesetPage.Build(); }
                catch (Exception e) { Plugin.Log.LogWarning("Weapon movesets page: " + e.Message); }
            }
        }
    }
}
