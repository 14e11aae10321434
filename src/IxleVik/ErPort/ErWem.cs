/*
 * Converts a RIFF WAVE file whose fmt chunk carries codec 0xFFFF into an in-memory Ogg Vorbis
 * stream. ToOgg finds the fmt and data chunks with Chunks and reads stream parameters from fixed
 * offsets in an extended fmt area. It then builds the three Vorbis header packets: identification
 * and comment from scratch, and setup by expanding the compact setup packet bit by bit, with each
 * codebook index replaced by a full codebook from the embedded packed library. Next it walks the
 * size-prefixed audio packets, restores missing header bits when packets are in the modified form,
 * and keeps a running granule position. Every packet goes onto its own Ogg page through OggWriter,
 * whose sequence counter sets the first-page flag, so pages must be written in stream order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

// Converts Wwise Vorbis (.wem) to Ogg Vorbis.
//
// The .wem format leaves the Vorbis setup packet stripped, and identifies the
// codebooks in it instead of writing them out. The book in aoTuV_603 rebuilds
// each one.

namespace IxleVik.ErPort
{
    /// <summary>
    /// Holds only static helpers; the codebook library and the CRC table are shared static state.
    /// </summary>
    public static class ErWem
    {
        // Codebooks packed in the aoTuV_603 library, with an offset table at the end.
        private sealed class Codebooks
        {
            private readonly byte[] data;
            private readonly uint[] offsets;

            /// <summary>
            /// The last four bytes give the byte offset n where the offset table begins, and every
            /// four-byte word from n to the end becomes an entry, that final word included.
            /// Codebook k therefore spans offsets[k] to offsets[k+1]. For example, a 100-byte blob
            /// ending in 88 yields (100-88)/4 = 3 entries and so two codebooks.
            /// </summary>
            public Codebooks(byte[] d) { data = d; int n = (int)BitConverter.ToUInt32(d, d.Length - 4); int c = (d.Length - n) / 4; offsets = new uint[c]; for (int i = 0; i < c; i++) offsets[i] = BitConverter.ToUInt32(d, n + i * 4); }

            // Writes the codebook as Vorbis says to read it back: 0x564342
            // marker, dimensions, entries, lengths, then the vector table.
            public void Rebuild(long index, BitWriter o)
            {
                // The upper bound is one short of the table length because each book needs its
                // successor's offset as its end.
                if (index < 0 || index >= offsets.Length - 1) throw new InvalidDataException($"no codebook {index}");
                int start = (int)offsets[index];
                int end = (int)offsets[index + 1];
                BitReader i = new BitReader(data, start, end - start);
                // The packed form stores dimensions in 4 bits and entries in 14, narrower than the
                // 16 and 24 bits written on the next line.
                int dimensions = (int)i.Read(4);
                long entries = i.Read(14);
                o.Write(0x564342, 24); o.Write(dimensions, 16); o.Write(entries, 24);

                long ordered = i.Read(1); o.Write(ordered, 1);
                if (ordered != 0)
                {
                    o.Write(i.Read(5), 5);
                    long current = 0;
                    // Ordered lengths come as runs, and each run count is ILog(entries - current)
                    // bits wide. With 10 entries still unassigned, for example, the next run is
                    // read in 4 bits. The widths depend on the running total, so the loop must
                    // consume exactly as a decoder would.
                    for (; current < entries; )
                    { int bits = ILog(entries - current); long run = i.Read(bits); o.Write(run, bits); current += run; }
                    // Runs that add up past the entry count mean the packed book is corrupt.
                    if (current > entries) throw new InvalidDataException("codebook entry count overrun");
                }
                else
                {
                    // Packed codeword lengths are 3 bits each and are written back 5 bits wide; a
                    // width of 0 or above 5 is rejected.
                    int codewordLength = (int)i.Read(3);
                    long sparse = i.Read(1);
                    if (codewordLength == 0 || codewordLength > 5) throw new InvalidDataException("nonsense codeword length");
                    o.Write(sparse, 1);
                    for (long n = 0; n < entries; n++)
                    {
                        long present = 1;
                        // In sparse books each entry is preceded by a presence flag, and absent
                        // entries carry no length at all.
                        if (sparse != 0) { present = i.Read(1); o.Write(present, 1); }
                        if (present != 0) { o.Write(i.Read(codewordLength), 5); }
                    }
                }

                // Vector lookup.
                long tableType = i.Read(1); o.Write(tableType, 4);
                // The packed lookup type is a single bit, written out as the 4-bit field; only
                // type 1 carries a value table.
                if (tableType == 1)
                {
                    // Two 32-bit fields are copied unchanged, in the order the Vorbis codebook
                    // layout gives them.
                    o.Write(i.Read(32), 32); o.Write(i.Read(32), 32);
                    int valueBits = (int)i.Read(4); o.Write(valueBits, 4);
                    o.Write(i.Read(1), 1);
                    // The 4-bit field holds the value width minus one, so each of the
                    // QuantVals(entries, dimensions) values is valueBits + 1 bits wide.
                    long lookupValues = QuantVals(entries, dimensions);
                    for (long n = 0; n < lookupValues; n++) o.Write(i.Read(valueBits + 1), valueBits + 1);
                }

                // The packed book must end inside its last byte: Pos/8 + 1 has to equal the byte
                // span, so 41 bits read matches a 6-byte span.
                if (i.Pos / 8 + 1 != end - start) throw new InvalidDataException("codebook size mismatch");
            }
        }

        // One Ogg page per packet, which is all I need to write.
        private sealed class OggWriter
        {
            /// <summary>
            /// Accumulates every page in write order; ToOgg returns its contents.
            /// </summary>
            public readonly MemoryStream Out = new MemoryStream();
            /// <summary>
            /// Page sequence number, which also decides the beginning-of-stream flag.
            /// </summary>
            private uint seqno;

            /// <summary>
            /// Lacing splits a packet of length L into L/255 segments of 255 and one final segment
            /// of L%255. A 600-byte packet becomes 255, 255, 90, and a length that is an exact
            /// multiple of 255 ends with a zero segment.
            /// </summary>
            public void Page(byte[] packet, long granule, bool last = false)
            {
                if (packet.Length > 65025) throw new InvalidDataException("packet too big for one page");
                List<byte> segments = new List<byte>();
                for (int i = 0; i < packet.Length / 255; i++) segments.Add(255);
                segments.Add((byte)(packet.Length % 255));
                // Flag 2 (beginning of stream) goes only on the page with sequence 0; flag 4 (end
                // of stream) only when the caller passes last.
                byte flags = (byte)((seqno == 0 ? 2 : 0) | (last ? 4 : 0));
                using (MemoryStream ms = new MemoryStream())
                using (BinaryWriter w = new BinaryWriter(ms))
                {
                    // BinaryWriter writes little-endian, which the Ogg page header requires:
                    // capture pattern, version 0, flags, then the 64-bit granule.
                    w.Write(Encoding.ASCII.GetBytes("OggS")); w.Write((byte)0); w.Write(flags); w.Write(granule);
                    // Serial number fixed at 1, then the page sequence, a zero checksum
                    // placeholder at byte 22, and the segment count.
                    w.Write((uint)1); w.Write(seqno); w.Write((uint)0); w.Write((byte)segments.Count);
                    w.Write(segments.ToArray()); w.Write(packet); w.Flush();
                    // The CRC is computed over the whole page while the checksum field is still
                    // zero, then patched into bytes 22 to 25.
                    byte[] page = ms.ToArray();
                    // Ogg's own CRC: MSB-first, 0x04c11db7, nothing reflected, not Zip's.
                    Array.Copy(BitConverter.GetBytes(OggCrc(page)), 0, page, 22, 4);
                    Out.Write(page, 0, page.Length);
                }
                // Incremented after the write, so the first page carries sequence 0.
                seqno++;
            }
        }

        // LSB-first, which is how Vorbis packs bits.
        private sealed class BitReader
        {
            private readonly byte[] d;
            private readonly int start;
            /// <summary>
            /// Bit position counted from the reader's start offset; callers read it to check how
            /// much was consumed.
            /// </summary>
            public long Pos;
            private readonly long end;
            /// <summary>
            /// offset and length are in bytes; end is stored in bits relative to offset.
            /// </summary>
            public BitReader(byte[] data, int offset, int length) { d = data; start = offset; end = length * 8L; }

            public long Read(int n)
            {
                // Reading past the end throws instead of returning partial bits, which is how
                // truncated packets surface.
                if (Pos + n > end) throw new InvalidDataException("read past the end of a packet");
                long value = 0;
                // Stream bit p is bit p%8 of byte p/8, and the first bit read becomes the value's
                // lowest bit. For example, Read(3) on byte 0x06 returns 6.
                for (int i = 0; i < n; i++) { long p = Pos + i; if ((d[start + p / 8] >> (int)(p % 8) & 1) != 0) value |= 1L << i; }
                Pos += n; return value;
            }
        }

        private sealed class BitWriter
        {
            private readonly List<byte> b = new List<byte>();
            public long Pos;
            /// <summary>
            /// Emits the low n bits of v, lowest first, mirroring BitReader.Read.
            /// </summary>
            public void Write(long v, int n) { for (int i = 0; i < n; i++) Bit((int)(v >> i & 1)); }
            /// <summary>
            /// A fresh zero byte is appended whenever Pos lands on a byte boundary, so unused high
            /// bits of the last byte stay zero.
            /// </summary>
            public void Bit(int bit) { if (Pos % 8 == 0) b.Add(0); if (bit != 0) b[b.Count - 1] |= (byte)(1 << (int)(Pos % 8)); Pos++; }
            public byte[] Bytes() { return b.ToArray(); }
        }

        // 0 for 0, otherwise one past the highest set bit.
        private static int ILog(long v) { int width = 0; for (; v > 0; v >>= 1) width++; return width; }

        // The largest v with v^dimensions <= entries. This is not a plain
        // cube root: entries=8, dimensions=3 wants 2, not 1.
        private static long QuantVals(long entries, int dimensions)
        {
            // The starting guess shifts entries right by (bits-1)*(dimensions-1)/dimensions. For
            // entries 8 and dimensions 3: bits 4, shift 2, v 2, and 2^3 = 8 <= 8 < 27 returns 2 at
            // once.
            int bits = ILog(entries);
            long v = entries >> ((bits - 1) * (dimensions - 1) / dimensions);
            while (true)
            {
                long diff = IPow(v, dimensions), next = IPow(v + 1, dimensions);
                if (diff <= entries && entries < next) return v;
                // Otherwise the guess steps by one toward the answer until v^d <= entries <
                // (v+1)^d.
                v += diff > entries ? -1 : 1;
            }
        }
        /// <summary>
        /// Plain repeated multiplication; an exponent of 0 gives 1.
        /// </summary>
        private static long IPow(long b, int e) { long r = 1; for (int i = 0; i < e; i++) r *= b; return r; }

        private static Codebooks library;
        /// <summary>
        /// Loaded on first use and cached in the static field. First throws when no manifest
        /// resource name ends with the expected file name.
        /// </summary>
        private static Codebooks Library()
        {
            if (library == null)
            {
                System.Reflection.Assembly asm = typeof(ErWem).Assembly;
                string name = asm.GetManifestResourceNames().First(n => n.EndsWith("packed_codebooks_aoTuV_603.bin"));
                using (Stream s = asm.GetManifestResourceStream(name))
                using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); library = new Codebooks(m.ToArray()); }
            }
            return library;
        }

        // Table for the Ogg CRC.
        static readonly uint[] Crc = BuildCrc();
        /// <summary>
        /// Entry i is byte i placed in the top of a 32-bit register and shifted out eight times,
        /// xoring in 0x04c11db7 whenever the top bit was set.
        /// </summary>
        private static uint[] BuildCrc()
        {
            uint[] t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint r = i << 24;
                for (int j = 0; j < 8; j++) r = (r & 0x80000000) != 0 ? (r << 1) ^ 0x04c11db7 : r << 1;
                t[i] = r;
            }
            return t;
        }
        private static uint OggCrc(byte[] data)
        {
            uint c = 0;
            // Each step xors the register's top byte with the input byte to pick a table entry.
            // The register starts at 0 and has no final xor.
            foreach (byte b in data) c = (c << 8) ^ Crc[((c >> 24) & 0xff) ^ b];
            return c;
        }

        /// <summary>
        /// Maps each chunk id to its payload offset and size, walking from byte 12 up to the RIFF
        /// size plus 8. A repeated id keeps its last occurrence.
        /// </summary>
        private static Dictionary<string, (int, int)> Chunks(byte[] d)
        {
            if (Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "WAVE")
                throw new InvalidDataException("not a little-endian RIFF WAVE");
            long end = BitConverter.ToUInt32(d, 4) + 8;
            int offset = 12;
            Dictionary<string, (int, int)> result = new Dictionary<string, (int, int)>();
            while (offset + 8 <= end)
            {
                string id = Encoding.ASCII.GetString(d, offset, 4);
                int size = (int)BitConverter.ToUInt32(d, offset + 4);
                result[id] = (offset + 8, size);
                offset += 8 + size;
            }
            return result;
        }

        /// <summary>
        /// A missing fmt or data chunk surfaces as KeyNotFoundException from the dictionary
        /// indexer.
        /// </summary>
        public static byte[] ToOgg(byte[] data)
        {
            Dictionary<string, (int, int)> parts = Chunks(data);
            (int fmt, int fmtLen) = parts["fmt "];
            (int dat, int datLen) = parts["data"];
            int codec = BitConverter.ToUInt16(data, fmt);
            int channels = BitConverter.ToUInt16(data, fmt + 2);
            uint rate = BitConverter.ToUInt32(data, fmt + 4);
            uint avgBytes = BitConverter.ToUInt32(data, fmt + 8);

            if (codec != 0xFFFF) throw new InvalidDataException($"codec {codec:x} is not Wwise Vorbis");
            if (parts.ContainsKey("vorb")) throw new InvalidDataException("separate vorb chunk: older Wwise layout, not handled");
            if (fmtLen != 0x42) throw new InvalidDataException($"unexpected fmt size {fmtLen:x}");
            // The Vorbis-specific fields start 24 bytes into the fmt payload and are all read at
            // fixed offsets from there.
            int vorb = fmt + 24;
            uint totalSamples = BitConverter.ToUInt32(data, vorb);
            uint setupOffset = BitConverter.ToUInt32(data, vorb + 4);
            // Four specific setup-offset values select unmodified audio packets; any other value
            // means packets in the modified layout.
            bool modPackets = !(setupOffset == 0x4a || setupOffset == 0x4b || setupOffset == 0x69 || setupOffset == 0x70);
            uint setupPacket = BitConverter.ToUInt32(data, vorb + 16);
            uint firstPacket = BitConverter.ToUInt32(data, vorb + 20);
            // These are block size exponents, turned into sizes with a shift further down.
            byte blockSmall = data[vorb + 40];
            byte blockBig = data[vorb + 41];

            OggWriter ogg = new OggWriter();

            // Identification header: unencodable in Wwise's format so it is
            // rebuilt here.
            BitWriter head = new BitWriter();
            // Packet type 1, "vorbis", version 0, channels, rate, then maximum, nominal and
            // minimum bitrate, two 4-bit block exponents and the framing bit.
            head.Write(1, 8);
            foreach (byte c in Encoding.ASCII.GetBytes("vorbis")) head.Write(c, 8);
            head.Write(0, 32); head.Write(channels, 8); head.Write(rate, 32);
            // avgBytes is bytes per second, so multiplying by 8 gives the nominal bitrate in bits.
            head.Write(0, 32); head.Write(avgBytes * 8L, 32); head.Write(0, 32);
            head.Write(blockSmall, 4); head.Write(blockBig, 4); head.Write(1, 1);
            ogg.Page(head.Bytes(), 0);

            // Comment header, with a vendor string of its own.
            head = new BitWriter();
            head.Write(3, 8);
            foreach (byte c in Encoding.ASCII.GetBytes("vorbis")) head.Write(c, 8);
            byte[] vendor = Encoding.ASCII.GetBytes("converted from Audiokinetic Wwise (ww2ogg port)");
            // Length-prefixed vendor string, then a zero user-comment count and the framing bit.
            head.Write(vendor.Length, 32);
            foreach (byte b in vendor) head.Write(b, 8);
            head.Write(0, 32);
            head.Write(1, 1);
            ogg.Page(head.Bytes(), 0);

            // The setup packet, rebuilt from the codebook library.
            int setupOffsetInData = dat + (int)setupPacket;
            // The setup packet has a 2-byte little-endian length prefix. The reader is clamped to
            // the file end so a truncated file throws on read.
            int setupLength = BitConverter.ToUInt16(data, setupOffsetInData);
            BitReader packet = new BitReader(data, setupOffsetInData + 2, Math.Min(setupLength, data.Length - (setupOffsetInData + 2)));
            head = new BitWriter();
            head.Write(5, 8);
            foreach (byte c in Encoding.ASCII.GetBytes("vorbis")) head.Write(c, 8);

            // Vorbis stores counts minus one, so reading 0 means one codebook.
            long books = packet.Read(8) + 1;
            head.Write(books - 1, 8);
            Codebooks library = Library();
            // Each 10-bit index names a library codebook, which is expanded in full into the
            // output.
            for (long i = 0; i < books; i++) library.Rebuild(packet.Read(10), head);

            // Time-domain count 0, meaning one entry, followed by that entry's 16-bit zero.
            head.Write(0, 6); // time counter, unused
            head.Write(0, 16);

            // Floors.
            long floors = packet.Read(6) + 1;
            head.Write(floors - 1, 6);
            for (long i = 0; i < floors; i++)
            {
                // The packed form carries no floor type, so it is written here rather than read.
                head.Write(1, 16); // floor type 1, the only one
                int partitions = (int)packet.Read(5);
                head.Write(partitions, 5);
                List<int> partitionClass = new List<int>();
                for (int j = 0; j < partitions; j++)
                {
                    int c = (int)packet.Read(4);
                    head.Write(c, 4);
                    partitionClass.Add(c);
                }
                List<int> dimensions = new List<int>();
                // The class count is the highest partition class plus one: classes {0, 2, 2} give
                // three class entries, and no partitions give none.
                for (int c = 0, top = partitionClass.Count > 0 ? partitionClass.Max() : -1; c < top + 1; c++)
                {
                    int d = (int)packet.Read(3);
                    head.Write(d, 3);
                    dimensions.Add(d + 1);
                    int subclassBits = (int)packet.Read(2);
                    head.Write(subclassBits, 2);
                    if (subclassBits != 0)
                    {
                        long masterBook = packet.Read(8);
                        head.Write(masterBook, 8);
                        if (masterBook >= books) throw new InvalidDataException("invalid floor masterbook");
                    }
                    // Each class has 2^subclassBits subclass books, so subclassBits 2 reads four.
                    for (int k = 0; k < 1 << subclassBits; k++)
                    {
                        long subclassBook = packet.Read(8);
                        head.Write(subclassBook, 8);
                        // Subclass book values are stored one above the book index, with 0 meaning
                        // none, so the bound is checked on the value minus one.
                        if (subclassBook - 1 >= books) throw new InvalidDataException("invalid floor subclass book");
                    }
                }
                head.Write(packet.Read(2), 2); // multiplier
                int rangeBits = (int)packet.Read(4);
                head.Write(rangeBits, 4);
                // Each partition contributes as many X values as its class's dimensions, each
                // rangeBits wide.
                foreach (int p in partitionClass)
                    for (int j = 0; j < dimensions[p]; j++)
                        head.Write(packet.Read(rangeBits), rangeBits);
            }

            // Residues.
            long residues = packet.Read(6) + 1;
            head.Write(residues - 1, 6);
            for (long i = 0; i < residues; i++)
            {
                // The packed residue type is 2 bits and is written back as a 16-bit field.
                long type = packet.Read(2);
                if (type > 2) throw new InvalidDataException("invalid residue type");
                head.Write(type, 16);
                long begin = packet.Read(24), residueEnd = packet.Read(24), partSize = packet.Read(24);
                long classifications = packet.Read(6) + 1;
                long book = packet.Read(8);
                head.Write(begin, 24); head.Write(residueEnd, 24); head.Write(partSize, 24);
                head.Write(classifications - 1, 6); head.Write(book, 8);

                List<long> cascades = new List<long>();
                for (long j = 0; j < classifications; j++)
                {
                    long low = packet.Read(3); head.Write(low, 3);
                    long hasHigh = packet.Read(1); head.Write(hasHigh, 1);
                    long high = 0;
                    if (hasHigh != 0) { high = packet.Read(5); head.Write(high, 5); }
                    // The cascade bitmap joins low 3 bits with optional high 5 bits. Low 5 with
                    // high 1 gives 13, bits 0, 2 and 3, so three books are read below.
                    cascades.Add(high * 8 + low);
                }
                foreach (long cascade in cascades)
                    for (int j = 0; j < 8; j++)
                        if ((cascade & 1L << j) != 0)
                        {
                            long cascadeBook = packet.Read(8);
                            head.Write(cascadeBook, 8);
                            if (cascadeBook >= books) throw new InvalidDataException("invalid residue book");
                        }
            }

            // Mappings: always format 0 here.
            long mappings = packet.Read(6) + 1;
            head.Write(mappings - 1, 6);
            for (long i = 0; i < mappings; i++)
            {
                // Mapping type 0 is written here because the packed form omits it.
                head.Write(0, 16);
                long submaps = 1;
                long hasSubmaps = packet.Read(1); head.Write(hasSubmaps, 1);
                if (hasSubmaps != 0) { submaps = packet.Read(4) + 1; head.Write(submaps - 1, 4); }
                long hasCouplings = packet.Read(1); head.Write(hasCouplings, 1); // couplings
                if (hasCouplings != 0)
                {
                    long couplings = packet.Read(8) + 1;
                    head.Write(couplings - 1, 8);
                    // Coupling channel numbers are ILog(channels - 1) bits wide: 1 bit for stereo,
                    // 3 bits for six channels.
                    int diw = ILog(channels - 1);
                    for (long j = 0; j < couplings; j++)
                    {
                        long magnitude = packet.Read(diw), angle = packet.Read(diw);
                        head.Write(magnitude, diw); head.Write(angle, diw);
                    }
                }
                long reserved = packet.Read(2);
                head.Write(reserved, 2);
                if (reserved != 0) throw new InvalidDataException("mapping reserved field nonzero");
                // The per-channel submap multiplex is present only when there is more than one
                // submap.
                if (submaps > 1)
                    for (int j = 0; j < channels; j++) { head.Write(packet.Read(4), 4); }
                for (long j = 0; j < submaps; j++)
                {
                    head.Write(packet.Read(8), 8); // discarded time
                    head.Write(packet.Read(8), 8); // floor
                    head.Write(packet.Read(8), 8); // residue
                }
            }

            // Modes.
            long modes = packet.Read(6) + 1;
            head.Write(modes - 1, 6);
            List<int> blockflags = new List<int>();
            for (long i = 0; i < modes; i++)
            {
                // The packed mode has only a block flag and a mapping. Window and transform types
                // are written as zeros, and the flags are kept for rebuilding audio packets.
                int blockflag = (int)packet.Read(1);
                head.Write(blockflag, 1);
                blockflags.Add(blockflag);
                head.Write(0, 16); head.Write(0, 16); // window, transform
                head.Write(packet.Read(8), 8); // mapping
            }
            head.Write(1, 1); // framing

            // The setup packet must be consumed to exactly its declared length, and the first
            // audio packet must start right after it.
            if ((packet.Pos + 7) / 8 != setupLength) throw new InvalidDataException("setup packet not read exactly");
            if (setupOffsetInData + 2 + setupLength != dat + firstPacket) throw new InvalidDataException("first audio packet doesn't follow the setup packet");

            ogg.Page(head.Bytes(), 0);

            // Audio. Modified packets lack the packet type and the window
            // flags, which are put back here.
            int modeBits = ILog(modes - 1);
            // Exponents become sample counts, e.g. 8 and 11 give 256 and 2048.
            int[] blockSizes = { 1 << blockSmall, 1 << blockBig };
            int end = dat + datLen;
            int offset = dat + (int)firstPacket;

            List<(int, int)> frames = new List<(int, int)>();
            // Each audio packet has a 2-byte size prefix. Its length is clamped to the bytes
            // actually present, while offset still advances by the declared size.
            while (offset + 2 <= end)
            {
                int size = BitConverter.ToUInt16(data, offset);
                int body = offset + 2;
                int length = Math.Max(0, Math.Min(size, data.Length - body));
                frames.Add((body, length));
                offset += 2 + size;
            }

            long samples = 0;
            int? previous = null;
            int previousFlag = 0;

            for (int index = 0; index < frames.Count; index++)
            {
                (int body, int length) = frames[index];
                byte[] audio;
                int blocksize;
                // Modified packets begin directly with the mode number. The rebuilt packet gets an
                // audio-type 0 bit and the mode, plus the previous and next window flags for long
                // blocks.
                if (modPackets && length > 0)
                {
                    BitReader r = new BitReader(data, body, length);
                    int mode = (int)r.Read(modeBits);
                    BitWriter rebuilt = new BitWriter();
                    rebuilt.Write(0, 1); // packet type: audio
                    rebuilt.Write(mode, modeBits);
                    if (blockflags[mode] != 0)
                    {
                        int behind = 0;
                        if (index + 1 < frames.Count && frames[index + 1].Item2 > 0)
                            behind = blockflags[data[frames[index + 1].Item1] & ((1 << modeBits) - 1)];
                        // previousFlag starts at 0 and is updated only in this branch.
                        rebuilt.Write(previousFlag, 1);
                        rebuilt.Write(behind, 1);
                    }
                    // The remaining bits are copied one by one, shifted by the inserted bits. A
                    // 10-byte packet with 2 mode bits copies 78 bits.
                    long remaining = length * 8L - modeBits;
                    for (long i = 0; i < remaining; i++) rebuilt.Bit((int)r.Read(1));
                    audio = rebuilt.Bytes();
                    previousFlag = blockflags[mode];
                    blocksize = blockSizes[blockflags[mode]];
                }
                else
                {
                    audio = new byte[length];
                    Array.Copy(data, body, audio, 0, length);
                    // In standard packets bit 0 is the packet type and the mode follows in
                    // modeBits bits; an empty packet is treated as mode 0.
                    int mode = length > 0 ? (data[body] >> 1) & ((1 << modeBits) - 1) : 0;
                    blocksize = blockSizes[blockflags[mode]];
                }

                // Each packet owns the samples between the midpoints of itself
                // and the one before, which is every sample once per stream.
                if (previous.HasValue) samples += (previous.Value + blocksize) / 4;
                // Trace: a 256 block after a 2048 block adds (2048+256)/4 = 576. The first packet
                // adds nothing.
                previous = blocksize;

                bool lastPacket = index == frames.Count - 1;
                // Only the final page is capped at the header's total sample count; empty packets
                // still get their own page.
                ogg.Page(audio, lastPacket ? Math.Min(samples, totalSamples) : samples, lastPacket);
            }

            // Every header and audio page has been written in order by this point, so the buffer
            // is a complete stream.
            return ogg.Out.ToArray();
        }
    }
}
