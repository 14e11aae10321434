using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using static IxleVik.ErPort.ErExtract;

namespace IxleVik.ErPort
{
    /// <summary>Animation bake. Extracts each wanted clip to EHAN: per-frame model-space
    /// bone transforms for the lean bone set, computed from the parsed Havok clips and the
    /// skeleton's bind pose.</summary>
    public static class ErBake
    {
        /// <summary>Clips baked on every build in addition to the weapon attacks.</summary>
        static readonly (string, int)[] Extra =
        {
            ("a00", 20000), ("a00", 20001), ("a00", 20002), ("a00", 20003),
            ("a00", 20100), ("a00", 20101), ("a00", 20102), ("a00", 20103),
            ("a00", 20200),
            ("a00", 300000), ("a00", 320000), ("a00", 320001), ("a00", 320002),
            ("a00", 320003), ("a00", 320100), ("a00", 320101), ("a00", 320102),
            ("a00", 320103),
            ("a00", 22100), ("a00", 22101), ("a00", 22102), ("a00", 22103), ("a00", 322100),
            ("a00", 390000), ("a00", 390001),
            ("a00", 202040),
            ("a00", 4000), ("a00", 4060), ("a00", 4010),
            ("a00", 17002),
            ("a125", 32500), ("a125", 32505), ("a125", 32510), ("a125", 32515),
            ("a10", 4000), ("a10", 4050), ("a10", 4200),
            ("a00", 4000),
            ("a12", 4000), ("a12", 4050), ("a12", 4200),
            ("a00", 110), ("a00", 120),
            ("a00", 19300), ("a00", 19320), ("a00", 19400), ("a00", 19420),
            ("a00", 19510), ("a00", 19520),
            ("a051", 36010), ("a051", 36011), ("a051", 36020), ("a051", 36000),
            ("a051", 36510), ("a051", 36511), ("a051", 36520), ("a051", 36500),
            ("a044", 36010), ("a044", 36011), ("a044", 36020), ("a044", 36000),
            ("a044", 36510), ("a044", 36511), ("a044", 36520), ("a044", 36500),
        };

        /// <summary>Locomotion clip ids baked for each weapon's second stance file.</summary>
        static readonly int[] StanceLocomotion =
        {
            20000, 20001, 20002, 20003, 20100, 20101, 20102, 20103, 20200, 22100, 22101, 22102,
            22103, 300000, 320000, 320001, 320002, 320003, 320100, 320101, 320102, 320103, 322100,
        };

        /// <summary>
        /// Each weapon's two stance files get these two clip ids, before the filter drops the ones
        /// that don't exist.
        /// </summary>
        const int StanceIdle = 0, StanceGuard = 100;

        /// <summary>Bones written to EHAN, in payload order.</summary>
        static readonly string[] Lean = BuildLean();

        /// <summary>Bones whose model-space positions are written per frame.</summary>
        static readonly string[] Positioned =
        {
            "RootPos", "Pelvis", "L_Weapon", "R_Weapon", "L_Foot", "R_Foot", "L_Hand", "R_Hand", "Head",
        };

        /// <summary>
        /// 25 body bones, then 15 finger bones for the left side and 15 for the right, giving 55
        /// names. This order is the payload order.
        /// </summary>
        static string[] BuildLean()
        {
            List<string> bones = new List<string>
            {
                "RootPos", "Pelvis", "Spine", "Spine1", "Spine2", "Neck", "Head",
                "L_Clavicle", "L_UpperArm", "L_Forearm", "L_Hand",
                "R_Clavicle", "R_UpperArm", "R_Forearm", "R_Hand",
                "L_Thigh", "L_Calf", "L_Foot", "L_Toe0",
                "R_Thigh", "R_Calf", "R_Foot", "R_Toe0",
                "L_Weapon", "R_Weapon",
            };
            foreach (string side in new[] { "L_", "R_" })
                foreach (string finger in new[]
                {
                    "Finger0", "Finger01", "Finger02", "Finger1", "Finger11", "Finger12",
                    "Finger2", "Finger21", "Finger22", "Finger3", "Finger31", "Finger32",
                    "Finger4", "Finger41", "Finger42",
                })
                    bones.Add(side + finger);
            return bones.ToArray();
        }

