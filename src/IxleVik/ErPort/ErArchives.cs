using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace IxleVik.ErPort
{
    /// <summary>The game's split archives: a .bhd index of path hashes, each pointing into its
    /// .bdt data file. Files are found by the hash of their path, since the index holds no names.
    /// All reads are little-endian.</summary>
    public static class ErArchives
    {
        /// <summary>Opened indexes kept between builds, so a rebuild skips decrypting them.</summary>
        public static class IndexCache
        {
            /// <summary>
            /// Set by the build to a folder under its output. Null keeps nothing.
            /// </summary>
            public static string Dir;

            /// <summary>The opened index of `bhd`: from the cache when the archive is unchanged,
            /// else from `open`, which is then kept.</summary>
            public static byte[] Get(string bhd, string key, Func<byte[]> open)
            {
                if (Dir == null) return open();
                // The archive's length and write time are in the file name, so a patched archive
                // misses the cache and its stale copy is removed below.
                var f = new FileInfo(bhd);
                string path = Path.Combine(Dir, $"{key}-{f.Length}-{f.LastWriteTimeUtc.Ticks}.bhd5");
                if (File.Exists(path)) return File.ReadAllBytes(path);
                byte[] plain = open();
                Directory.CreateDirectory(Dir);
                foreach (string old in Directory.GetFiles(Dir, key + "-*.bhd5")) File.Delete(old);
                File.WriteAllBytes(path, plain);
                return plain;
            }
        }

        /// <summary>
        /// The path hash: the lowercased path with forward slashes and a leading one, each character
        /// folded in as h * 133 + c over 64 bits. "chr/c0000.anibnd.dcx" hashes "/chr/c0000.anibnd.dcx".
        /// </summary>
        public static ulong Hash(string path)
        {
            string p = path.Replace('\\', '/').ToLowerInvariant();
            if (!p.StartsWith("/")) p = "/" + p;
            ulong h = 0;
            foreach (char c in p) h = unchecked(h * 133 + c);
            return h;
        }

        /// <summary>The RSA public keys written as PEM text in a file (the game's executable),
        /// the keys its archive indexes are encrypted with.</summary>
        public static List<RSAParameters> Keys(string exe)
        {
            var keys = new List<RSAParameters>();
            if (!File.Exists(exe)) return keys;
            // Latin-1 (code page 28591) keeps one character per byte, so the binary around the text
            // can't break the match.
            string text = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(exe));
            foreach (Match m in Regex.Matches(text, "-----BEGIN RSA PUBLIC KEY-----([A-Za-z0-9+/=\\s]+)-----END RSA PUBLIC KEY-----"))
            {
                // Text that only looks like a key is passed over.
                try { keys.Add(PublicKey(Convert.FromBase64String(m.Groups[1].Value))); }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
            return keys;
        }

        /// <summary>
        /// The modulus and exponent of a PEM key's DER: a sequence of the two integers, each a tag,
        /// a length (past 127, a count of the big-endian bytes that follow) and its big-endian bytes.
        /// </summary>
        static RSAParameters PublicKey(byte[] der)
        {
            int at = 0;
            int Length()
            {
                int len = der[at++];
                if (len < 0x80) return len;
                int n = len & 0x7F;
                for (len = 0; n > 0; n--) len = len << 8 | der[at++];
                return len;
            }
            byte[] Integer()
            {
                if (der[at++] != 0x02) throw new CryptographicException("no integer in the RSA key");
                int len = Length();
                // A leading zero byte only keeps the integer positive.
                int skip = len > 1 && der[at] == 0 ? 1 : 0;
                byte[] v = new byte[len - skip];
                Array.Copy(der, at + skip, v, 0, v.Length);
                at += len;
                return v;
            }
            if (der[at++] != 0x30) throw new CryptographicException("the RSA key is no sequence");
            Length();
            return new RSAParameters { Modulus = Integer(), Exponent = Integer() };
        }

        /// <summary>
        /// Raw RSA over the index: each block of the key's size becomes one byte less of plain
        /// text, big-endian and zero-padded on the left.
        /// </summary>
        static byte[] Rsa(byte[] data, RSAParameters key)
        {
            int size = key.Modulus.Length;
            var n = new BigInteger(key.Modulus, true, true);
            var e = new BigInteger(key.Exponent, true, true);
            var o = new MemoryStream();
            for (int at = 0; at + size <= data.Length; at += size)
            {
                byte[] m = BigInteger.ModPow(new BigInteger(data.AsSpan(at, size), true, true), e, n).ToByteArray(true, true);
                // A block that doesn't fit is no plain text of this key: the caller tries the next.
                if (m.Length > size - 1) return null;
                o.Write(new byte[size - 1 - m.Length]);
                o.Write(m);
            }
            return o.ToArray();
        }

        private static bool IsBhd5(byte[] d) => d != null && d.Length >= 4 && d[0] == 'B' && d[1] == 'H' && d[2] == 'D' && d[3] == '5';

        /// <summary>One archive: its index entries by path hash and the data file they point into.</summary>
        public class Archive
        {
            private struct Entry { public long Offset; public int Padded, Size; public byte[] Key; public List<(long, long)> Ranges; }
            private readonly Dictionary<ulong, Entry> entries = new Dictionary<ulong, Entry>();
            private readonly string bdt;

            /// <summary>
            /// An index that isn't plain BHD5 is decrypted with the first key that turns it into
            /// one; none that does is an error.
            /// </summary>
            public Archive(string bhd, string cacheKey, Func<List<RSAParameters>> keys)
            {
                bdt = Path.ChangeExtension(bhd, ".bdt");
                byte[] d = IndexCache.Get(bhd, cacheKey, () =>
                {
                    byte[] raw = File.ReadAllBytes(bhd);
                    if (IsBhd5(raw)) return raw;
                    foreach (RSAParameters k in keys())
                        if (Rsa(raw, k) is byte[] plain && IsBhd5(plain)) return plain;
                    throw new InvalidDataException($"{Path.GetFileName(bhd)} is encrypted and no key in eldenring.exe opens it");
                });
                int buckets = BitConverter.ToInt32(d, 16), bucketsAt = BitConverter.ToInt32(d, 20);
                for (int b = 0; b < buckets; b++)
                {
                    // A bucket is a count and the offset of its 40-byte file headers.
                    int count = BitConverter.ToInt32(d, bucketsAt + b * 8), at = BitConverter.ToInt32(d, bucketsAt + b * 8 + 4);
                    for (int i = 0; i < count; i++, at += 40)
                    {
                        // hash, padded size, size, offset, then the SHA and AES blocks' offsets
                        var e = new Entry
                        {
                            Padded = BitConverter.ToInt32(d, at + 8),
                            Size = BitConverter.ToInt32(d, at + 12),
                            Offset = BitConverter.ToInt64(d, at + 16),
                        };
                        long aes = BitConverter.ToInt64(d, at + 32);
                        if (aes != 0)
                        {
                            // A file's own AES-128 key and the byte ranges it covers; a range
                            // starting at -1 is unused.
                            e.Key = new byte[16];
                            Array.Copy(d, aes, e.Key, 0, 16);
                            int n = BitConverter.ToInt32(d, (int)aes + 16);
                            e.Ranges = new List<(long, long)>();
                            for (int r = 0; r < n; r++)
                                e.Ranges.Add((BitConverter.ToInt64(d, (int)aes + 20 + r * 16), BitConverter.ToInt64(d, (int)aes + 28 + r * 16)));
                        }
                        entries[BitConverter.ToUInt64(d, at)] = e;
                    }
                }
            }

            /// <summary>The file at `path`, decrypted and cut to its size, or null when the archive
            /// hasn't got it.</summary>
            public byte[] Read(string path)
            {
                if (!entries.TryGetValue(Hash(path), out Entry e)) return null;
                byte[] data = new byte[e.Padded];
                using (var s = File.OpenRead(bdt))
                {
                    s.Position = e.Offset;
                    for (int got = 0, n; got < data.Length; got += n)
                        if ((n = s.Read(data, got, data.Length - got)) == 0) throw new EndOfStreamException($"{Path.GetFileName(bdt)} ends inside {path}");
                }
                if (e.Key != null)
                {
                    using (var aes = Aes.Create())
                    {
                        aes.Mode = CipherMode.ECB;
                        aes.Padding = PaddingMode.None;
                        aes.Key = e.Key;
                        using (ICryptoTransform d = aes.CreateDecryptor())
                            foreach (var (from, to) in e.Ranges)
                                if (from >= 0 && to > from)
                                    Array.Copy(d.TransformFinalBlock(data, (int)from, (int)(to - from)), 0, data, from, to - from);
                    }
                }
                // Size 0 means the padded length is the file's own.
                if (e.Size > 0 && e.Size < data.Length) Array.Resize(ref data, e.Size);
                return data;
            }
        }
    }
}
