/*
 * Builds, per source, a list of Ash of War clips and renders them as the match arms of a Rust
 * function. Gather walks every ash and each weapon category it has clips for, and picks a behavior
 * variation for each clip with BestVariation, which indexes the source's behavior rows on first
 * use. It then asks ErExtract for an action literal per clip id. Results are cached per source
 * object, and Generate turns the returned parts into source lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace IxleVik.ErPort
{
    public static class ErSkills
    {
        /// <summary>
        /// One emitted clip: Ash indexes ErAshes.All, Variant is the display category (0 for the
        /// default set), Num is an entry of Parts, and Id is the requested clip id 40000 + Variant
        /// * 100 + Num.
        /// </summary>
        public class Part { public int Ash; public int Variant; public int Num; public string Literal; public string File; public long Id; }
        public const int Tag = 19;
        /// <summary>
        /// Fallback variation used when a clip has no animation, when no hit event matches a
        /// behavior row, or when the chosen id doesn't fit in an int.
        /// </summary>
        public const int SkillVariation = 6000;
        /// <summary>
        /// Filled for the current source and rebuilt when a different source is given. Keys are the
        /// last three digits of a behavior id.
        /// </summary>
        static Dictionary<int, List<long>> rows;
        /// <summary>
        /// Per variation, how many hit events across all ashes' clips 40000 to 40099 it matches;
        /// only breaks ties in BestVariation and is reset together with rows.
        /// </summary>
        static Dictionary<long, int> common;
        /// <summary>
        /// Weakly holds the source that rows were built from, so a different source object triggers
        /// a rebuild without keeping the old one alive.
        /// </summary>
        static readonly WeakReference<ErExtract.Source> rowsSrc = new WeakReference<ErExtract.Source>(null);
        /// <summary>
        /// Turns a hit event's judge id into candidate variations: a behavior id with the same last
        /// three digits and at least the judge yields (id - judge) / 1000, so judge 100 and
        /// behavior id 6000100 give 6000. Relies on rows already being built.
        /// </summary>
        static IEnumerable<long> VariationsFor(int judge)
        {
            List<long> ids;
            if (!rows.TryGetValue(judge % 1000, out ids)) yield break;
            foreach (long id in ids)
                if (id >= judge) yield return (id - judge) / 1000;
        }
        static int BestVariation(ErExtract.Source src, IEnumerable<int> judges)
        {
            // Rebuilds the index only when the source differs from the one last seen; common is
            // reset here too, so its counts always belong to the same source.
            if (rows == null || !rowsSrc.TryGetTarget(out var last) || last != src)
            {
                rowsSrc.SetTarget(src);
                rows = new Dictionary<int, List<long>>();
                common = new Dictionary<long, int>();
                foreach (var kv in src.Behavior)
                {
                    // Only rows whose key is at least 100000000, whose byte 9 is zero and whose
                    // int at offset 12 names an Atk entry are indexed.
                    long behId = kv.Key - 100000000L;
                    byte[] r = kv.Value;
                    if (behId < 0 || r[9] != 0) continue;
                    int cmd = BitConverter.ToInt32(r, 12);
                    if (!src.Atk.ContainsKey(cmd)) continue;
                    int judge = (int)(behId % 1000);
                    List<long> l;
                    if (!rows.TryGetValue(judge, out l)) rows[judge] = l = new List<long>();
                    l.Add(behId);
                }
            }
            // Each distinct judge counts once per variation, so seen holds how many of the clip's
            // judges a variation covers.
            var judgeSet = judges.Distinct().ToList();
            var seen = new Dictionary<long, int>();
            foreach (int j in judgeSet)
                foreach (long bid in VariationsFor(j).Distinct())
                    seen[bid] = seen.TryGetValue(bid, out int n) ? n + 1 : 1;
            if (seen.Count == 0) return SkillVariation;
            // Filled lazily by the first call for this source that gets past the empty check
            // above.
            if (common.Count == 0)
                foreach (ErAshes.Ash a in ErAshes.All)
                    for (int id = 40000; id < 40100; id++)
                    {
                        ErTae.Anim t = src.AnimEntry("a" + a.File, id);
                        if (t != null)
                            foreach (double[] f in ErExtract.HitEvents(t))
                                foreach (long bid in VariationsFor((int)f[2]).Distinct())
                                    common[bid] = common.TryGetValue(bid, out int n) ? n + 1 : 1;
                    }
            // Picks the variation covering the most judges, then the one most common across all
            // ashes, then the smallest id; counts {6000: 2, 6100: 2} with common {6100: 5} choose
            // 6100.
            long best = seen.OrderByDescending(kv => kv.Value)
                            .ThenByDescending(kv => common.TryGetValue(kv.Key, out int c) ? c : 0)
                            .ThenBy(kv => kv.Key).First().Key;
            return best > int.MaxValue ? SkillVariation : (int)best;
        }
        static readonly ConditionalWeakTable<ErExtract.Source, List<Part>> cache
            = new ConditionalWeakTable<ErExtract.Source, List<Part>>();
        public static List<Part> Gather(ErExtract.Source src,
            IEnumerable<ErExtract.WeaponInfo> weapons, Action<string> log = null)
        {
            List<Part> memo;
            // A source is gathered once; later calls return the same list and ignore their weapons
            // and log arguments.
            if (cache.TryGetValue(src, out memo)) return memo;
            // Only categories 1 to 99 are tried, in ascending order, so every clip id stays inside
            // 40000 to 49999.
            var skillCats = new SortedSet<int>(
                weapons.Select(w => w.Category).Where(c => c > 0 && c < 100));
            var parts = new List<Part>();
            double[][] blade = ErExtract.BladeOf("Longsword");
            for (int a = 0; a < ErAshes.All.Length; a++)
            {
                ErAshes.Ash ash = ErAshes.All[a];
                string file = "a" + ash.File;
                // Category 0 is always tried; a weapon category is added only when its base clip
                // 40000 + cat * 100 has both an animation entry and an hkx name.
                var dispCats = new List<int> { 0 };
                foreach (int cat in skillCats)
                    if (src.AnimEntry(file, 40000 + cat * 100) != null
                        && src.HkxName(file, 40000 + cat * 100) != null) dispCats.Add(cat);
                int n = 0;
                foreach (int dc in dispCats)
                    foreach (int i in Parts)
                    {
                        // For category 3 and part 10 this is 40310.
                        long reqId = 40000 + dc * 100 + i;
                        try
                        {
                            ErTae.Anim dispAnim = src.AnimEntry(file, reqId);
                            // The variation comes from the judge ids in column 2 of the clip's hit
                            // events; without an animation the default is used.
                            int tv = dispAnim != null
                                ? BestVariation(src, ErExtract.HitEvents(dispAnim).Select(h => (int)h[2]))
                                : SkillVariation;
                            string lit = ErExtract.ActionDef(src, "Skill", file, reqId,
                                tv, false, blade, file, false, false);
                            // A null literal means nothing to emit for this id, so the part is
                            // skipped without counting toward n.
                            if (lit == null) continue;
                            parts.Add(new Part { Ash = a, Variant = dc, Num = i,
                                Literal = lit, File = file, Id = reqId });
                            n++;
                        }
                        catch (Exception e)
                        {
                            // A failing clip is logged and skipped, so the remaining parts of the
                            // ash are still built.
                            if (log != null)
                                log($"  skill {ash.Name} {reqId}: {e.Message}");
                        }
                    }
                if (n == 0 && log != null)
                    log($"  no clips for the ash {ash.Name} ({file})");
            }
            cache.Add(src, parts);
            return parts;
        }
        /// <summary>
        /// Emits a Rust function mapping each part's (ash, variant, part) triple to its literal, in
        /// list order, and returning None for any other triple.
        /// </summary>
        public static IEnumerable<string> Generate(List<Part> parts)
        {
            yield return "/// Ashes of War (IxleVik): (ash, variant, part).";
            yield return "#[rustfmt::skip]";
            yield return "pub fn skill(ash: usize, variant: u8, part: u8) -> Option<ActionDef> {";
            yield return "    Some(match (ash, variant, part) {";
            foreach (Part p in parts)
                yield return $"        ({p.Ash}, {p.Variant}, {p.Num}) => {p.Literal},";
            yield return "        _ => return None,";
            yield return "    })";
            yield return "}";
            yield return "";
        }
        /// <summary>
        /// Offsets within a category's block of 100 clip ids; all stay below 100, so ids never
        /// spill into the next category.
        /// </summary>
        public static readonly int[] Parts = { 0, 1, 2, 3, 4, 10, 20, 30, 40, 50, 51, 53, 60, 70 };
    }
}