        /// <summary>The (file, id) animations to bake: base and reaction clips, the extra
        /// set, swap pairs, each weapon's stance clips that exist, then attacks, air attacks
        /// and skills, without duplicates.</summary>
        public static List<(string file, long id)> WantedClips(Source src,
            (List<WeaponInfo> weapons, List<ErExtract.Attack> attacks, List<Air> air) g)
        {
            List<(string, long)> clips = new List<(string, long)>();
            foreach ((string _, string file, int id) in Base) clips.Add((file, id));
            foreach ((string _, string file, int id) in Reactions) clips.Add((file, id));
            foreach ((string file, int id) in Extra) clips.Add((file, id));
            foreach ((string file, int a, int b) in Swaps) { clips.Add(("a00", a)); clips.Add(("a00", b)); }
            foreach (WeaponInfo w in g.weapons)
            {
                string s1 = $"a{w.Stance1:00}", s2 = $"a{w.Stance2:00}";
                clips.Add((s1, StanceIdle)); clips.Add((s1, StanceGuard));
                clips.Add((s2, StanceIdle)); clips.Add((s2, StanceGuard));
                foreach (int l in StanceLocomotion) clips.Add((s2, l));
            }
            // Only the fixed, swap and stance clips are filtered by existence. Attacks, air
            // attacks and skills are added afterwards unfiltered, so a missing one reaches the
            // bake and gets an empty record.
            clips = clips.Where(x => src.HkxName(x.Item1, x.Item2) != null).ToList();
            foreach (ErExtract.Attack a in g.attacks) clips.Add((a.File, a.Id));
            foreach (Air a in g.air) clips.Add((a.File, a.Id));
            foreach (ErSkills.Part p in ErSkills.Gather(src, g.weapons, null))
                clips.Add((p.File, p.Id));
            HashSet<(string, long)> seen = new HashSet<(string, long)>();
            // HashSet.Add returns false for a repeat, so the first occurrence of each (file, id)
            // keeps its place.
            return clips.Where(x => seen.Add(x)).ToList();
        }

        public const int Format = 1;

