using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using IxleVik.ErPort;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>A Wwise Vorbis sound of the install turned into Ogg Vorbis through the codebook library the mod carries.</summary>
    public class ErWemTests
    {
        // Vorbis packs bits LSB-first.
        static void Put(List<bool> bits, long v, int n) { for (int i = 0; i < n; i++) bits.Add((v >> i & 1) != 0); }
        /// <summary>
        /// Sets bit i of the bit stream as bit i%8 of byte i/8, the LSB-first order Put uses.
        /// </summary>
        static byte[] Pack(List<bool> bits) { var b = new byte[(bits.Count + 7) / 8]; for (int i = 0; i < bits.Count; i++) if (bits[i]) b[i / 8] |= (byte)(1 << i % 8); return b; }
        /// <summary>
        /// Reads n bits LSB-first from the bit offset pos and advances pos past them, so calls can
        /// be chained.
        /// </summary>
        static long Get(byte[] d, ref int pos, int n) { long v = 0; for (int i = 0; i < n; i++, pos++) if ((d[pos / 8] >> pos % 8 & 1) != 0) v |= 1L << i; return v; }

        /// <summary>
        /// Ogg's page CRC-32: polynomial 0x04c11db7, initial value 0, no bit reflection. The caller
        /// must zero the CRC field first.
        /// </summary>
        static uint Crc(byte[] page)
        {
            uint c = 0;
            foreach (byte b in page) { c ^= (uint)b << 24; for (int i = 0; i < 8; i++) c = (c & 0x80000000) != 0 ? c << 1 ^ 0x04c11db7 : c << 1; }
            return c;
        }

        [Fact]
        public void ToOgg_RebuildsTheSetupFromTheEmbeddedCodebooks_IntoPagesWithValidCrcs()
        {
            // The packed setup: one book (library index 7), one floor without partitions, one residue, one mapping, one mode.
            var setup = new List<bool>();
            // Book count minus one (0, so one book), then the book's 10-bit index into the
            // codebook library.
            Put(setup, 0, 8); Put(setup, 7, 10);
            // Each following line lays out one section in the order the comment above lists:
            // floor, residue, mapping, mode.
            Put(setup, 0, 6); Put(setup, 0, 5); Put(setup, 1, 2); Put(setup, 4, 4);
            Put(setup, 0, 6); Put(setup, 0, 2); Put(setup, 0, 24); Put(setup, 256, 24); Put(setup, 32, 24); Put(setup, 0, 6); Put(setup, 0, 8); Put(setup, 0, 3); Put(setup, 0, 1);
            Put(setup, 0, 6); Put(setup, 0, 1); Put(setup, 0, 1); Put(setup, 0, 2); Put(setup, 0, 24);
            Put(setup, 0, 6); Put(setup, 0, 1); Put(setup, 0, 8);
            byte[] packed = Pack(setup);
            byte[] audio = { 0x5a, 0xa5, 0x3c };

            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            // Each packet is prefixed by its ushort length, little-endian: the setup, then the
            // same audio bytes twice as two packets.
            w.Write((ushort)packed.Length); w.Write(packed); w.Write((ushort)audio.Length); w.Write(audio); w.Write((ushort)audio.Length); w.Write(audio);
            var fmt = new byte[0x42];
            BitConverter.GetBytes((ushort)0xFFFF).CopyTo(fmt, 0); BitConverter.GetBytes((ushort)1).CopyTo(fmt, 2);
            BitConverter.GetBytes(48000u).CopyTo(fmt, 4); BitConverter.GetBytes(8000u).CopyTo(fmt, 8);
            // Offset 44 equals the data chunk's offset of the first audio packet: the setup's
            // 2-byte prefix plus its packed bytes.
            BitConverter.GetBytes(300u).CopyTo(fmt, 24); BitConverter.GetBytes((uint)(2 + packed.Length)).CopyTo(fmt, 44);
            fmt[64] = 8; fmt[65] = 11;
            var wem = new MemoryStream();
            w = new BinaryWriter(wem);
            // The RIFF size counts "WAVE" (4), both chunk headers (8 each) and both chunk bodies.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write((uint)(4 + 8 + fmt.Length + 8 + data.Length)); w.Write(Encoding.ASCII.GetBytes("WAVE"));
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write((uint)fmt.Length); w.Write(fmt);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write((uint)data.Length); w.Write(data.ToArray());

            byte[] ogg = ErWem.ToOgg(wem.ToArray());

            // Ogg pages, one packet each, every CRC right, the last one marked.
            var packets = new List<byte[]>();
            for (int at = 0; at < ogg.Length;)
            {
                Assert.Equal("OggS", Encoding.ASCII.GetString(ogg, at, 4));
                // An Ogg page header is 27 bytes; byte 26 is the segment count, and the lacing
                // values that follow sum to the body length.
                int segments = ogg[at + 26], length = 0;
                for (int i = 0; i < segments; i++) length += ogg[at + 27 + i];
                byte[] page = ogg.Skip(at).Take(27 + segments + length).ToArray();
                uint crc = BitConverter.ToUInt32(page, 22);
                // The CRC at bytes 22..25 is computed over the page with that field zeroed.
                Array.Clear(page, 22, 4);
                Assert.Equal(Crc(page), crc);
                packets.Add(page.Skip(27 + segments).ToArray());
                at += page.Length;
                // Header-type bit 4 is end of stream. It must be set on the last page and on no
                // other.
                Assert.Equal(at == ogg.Length, (page[5] & 4) != 0);
            }
            // Identification, comment and setup headers, then the two audio packets.
            Assert.Equal(5, packets.Count);

            // The setup header's one codebook is book 7 of the library, written out as Vorbis reads it.
            byte[] library;
            using (Stream s = typeof(ErWem).Assembly.GetManifestResourceStream(typeof(ErWem).Assembly.GetManifestResourceNames().Single(n => n.EndsWith("packed_codebooks_aoTuV_603.bin"))))
            using (var m = new MemoryStream()) { s.CopyTo(m); library = m.ToArray(); }
            // The library's last 4 bytes hold the offset of its table of book offsets.
            int table = BitConverter.ToInt32(library, library.Length - 4);
            // Times 8 because Get takes a bit position, not a byte one.
            int book = BitConverter.ToInt32(library, table + 7 * 4) * 8;
            long dimensions = Get(library, ref book, 4), entries = Get(library, ref book, 14);
            byte[] head = packets[2];
            Assert.Equal(5, head[0]);
            Assert.Equal("vorbis", Encoding.ASCII.GetString(head, 1, 6));
            int pos = 7 * 8;
            // The codebook count minus one, so 0 means the single book.
            Assert.Equal(0, Get(head, ref pos, 8));
            // The codebook sync pattern, then 16-bit dimensions and 24-bit entries as Vorbis lays
            // them out.
            Assert.Equal(0x564342, Get(head, ref pos, 24));
            Assert.Equal(dimensions, Get(head, ref pos, 16));
            Assert.Equal(entries, Get(head, ref pos, 24));
        }
    }
}
