/*
 * Parses a 64-bit TAE into a list of animations with their import source and events. A first pass
 * walks the animation table at the offset stored at 88, reading each entry's id and data offset
 * and the import or hkx source from its type block. A second pass reads every event's type, start
 * and end times and parameter offset, gathering every known offset into a sorted set, so that a
 * third pass can bound each parameter buffer by the next offset found with UpperBound.
 */
using System;
using System.Collections.Generic;

namespace IxleVik.ErPort
{
    /// Reads a 64-bit little-endian TAE: every animation with its id, where it imports its
    /// animation from, and its events.
    public static class ErTae
    {
        public class Event
        {
            public int Type;
            public double Start, End;
            public byte[] Params;
            /// <summary>
            /// Reads the i-th 4-byte parameter, so S32(1) reads bytes 4 to 7.
            /// </summary>
            public int S32(int i) => BitConverter.ToInt32(Params, i * 4);
            public double F32(int i) => BitConverter.ToSingle(Params, i * 4);
        }

        public class Anim
        {
            public long Id;
            public int? ImportFrom;
            public int? HkxFrom;
            public readonly List<Event> Events = new List<Event>();
        }

        public static List<Anim> Parse(byte[] data)
        {
            long Q(long off) => BitConverter.ToInt64(data, (int)off);
            if (data[0] != 'T' || data[1] != 'A' || data[2] != 'E' || data[3] != ' ' || data[7] != 0xFF)
                throw new InvalidOperationException("expected 64-bit little-endian TAE");
            // The animation count sits at byte 84; each table entry is 16 bytes, the id then the
            // offset of its data.
            int n = BitConverter.ToInt32(data, 84);
            long offs = Q(88);
            var anims = new List<Anim>();
            var raw = new List<(Anim A, long Ev, int En)>();
            for (int i = 0; i < n; i++)
            {
                long aid = Q(offs + i * 16);
                long aoff = Q(offs + i * 16 + 8);
                long ev = Q(aoff);
                long td = Q(aoff + 24);
                int en = BitConverter.ToInt32(data, (int)aoff + 32);
                var a = new Anim { Id = aid };
                long tt = Q(td), ta = Q(td + 8);
                // Type 1 reads an import index at ta+8 and ignores a negative one; any other type
                // needs a non-zero flag at ta+9 and a non-negative hkx value at ta+12.
                if (tt == 1) { int f = BitConverter.ToInt32(data, (int)ta + 8); if (f >= 0) a.ImportFrom = f; }
                else { bool b = data[ta + 9] != 0; int hf = BitConverter.ToInt32(data, (int)ta + 12); if (b && hf >= 0) a.HkxFrom = hf; }
                anims.Add(a);
                raw.Add((a, ev, en));
            }
            // Parameter buffers carry no length, so each is cut at the next known offset in the
            // file, and at 64 bytes at most.
            var offsets = new SortedSet<long>();
            var evs = new List<(Anim A, int T, long StartAt, long EndAt, long ParamsAt)>();
            foreach (var r in raw)
            {
                long o = r.Ev; int c = r.En;
                for (int i = 0; i < c; i++)
                {
                    // Each event is 24 bytes of offsets: to its start float, its end float and a
                    // block holding its type and parameter offset.
                    long startAt = Q(o + i * 24), endAt = Q(o + i * 24 + 8), block = Q(o + i * 24 + 16), type = Q(block), paramsAt = Q(block + 8);
                    evs.Add((r.A, (int)type, startAt, endAt, paramsAt));
                    offsets.Add(paramsAt); offsets.Add(block);
                }
                if (c > 0) offsets.Add(o);
            }
            var sortedOffsets = new List<long>(offsets);
            foreach (var (a, type, startAt, endAt, paramsAt) in evs)
            {
                int j = UpperBound(sortedOffsets, paramsAt);
                // Example: parameters at 1000 with the next offset at 1024 give 24 bytes; a next
                // offset at 1200 is capped to 64; no later offset gives 16.
                long end = Math.Min(j < sortedOffsets.Count ? sortedOffsets[j] : paramsAt + 16, paramsAt + 64);
                var p = new byte[Math.Max(0, end - paramsAt)];
                Array.Copy(data, paramsAt, p, 0, p.Length);
                a.Events.Add(new Event { Type = type, Start = BitConverter.ToSingle(data, (int)startAt), End = BitConverter.ToSingle(data, (int)endAt), Params = p });
            }
            return anims;
        }

        /// <summary>
        /// Returns the index of the first offset greater than x, so the parameter offset itself is
        /// never taken as its own end.
        /// </summary>
        static int UpperBound(List<long> a, long x) { int l = 0, h = a.Count; while (l < h) { int m = (l + h) / 2; if (x < a[m]) h = m; else l = m + 1; } return l; }
    }
}