        // EHAN v2:
        //   magic "EHAN", u32 version, u32 nLean, u32 nClips,
        //   nLean names (u8 length + UTF-8 bytes), nLean bind poses (pos f32x3 + quat f32x4),
        //   u32 nPositioned, nPositioned u16 lean indices, then per clip:
        //   u8 nameLen, name bytes, f32 blendFrames, u32 nFrames,
        //   then per frame: Q16 snorm quat for every lean bone, then pos f32x3 for every
        //   positioned bone.
        public static void WriteLean(Source src, IList<string> namesWanted, Stream outStream,
            Action<string> log = null, Old reuse = null)
        {
            var (names, parents, bind) = src.Skeleton();
            // Keeps the Lean order and drops bones this skeleton lacks. The header, bind poses and
            // every frame all follow this list.
            List<string> lean = Lean.Where(names.Contains).ToList();       // desired order
            int[] index = lean.Select(b => names.IndexOf(b)).ToArray();
            // Indices into lean, not into the skeleton.
            int[] idx = Positioned.Select(b => lean.IndexOf(b)).Where(i => i >= 0).ToArray();

            // Mark the lean bones plus every ancestor for world transforms.
            bool[] needed = new bool[names.Count];
            // Walks up from each lean bone to the root. It stops at the first bone already marked,
            // so shared ancestors are visited once.
            foreach (int i in index) for (int j = i; j >= 0 && !needed[j]; j = parents[j]) needed[j] = true;
            (double[] t, double[] q)[] model = new (double[], double[])[names.Count];

            BinaryWriter w = new BinaryWriter(outStream, Encoding.ASCII, leaveOpen: true);
            w.Write(Encoding.ASCII.GetBytes("EHAN"));
            w.Write(2u);
            w.Write((uint)lean.Count);
            w.Write((uint)namesWanted.Count);
            void Name(string s)
            {
                byte[] b = Encoding.UTF8.GetBytes(s);
                w.Write((byte)b.Length); w.Write(b);
            }
            foreach (string b in lean) Name(b);

            // Model-space transforms of the lean bones.
            (double[] t, double[] q)[] ModelOf(IList<(double[] t, double[] q)> local)
            {
                // Goes in ascending index, so a parent must come before its children in the
                // skeleton. needed includes every ancestor, so model[parents[i]] is always filled
                // first.
                for (int i = 0; i < local.Count; i++) if (needed[i])
                {
                    var (lt, lq) = local[i];
                    if (parents[i] < 0) model[i] = (lt, lq);
                    else
                    {
                        var (pt, pq) = model[parents[i]];
                        // The child offset is rotated by the parent's model rotation and then
                        // added. Rotations compose as parent times child, with no scale.
                        var rot = ErHavok.QRot(pq, lt);
                        model[i] = (new[] { pt[0] + rot[0], pt[1] + rot[1], pt[2] + rot[2] }, ErHavok.QMul(pq, lq));
                    }
                }
                return index.Select(i =>
                {
                    var (t, q) = model[i];
                    // Negate the x and z components.
                    return (new[] { -t[0], t[1], -t[2] }, new[] { -q[0], q[1], -q[2], q[3] });
                }).ToArray();
            }

            // Seven floats per lean bone, 28 bytes. ReadOld skips exactly nLean * 28.
            foreach ((var t, var q) in ModelOf(bind))
            {
                foreach (double v in t) w.Write((float)v);
                foreach (double v in q) w.Write((float)v);
            }
            w.Write((uint)idx.Length);
            foreach (int i in idx) w.Write((ushort)i);

            // Clips in the requested order. A clip missing from the source writes an empty
            // record; a clip kept from a prior bake is copied as it was.
            int frames = 0, kept = 0;
            // A prior bake is only reusable when it shares this bake's bone set and
            // positioned-bone indices.
            if (reuse != null && (!reuse.Bones.SequenceEqual(lean) || !reuse.Positioned.SequenceEqual(idx)))
                reuse = null;
            // Keys that had no source clip, listed in the log.
            List<string> missing = new List<string>();
            var localPose = new (double[] t, double[] q)[bind.Length];
            foreach (string key in namesWanted)
            {
                if (reuse != null && reuse.Clips.TryGetValue(key, out var recorded))
                { w.Write(recorded.Data); frames += recorded.Frames; kept++; continue; }
                // The key must hold the file number in characters 1–3 and the id from character 5.
                // Characters "010" give file "a10", and "125" gives "a125".
                string file = $"a{int.Parse(key.Substring(1, 3)):00}";
                long id = long.Parse(key.Substring(5));
                // If no file/id mapping exists, the key itself may name an archive entry.
                string hkx = src.HkxName(file, id) ?? (src.Hkx.ContainsKey(key) ? key : null);
                if (hkx == null)
                {
                    // An empty record is the name, a zero blend and zero frames. ReadOld drops
                    // these, so the clip is tried again on the next bake.
                    missing.Add(key); Name(key); w.Write(0f); w.Write(0u); continue;
                }
                var anim = new ErHavok.Animation(src.Hkx[hkx]);
                double blend;
                // Any failure reading the blend length gives 0, and the clip is still baked.
                try { blend = BlendFrames(src, file, id); } catch { blend = 0; }
                // One more than FramesAt30, so the frame at f = FramesAt30 is also sampled. With
                // 30, that is 31 frames from 0 to 1.0 s.
                int total = anim.FramesAt30() + 1;
                Name(key);
                w.Write((float)blend);
                w.Write((uint)total);
                for (int f = 0; f < total; f++)
                {
                    // Each frame starts from the bind pose. Bones the clip doesn't animate stay at
                    // bind, and nothing carries over from the previous frame.
                    Array.Copy(bind, localPose, bind.Length);
                    var pose = anim.SampleSeconds(f / 30.0);
                    // Both bounds apply, because the bone map and the sampled pose can differ in
                    // length.
                    for (int k = 0; k < anim.Bones.Length && k < pose.Count; k++)
                        localPose[anim.Bones[k]] = pose[k];
                    var frame = ModelOf(localPose);
                    foreach (var (_, q) in frame)
                        foreach (double v in q) w.Write(Q16(v));
                    foreach (int i in idx)
                        foreach (double v in frame[i].t) w.Write((float)v);
                }
                frames += total;
            }
            w.Flush();
            log?.Invoke($"anims: {namesWanted.Count} clips ({kept} kept from the last build, {namesWanted.Count - kept} baked), {frames} frames, {lean.Count} bones; missing [{string.Join(", ", missing)}]");
        }

