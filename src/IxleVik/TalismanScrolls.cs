using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace IxleVik
{
    // Talisman scrolls. Each biome in the order has a pool of talismans;
    // reading a scroll teaches one, and an already owned talisman grants
    // Rune Arcs instead.
    public static class TalismanScrolls
    {
        // The pool order doubles as the fallback order: a pool that has
        // run dry falls back to the ones before it.
        public static readonly Heightmap.Biome[] Order = {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest,
            Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };

        public static string BiomeName(Heightmap.Biome b) {
            switch (b) {
                case Heightmap.Biome.BlackForest: return "Black Forest";
                case Heightmap.Biome.Mountain: return "Mountains";
                case Heightmap.Biome.AshLands: return "Ashlands";
                case Heightmap.Biome.DeepNorth: return "Deep North";
                default: return b.ToString();
            }
        }

        public static string IdFor(Heightmap.Biome b) { return "RS_TalismanScroll_" + b.ToString(); }
        public static string IdFor(Talismans.Def d) {
            // RS_Tal_Growth -> RS_Scroll_Growth.
            return "RS_Scroll_" + (d.Id.StartsWith("RS_Tal_") ? d.Id.Substring(7) : d.Id);
        }
        public static string NameFor(Talismans.Def d) { return d.Name + " Scroll"; }

        // Picks a talisman for a scroll dropped at pos: the tier is rolled
        // by the talisman tier odds, then the pool of the local biome is
        // searched for talismans of that tier, outward first, and whatever
        // the pool has left. The scroll is then that talisman's scroll.
        public static string PickAt(Vector3 pos) {
            // Ownership isn't checked here, because ReadNamed turns an owned talisman into Rune
            // Arcs. A biome outside Order gives an empty pool and a null id.
            List<Talismans.Def> pool = PoolFor(BiomeAt(pos));
            if (pool.Count == 0) { return null; }
            // The roll runs from 0 to 99. With odds {60, 30, 10}, a roll of 75 passes 60, stops at
            // 90 and gives tier 1.
            int roll = Random.Range(0, 100);
            int tier = 0;
            int acc = 0;
            for (; tier < Talismans.TierOdds.Length; tier++) {
                acc += Talismans.TierOdds[tier];
                if (roll < acc) { break; }
            }
            // If the odds add up to less than 100, a high roll runs off the end, and this clamps
            // it to the top tier.
            tier = Mathf.Min(tier, Talismans.TierOdds.Length - 1);
            foreach (int t in TierSearch(tier)) {
                List<Talismans.Def> atTier = pool.Where(d => (int)d.Tier == t).ToList();
                if (atTier.Count > 0) { return IdFor(atTier[Random.Range(0, atTier.Count)]); }
            }
            // This is reached only when no talisman in the pool has a tier inside the odds table.
            return IdFor(pool[Random.Range(0, pool.Count)]);
        }

        // The tier itself first, then outward below and above it.
        static IEnumerable<int> TierSearch(int t) {
            // With four tiers and t = 2, the order is 2, 1, 0, 3.
            for (int i = t; i >= 0; i--) { yield return i; }
            for (int i = t + 1; i < Talismans.TierOdds.Length; i++) { yield return i; }
        }

        static Heightmap.Biome BiomeAt(Vector3 pos) {
            WorldGenerator wg = WorldGenerator.instance;
            return wg == null ? Heightmap.Biome.Meadows : wg.GetBiome(pos.x, pos.z);
        }

        // The pool for a scroll dropped in biome b: the talismans of the
        // pool matching the biome, or the nearest earlier pool in the order
        // if that pool has nothing.
        public static List<Talismans.Def> PoolFor(Heightmap.Biome b) {
            // A biome outside Order gives index -1, so the loop is skipped and the pool is empty.
            for (int n = System.Array.IndexOf(Order, b); n >= 0; n--) {
                List<Talismans.Def> pool = Pool(Order[n]).ToList();
                if (pool.Count > 0) { return pool; }
            }
            return new List<Talismans.Def>();
        }

        // Reads a scroll already minted as one specific talisman, or grants
        // Rune Arcs if it's already owned.
        public static string ReadNamed(Player p, string talismanId,
            out string caption, out string name, out string effect) {
            Talismans.Def d = Talismans.Find(talismanId);
            if (d == null) {
                caption = "Faded scroll";
                name = "Unreadable";
                effect = "";
                return "The scroll is unreadable.";
            }
            name = d.Name;
            effect = d.Full;
            if (Owned(p, d.Id, Found())) {
                // The number of Rune Arcs comes from TierArcs at the talisman's tier, and they are
                // given one at a time.
                int arcs = Talismans.TierArcs[(int)d.Tier];
                for (int i = 0; i < arcs; i++) {
                    SoulsItems.Give(p, "RS_RuneArc", 1);
                }
                Plugin.Log.LogInfo("Talisman Scroll: " + d.Name + " already owned, gave " + arcs + " Rune Arc(s)");
                string arcText = arcs == 1 ? "a Rune Arc" : arcs + " Rune Arcs";
                caption = "Talisman already owned";
                name = d.ColoredName;
                effect = "The scroll crumbles into " + arcText + ".";
                return "Talisman already owned: " + d.ColoredName +
                    "\n<size=70%>The scroll crumbles into " + arcText + ".</size>";
            }
            // Recording the talisman in the found set makes a later copy of this scroll count as
            // owned.
            MarkFound(d.Id);
            Plugin.Log.LogInfo("Talisman Scroll: learned " + d.Name + " (" + d.TierName + ")");
            caption = Talismans.Colored(d.Tier, d.TierName) + " talisman learned";
            name = d.ColoredName;
            return "You learned " + d.ColoredName + "\n<size=70%>" + d.Full + "</size>";
        }

        // The scroll id for the biome at pos. Biomes outside the order fall
        // back to the Meadows scroll.
        public static string IdAt(Vector3 pos) {
            WorldGenerator wg = WorldGenerator.instance;
            Heightmap.Biome b = wg == null ? Heightmap.Biome.Meadows : wg.GetBiome(pos.x, pos.z);
            // PoolFor, by contrast, yields nothing for such biomes.
            if (System.Array.IndexOf(Order, b) < 0) { b = Heightmap.Biome.Meadows; }
            return IdFor(b);
        }

        // The talismans a biome's pool holds.
        public static IEnumerable<Talismans.Def> Pool(Heightmap.Biome b) {
            return Talismans.All.Where(d => d.Pool == b);
        }

        // Whether the local biome has any scroll pool at all.
        public static bool HasPool(Vector3 pos) { return PoolFor(BiomeAt(pos)).Count > 0; }

        const string FoundKey = "TalismansFound";

        public static HashSet<string> Found() {
            string raw = SoulsData.GetString(FoundKey);
            // The found set is stored as one comma-joined string. Null or empty means nothing has
            // been found.
            return new HashSet<string>(string.IsNullOrEmpty(raw) ? new string[0] : raw.Split(','));
        }

        public static void MarkFound(string id) {
            HashSet<string> found = Found();
            // Storage is written only when the id is new, so a repeat leaves it unchanged.
            if (found.Add(id)) { SoulsData.SetString(FoundKey, string.Join(",", found)); }
        }

        static bool Owned(Player p, string id, HashSet<string> found) {
            // Learned from any scroll counts, whichever biome.
            return found.Contains(id) || Talismans.Has(id);
        }

        public static string Read(Player p, Heightmap.Biome b) {
            return Read(p, b, out _, out _, out _);
        }

        public static string Read(Player p, Heightmap.Biome b,
            out string caption, out string name, out string effect) {
            // This snapshot is read once. MarkFound rereads and rewrites storage on its own.
            HashSet<string> found = Found();
            int biomeIndex = System.Array.IndexOf(Order, b);
            // A biome outside Order gives -1, so no pool is searched and the reader gets a Rune
            // Arc.
            for (int n = biomeIndex; n >= 0; n--) {
                // An earlier pool is searched only when every talisman in the later one is owned.
                List<Talismans.Def> fresh = Pool(Order[n]).Where(d => !Owned(p, d.Id, found)).ToList();
                if (fresh.Count == 0) { continue; }
                Talismans.Def d = fresh[Random.Range(0, fresh.Count)];
                MarkFound(d.Id);
                Plugin.Log.LogInfo("Talisman Scroll (" + BiomeName(b) + "): " + d.Name +
                    (n == biomeIndex ? "" : " (from the " + BiomeName(Order[n]) + " pool)"));
                caption = "Talisman learned";
                name = d.ColoredName;
                effect = d.Full;
                return "You learned " + d.ColoredName + "\n<size=70%>" + d.Full + "</size>";
            }
            SoulsItems.Give(p, "RS_RuneArc", 1);
            Plugin.Log.LogInfo("Talisman Scroll (" + BiomeName(b) + "): every talisman found, gave a Rune Arc");
            caption = "Every talisman found";
            name = "Rune Arc";
            effect = "The scroll crumbles into a Rune Arc.";
            return "You've found every talisman this scroll could hold.\nIt crumbles into a Rune Arc.";
        }

        // Dev shortcut: a copy of every talisman scroll instead of reading one.
        public static void DevGiveAll() {
            Player p = Player.m_localPlayer;
            if (p == null) { return; }
            foreach (Talismans.Def d in Talismans.All) {
                // Talismans with no pool have no scroll to give.
                if (d.Pool == Heightmap.Biome.None) { continue; }
                SoulsItems.Give(p, IdFor(d), 1);
            }
        }

        // Dev shortcut: forget every found talisman.
        public static void DevResetFound() { SoulsData.SetString(FoundKey, ""); }
    }
}
