using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using IxleVik.ErPort;
using UnityEngine;

namespace CaldeNia
{
    /// <summary>Which moveset each weapon uses: Elden Ring's by default, the player's chosen family per weapon type.</summary>
    public static class WeaponMovesets
    {
        public const string SECTION = "5 - Weapon movesets (server)";

        /// <summary>Server: players choose their own weapon movesets instead of the server's.</summary>
        public static ConfigEntry<bool> PlayersChoose;
        /// <summary>The weapon movesets in use (Prefab → Elden Ring class; @Type → type default). On a server:
        /// the list the server wants everyone to use. In single player and on the server: your own list.</summary>
        public static ConfigEntry<string> ServerList;
        /// <summary>Your own list, on a server that lets players choose.</summary>
        public static ConfigEntry<string> MyList;

        /// <summary>Each Valheim type's selectable Elden Ring classes: the first is the type's default (always in the
        /// list), followed by the other classes of the type.</summary>
        public static readonly Dictionary<string, string[]> Families = new Dictionary<string, string[]>
        {
            { "OneHandedSwords", new[] { "Longsword", "Warhawk's Talon", "Carian Knight's Sword", "Rapier", "Curved Sword", "Shamshir", "Uchigatana", "Serpentbone Blade", "Meteoric Ore Blade" } },
            { "TwoHandedSwords", new[] { "Claymore", "Knight's Greatsword", "Milady", "Colossal Sword", "Heavy Thrusting Sword", "Great Épée", "Curved Greatsword", "Zamor Curved Sword", "Great Katana", "Rakshasa's Great Katana" } },
            { "Knives", new[] { "Dagger", "Erdsteel Dagger", "Smithscript Dagger" } },
            { "OneHandedClubs", new[] { "Morning Star", "Club", "Stone Club", "Flail" } },
            { "TwoHandedClubs", new[] { "Great Hammer", "Smithscript Hammer", Colossal } },
            { "OneHandedAxes", new[] { "Hand Axe", "Battle Axe", "Warped Axe", "Smithscript Axe" } },
            { "TwoHandedAxes", new[] { "Greataxe", "Crescent Moon Axe" } },
            { "Polearms", new[] { "Halberd", "Banished Knight's Halberd", "Guardian's Swordspear", "Reaper", "Great Spear", "Cross-Naginata" } },
            { "Spears", new[] { "Smithscript Spear", "Short Spear", "Cross-Naginata", "Great Spear", "Halberd", "Banished Knight's Halberd", "Guardian's Swordspear" } },
            { "Knuckles", new[] { "Claw", "Raptor Talons", "Beast Claw", "Fist", "Dryleaf Arts", "Dane's Footwork" } },
        };
        /// <summary>
        /// A const, so Families above gets its value whatever the textual order; a static readonly
        /// field here would still be null when Families is built.
        /// </summary>
        private const string Colossal = "Colossal Weapon";

        /// <summary>Elden Ring's weapon types, in the order the settings sort classes by.</summary>
        public static readonly string[] ErTypeOrder =
        {
            "Dagger", "Throwing Blade", "Straight Sword", "Light Greatsword", "Greatsword", "Colossal Sword",
            "Thrusting Sword", "Heavy Thrusting Sword", "Curved Sword", "Curved Greatsword", "Backhand Blade",
            "Katana", "Great Katana", "Twinblade", "Axe", "Greataxe", "Hammer", "Flail", "Great Hammer", Colossal,
            "Spear", "Great Spear", "Halberd", "Reaper", "Whip", "Fist", "Hand-to-Hand Art", "Claw", "Beast Claw", "Torch",
        };
        /// <summary>Display names of the Valheim weapon types.</summary>
        public static readonly Dictionary<string, string> TypeNames = new Dictionary<string, string>
        {
            { "OneHandedSwords", "One-handed swords" }, { "TwoHandedSwords", "Two-handed swords" },
            { "Knives", "Knives" }, { "OneHandedClubs", "Maces and clubs" }, { "TwoHandedClubs", "Sledges" },
            { "OneHandedAxes", "Axes" }, { "TwoHandedAxes", "Battleaxes" }, { "Polearms", "Atgeirs" },
            { "Spears", "Spears" }, { "Knuckles", "Knuckles and claws" },
        };

