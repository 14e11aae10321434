using System;
using System.Collections.Generic;

namespace IxleVik.ErPort
{
    // Reads a param's rows through the row headers: each row id with the bytes at its offset.
    public static class ErParam
    {
        public static Dictionary<int, byte[]> Rows(byte[] d)
        {
            // The row count is a ushort at 10. Headers start at 64 and are 24 bytes each, with the
            // id at +0 and the data offset at +8.
            int n = BitConverter.ToUInt16(d, 10);
            var hdr = new List<(int Id, long Data)>(n);
            for (int i = 0; i < n; i++) hdr.Add((BitConverter.ToInt32(d, 64 + i * 24), BitConverter.ToInt64(d, 64 + i * 24 + 8)));
            // Every row is taken as long as the spacing of the first two row offsets, or up to
            // the offset in the first header word when there is only one row.
            uint f = BitConverter.ToUInt32(d, 0);
            var o = new List<long>(); foreach (var h in hdr) o.Add(h.Data);
            o.Sort();
            // Offsets 0x400 and 0x430 give every row 48 bytes.
            long fs = n > 1 ? o[1] - o[0] : n == 1 ? f - o[0] : 0;
            var r = new Dictionary<int, byte[]>();
            foreach (var h in hdr)
            {
                // The last row is clipped at the end of the file, and a repeated id keeps the
                // later row.
                long len = Math.Min(fs, d.Length - h.Data);
                var b = new byte[Math.Max(0, len)];
                Array.Copy(d, h.Data, b, 0, b.Length);
                r[h.Id] = b;
            }
            return r;
        }
    }
}
