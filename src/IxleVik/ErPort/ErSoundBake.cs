/*
 * Turns the sound events of the wanted animation clips into one binary sound pack plus a set of
 * loose ogg files. Bake maps each sound event's class and id to candidate event names, and Resolve
 * memoises which bank event tree each name reaches, so every clip gets a list of (frame, tree
 * index) pairs. The recordings those trees reference are then converted or taken over from a Reuse
 * record, the trees are pruned to the recordings that survived, and the pack is written through
 * WriteTree. Last, the Fixed recordings, plus those in trees heard only from clips ending in 700,
 * are returned as loose files, reusing conversions already made where it can.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace IxleVik.ErPort
{
    /// Sounds live in the event .bnks. A TAE sound event (type 129) names its event by letter
    /// and id as Play_{letter}{id}; the event trees it reaches and their recordings are baked
    /// into one pack, with the clips that play them and the frame each one starts on.
    public static class ErSoundBake
    {
        /// <summary>
        /// Only TAE events of this type are read as sounds; the class constants below are compared
        /// against the event's first parameter.
        /// </summary>
        const int EVENT_SOUND = 129;
        const int SOUND_CHARACTER = 1;
        const int SOUND_FLOOR = 8;
        const int SOUND_ARMOUR = 15;
        const int FLOOR_MATERIAL = 5;
        const int ARMOUR_MATERIAL = 55;
        /// <summary>
        /// Byte offset into a weapon's param row; the signed byte there is the weapon number that
        /// shifts character sound ids.
        /// </summary>
        const int WEAPON_SE_OFFSET = 567;

        public static readonly Dictionary<string, string> SoundBanks = new Dictionary<string, string>
        {
            { "/cs_smain.bnk", "sd/cs_smain.bnk" },
            { "/enus/cs_main.bnk", "sd/enus/cs_main.bnk" },
        };

        /// <summary>
        /// Both banks must be present (see HaveBanks) and are searched in this order, so an event
        /// or recording found in cs_main wins over cs_smain.
        /// </summary>
        static readonly string[] Banks = { "sd/enus/cs_main.bnk", "sd/cs_smain.bnk" };
        static readonly Dictionary<int, string> Letters = new Dictionary<int, string>
        {
            { SOUND_CHARACTER, "c" }, { 5, "s" }, { SOUND_FLOOR, "c" }, { SOUND_ARMOUR, "c" },
        };
        // Armour tries material 55 first, then these in order.
        static readonly int[] ArmourMaterials = { ARMOUR_MATERIAL, 56, 57, 58, 59 };

        // The game's own recordings for each of these hit reactions.
        public static readonly (string, uint[])[] Needed = {
            ("guard break", new uint[] { 599687853 }),
            ("parry",       new uint[] { 842851583 }),
            ("hemorrhage",  new uint[] { 65935255 }),
            ("frostbite",   new uint[] { 799311435, 500431158, 853679489, 63146312, 81737803, 691213774, 630897034, 437216707, 40372125, 732373667, 65290219 }),
            ("poison",      new uint[] { 323548929 }),
            ("sleep",       new uint[] { 854495581, 511158972, 559475511 }),
            ("madness",     new uint[] { 748324974 }),
            ("scarlet rot", new uint[] { 197165142 }),
            ("death blight", new uint[] { 188512882 }),
            ("greasing",    new uint[] { 588753726 }),
        };
        // Every recording above is always written out as a loose file.
        internal static readonly uint[] Fixed = Needed.SelectMany(n => n.Item2).ToArray();

        /// What an earlier bake found for each recording, so it need not be converted again.
        public class Reuse
        {
            /// null kept the id, a string lost it and says why.
            public readonly Dictionary<uint, string> Known = new Dictionary<uint, string>();
            /// <summary>
            /// What this bake decided for each recording it needed, in the same null-or-reason
            /// form; Save writes this, not Known.
            /// </summary>
            public readonly Dictionary<uint, string> Learned = new Dictionary<uint, string>();
            public string SoundsDir;
            /// <summary>
            /// Returns the earlier bake's {mid}.ogg from SoundsDir, or null when there is no
            /// directory, no such file, or reading throws an IOException.
            /// </summary>
            public byte[] OldFile(uint mid)
            {
                if (SoundsDir == null) return null;
                string p = Path.Combine(SoundsDir, mid + ".ogg");
                try { return File.Exists(p) ? File.ReadAllBytes(p) : null; }
                catch (IOException) { return null; }
            }
            /// <summary>
            /// Each line is an id, a space and either ok or a reason; lines with no space after the
            /// id or a non-numeric id are skipped, and a later line for the same id overwrites an
            /// earlier one.
            /// </summary>
            public static Reuse Load(string file, string soundsDir)
            {
                // SoundsDir stays null when the directory is absent, which turns OldFile into a
                // no-op.
                var r = new Reuse { SoundsDir = Directory.Exists(soundsDir) ? soundsDir : null };
                if (File.Exists(file))
                    foreach (string ln in File.ReadAllLines(file))
                    {
                        int at = ln.IndexOf(' ');
                        if (at > 0 && uint.TryParse(ln.Substring(0, at), out uint id))
                            r.Known[id] = ln.Substring(at + 1) == "ok" ? null : ln.Substring(at + 1);
                    }
                return r;
            }
            public string Save()
            {
                // Writes one line per id in ascending order, such as 123 ok or 456 not found,
                // which is the form Load reads back.
                return string.Join("\n", Learned.OrderBy(k => k.Key).Select(k => k.Key + " " + (k.Value ?? "ok")));
            }
        }

        /// <summary>
        /// True only when every path in Banks has an entry in er; Bake indexes er by these paths
        /// without checking.
        /// </summary>
        public static bool HaveBanks(Dictionary<string, byte[]> er) => Banks.All(er.ContainsKey);

        /// <summary>
        /// Depth-first: a media node is tag 0, its id and six floats; any other node is tag 1 for
        /// random or 2 for anything else, a ushort child count, then each child written the same
        /// way.
        /// </summary>
        static void WriteTree(BinaryWriter f, ErWwise.Tree t)
        {
            if (t.Kind == "media")
            {
                f.Write((byte)0);
                f.Write(t.Media);
                f.Write((float)t.Mix.Volume);
                f.Write((float)t.Mix.VolumeRange[0]);
                f.Write((float)t.Mix.VolumeRange[1]);
                f.Write((float)t.Mix.Pitch);
                f.Write((float)t.Mix.PitchRange[0]);
                f.Write((float)t.Mix.PitchRange[1]);
            }
            else
            {
                f.Write((byte)(t.Kind == "random" ? 1 : 2));
                f.Write((ushort)t.Items.Count);
                foreach (var c in t.Items) WriteTree(f, c);
            }
        }

        // Only the recordings in the set stay; a group left with a single child collapses onto
        // it, and a group that loses every child goes too.
        static ErWwise.Tree Prune(ErWwise.Tree t, HashSet<uint> have)
        {
            // Example: a random group of two recordings where only the second was kept comes back
            // as that recording alone, not as a one-child group.
            if (t.Kind == "media") return have.Contains(t.Media) ? t : null;
            var kept = t.Items.Select(c => Prune(c, have)).Where(c => c != null).ToList();
            if (kept.Count == 0) return null;
            return kept.Count == 1 ? kept[0] : new ErWwise.Tree { Kind = t.Kind, Items = kept };
        }

        // The recording is looked up in the banks first, then as a loose .wem.
        static byte[] Recording(List<ErWwise> banks, Dictionary<string, byte[]> er, uint mid, out string why)
        {
            why = null;
            byte[] wem = null;
            // TryGetValue sets wem to null on a miss, so after the loop wem is non-null only if
            // some bank held the id.
            foreach (var k in banks) if (k.Media.TryGetValue(mid, out wem)) break;
            // Loose files are sorted into folders by the id's first two digits, so id 123456 is
            // looked for at sd/wem/12/123456.wem.
            if (wem == null) er.TryGetValue($"sd/wem/{mid.ToString().Substring(0, 2)}/{mid}.wem", out wem);
            if (wem == null) { why = "not found"; return null; }
            // Only these conversion exceptions become a reason in why; any other exception
            // propagates out of Bake.
            try { return ErWem.ToOgg(wem); }
            catch (Exception e) when (e is InvalidDataException || e is ArgumentException
                || e is IndexOutOfRangeException || e is KeyNotFoundException) { why = e.Message; return null; }
        }

        public static (byte[] Bnk, Dictionary<string, byte[]> Loose) Bake(ErExtract.Source src, Dictionary<string, byte[]> er,
                                                 (List<ErExtract.WeaponInfo> W, List<ErExtract.Attack> A, List<ErExtract.Air> Air) g,
                                                 Action<string> log = null, Reuse reuse = null)
        {
            var banks = Banks.Select(n => new ErWwise(er[n])).ToList();
            var byChar = new Dictionary<string, int>();
            // Pairs weapons by index only up to the shorter of the two lists; when several weapons
            // share an animation file, the first one sets its number.
            for (int i = 0; i < Math.Min(g.W.Count, ErExtract.Weapons.Length); i++)
                if (!byChar.ContainsKey(g.W[i].File))
                    byChar[g.W[i].File] = (sbyte)src.WeaponRows[ErExtract.Weapons[i].Id][WEAPON_SE_OFFSET];

            // Passed to every EventTree lookup as the switch selection used while resolving an
            // event.
            var switches = new Dictionary<uint, uint> { [ErWwise.Fnv1("PlayerShoes")] = ErWwise.Fnv1("Cloth") };
            var trees = new List<ErWwise.Tree>();
            var treeIndex = new Dictionary<string, int?>();
            // Memoised, misses included, so each event name is searched in the banks once; the
            // returned value is the tree's index in trees, which the clip rows store.
            int? Resolve(string name)
            {
                if (!treeIndex.TryGetValue(name, out int? i))
                {
                    ErWwise.Tree t = null;
                    foreach (var k in banks) { t = k.EventTree(name, switches); if (t != null) break; }
                    i = null; if (t != null) { i = trees.Count; trees.Add(t); }
                    treeIndex[name] = i;
                }
                return i;
            }

            // (frame at 30 per second, tree) per clip.
            var rows = new List<(string File, List<(double At, int Tree)> S)>();
            var miss = new HashSet<(int, int)>();
            var handles = ErBake.WantedClips(src, g);
            // This clip is always scanned in addition to the ones ErBake wants.
            handles.Add(("a00", 5800));
            foreach (var (file, clipId) in handles)
            {
                var a = src.AnimEntry(file, clipId);
                if (a == null) continue;
                // A file with no weapon entry leaves wid at 0, which selects the unshifted id
                // only.
                byChar.TryGetValue(file, out int wid);
                var s = new List<(double At, int Tree)>();
                foreach (var e in a.Events)
                {
                    // Eight parameter bytes are needed for the two 4-byte reads below.
                    if (e.Type != EVENT_SOUND || e.Params.Length < 8) continue;
                    int cls = e.S32(0), sfx = e.S32(1);
                    // Classes missing from Letters and negative ids are skipped without counting
                    // as misses.
                    if (!Letters.TryGetValue(cls, out string letter) || !(sfx >= 0)) continue;
                    // Candidate ids in order; the first that names an event in a bank wins.
                    var sfxIds = cls == SOUND_CHARACTER ? (wid == 0 ? new List<long> { sfx } : new List<long> { sfx + wid * 100, sfx })
                        : cls == SOUND_FLOOR ? new List<long> { sfx - sfx % 100 + FLOOR_MATERIAL, sfx }
                        : cls == SOUND_ARMOUR ? new List<long> { sfx + ARMOUR_MATERIAL }.Concat(ArmourMaterials.Select(m => (long)(sfx + m))).Concat(new[] { (long)(sfx + FLOOR_MATERIAL), (long)(sfx + 1) }).ToList()
                        : new List<long> { sfx };
                    int? tree = null;
                    // Names are Play_, the letter and the nine-digit id, so character id 400
                    // becomes Play_c000000400.
                    foreach (var id in sfxIds) { tree = Resolve($"Play_{letter}{Py9(id)}"); if (tree != null) break; }
                    // Counted once per distinct class and id pair, which is the ids play nothing
                    // figure in the log.
                    if (tree == null) { miss.Add((cls, sfx)); continue; }
                    // Example: an event starting at 0.5 is stored at frame 15.
                    s.Add((e.Start * 30, tree.Value));
                }
                // Clips whose events resolved to nothing get no row; entries are sorted by frame,
                // then by tree index.
                if (s.Count > 0) rows.Add((ErExtract.ClipName(file, clipId), s.OrderBy(x => x.At).ThenBy(x => x.Tree).ToList()));
            }

            // Distinct recording ids over all resolved trees before pruning, visited in ascending
            // order.
            var needed = new SortedSet<uint>(trees.SelectMany(t => t.MediaIds()));
            List<uint> MediaOf(ErWwise.Tree t) => t == null ? new List<uint>() : t.MediaIds().ToList();
            var kept = new HashSet<uint>(); var missed = new List<string>();
            var pcm = new SortedDictionary<uint, byte[]>(); long pcmSize = 0;
            foreach (var m in needed)
            {
                string why = null;
                byte[] wav;
                if (reuse != null && reuse.Known.TryGetValue(m, out string known))
                {
                    // The earlier bake's verdict is taken over as it was.
                    reuse.Learned[m] = known;
                    // A recording taken over as kept is not converted here, so it never enters pcm
                    // and the loose pass must find it through OldFile or convert it then.
                    if (known != null) missed.Add($"{m}: {known}");
                    else kept.Add(m);
                    continue;
                }
                wav = Recording(banks, er, m, out why);
                // Learned stores null for a successful conversion and the reason otherwise,
                // falling back to failed when no reason was given.
                if (reuse != null) reuse.Learned[m] = wav == null ? (why ?? "failed") : null;
                if (wav == null) { missed.Add($"{m}: {why}"); continue; }
                // Converted data is cached only while the running total is under 96 MiB (100663296
                // bytes); recordings past that are still kept but converted again if needed loose.
                if (pcmSize < 96 << 20) { pcm[m] = wav; pcmSize += wav.Length; }
                kept.Add(m);
            }
            // Entries stay at the same index, with null where a tree lost every recording, so the
            // clip rows' tree indices still line up.
            var prunedTrees = trees.Select(t => Prune(t, kept)).ToList();
            var ms = new MemoryStream();
            using (var f = new BinaryWriter(ms))
            {
                // Header is the ERSD tag, version 2 and the tree count, followed by the trees,
                // then the clip count and per clip a byte-length UTF-8 name, a ushort entry count
                // and each entry's float frame and uint tree index.
                f.Write(Encoding.ASCII.GetBytes("ERSD"));
                f.Write((uint)2);
                f.Write((uint)prunedTrees.Count);
                // A tree pruned away is written as an empty non-random group so that later indices
                // do not shift.
                foreach (var t in prunedTrees) WriteTree(f, t ?? new ErWwise.Tree { Kind = "all", Items = new List<ErWwise.Tree>() });
                f.Write((uint)rows.Count);
                foreach (var (file, inst) in rows)
                {
                    var b = Encoding.UTF8.GetBytes(file); f.Write((byte)b.Length); f.Write(b);
                    f.Write((ushort)inst.Count);
                    foreach (var (at, tree) in inst) { f.Write((float)at); f.Write((uint)tree); }
                }
                f.Flush();
            }
            log?.Invoke($"sounds: {rows.Count} clips with sound, {prunedTrees.Count} sounds, {kept.Count} recordings; {miss.Count} ids play nothing");
            // Only the first ten skipped recordings are logged.
            foreach (var m in missed.Take(10)) log?.Invoke($"  recording skipped: {m}");

            var families = new Dictionary<uint, HashSet<string>>();
            // Media lists of the pruned trees, with an empty list for a tree pruned away.
            var treeMedia = prunedTrees.Select(MediaOf).ToList();
            foreach (var (file, inst) in rows)
            {
                // ending is the last three characters of a clip name, such as 700. families maps each
                // recording to the endings of the clips that play it.
                string ending = file.Substring(file.Length - 3);
                foreach (var (_, tree) in inst)
                    if (tree < treeMedia.Count)
                        foreach (var m in treeMedia[tree])
                        {
                            if (!families.TryGetValue(m, out var set)) families[m] = set = new HashSet<string>();
                            set.Add(ending);
                        }
            }
            // Recordings heard only from clips ending in 700 are written out loose as well.
            var extra = new HashSet<uint>(Fixed);
            // A tree played by a 700 clip is added only if every one of its recordings has 700 as
            // its sole ending in families.
            foreach (var (file, inst) in rows)
            {
                if (!file.EndsWith("700")) continue;
                foreach (var (_, tree) in inst)
                    if (tree < treeMedia.Count && treeMedia[tree].All(m => families.TryGetValue(m, out var f) && f.Count == 1 && f.Contains("700")))
                        foreach (var m in treeMedia[tree]) extra.Add(m);
            }
            var loose = new Dictionary<string, byte[]>();
            // Each loose file comes from the cache first, then from the earlier bake's ogg, then
            // from a fresh conversion; why stays null when only OldFile was tried and failed.
            foreach (uint m in extra.OrderBy(x => x))
            {
                string why = null; byte[] wav;
                if (!pcm.TryGetValue(m, out wav))
                    wav = reuse?.OldFile(m) ?? Recording(banks, er, m, out why);
                if (wav == null) { log?.Invoke($"  missing {m}.ogg ({why})"); continue; }
                loose[$"sounds/{m}.ogg"] = wav;
            }
            // The pack bytes are taken after the writer has been flushed and disposed.
            return (ms.ToArray(), loose);
        }

        // Nine digits with leading zeros; a negative id keeps its sign in front of eight.
        static string Py9(long n) => n >= 0 ? n.ToString().PadLeft(9, '0') : "-" + (-n).ToString().PadLeft(8, '0');
    }
}