        /// <summary>Prefabs that get a class of their own by default.</summary>
        private static readonly (string[] Prefabs, string Default)[] Unique =
        {
            (new[] { "SpearSplitner", "SpearSplitner_Blood", "SpearSplitner_Lightning", "SpearSplitner_Nature" }, "Cross-Naginata"),
            (new[] { "SpearGold", "SpearGold_BloodLightning", "SpearGold_FrostFire" }, "Guardian's Swordspear"),
            (new[] { "AtgeirHimminAfl" }, "Guardian's Swordspear"),
            (new[] { "AtgeirGold", "AtgeirGold_BloodLightning", "AtgeirGold_FrostFire" }, "Banished Knight's Halberd"),
            (new[] { "SwordMistwalker" }, "Carian Knight's Sword"),
            (new[] { "SwordDyrnwyn" }, "Warhawk's Talon"),
            (new[] { "SwordNiedhogg", "SwordNiedhoggBlood", "SwordNiedhoggLightning", "SwordNiedhoggNature" }, "Shamshir"),
            (new[] { "SwordGold", "SwordGold_BloodLightning", "SwordGold_FrostFire" }, "Meteoric Ore Blade"),
            (new[] { "THSwordKrom" }, "Knight's Greatsword"),
            (new[] { "THSwordSlayer", "THSwordSlayerBlood", "THSwordSlayerLightning", "THSwordSlayerNature" }, "Zamor Curved Sword"),
            (new[] { "THSwordGold", "THSwordGold_BloodLightning", "THSwordGold_FrostFire" }, "Rakshasa's Great Katana"),
            (new[] { "MaceSilver" }, "Club"),
            (new[] { "MaceNeedle" }, "Club"),
            (new[] { "MaceEldner", "MaceEldnerBlood", "MaceEldnerLightning", "MaceEldnerNature" }, "Stone Club"),
            (new[] { "MaceGold", "MaceGold_BloodLightning", "MaceGold_FrostFire" }, "Flail"),
            (new[] { "SledgeDemolisher" }, "Smithscript Hammer"),
            (new[] { "SledgeGold", "SledgeGold_BloodLightning", "SledgeGold_FrostFire" }, Colossal),
            (new[] { "AxeJotunBane" }, "Battle Axe"),
            (new[] { "AxeBerzerkr", "AxeBerzerkrBlood", "AxeBerzerkrLightning", "AxeBerzerkrNature" }, "Warped Axe"),
            (new[] { "AxeGold", "AxeGold_BloodLightning", "AxeGold_FrostFire" }, "Smithscript Axe"),
            (new[] { "BattleaxeSkullSplittur", "BattleaxeGold", "BattleaxeGold_BloodLightning", "BattleaxeGold_FrostFire" }, "Crescent Moon Axe"),
            (new[] { "KnifeChitin" }, "Erdsteel Dagger"),
            (new[] { "KnifeGold", "KnifeGold_BloodLightning", "KnifeGold_FrostFire" }, "Smithscript Dagger"),
            (new[] { "FistFenrirClaw" }, "Raptor Talons"),
            (new[] { "FistBjornUndeadClaw" }, "Beast Claw"),
            (new[] { "FistGold", "FistGold_BloodLightning", "FistGold_FrostFire" }, "Fist"),
        };
        /// <summary>Entries that moved: a list saved before the move carries what the new table says is the old
        /// spelling (a Stone Club on a mace), so that entry is replaced while it is still that spelling — any other
        /// spelling, a removed mapping, or a player's own move choice is kept.</summary>
        private static readonly (int, string[], string, string)[] Changes =
        {
            (2, new[] { "MaceNeedle" }, "Stone Club", "Club"),
            (2, new[] { "MaceEldner", "MaceEldnerBlood", "MaceEldnerLightning", "MaceEldnerNature" }, null, "Stone Club"),
            (2, new[] { "MaceGold", "MaceGold_BloodLightning", "MaceGold_FrostFire" }, "Stone Club", "Flail"),
            (2, new[] { "AxeJotunBane" }, "Warped Axe", "Battle Axe"),
            (2, new[] { "AxeBerzerkr", "AxeBerzerkrBlood", "AxeBerzerkrLightning", "AxeBerzerkrNature" }, null, "Warped Axe"),
            (2, new[] { "AxeGold", "AxeGold_BloodLightning", "AxeGold_FrostFire" }, "Battle Axe", "Smithscript Axe"),
            (2, new[] { "KnifeGold", "KnifeGold_BloodLightning", "KnifeGold_FrostFire" }, "Erdsteel Dagger", "Smithscript Dagger"),
        };
        /// <summary>Bumped when the table changes, so saved lists (which keep working) get the change once.</summary>
        private const int TableVersion = 2;

