/*
 * Unpacks archive containers: Dcx strips an optional DCX wrapper by handing its compressed payload
 * to Oodle, and Bnd4 walks the resulting BND4 entry table to copy out each file's bytes with its
 * id and name. OpenBnd chains the two. LoadOodle must run first whenever the input is actually
 * compressed, because decompression goes through the static delegate it sets; raw BND4 input never
 * touches Oodle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace IxleVik.ErPort
{
    /// <summary>Reads DCX-compressed BND4 containers, decompressing them with the game's
    /// own Oodle library loaded from its folder.</summary>
    public static class ErContainers
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate long OodleLZ_Decompress(byte[] comp, long compLen, byte[] raw, long rawLen,
            int fuzzSafe, int checkCrc, int verbosity, IntPtr decBuf, long decBufSize,
            IntPtr fpCallback, IntPtr callbackUserData, IntPtr decoderMemory, long decoderMemorySize,
            int threadPhase);
        /// <summary>
        /// Set once by LoadOodle and reused; later LoadOodle calls return early without reloading.
        /// </summary>
        private static OodleLZ_Decompress oodle;
        /// <summary>
        /// Cached lazily by AnsiName; it stays null if GetEncoding throws, so the lookup is retried
        /// on every later call.
        /// </summary>
        private static System.Text.Encoding shiftJis;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string path);
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        public static void LoadOodle(string gameDir)
        {
            if (oodle != null) return;
            string path = Path.Combine(gameDir, "oo2core_6_win64.dll");
            if (!File.Exists(path)) throw new FileNotFoundException("Oodle DLL not found in the Elden Ring folder", path);
            IntPtr module = LoadLibrary(path);
            if (module == IntPtr.Zero) throw new InvalidOperationException($"couldn't load {path} (error {Marshal.GetLastWin32Error()})");
            IntPtr entry = GetProcAddress(module, "OodleLZ_Decompress");
            if (entry == IntPtr.Zero) throw new InvalidOperationException("OodleLZ_Decompress not found in the Oodle DLL");
            oodle = Marshal.GetDelegateForFunctionPointer<OodleLZ_Decompress>(entry);
        }

        private static byte[] OodleDecompress(byte[] comp, int rawSize)
        {
            if (oodle == null) throw new InvalidOperationException("Oodle isn't loaded (LoadOodle first)");
            byte[] raw = new byte[rawSize];
            // The result must equal rawSize exactly; any shorter count or error value is turned
            // into an InvalidDataException below.
            long n = oodle(comp, comp.Length, raw, rawSize, 1, 0, 0, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, 3);
            if (n != rawSize) throw new InvalidDataException($"Oodle returned {n}, expected {rawSize}");
            return raw;
        }

        /// <summary>
        /// Big-endian read, so bytes 00 00 01 02 give 258, unlike the little-endian BitConverter
        /// reads used in Bnd4.
        /// </summary>
        private static int BE32(byte[] d, int at) => (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];
        private static bool Is(byte[] d, int at, string magic)
        {
            // A '0' in the magic stands for a zero byte, so "DCX0" matches D, C, X, 0.
            for (int i = 0; i < magic.Length; i++) if (d[at + i] != (magic[i] == '0' ? 0 : magic[i])) return false;
            return true;
        }

        /// <summary>DCX → the BND4 inside (DCS/KRAK layout).</summary>
        public static byte[] Dcx(byte[] data)
        {
            // Input without the DCX magic is returned unchanged, so OpenBnd also accepts an
            // already raw BND4.
            if (data.Length < 4 || !Is(data, 0, "DCX0")) return data;             // already raw
            if (!Is(data, 24, "DCS0") || !Is(data, 40, "KRAK"))
                throw new InvalidDataException("unsupported DCX (not DCS/KRAK)");
            // Both sizes are big-endian; rawSize sizes the output buffer and must match what Oodle
            // reports.
            int rawSize = BE32(data, 28), compSize = BE32(data, 32);
            if (!Is(data, 68, "DCA0")) throw new InvalidDataException("unsupported DCX (no DCA)");
            byte[] comp = new byte[compSize];
            // The compressed bytes start at offset 76, right after the DCA block checked above.
            Array.Copy(data, 76, comp, 0, compSize);
            return OodleDecompress(comp, rawSize);
        }

        private static string AnsiName(byte[] d, int at)
        {
            // Scans to the terminating zero byte and throws IndexOutOfRangeException if none lies
            // before the end of the array.
            int end = at; while (d[end] != 0) end++;
            // Tries code page 932 first; if getting or using it throws, the same bytes are read as
            // ASCII.
            try { return (shiftJis ?? (shiftJis = System.Text.Encoding.GetEncoding(932))).GetString(d, at, end - at); }
            catch { return System.Text.Encoding.ASCII.GetString(d, at, end - at); }
        }
        private static string WideName(byte[] d, int at)
        {
            // Advances two bytes at a time until a zero UTF-16 code unit is found.
            int end = at; while (d[end] != 0 || d[end + 1] != 0) end += 2;
            return System.Text.Encoding.Unicode.GetString(d, at, end - at);
        }
        /// <summary>
        /// Mirrors the bit order, so 0x02 becomes 0x40 and 0x01 becomes 0x80; Bnd4 tests its flag
        /// masks against this mirrored value.
        /// </summary>
        private static int ReverseBits(byte b) { int r = 0; for (int i = 0; i < 8; i++) if ((b & (1 << i)) != 0) r |= 1 << (7 - i); return r; }

        /// <summary>Reads a BND4's file entries and copies out each file's bytes.</summary>
        public static List<BndFile> Bnd4(byte[] data)
        {
            if (!Is(data, 0, "BND4")) throw new InvalidDataException("not a BND4");
            int fileCount = BitConverter.ToInt32(data, 12);
            long descStride = BitConverter.ToInt64(data, 32);
            bool wide = data[48] != 0;
            int flags = ReverseBits(data[49]);
            List<BndFile> files = new List<BndFile>(fileCount);
            for (int i = 0; i < fileCount; i++)
            {
                // Each entry starts descStride bytes after the previous one from offset 64; its
                // first 8 bytes are skipped.
                int at = (int)(64 + i * descStride) + 8;               // node flags + padding
                long compSize = BitConverter.ToInt64(data, at); at += 8;
                // When this flag is set, an extra 8-byte field follows the size and is skipped.
                if ((flags & 0x20) != 0) at += 8;
                long dataOffset;
                if ((flags & 0x10) != 0) { dataOffset = BitConverter.ToInt64(data, at); at += 8; }
                else { dataOffset = BitConverter.ToUInt32(data, at); at += 4; }
                // Entries stay at -1 when the header carries no ids, and their name stays empty
                // when it carries no name offsets.
                int id = -1;
                if ((flags & 0x02) != 0) { id = BitConverter.ToInt32(data, at); at += 4; }
                string name = "";
                if ((flags & 0x0C) != 0)
                {
                    int nameOffset = (int)BitConverter.ToUInt32(data, at); at += 4;
                    name = wide ? WideName(data, nameOffset) : AnsiName(data, nameOffset);
                }
                // Only compSize bytes are copied and nothing is decompressed per entry, so Data
                // holds the entry exactly as stored.
                byte[] file = new byte[compSize];
                Array.Copy(data, dataOffset, file, 0, compSize);
                files.Add(new BndFile { Id = id, Name = name, Data = file });
            }
            return files;
        }

        public static List<BndFile> OpenBnd(byte[] dcxOrBnd) => Bnd4(Dcx(dcxOrBnd));

        public class BndFile
        {
            public int Id;
            public string Name;
            public byte[] Data;
        }
    }
}
