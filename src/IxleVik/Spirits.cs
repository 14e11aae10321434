/*
 * Keeps the table of spirit summons and everything around them: buying, owning, wearing and
 * ringing the bell. Register runs once vanilla prefabs exist. It builds the bell and one trader
 * token per spirit, fills the tokens map and records each token's unlock keys. The Harmony patches
 * rely on that data to hide tokens not yet offered, to turn bought tokens into unlocks, and to
 * make the bell in hand call Ring instead of the normal item use. Owned and worn spirits are kept
 * as strings in SoulsData. Cooldowns live only in the in-memory readyAt map, as absolute Time.time
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IxleVik {
    // Spirit summons: companions a player buys from traders, wears one at a
    // time (chosen at a Site of Grace), and calls with the Calling Bell. Each
    // appears beside you and fights for a while.
    public static class Spirits {
        /// <summary>
        /// Prefab name of the bell; UsePatch matches it against the held item's drop prefab name.
        /// </summary>
        public const string Bell = "RS_CallingBell";
        public const string BellName = "Calling Bell";

        /// <summary>
        /// Null until Bind runs, and On treats null as off.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Added once per bell quality level above 1; see HealthMult.
        /// </summary>
        public const float HealthPerUpgrade = 0.1f;

        public class Def {
            public string Id, Name, Blurb;
            // The trader that sells it, and for how much.
            public string Trader;
            public int Price;
            /// <summary>
            /// Eitr is paid on each ring, Cooldown is seconds until the next ring, and Life is
            /// handed to Summon as the summon's duration in seconds.
            /// </summary>
            public float Eitr, Cooldown, Life;
            /// <summary>
            /// Null means AddToTrader derives the keys from the trader's own listings.
            /// </summary>
            public string[] Keys;
            // Returns the summoned spirit, or null on failure.
            public Func<Player, float, float, Player> Summon;

            /// <summary>
            /// Prefab name of the trader token, e.g. "RS_Spirit_Mimic"; the tokens map and Redeem
            /// look spirits up by it.
            /// </summary>
            public string TokenId {
                get { return "RS_Spirit_" + Id; }
            }
        }

        /// <summary>
        /// Mimic: 600 s cooldown, shown as 10 min in the token text, and a 60 s life.
        /// </summary>
        public static readonly Def[] All = {
            new Def {
                Id = "Mimic", Name = "Mimic Veil", Trader = "Hildir",
                Price = 3000,
                Eitr = 50f, Cooldown = 600f,
                Life = 60f,
                Blurb = "A spectral copy of you, in the strongest gear you carry, fights "
                      + "beside you. It copies your best weapon, bow or staff and fights "
                      + "in its own style.",
                Summon = (p, life, hp) => Mimic.Summon(p, life, hp)
            },
        };

        /// <summary>
        /// Exact, case-sensitive match; an unknown or empty id gives null, which is how Ring
        /// detects that nothing is worn.
        /// </summary>
        public static Def Find(string id) {
            return All.FirstOrDefault(d => d.Id == id);
        }

        public static Sprite Icon(string id) {
            // Null for an empty id; Register then falls back to the bell's bundle icon.
            return string.IsNullOrEmpty(id) ? null : Talismans.Png("spirit_" + id);
        }

        public static void Bind(ConfigFile config) {
            Enabled = config.Bind("Summons", "Summons", true,
                new ConfigDescription(
                    "Server: the Calling Bell and spirits (summons). Off: the bell does "
                    + "nothing, spirits aren't sold, and the grace's spirit slot is hidden.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        public static bool On {
            // False before Bind, when the setting is off, or while CombatOnly is active.
            get { return Enabled != null && Enabled.Value && !CombatOnly.Active; }
        }

        // Unlocked spirits, by id, saved on the character with the rest.
        private const string OwnedKey = "Spirits.Owned";
        private const string WornKey = "Spirits.Worn";

        /// <summary>
        /// Parses the comma-joined string again on every call and returns a new set the caller may
        /// change; a null or empty string gives an empty set.
        /// </summary>
        public static HashSet<string> Owned() {
            var s = SoulsData.GetString(OwnedKey);
            return new HashSet<string>(string.IsNullOrEmpty(s)
                ? new string[0] : s.Split(','));
        }

        public static bool Owns(string id) {
            return Owned().Contains(id);
        }

        // The first spirit you own is worn, the rest wait.
        public static void Unlock(string id) {
            var o = Owned();
            // Add returns false for an id already owned, so the string is only rewritten when
            // something new is added.
            if (o.Add(id)) {
                SoulsData.SetString(OwnedKey, string.Join(",", o));
            }
            // Only the first unlock gets worn automatically; later ones leave the current choice
            // alone.
            if (string.IsNullOrEmpty(Worn)) {
                Wear(id);
            }
            // Runs even when the id was already owned.
            SoulsSave.Soon(1f);
        }

        public static string Worn {
            // Empty string when nothing is stored, never null.
            get { return SoulsData.GetString(WornKey) ?? ""; }
        }

        public static void Wear(string id) {
            // Does not check ownership; a null id is stored as empty.
            SoulsData.SetString(WornKey, id ?? "");
        }

        public static float CooldownLeft(string id) {
            float t;
            // readyAt holds the Time.time when the spirit may answer again. Rung at t=100 with a
            // 600 s cooldown, it is ready at 700; at t=400 this returns 300. A missing id or a
            // past time gives 0.
            return readyAt.TryGetValue(id, out t) ? Mathf.Max(0, t - Time.time) : 0;
        }

        public static float HealthMult(ItemDrop.ItemData bell) {
            // A null bell counts as quality 1. Quality 3 gives 1 + 0.1 × 2 = 1.2, and quality 7
            // gives 1.6.
            return 1f + HealthPerUpgrade * Mathf.Max(0, (bell?.m_quality ?? 1) - 1);
        }

        // Ring the bell: summon the worn spirit.
        public static void Ring(Player p, ItemDrop.ItemData bell = null) {
            // Checks run in order: enabled, worn, cooldown, eitr. Eitr and cooldown are only spent
            // once all of them pass.
            if (p == null) { return; }
            if (!On) {
                p.Message(MessageHud.MessageType.Center,
                    "Summons are turned off on this server.");
                return;
            }
            var d = Find(Worn);
            if (d == null) {
                p.Message(MessageHud.MessageType.Center,
                    "No spirit equipped. Equip one at a Site of Grace.");
                return;
            }
            var left = CooldownLeft(d.Id);
            if (left > 0) {
                p.Message(MessageHud.MessageType.Center,
                    $"The {d.Name} answers again in {Mathf.CeilToInt(left / 60f)} min.");
                return;
            }
            if (!p.HaveEitr(d.Eitr)) {
                Hud.instance?.EitrBarEmptyFlash();
                p.Message(MessageHud.MessageType.Center,
                    $"Not enough eitr ({d.Eitr:0} needed).");
                return;
            }
            p.UseEitr(d.Eitr);
            // The cooldown starts before the delayed summon, so ringing again during the use
            // animation is refused.
            readyAt[d.Id] = Time.time + d.Cooldown;
            // Waits for the value PlayUse returns, but only when the local controller's object is
            // this player; otherwise -1, which the clamp turns into no delay.
            var wait = CaldeNia.Controller.Local != null
                       && CaldeNia.Controller.Local.GetComponent<Player>() == p
                ? CaldeNia.Controller.Local.PlayUse(false) : -1f;
            SoulsSave.Run(Answer(p, d, HealthMult(bell), Mathf.Max(0, wait)));
        }

        private static System.Collections.IEnumerator Answer(Player p, Def d,
                float hp, float delay) {
            if (delay > 0) {
                yield return new WaitForSeconds(delay);
            }
            // Unity's overloaded null check also catches a player destroyed during the wait.
            if (p == null || p.IsDead()) { yield break; }
            BellSound(p);
            // A failed summon clears the cooldown so the bell can be rung again at once.
            if (d.Summon(p, d.Life, hp) == null) {
                readyAt.Remove(d.Id);
                p.Message(MessageHud.MessageType.Center, "The spirit couldn't answer.");
            }
        }

        private static void BellSound(Player p) {
            // Tries the second sound when the first prefab is missing; plays nothing if neither is
            // found or there is no ZNetScene.
            var sfx = ZNetScene.instance?.GetPrefab("sfx_ward_activate")
                      ?? ZNetScene.instance?.GetPrefab("sfx_gui_craftitem_cauldron");
            if (sfx) {
                UnityEngine.Object.Instantiate(
                    sfx, p.transform.position + Vector3.up, Quaternion.identity);
            }
        }

        // Makes the bell and one token per spirit for the traders. Buying a
        // token unlocks its spirit (see Redeem).
        public static void Register() {
            // Unsubscribes first so a later prefab-available event doesn't build the items twice.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;

            try {
                // Cloned from LinenThread; the recipe is turned off while CombatOnly is active.
                var bell = new CustomItem(Bell, "LinenThread", new ItemConfig {
                    Name = BellName,
                    Description = "A bronze hand bell, its handle cut from core wood. "
                        + "Ring it to call the spirit you wear (worn at a Site of "
                        + "Grace). Spirits are sold by traders.\n\n"
                        + "Each upgrade gives your spirit +10% health; a forge upgrade "
                        + "is needed for each level.",
                    CraftingStation = CraftingStations.Forge,
                    MinStationLevel = 1,
                    Enabled = !CombatOnly.Active,
                    Requirements = new[] {
                        new RequirementConfig("Bronze", 4, 2, true),
                        new RequirementConfig("RoundLog", 4, 2, true),
                    },
                });
                // The clone's shared data is reshaped into a single, light, teleportable Misc
                // item.
                var bs = bell.ItemDrop.m_itemData.m_shared;
                bs.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                bs.m_maxStackSize = 1;
                bs.m_weight = 0.5f;
                bs.m_value = 0;
                bs.m_teleportable = true;
                // Each level: +10% spirit health.
                bs.m_maxQuality = 7;
                // With quality capped at 7, HealthMult tops out at 1.6.
                ItemManager.Instance.AddItem(bell);
                SoulsItems.Dress(bell.ItemDrop, Bell);

                foreach (var d in All) {
                    var token = new CustomItem(d.TokenId, "LinenThread", new ItemConfig {
                        Name = d.Name,
                        Description = $"Spirit. {d.Blurb}\n\nBuying it unlocks it on "
                            + $"this character; wear it at a Site of Grace and ring "
                            + $"the Calling Bell. {d.Eitr:0} eitr, lasts {d.Life:0} s, "
                            + $"{d.Cooldown / 60f:0} min to answer again.",
                    });
                    var ts = token.ItemDrop.m_itemData.m_shared;
                    ts.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                    ts.m_maxStackSize = 1;
                    ts.m_weight = 0f;
                    ts.m_value = 0;
                    // If neither icon exists, the token keeps the icons it cloned.
                    var icon = Icon(d.Id) ?? SoulsBundle.Icon(Bell);
                    if (icon) { ts.m_icons = new[] { icon }; }
                    ItemManager.Instance.AddItem(token);
                    // The token is mapped before AddToTrader, so Redeem still knows it even when
                    // no trader sells it.
                    tokens[d.TokenId] = d;
                    AddToTrader(d, token.ItemDrop);
                }
            } catch (Exception e) {
                // One failure stops the rest of the spirits from registering; it is only logged.
                Plugin.Log.LogError("Spirits: " + e);
            }
        }

        // The trader sells it once every key it waits for is set: the spirit's
        // own Keys, or else the trader's keys that carry the trader's name.
        private static readonly Dictionary<string, string[]> traderKeys
            = new Dictionary<string, string[]>();

        /// <summary>
        /// Needs the trader prefab with a Trader component. A token already listed is skipped, so
        /// repeated calls don't list it twice.
        /// </summary>
        private static void AddToTrader(Def d, ItemDrop token) {
            var prefab = PrefabManager.Instance.GetPrefab(d.Trader);
            var trader = prefab ? prefab.GetComponent<Trader>() : null;
            if (trader == null) {
                Plugin.Log.LogWarning("Spirits: no trader " + d.Trader
                    + " for the " + d.Name);
                return;
            }
            if (trader.m_items.Any(t => t.m_prefab == token)) { return; }
            // Without Keys, for Trader "Hildir" every distinct required key on that trader whose
            // lowercase form contains "hildir" is used.
            var keys = d.Keys ?? trader.m_items
                .Select(t => t.m_requiredGlobalKey)
                .Where(k => !string.IsNullOrEmpty(k)
                            && k.ToLowerInvariant().Contains(d.Trader.ToLowerInvariant()))
                .Distinct().ToArray();
            // Recorded only once the listing is added; Offered treats a missing entry as "no keys
            // needed".
            traderKeys[d.Id] = keys;
            trader.m_items.Add(new Trader.TradeItem {
                m_prefab = token, m_stack = 1, m_price = d.Price,
            });
            Plugin.Log.LogInfo($"Spirits: {d.Name} sold by {d.Trader} for "
                + $"{d.Price}, once these are set: "
                + (keys.Length > 0 ? string.Join(", ", keys) : "nothing"));
        }

        // Offered while summons are on, the spirit isn't owned yet and all of
        // its keys are set.
        private static bool Offered(Def d) {
            if (!On || Owns(d.Id)) { return false; }
            string[] keys;
            if (!traderKeys.TryGetValue(d.Id, out keys)) { return true; }
            // An empty key list passes; without a ZoneSystem every key counts as unset.
            return keys.All(k => ZoneSystem.instance != null
                                 && ZoneSystem.instance.GetGlobalKey(k));
        }

        // Turns every spirit token in the inventory into an unlock.
        public static void Redeem(Player p) {
            if (p == null) { return; }
            var inv = p.GetInventory();
            // ToList copies the items first, because the loop removes from the inventory.
            foreach (var it in inv.GetAllItems().ToList()) {
                var n = it.m_dropPrefab != null ? it.m_dropPrefab.name : null;
                Def d;
                if (n != null && tokens.TryGetValue(n, out d)) {
                    // Each token is consumed, even for a spirit already owned.
                    inv.RemoveItem(it);
                    Unlock(d.Id);
                    p.Message(MessageHud.MessageType.Center,
                        d.Name + " unlocked. Wear it at a Site of Grace, then ring "
                        + "the Calling Bell.");
                    Plugin.Log.LogInfo("[Spirits] unlocked " + d.Name);
                }
            }
        }

        /// <summary>
        /// Kept in memory only, not in SoulsData.
        /// </summary>
        private static readonly Dictionary<string, float> readyAt
            = new Dictionary<string, float>();
        private static readonly Dictionary<string, Def> tokens
            = new Dictionary<string, Def>();

        // Hides the tokens that aren't offered yet.
        [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
        private static class TraderPatch {
            /// <summary>
            /// Runs on every trader list fetch. Offered calls Owns, which parses the saved string
            /// each time.
            /// </summary>
            private static void Postfix(List<Trader.TradeItem> __result) {
                if (__result == null || tokens.Count == 0) { return; }
                __result.RemoveAll(t => t.m_prefab != null
                    && tokens.TryGetValue(t.m_prefab.name, out var d) && !Offered(d));
            }
        }

        // Redeems the token right after a purchase.
        [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
        private static class BuyPatch {
            /// <summary>
            /// Runs after every purchase, whatever was bought, and scans the whole inventory.
            /// </summary>
            private static void Postfix() { Spirits.Redeem(Player.m_localPlayer); }
        }

        // The bell in your hand.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static class UsePatch {
            /// <summary>
            /// Returning false skips the game's UseItem for the local player's bell only; other
            /// items and other humanoids go through unchanged.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item) {
                if (item?.m_dropPrefab == null || item.m_dropPrefab.name != Bell
                    || __instance != Player.m_localPlayer) {
                    return true;
                }
                Ring((Player)__instance, item);
                return false;
            }
        }
    }

    // Devcommand that unlocks one spirit on your character, to test it without
    // buying one. Just to test.
    public class SpiritCommand : ConsoleCommand {
        public override string Name => "rs_spirit";
        public override string Help
            => "unlock a spirit for testing (devcommands): rs_spirit [Mimic]";
        public override bool IsCheat => true;

        /// <summary>
        /// The name is matched case-sensitively, so "mimic" is rejected; with no argument it
        /// unlocks Mimic.
        /// </summary>
        public override void Run(string[] args) {
            var c = Console.instance;
            // Quits silently without a console, a local player, or SoulsData ready.
            if (c == null || Player.m_localPlayer == null || !SoulsData.Ensure()) {
                return;
            }
            if (!c.IsCheatsEnabled()) {
                c.Print("Enable devcommands first.");
                return;
            }

            var want = args.Length > 0 ? args[0] : "Mimic";
            var d = Spirits.Find(want);
            if (d == null) {
                c.Print("No spirit " + want + ". Spirits: "
                    + string.Join(", ", Spirits.All.Select(s => s.Id)));
                return;
            }
            Spirits.Unlock(d.Id);
            // The worn spirit only changes if none was worn before.
            c.Print(d.Name + " unlocked (worn: " + Spirits.Worn + ").");
        }
    }
}