        /// <summary>Every Elden Ring weapon joins the families of the Valheim types its class mirrors.</summary>
        static WeaponMovesets()
        {
            // Work on copies and write back afterwards, so Families is not changed while anything
            // reads it. Classes are only appended, so index 0 stays the type's default.
            var lists = Families.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
            // Each weapon's class joins every Valheim type that ValheimTypes lists for its entry.
            // Types missing from Families are skipped, and a class already present is not added
            // twice.
            foreach (var (er, _, valheim, _) in ErMovesetsMore.Weapons)
                if (ErMovesetsMore.ValheimTypes.TryGetValue(valheim, out var types))
                    foreach (string type in types)
                        if (lists.TryGetValue(type, out var list) && !list.Contains(er))
                            list.Add(er);
            foreach (var kv in lists)
                Families[kv.Key] = kv.Value.ToArray();
        }

        public static void Bind(ConfigFile c)
        {
            // Later writes win: a prefab in two Unique rows keeps the last row's class.
            var def = new Dictionary<string, string>();
            foreach (var (prefabs, mclass) in Unique)
                foreach (var prefab in prefabs)
                    def[prefab] = mclass;
            // Type defaults are copied from Settings.Moveset's current values, so that must
            // already be filled. If it is empty, the lists start with prefab entries only.
            foreach (var kv in Settings.Moveset)
                def["@" + kv.Key] = kv.Value.Value;
            // One text is the default for both lists, so MyList and ServerList start out
            // identical.
            string defText = Write(def);

            PlayersChoose = c.Bind(SECTION, "PlayersChoose", false,
                "Server: players pick their own weapon movesets (their own list). Off (default): everyone uses the " +
                "server's list. Single player: you are the server.");
            ServerList = c.Bind(SECTION, "WeaponMovesets", defText, new ConfigDescription(
                "The weapon movesets in use (edit them in the Runeheim settings, F8 > Weapon movesets): " +
                "Prefab=Elden Ring class; @Type=the type's default. On a server, the server's list.",
                null, new ConfigurationManagerAttributes { Browsable = false }));
            // This entry goes in its own section, not SECTION.
            MyList = c.Bind("5 - Movesets", "MyWeaponMovesets", defText,
                new ConfigDescription(
                    "Your own weapon movesets, used on servers that let players choose. Edit them in F8 > Weapon movesets.",
                    null, new ConfigurationManagerAttributes { Browsable = false }));

            // Both steps rewrite the saved lists, and they run before the change handlers below
            // are attached. These rewrites therefore never bump MovesetVersion.
            Migrate(c);
            CombatOnlySledges(c);
            // One handler per entry. Any change to these three, including one from Set, bumps
            // MovesetVersion.
            foreach (var entry in new ConfigEntryBase[] { PlayersChoose, ServerList, MyList })
                c.SettingChanged += (_, a) =>
                {
                    if (ReferenceEquals(a.ChangedSetting, entry)) Settings.MovesetVersion++;
                };
        }

        /// <summary>Souls Combat Only's sledges use a colossal weapon's moveset. A sledge still on an older
        /// SCO spelling follows the setting (a player's own pick is kept); the Great Hammer setting follows too.</summary>
        private static readonly (string, string)[] Sledges =
        {
            ("@TwoHandedClubs", "Great Hammer"),
            ("SledgeDemolisher", "Smithscript Hammer"),
        };
        private static void CombatOnlySledges(ConfigFile c)
        {
            // Holds the Combat Only state last applied to the lists. Turning that mod on or off
            // later converts the lists again.
            var applied = c.Bind(SECTION, "CombatOnlySledges", false,
                new ConfigDescription("Internal: Souls Combat Only's sledge movesets are in the lists.",
                    null, new ConfigurationManagerAttributes { Browsable = false }));
            bool sco = IxleVik.CombatOnly.Active;
            // Nothing to do unless Combat Only's state differs from the one last applied.
            if (applied.Value == sco) return;
            foreach (var entry in new[] { ServerList, MyList })
            {
                var map = Read(entry.Value);
                foreach (var (prefab, plain) in Sledges)
                {
                    map.TryGetValue(prefab, out string cur);
                    // With Combat Only, a missing or plain entry becomes Colossal. Without it,
                    // Colossal goes back to plain. Any other value is a player's pick and stays.
                    if (sco && (cur == null || cur == plain)) map[prefab] = Colossal;
                    else if (!sco && cur == Colossal) map[prefab] = plain;
                }
                // Written back even when unchanged, so the text comes out in Write's order.
                entry.Value = Write(map);
            }
            // The type-default setting follows the same rule as the lists.
            if (Settings.Moveset.TryGetValue("TwoHandedClubs", out var popup))
            {
                if (sco && popup.Value == "Great Hammer") popup.Value = Colossal;
                else if (!sco && popup.Value == Colossal) popup.Value = "Great Hammer";
            }
            // Recorded only after both lists and the setting are updated.
            applied.Value = sco;
        }