        /// <summary>Clip names in payload order.</summary>
        public static List<string> ClipNames(Source src,
            (List<WeaponInfo> weapons, List<ErExtract.Attack> attacks, List<Air> air) g)
        {
            // Same order as WantedClips, so these names line up with the records WriteLean writes
            // when passed as namesWanted.
            return WantedClips(src, g).Select(x => ClipName(x.file, x.id)).ToList();
        }

        /// <summary>
        /// Maps [-1, 1] to [-32767, 32767] with clamping, so 0.70710678 becomes 23170. -32768 is
        /// never produced.
        /// </summary>
        static short Q16(double v) => (short)Math.Max(-32767, Math.Min(32767, ErPy.RoundInt(v * 32767.0)));

        /// <summary>An EHAN from a prior bake: the lean bone list and positioned indices it
        /// was baked over, and each clip's record bytes with its frame count.</summary>
        public class Old
        {
            public readonly List<string> Bones = new List<string>();
            public readonly List<int> Positioned = new List<int>();
            public readonly Dictionary<string, (byte[] Data, int Frames)> Clips =
                new Dictionary<string, (byte[] Data, int Frames)>();
        }

        /// <summary>Parses an EHAN into its bone list and per-clip record bytes, or null when
        /// the file is not a version 2 EHAN. Empty clip records are not kept.</summary>
        public static Old ReadOld(byte[] file)
        {
            // A truncated or inconsistent file ends in one of the caught exceptions and returns
            // null. Array.Copy past the end throws ArgumentException.
            try
            {
                BinaryReader r = new BinaryReader(new MemoryStream(file), Encoding.ASCII);
                string Name() => Encoding.UTF8.GetString(r.ReadBytes(r.ReadByte()));
                // Only version 2 files are read. Anything else returns null and no clip is reused.
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "EHAN" || r.ReadUInt32() != 2) return null;
                int nLean = (int)r.ReadUInt32(), nClips = (int)r.ReadUInt32();
                Old old = new Old();
                for (int k = 0; k < nLean; k++) old.Bones.Add(Name());
                // Skips the bind poses, 7 floats per bone.
                r.BaseStream.Position += nLean * 7 * 4;                   // model bind pose
                int nIdx = (int)r.ReadUInt32();
                for (int k = 0; k < nIdx; k++) old.Positioned.Add(r.ReadUInt16());
                // With 55 lean bones and 9 positioned: 55 × 8 + 9 × 12 = 548 bytes per frame.
                long frameSize = nLean * 4 * 2 + nIdx * 3 * 4;
                for (int ci = 0; ci < nClips; ci++)
                {
                    // A record runs from its name-length byte to the end of its last frame,
                    // exactly what WriteLean writes per clip.
                    long recordStart = r.BaseStream.Position;
                    string key = Name();
                    r.ReadSingle();
                    uint n = r.ReadUInt32();
                    r.BaseStream.Position += n * frameSize;
                    // Clips with zero frames aren't stored, so they are baked again rather than
                    // copied.
                    if (n != 0)
                    {
                        byte[] slice = new byte[r.BaseStream.Position - recordStart];
                        Array.Copy(file, recordStart, slice, 0, slice.Length);
                        // A repeated key keeps the later record.
                        old.Clips[key] = (slice, (int)n);
                    }
                }
                return old;
            }
            catch (Exception e) when (e is EndOfStreamException || e is ArgumentException || e is IOException)
            { return null; }
        }
    }
}
