/*
 * Parses Havok .hkx tagfiles into skeletons, decoded animations and root-motion clips. Sections
 * turns the big-endian section headers into a map from tag to byte range, and Tagfile reads the
 * DATA range and the ITEM table from that map. Animation, Skeleton and RootMotion find their
 * objects by checking field values and array shapes in the item list, not by type names. Animation
 * decodes per-block spline tracks and samples them with the NURBS helpers. Fk composes local bone
 * transforms into world transforms with QRot and QMul, and RootMotion resamples its per-frame
 * array through Resample.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace IxleVik.ErPort
{
    /// <summary>Havok tagfile reader for .hkx assets: skeleton bind pose, spline-compressed
    /// animations and root motion. All reads are little-endian.</summary>
    public static class ErHavok
    {
        public struct V3 { public double X, Y, Z; public V3(double x, double y, double z) { X = x; Y = y; Z = z; } }
        public struct Q { public double X, Y, Z, W; public Q(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; } }

        /// <summary>
        /// Reads a big-endian 32-bit word, used only for section headers; bytes 00 00 00 10 give
        /// 16.
        /// </summary>
        private static uint BE32(byte[] d, int at) =>
            ((uint)d[at] << 24) | ((uint)d[at + 1] << 16) | ((uint)d[at + 2] << 8) | (uint)d[at + 3];
        private static double F(byte[] d, int at) => BitConverter.ToSingle(d, at);
        private static int I(byte[] d, int at) => BitConverter.ToInt32(d, at);

        /// <summary>Section walk: records each tag's (data start, end) and descends into
        /// grouping sections.</summary>
        private static void Sections(byte[] d, int off, int end, Dictionary<string, (int, int)> outp)
        {
            // Each header word holds a size in its low 30 bits and a flag in bit 30, and is
            // followed by a 4-byte ASCII tag. The size counts the 8 header bytes, so the stored
            // range starts after the header and ends at off + size. A later section with the same
            // tag overwrites the earlier entry.
            while (off < end)
            {
                uint e = BE32(d, off);
                bool w = (e >> 30 & 1) != 0;
                int b = (int)(e & 0x3FFFFFFF);
                string tag = Encoding.ASCII.GetString(d, off + 4, 4);
                outp[tag] = (off + 8, off + b);
                // Only sections with bit 30 clear and room for a body are searched for nested
                // sections; for example e = 0x40000010 gives size 16 and no descent.
                if (!w && b > 8) Sections(d, off + 8, off + b, outp);
                // A zero size would never advance off, so the walk stops there.
                if (b == 0) break;
                off += b;
            }
        }

        /// <summary>NURBS knot span at `value`.</summary>
        private static int FindSpan(int n, int degree, double value, int[] knots)
        {
            // Binary search for the span index with knots[span] <= value < knots[span + 1]. Values
            // at or past knots[n + 1] clamp to n, and values at or below knots[0] clamp to degree.
            // With n=3, degree=2 and knots 0,0,0,1,2,2,2, value 1.5 gives span 3.
            if (value >= knots[n + 1]) return n;
            if (value <= knots[0]) return degree;
            int lo = degree, hi = n + 1;
            int mid = (lo + hi) / 2;
            while (value < knots[mid] || value >= knots[mid + 1])
            {
                if (value < knots[mid]) hi = mid; else lo = mid;
                mid = (lo + hi) / 2;
            }
            return mid;
        }

        private static double[] Nurbs(List<double[]> points, int[] knots, int degree, double frame)
        {
            int n = points.Count - 1;
            // With a single control point the curve is constant, and that point's own array is
            // returned.
            if (n == 0) return points[0];
            int span = FindSpan(n, degree, frame, knots);
            // Builds the degree+1 nonzero basis weights in place. A zero knot gap gives weight 0
            // instead of dividing by zero. For degree 1 the loop gives B[0] = a and B[1] = 1 - a,
            // where a = (frame - knots[span]) / gap.
            var B = new double[degree + 1];
            B[0] = 1.0;
            for (int k = 1; k <= degree; k++)
                for (int j = k - 1; j >= 0; j--)
                {
                    double d = knots[span + k - j] - knots[span - j];
                    double a = d != 0 ? (frame - knots[span - j]) / d : 0.0;
                    double temp = B[j] * a;
                    B[j + 1] += B[j] - temp;
                    B[j] = temp;
                }
            int dim = points[0].Length;
            var outp = new double[dim];
            // B[j] weights control point span - j; there are no rational weights, so the result is
            // a plain weighted sum of the points.
            for (int j = 0; j <= degree; j++)
            {
                var q = points[span - j];
                for (int d = 0; d < dim; d++) outp[d] += q[d] * B[j];
            }
            return outp;
        }

        /// <summary>
        /// Hamilton product in x,y,z,w order. The result applies b first and then a, and [0,0,0,1]
        /// times b returns b.
        /// </summary>
        public static double[] QMul(double[] a, double[] b) =>
        [
            a[3] * b[0] + a[0] * b[3] + a[1] * b[2] - a[2] * b[1],
            a[3] * b[1] - a[0] * b[2] + a[1] * b[3] + a[2] * b[0],
            a[3] * b[2] + a[0] * b[1] - a[1] * b[0] + a[2] * b[3],
            a[3] * b[3] - a[0] * b[0] - a[1] * b[1] - a[2] * b[2],
        ];

        /// <summary>
        /// Rotates v by q as v + w·t + q.xyz × t, where t = 2·(q.xyz × v). This equals a full
        /// rotation only when q has unit length.
        /// </summary>
        public static double[] QRot(double[] q, double[] v)
        {
            double x = q[0], y = q[1], z = q[2], w = q[3];
            double tx = 2 * (y * v[2] - z * v[1]);
            double ty = 2 * (z * v[0] - x * v[2]);
            double tz = 2 * (x * v[1] - y * v[0]);
            return
            [
                v[0] + w * tx + (y * tz - z * ty),
                v[1] + w * ty + (z * tx - x * tz),
                v[2] + w * tz + (x * ty - y * tx),
            ];
        }

        /// <summary>Local (pos[3], quat[4] xyzw) → world by walking the parent array:
        /// p_w = parent_world_pos + quat_rot(parent_world_quat, p_l),
        /// q_w = parent_world_quat * local_quat.</summary>
        public static (double[] P, double[] R)[] Fk(int[] parents, IList<(double[] P, double[] R)> local)
        {
            // outp[par] is only filled for earlier indices, so each parent index must be smaller
            // than its child's. A root (negative parent) keeps its local arrays as its world
            // transform.
            var outp = new (double[], double[])[local.Count];
            for (int i = 0; i < local.Count; i++)
            {
                var (p, r) = local[i];
                int par = parents[i];
                if (par < 0) outp[i] = (p, r);
                else
                {
                    var (pp, pq) = outp[par];
                    var v = QRot(pq, p);
                    outp[i] = ([pp[0] + v[0], pp[1] + v[1], pp[2] + v[2]], QMul(pq, r));
                }
            }
            return outp;
        }

        /// <summary>
        /// Byte alignment applied before the quaternion data, keyed by the rotation quantization
        /// kind. A kind missing from this map throws from the indexer.
        /// </summary>
        private static readonly Dictionary<int, int> QuatAlign = new()
        {
            [0] = 4, [1] = 1, [2] = 2, [3] = 1, [4] = 2, [5] = 4,
        };

        /// <summary>
        /// Puts w at index at and fills the other slots with v3 in order; at=1 gives [v0, w, v1,
        /// v2].
        /// </summary>
        private static double[] Insert(double[] v3, int at, double w)
        {
            var q = new double[4];
            int k = 0;
            for (int i = 0; i < 4; i++) q[i] = i == at ? w : v3[k++];
            return q;
        }

        /// <summary>40-bit quat: three 12-bit scaled components + 2 missing-index bits
        /// + negate bit; the missing component is rebuilt from the unit norm.</summary>
        private static double[] Quat40(Reader r)
        {
            // The five bytes are combined least-significant first, so bits 0-11, 12-23 and 24-35
            // are the three stored components. Each is centred by subtracting 2047, so a field of
            // 2047 decodes to 0.
            var d = r.D; int p = r.P;
            ulong block = 0;
            for (int i = 0; i < 5; i++) block |= (ulong)d[p + i] << (8 * i);
            r.P += 5;
            var outp = new double[3];
            for (int i = 0; i < 3; i++)
                outp[i] = ((int)(block >> (12 * i) & 0xFFF) - 2047) * 0.000345436;
            // Bits 36-37 give the slot of the rebuilt component, and bit 38 sets its sign.
            // Math.Max keeps the square root's argument from going negative when rounding pushes
            // the stored length past 1.
            int at = (int)(block >> 36 & 3);
            double w = Math.Sqrt(Math.Max(0, 1 - (outp[0] * outp[0] + outp[1] * outp[1] + outp[2] * outp[2])));
            if ((block >> 38 & 1) != 0) w = -w;
            return Insert(outp, at, w);
        }

        private static double[] Quat48(Reader r)
        {
            var d = r.D; int p = r.P;
            // The low 15 bits of each int16 are centred on 16383 and scaled. The top bits of b and
            // a form the slot index (b as bit 1, a as bit 0), and the top bit of c sets the sign.
            // The values are sign-extended, so b >> 14 & 2 still reads bit 15.
            int a = BitConverter.ToInt16(d, p), b = BitConverter.ToInt16(d, p + 2), c = BitConverter.ToInt16(d, p + 4);
            r.P += 6;
            int at = (b >> 14 & 2) | (a >> 15 & 1);
            bool neg = (c >> 15 & 1) != 0;
            var o = new[]
            {
                ((a & 0x7FFF) - 16383) * 4.3161e-05,
                ((b & 0x7FFF) - 16383) * 4.3161e-05,
                ((c & 0x7FFF) - 16383) * 4.3161e-05,
            };
            double w = Math.Sqrt(Math.Max(0, 1 - (o[0] * o[0] + o[1] * o[1] + o[2] * o[2])));
            if (neg) w = -w;
            return Insert(o, at, w);
        }

        private static double[] Quat(Reader r, int kind)
        {
            // Kind 5 is four raw floats in x,y,z,w order over 16 bytes. Any kind other than 1, 2
            // or 5 throws NotSupportedException.
            switch (kind)
            {
                case 1: return Quat40(r);
                case 2: return Quat48(r);
                case 5:
                {
                    var f = new double[]
                    {
                        BitConverter.ToSingle(r.D, r.P), BitConverter.ToSingle(r.D, r.P + 4),
                        BitConverter.ToSingle(r.D, r.P + 8), BitConverter.ToSingle(r.D, r.P + 12),
                    };
                    r.P += 16;
                    return f;
                }
                default:
                    throw new NotSupportedException("rotation quantization " + kind);
            }
        }

        /// <summary>
        /// A cursor over the shared byte array. Each read advances P by its size, and several
        /// tracks read in sequence from one Reader.
        /// </summary>
        private class Reader
        {
            public readonly byte[] D;
            public int P;
            public Reader(byte[] d, int p) { D = d; P = p; }
            public int U8() => D[P++];
            public int U16() { ushort v = BitConverter.ToUInt16(D, P); P += 2; return v; }
            public double F32() { double v = BitConverter.ToSingle(D, P); P += 4; return v; }
            /// <summary>
            /// Alignment is relative to bas, not to the array start: with bas=100, P=105 and n=4, P
            /// moves to 108.
            /// </summary>
            public void Align(int n, int bas) { int m = (P - bas) % n; if (m != 0) P += n - m; }
        }

        // track types: bits 0..2 static components, bits 4..6 spline components
        private class Vec3Track
        {
            /// <summary>
            /// Components without static or spline data keep def, which the caller sets to 0 for
            /// position and 1 for scale.
            /// </summary>
            private readonly double[] stat;
            private readonly List<double[]> spline;
            private readonly int degree;
            private readonly int[] knots;

            public Vec3Track(Reader r, int bas, int types, int quant, double def)
            {
                stat = [def, def, def];
                if ((types & 0b1110000) != 0)
                {
                    // The spline header is a u16 count (the control point count minus one), a u8
                    // degree and count+degree+2 knot bytes. The knots are small integers in frames
                    // local to the block.
                    int count = r.U16();
                    degree = r.U8();
                    knots = new int[count + degree + 2];
                    for (int i = 0; i < knots.Length; i++) knots[i] = r.U8();
                    r.Align(4, bas);
                    var range = new (double, double)?[3];
                    for (int c = 0; c < 3; c++)
                    {
                        // A spline component stores a float min/max pair; otherwise a static
                        // component stores one float, both in component order.
                        if ((types & (0b10000 << c)) != 0) range[c] = (r.F32(), r.F32());
                        else if ((types & (1 << c)) != 0) stat[c] = r.F32();
                    }
                    spline = [];
                    // Each control point stores only its spline components, as u8 for quant 0 and
                    // u16 otherwise, mapped linearly into [min, max]. For example, byte 128 with
                    // range (-1, 1) gives about 0.0039. Non-spline components copy the static
                    // value.
                    for (int i = 0; i <= count; i++)
                    {
                        var outp = new double[3];
                        for (int c = 0; c < 3; c++)
                        {
                            if (range[c] == null) { outp[c] = stat[c]; continue; }
                            var (min, max) = range[c].Value;
                            double d = quant == 0 ? r.U8() / 255.0 : r.U16() / 65535.0;
                            outp[c] = min + (max - min) * d;
                        }
                        spline.Add(outp);
                    }
                }
                else
                {
                    // Without spline bits only the flagged static floats are read, in component
                    // order.
                    for (int c = 0; c < 3; c++)
                        if ((types & (1 << c)) != 0) stat[c] = r.F32();
                }
                // Every track ends on a 4-byte boundary relative to the block start, which the
                // next track's read relies on.
                r.Align(4, bas);
            }

            /// <summary>
            /// The static case returns a clone, so callers cannot change stat.
            /// </summary>
            public double[] At(double frame)
                => spline != null ? Nurbs(spline, knots, degree, frame) : (double[])stat.Clone();
        }

        private class QuatTrack
        {
            private readonly List<double[]> spline;
            private readonly int degree;
            private readonly int[] knots;
            /// <summary>
            /// The identity quaternion is used when the type byte flags neither spline nor static
            /// data.
            /// </summary>
            private double[] stat = [0, 0, 0, 1];

            public QuatTrack(Reader r, int bas, int types, int quant)
            {
                // Rotation is all or nothing: a spline (bits 4-7) or a static value (bits 0-3)
                // always decodes a whole quaternion in the kind's encoding.
                if ((types & 0b11110000) != 0)
                {
                    int count = r.U16();
                    degree = r.U8();
                    knots = new int[count + degree + 2];
                    for (int i = 0; i < knots.Length; i++) knots[i] = r.U8();
                    r.Align(QuatAlign[quant], bas);
                    spline = [];
                    for (int i = 0; i <= count; i++) spline.Add(Quat(r, quant));
                }
                else if ((types & 0b1111) != 0)
                {
                    r.Align(QuatAlign[quant], bas);
                    stat = Quat(r, quant);
                }
                r.Align(4, bas);
            }

            public double[] At(double frame)
            {
                if (spline == null) return stat;
                var q = Nurbs(spline, knots, degree, frame);
                // Blending unit quaternions gives a shorter vector, so the result is renormalized;
                // a zero norm is divided by 1 instead.
                double n = Math.Sqrt(q[0] * q[0] + q[1] * q[1] + q[2] * q[2] + q[3] * q[3]);
                if (n == 0) n = 1.0;
                return [q[0] / n, q[1] / n, q[2] / n, q[3] / n];
            }
        }

        public class Animation
        {
            public readonly double Duration;       // seconds
            public readonly double FrameTime;      // seconds between samples
            public readonly int Tracks;            // animated bones
            public readonly int Frames;            // total sample frames
            public readonly int[] Bones;           // track → skeleton-bone index
            private readonly int perBlock;
            private readonly List<List<(Vec3Track T, QuatTrack R)>> blocks = new();

            public Animation(byte[] data)
            {
                var tf = new Tagfile(data);
                var d = tf.D;
                // Picks the first single-count item that has 176 bytes inside DATA, the int 3 at
                // +24 and frame, block and per-block counts inside the checked ranges.
                int block = -1;
                foreach (var (_, off, count) in tf.Items)
                {
                    if (count != 1) continue;
                    int c = tf.Data0 + off;
                    if (c + 176 > tf.Data1 || I(d, c + 24) != 3) continue;      // signature
                    int f = I(d, c + 64), tr = I(d, c + 68), per = I(d, c + 72);
                    if (f > 0 && f < 100000 && tr > 0 && tr < 10000 && per > 1 && per <= 256)
                    {
                        block = c;
                        break;
                    }
                }
                if (block < 0) throw new InvalidOperationException("no spline-compressed animation in file");
                Duration = F(d, block + 28);
                Tracks = I(d, block + 32);
                Frames = I(d, block + 64);
                int nb = I(d, block + 68);
                int bpb = I(d, block + 72);
                FrameTime = F(d, block + 88);
                // These 64-bit values are item indices, resolved by tf.At into absolute offsets.
                // boAt holds one u32 offset per block, relative to tiAt.
                long boOff = BitConverter.ToInt64(d, block + 96);
                long tiOff = BitConverter.ToInt64(d, block + 160);
                // skeleton binding: the int16 array whose values are 0..tracks-1 ascending
                Bones = new int[Tracks];
                // By default track i drives bone i; a matching array, if found, replaces this.
                for (int i = 0; i < Tracks; i++) Bones[i] = i;
                int boAt = tf.At((int)boOff), tiAt = tf.At((int)tiOff);
                foreach (var (_, off, ln) in tf.Items)
                {
                    // The array must have Tracks entries, more than one, strictly increasing from
                    // 0 or more and ending below 1000. The first item that passes is used.
                    if (ln != Tracks || ln <= 1) continue;
                    var b = new int[ln];
                    for (int i = 0; i < ln; i++) b[i] = BitConverter.ToInt16(d, tf.Data0 + off + i * 2);
                    bool ascending = b[0] >= 0 && b[ln - 1] < 1000;
                    for (int i = 1; ascending && i < ln; i++) ascending &= b[i] > b[i - 1];
                    if (ascending) { Bones = b; break; }
                }
                // Consecutive blocks share their boundary frame, so each block spans bpb - 1 frame
                // steps. With bpb 256, frame 300 falls in block 1 at local frame 45.
                perBlock = bpb - 1;
                for (int bl = 0; bl < nb; bl++)
                {
                    int p = tiAt + (int)BitConverter.ToUInt32(d, boAt + bl * 4);
                    var r = new Reader(d, p);
                    var types = new (int comp, int pos, int rot, int scl)[Tracks];
                    // Each block starts with four type bytes per track, aligned to 4 relative to
                    // the block start p.
                    for (int i = 0; i < Tracks; i++)
                        types[i] = (r.U8(), r.U8(), r.U8(), r.U8());
                    r.Align(4, p);
                    var row = new List<(Vec3Track, QuatTrack)>(Tracks);
                    foreach (var (comp, pos, rot, scl) in types)
                    {
                        // comp bits 0-1 are the position quantization, bits 2-5 the rotation kind
                        // and bits 6-7 the scale quantization.
                        var pt = new Vec3Track(r, p, pos, comp & 3, 0);
                        var rt = new QuatTrack(r, p, rot, (comp >> 2) & 0xF);
                        // The scale track is still parsed, because the reader must move past it to
                        // reach the next track.
                        _ = new Vec3Track(r, p, scl, (comp >> 6) & 3, 1);       // scale track skipped
                        row.Add((pt, rt));
                    }
                    blocks.Add(row);
                }
            }

            /// <summary>
            /// Rounds duration times 30 to the nearest integer, with a minimum of 1; 1.5 s gives
            /// 45.
            /// </summary>
            public int FramesAt30() => Math.Max(1, (int)Math.Round(Duration * 30));

            /// <summary>Sample at an absolute frame; the NURBS pieces are blocks of
            /// perBlock frames with local knots.</summary>
            public List<(double[] P, double[] R)> SampleSeconds(double seconds)
                => !(FrameTime <= 0) ? Sample(seconds / FrameTime) : Sample(0);

            /// <summary>
            /// Returns one (position, rotation) pair per track, in track order; Bones maps each
            /// track to its skeleton bone.
            /// </summary>
            public List<(double[] P, double[] R)> Sample(double frame)
            {
                // The frame is clamped to the clip, and a frame past the last full block stays in
                // the last block, evaluated at a local frame beyond perBlock.
                frame = Math.Min(Math.Max(frame, 0), Frames - 1);
                int bl = Math.Min((int)Math.Floor(frame / perBlock), blocks.Count - 1);
                double f = frame - bl * perBlock;
                var row = blocks[bl];
                var outp = new List<(double[], double[])>(row.Count);
                foreach (var (t, r) in row)
                    outp.Add((t.At(f), r.At(f)));
                return outp;
            }
        }

        /// <summary>Skeleton.hkx → (bone names, parent indices, bind-pose transforms).
        /// Walks the tagfile pairing arrays by (count, offset relations); the names are the
        /// ASCII zero-terminated strings following the matched arrays.</summary>
        public static (List<string> Names, int[] Parents, Xf[] BindPose) Skeleton(byte[] data)
        {
            // Looks for three consecutive items with equal count n > 8. The third must start
            // exactly n·16 bytes after the second, and the second at least n·2 bytes after the
            // first. The first is read as int16 parents and the third as 48-byte bind-pose
            // entries.
            var tf = new Tagfile(data);
            var items = tf.Items;
            var d = tf.D;
            int n = 0, parents = 0, bind = 0, first = 0;
            for (int i = 0; i < items.Count - 2; i++)
            {
                var (_, c0, n0) = items[i];
                var (_, c1, n1) = items[i + 1];
                var (_, c2, n2) = items[i + 2];
                if (n0 > 8 && n0 == n1 && n1 == n2 && c2 - c1 == n0 * 16 && c1 - c0 >= n0 * 2)
                {
                    n = n0; parents = c0; bind = c2; first = i;
                    break;
                }
            }
            if (n == 0) throw new InvalidOperationException("skeleton arrays not found");
            var par = new int[n];
            for (int i = 0; i < n; i++) par[i] = BitConverter.ToInt16(d, tf.Data0 + parents + i * 2);
            var bpose = new Xf[n];
            for (int i = 0; i < n; i++)
            {
                // Only position and rotation are read; the third 16-byte group at +32 is not used.
                int at = tf.Data0 + bind + i * 48;                          // pos 16 + quat 16 + scale 16
                bpose[i] = new Xf
                {
                    P = new V3(F(d, at), F(d, at + 4), F(d, at + 8)),
                    R = new Q(F(d, at + 16), F(d, at + 20), F(d, at + 24), F(d, at + 28)),
                };
            }
            var names = new List<string>();
            // Candidate names are items after the matched triple whose bytes are printable ASCII
            // and end in exactly one terminating zero.
            for (int i = first + 3; i < items.Count; i++)                   // string names section
            {
                var (_, o, len) = items[i];
                int at = tf.Data0 + o;
                if (len < 2 || at + len > d.Length || d[at + len - 1] != 0) continue;
                bool printable = true;
                for (int k = 0; k < len - 1; k++)
                {
                    if (d[at + k] < 0x20 || d[at + k] > 0x7E) { printable = false; break; }
                }
                if (printable) names.Add(Encoding.ASCII.GetString(d, at, len - 1));
            }
            if (names.Count < 1 + n) throw new InvalidOperationException(
                $"bone names: {names.Count - 1} for {n} bones");
            // The first qualifying string is skipped, so at least n + 1 strings are needed; the
            // next n are returned in item order.
            return (names.GetRange(1, n), par, bpose);
        }

        public struct Xf { public V3 P; public Q R; }

        /// <summary>Havok tagfile: header, then DATA + ITEM typed sections. ITEM entries:
        /// (24-bit type, offset, count), 12 bytes each.</summary>
        public class Tagfile
        {
            /// <summary>
            /// Data0 and Data1 bound the DATA section body, and every item offset is relative to
            /// Data0.
            /// </summary>
            public readonly byte[] D;
            public readonly int Data0, Data1;
            public readonly List<(int Type, int Off, int Count)> Items = [];

            public Tagfile(byte[] data)
            {
                D = data;
                var outer = new Dictionary<string, (int, int)>();
                // A file without both DATA and ITEM sections throws from the dictionary lookup.
                Sections(data, 0, data.Length, outer);
                (Data0, Data1) = outer["DATA"];
                var (ip, ie) = outer["ITEM"];
                // Each 12-byte entry keeps the low 24 bits of its first word as the type, then an
                // offset and a count.
                for (int o = ip; o < ie; o += 12)
                    Items.Add(((int)(BitConverter.ToUInt32(data, o) & 0xFFFFFF),
                               (int)BitConverter.ToUInt32(data, o + 4),
                               (int)BitConverter.ToUInt32(data, o + 8)));
            }

            /// <summary>
            /// Turns an item index into an absolute byte offset in D.
            /// </summary>
            public int At(int item) => Data0 + Items[item].Off;
        }

        /// <summary>Root-motion .hkx → clip duration + samples (pos xyz + quat xyzw)
        /// resampled to 30 per second.</summary>
        public static (double Duration, List<double[]> Samples)? RootMotion(byte[] d)
        {
            // Repeats the Tagfile parse with unsigned fields, then finds the animation with the
            // same signature and count checks. The bounds check here uses the whole array and 80
            // bytes.
            var outer = new Dictionary<string, (int, int)>();
            Sections(d, 0, d.Length, outer);
            var (dp, de) = outer["DATA"];
            var (ip, ie) = outer["ITEM"];
            var items = new List<(uint Type, uint Offset, uint Count)>();
            for (int o = ip; o < ie; o += 12)
                items.Add((BitConverter.ToUInt32(d, o), BitConverter.ToUInt32(d, o + 4), BitConverter.ToUInt32(d, o + 8)));

            // the animation: signature 3, frames in (0, 100000)
            int anim = -1;
            int frames = 0;
            foreach (var (_, off, count) in items)
            {
                if (count != 1) continue;
                long c = dp + off;
                if (c + 80 > d.Length) continue;
                if (I(d, (int)c + 24) != 3) continue;             // signature
                int f = I(d, (int)c + 64), tr = I(d, (int)c + 68), b = I(d, (int)c + 72);
                if (f > 0 && f < 100000 && tr > 0 && tr < 10000 && b > 1 && b <= 256)
                {
                    (anim, frames) = ((int)c, f);
                    break;
                }
            }
            // Returns null when no animation matches, and also when no clip candidate has a
            // matching sample array.
            if (anim < 0) return null;

            // clip: identity init pose, zero init translation; samples: array with one entry per frame
            foreach (var (_, cOff, count) in items)
            {
                // A clip candidate is a single-count item with the float quadruples (0,1,0,0) at
                // +32 and (0,0,1,0) at +48; its duration is at +64.
                if (count != 1) continue;
                long at = dp + cOff;
                if (at + 72 > d.Length) continue;
                int c = (int)at;
                bool identity = F(d, c + 32) == 0 && F(d, c + 36) == 1 && F(d, c + 40) == 0 && F(d, c + 44) == 0;
                bool zero = F(d, c + 48) == 0 && F(d, c + 52) == 0 && F(d, c + 56) == 1 && F(d, c + 60) == 0;
                if (!identity || !zero) continue;
                double duration = F(d, c + 64);
                // Scans the items from last to first for an array with exactly frames entries, a
                // 16-aligned offset and room inside DATA. If none fits, the next clip candidate is
                // tried.
                for (int j = items.Count - 1; j >= 0; j--)
                {
                    var (_, oj, bj) = items[j];
                    if (bj <= 1 || oj % 16 != 0) continue;
                    if (bj != (uint)frames) continue;
                    long ao = dp + oj;
                    if (ao + bj * 16u > de) continue;
                    var list = new List<double[]>((int)bj);
                    for (int s = 0; s < bj; s++)
                    {
                        // Each 16-byte entry is read as four floats.
                        int q = (int)ao + s * 16;
                        list.Add([F(d, q), F(d, q + 4), F(d, q + 8), F(d, q + 12)]);
                    }
                    return (duration, Resample(list, duration));
                }
            }
            return null;
        }

        /// <summary>Evenly spaced samples → 30 per second over the duration (lerp).
        /// Sample i lies at i/(n-1) of the duration.</summary>
        private static List<double[]> Resample(List<double[]> samples, double duration)
        {
            // Makes n+1 outputs for n intervals, where n is duration times 30 rounded, minimum 1.
            // Output i maps to position i/n along the input index range and blends its two
            // neighbours linearly. With 3 inputs and duration 0.1, n=3; i=1 gives position 0.667,
            // so inputs 0 and 1 are blended at 0.667.
            var outp = new List<double[]>();
            int n = Math.Max(1, (int)Math.Round(duration * 30));      // intervals
            int last = samples.Count - 1;
            for (int i = 0; i <= n; i++)
            {
                double pos = Math.Min(i / (double)n, 1) * last;
                int a = Math.Min((int)pos, last);
                // At the final input, b is held at last, so the lerp returns that sample exactly.
                int b = Math.Min(a + 1, last);
                double f = pos - a;
                var v = new double[samples[a].Length];
                for (int k = 0; k < v.Length; k++) v[k] = samples[a][k] + (samples[b][k] - samples[a][k]) * f;
                outp.Add(v);
            }
            return outp;
        }
    }
}