        /// <summary>Make saved lists reflect the current table, once per table version (see <see cref="Changes"/>).</summary>
        private static void Migrate(ConfigFile c)
        {
            // A config without this key counts as table 1. A fresh config also migrates, but its
            // defaults already hold the new values, so nothing changes.
            var version = c.Bind(SECTION, "TableVersion", 1,
                new ConfigDescription("Internal: which moveset table the saved lists were last updated to.",
                    null, new ConfigurationManagerAttributes { Browsable = false }));
            if (version.Value >= TableVersion) return;
            foreach (var entry in new[] { ServerList, MyList })
            {
                var map = Read(entry.Value);
                foreach (var (since, prefabs, from, to) in Changes)
                {
                    // Skips changes from tables this list already has.
                    if (since <= version.Value) continue;
                    foreach (var prefab in prefabs)
                        if (from == null ? !map.ContainsKey(prefab) : map.TryGetValue(prefab, out var cur) && cur == from)
                            map[prefab] = to;
                }
                entry.Value = Write(map);
            }
            // Bumped after both lists are written, so each change is applied once.
            version.Value = TableVersion;
        }

        // ----- which moveset, where -----

        private static bool Client => ZNet.instance != null && !ZNet.instance.IsServer();
        /// <summary>This user uses their own weapon movesets (a server that lets its players choose).</summary>
        public static bool UsingOwn => Client && PlayersChoose != null && PlayersChoose.Value;
        /// <summary>This user may change the lists that are in use.</summary>
        public static bool CanEdit => !Client || UsingOwn;

        private static ConfigEntry<string> InUse => UsingOwn ? MyList : ServerList;
        /// <summary>A line about whose lists these are, for the settings page.</summary>
        public static string Status => Client
            ? (UsingOwn ? "This server lets players choose: these are your own." : "Set by the server (read only here).")
            : "Your weapon movesets. On a server you host, every player uses these unless you let players choose.";

        private static Dictionary<string, string> Map()
        {
            // A missing entry reads as an empty list.
            string t = InUse?.Value ?? "";
            // The cache is keyed on the exact text. Callers get the shared dictionary and must
            // copy it before changing it.
            if (t == parsedText) return parsed;
            parsedText = t;
            return parsed = Read(t);
        }
        private static string parsedText;
        /// <summary>
        /// parsedText starts null and t never is, so the first call always parses.
        /// </summary>
        private static Dictionary<string, string> parsed = new Dictionary<string, string>();

        private static Dictionary<string, string> Read(string t)
        {
            var d = new Dictionary<string, string>();
            foreach (var p in (t ?? "").Split(';'))
            {
                int q = p.IndexOf('=');
                // Skips parts with no '=' or with nothing before it.
                if (q <= 0) continue;
                string k = p.Substring(0, q).Trim(), v = p.Substring(q + 1).Trim();
                // Empty keys and values are dropped. On a duplicate key the last one wins.
                if (k.Length > 0 && v.Length > 0) d[k] = v;
            }
            return d;
        }
        private static string Write(Dictionary<string, string> d)
        {
            var sb = new StringBuilder();
            // "@" type defaults come first, then prefab and "~" ash keys, each by key. The same
            // map always gives the same text.
            foreach (var kv in d.OrderBy(k => !k.Key.StartsWith("@") ? 1 : 0).ThenBy(k => k.Key))
                sb.Append(sb.Length > 0 ? "; " : "").Append(kv.Key).Append('=').Append(kv.Value);
            return sb.ToString();
        }

        /// <summary>Weapons the mod draws its own PoV model for (a custom-made item, not an upgrade of a Valheim one):
        /// a PoV arm moveset belongs to one of those, and on any other weapon it would send a wrong animation.</summary>
        public static bool PovWeapon(string prefab)
        {
            // Only "PT_" prefabs count, and any name holding one of these words in any case is
            // excluded. "PT_TestSword" is false.
            if (prefab == null || !prefab.StartsWith("PT_")) return false;
            foreach (string dev in new[] { "Thrall", "Form", "Template", "Copy", "Model", "Test" })
                if (prefab.IndexOf(dev, StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return true;
        }

        /// <summary>
        /// False for a null argument or for a type missing from Families.
        /// </summary>
        public static bool Fits(string type, string menuClass) =>
            menuClass != null && type != null && Families.TryGetValue(type, out var f) && f.Contains(menuClass);

        /// <summary>The type's default moveset; falls back to its first entry if the saved one is no longer in its family
        /// (which happens when a mod list is uninstalled).</summary>
        public static string TypeDefault(string type)
        {
            // The list's "@" entry comes first, then the type's setting.
            string m = Map().TryGetValue("@" + type, out var d) ? d : Settings.Moveset.TryGetValue(type, out var pop) ? pop.Value : null;
            // A type missing from Families returns the value unchecked.
            return m != null && Families.ContainsKey(type) && !Fits(type, m) ? Families[type][0] : m;
        }

        /// <summary>The saved moveset for a prefab (its own exact one, no fallback), or null.</summary>
        public static string Own(string prefab) => prefab != null && Map().TryGetValue(prefab, out var s) ? s : null;

        /// <summary>Moveset for an item: its own, else its type's, else null (default).</summary>
        public static string For(ItemDrop.ItemData item, string type)
        {
            if (type == null) return null;
            string m = Own(item?.m_dropPrefab != null ? item.m_dropPrefab.name : null);
            // An own entry outside the type's family is ignored, and the type default is used
            // instead.
            if (m != null && Families.ContainsKey(type) && !Fits(type, m)) m = null;
            // Asked only when no fitting own entry exists, so a saved entry overrides an item that
            // keeps its own moveset.
            if (m == null && IxleVik.EldenheimMovesets.KeepsOwnMoveset(item)) return null;
            // The result is the class's data name, not its menu name.
            return (m ?? TypeDefault(type)) is string c ? Settings.DataName(c) : null;
        }

        public static void Set(string key, string menuClass)
        {
            // Does nothing for a client on the server's list.
            if (!CanEdit || InUse == null) return;
            // Only "@" type defaults must fit their family. Prefab and "~" ash entries are stored
            // as given. An empty class removes the key instead.
            if (!string.IsNullOrEmpty(menuClass) && key.StartsWith("@") && Families.ContainsKey(key.Substring(1))
                && !Fits(key.Substring(1), menuClass)) return;
            // A copy, because Map returns the cached dictionary. Writing new text makes the next
            // Map parse again.
            var d = new Dictionary<string, string>(Map());
            if (string.IsNullOrEmpty(menuClass)) d.Remove(key); else d[key] = menuClass;
            InUse.Value = Write(d);
        }

        /// <summary>What this user's lists start as: the default entry for a key, or null.</summary>
        public static string Starting(string key) =>
            Read((UsingOwn ? MyList : ServerList).DefaultValue as string).TryGetValue(key, out var d) ? d : null;

        /// <summary>The Elden Ring weapon types a Valheim weapon type mirrors.</summary>
        public static string[] ErTypesOf(string type) =>
            ErMovesetsMore.ValheimTypes.Where(kv => kv.Value.Contains(type)).Select(kv => kv.Key).ToArray();

        /// <summary>The ashes that move a weapon of a Valheim type, sorted by name.</summary>
        public static int[] AshOptions(string type)
        {
            // Returns the cached array itself. The cache is never cleared, so ErAshes.All and
            // ValheimTypes must not change after the first call.
            if (type == null) return new int[0];
            if (ashOptions.TryGetValue(type, out var cached)) return cached;
            string[] ers = ErTypesOf(type);
            return ashOptions[type] = ErAshes.All.Select((a, i) => new { a, i })
                .Where(x => x.a.Mounts.Any(m => ers.Contains(m))).OrderBy(x => x.a.Name, StringComparer.OrdinalIgnoreCase).Select(x => x.i).ToArray();
        }
        private static readonly Dictionary<string, int[]> ashOptions = new Dictionary<string, int[]>();

        /// <summary>An ash's description for the menu, naming the classes of this Valheim type its moves go on.</summary>
        public static string AshTip(string type, int ash)
        {
            var a = ErAshes.All[ash];
            string[] ers = ErTypesOf(type);
            // Names only the mounts this type mirrors. The list is empty if none match.
            return "Elden Ring's Ash of War for " + string.Join(", ", a.Mounts.Where(ers.Contains)) + ".";
        }

        /// <summary>The ash this user put on a prefab's weapon, or null.</summary>
        public static string AshName(string prefab) => prefab != null && Map().TryGetValue(ASH + prefab, out var a) ? a : null;
        /// <summary>
        /// Goes through Set, so the same edit rights apply. An empty name removes the ash.
        /// </summary>
        public static void SetAsh(string prefab, string ash) => Set(ASH + prefab, ash);
        public const string AshKey = ASH;
        /// <summary>
        /// The prefix keeps ash keys apart from prefab and "@" keys in the same list.
        /// </summary>
        private const string ASH = "~";

        /// <summary>The ash the user put on this item's weapon, when it is one this type accepts, else -1.</summary>
        public static int AshFor(ItemDrop.ItemData item, string type)
        {
            string a = AshName(item?.m_dropPrefab != null ? item.m_dropPrefab.name : null);
            if (a == null || type == null) return -1;
            // The saved name counts only if it is among this type's options. An ash saved on a
            // weapon now read as another type gives -1.
            foreach (int i in AshOptions(type)) if (ErAshes.All[i].Name == a) return i;
            return -1;
        }

        /// <summary>The type's classes in a fixed order: its default first, the rest by their place in Elden Ring's
        /// weapon list, then by name.</summary>
        public static string[] Options(string type, string current)
        {
            // Classes with no Elden Ring type rank after every known type.
            int Rank(string c) { int i = Array.IndexOf(ErTypeOrder, ErType(c)); return i < 0 ? ErTypeOrder.Length : i; }
            var list = Families.TryGetValue(type, out var f) ? f.ToList() : new List<string>();
            // An unknown type gives an empty array.
            if (list.Count < 2) return list.ToArray();
            // The default stays first even when it ranks lower. For two-handed swords, Claymore
            // leads, then Colossal Sword (rank 5) comes before Great Katana (rank 12).
            var rest = list.Skip(1).OrderBy(Rank).ThenBy(s => s, StringComparer.OrdinalIgnoreCase);
            return new[] { list[0] }.Concat(rest).ToArray();
        }
        /// <summary>A moveset's place in Elden Ring's weapon list, last when it has none.</summary>
        internal static int TypeRank(string c) { int i = Array.IndexOf(ErTypeOrder, ErType(c)); return i < 0 ? ErTypeOrder.Length : i; }

        /// <summary>The Elden Ring weapon type of a moveset class (looked up by its own name, then by its data name),
        /// or "" when it has none.</summary>
        public static string ErType(string menuClass)
        {
            // Tries the menu name first, then the data name from Settings.DataName.
            return menuClass != null && ErMovesetsMore.TypeOf.TryGetValue(menuClass, out var t) ? t
                : menuClass != null && ErMovesetsMore.TypeOf.TryGetValue(Settings.DataName(menuClass), out t) ? t : "";
        }

        /// <summary>The moveset's name in the settings lists: "Longsword" or "Longsword  ·  Straight Sword".</summary>
        public static string Label(string menuClass)
        {
            string t = ErType(menuClass);
            // A class named after its own type is shown once, so a "Flail" of type "Flail" is not
            // labeled "Flail · Flail".
            return string.IsNullOrEmpty(t) || t == menuClass ? menuClass : menuClass + "  ·  " + t;
        }

        /// <summary>The settings' line naming the weapon whose moveset a class shares ("Elden Ring's ..."), or "".</summary>
        public static string SharedBy(string menuClass) => menuClass != null && ErMovesetsMore.SharedBy.TryGetValue(menuClass, out var m) ? "Elden Ring's " + m + "." : "";
    }
}
