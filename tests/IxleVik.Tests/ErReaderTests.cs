using System;
using System.IO;
using System.Text;
using IxleVik.ErPort;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The Elden Ring data-format readers, each on an input built in memory.</summary>
    public class ErReaderTests
    {
        private static byte[] Bytes(int size, Action<BinaryWriter> fill)
        {
            var ms = new MemoryStream(new byte[size]);
            using (var w = new BinaryWriter(ms)) fill(w);
            return ms.ToArray();
        }

        private static void At(BinaryWriter w, long offset) => w.Seek((int)offset, SeekOrigin.Begin);

        [Fact]
        public void Bnd4_ReturnsEachEntryWithIdNameAndBytes()
        {
            // Flags byte 0x74 (bit-reversed 0x2E): ids, names and the extra size field; 36-byte entries.
            byte[] bnd = Bytes(256, w =>
            {
                w.Write(Encoding.ASCII.GetBytes("BND4"));
                At(w, 12); w.Write(2);
                At(w, 32); w.Write(36L);
                At(w, 49); w.Write((byte)0x74);
                for (int i = 0; i < 2; i++)
                {
                    At(w, 64 + i * 36 + 8);
                    w.Write(3L); w.Write(3L); w.Write((uint)(200 + i * 8)); w.Write(10 + i); w.Write((uint)(160 + i * 16));
                    At(w, 160 + i * 16); w.Write(Encoding.ASCII.GetBytes($"f{i}.tae\0"));
                    At(w, 200 + i * 8); w.Write(new byte[] { (byte)(i + 1), 2, 3 });
                }
            });

            var files = ErContainers.OpenBnd(bnd);

            Assert.Equal(2, files.Count);
            Assert.Equal(11, files[1].Id);
            Assert.Equal("f1.tae", files[1].Name);
            Assert.Equal(new byte[] { 2, 2, 3 }, files[1].Data);
        }

        [Fact]
        public void ParamRows_AreCutAtTheSpacingOfTheRowOffsets()
        {
            byte[] param = Bytes(128, w =>
            {
                At(w, 10); w.Write((ushort)2);
                At(w, 64); w.Write(7); w.Write(0); w.Write(120L);
                At(w, 88); w.Write(3); w.Write(0); w.Write(112L);
                At(w, 112); w.Write(1.5f); w.Write(33);
                At(w, 120); w.Write(2.5f); w.Write(44);
            });

            var rows = ErParam.Rows(param);

            Assert.Equal(new[] { 7, 3 }, rows.Keys);
            Assert.Equal(8, rows[7].Length);
            Assert.Equal(2.5f, BitConverter.ToSingle(rows[7], 0));
            Assert.Equal(33, BitConverter.ToInt32(rows[3], 4));
        }

        [Fact]
        public void Tae_ReadsAnimationImportAndEvent()
        {
            byte[] tae = Bytes(320, w =>
            {
                w.Write(Encoding.ASCII.GetBytes("TAE "));
                At(w, 7); w.Write((byte)0xFF);
                At(w, 84); w.Write(1); w.Write(96L);
                At(w, 96); w.Write(30010L); w.Write(112L);
                At(w, 112); w.Write(160L);
                At(w, 136); w.Write(200L); w.Write(1);
                At(w, 160); w.Write(224L); w.Write(228L); w.Write(232L);
                At(w, 200); w.Write(1L); w.Write(300L);
                At(w, 224); w.Write(1.5f); w.Write(2.0f); w.Write(96L); w.Write(256L);
                At(w, 256); w.Write(42);
                At(w, 308); w.Write(5);
            });

            var anims = ErTae.Parse(tae);

            var a = Assert.Single(anims);
            Assert.Equal(30010L, a.Id);
            Assert.Equal(5, a.ImportFrom);
            var e = Assert.Single(a.Events);
            Assert.Equal((96, 1.5, 2.0, 16), (e.Type, e.Start, e.End, e.Params.Length));
            Assert.Equal(42, e.S32(0));
        }

        [Fact]
        public void ErPy_RoundsAndFormatsAsPythonDoes()
        {
            Assert.Equal(2.67, ErPy.Round(2.675, 2));   // stored just below the half
            Assert.Equal(0.12, ErPy.Round(0.125, 2));   // an exact tie goes to even
            Assert.Equal("-0.00", ErPy.F(-0.001, 2));
            Assert.Equal("0.05", ErPy.F(0.05, 2));
            Assert.Equal("2", ErPy.F(1.5, 0));
            Assert.Equal(2, ErPy.RoundInt(2.5));
            Assert.Equal(-4, ErPy.FloorDiv(-7, 2));
            Assert.Equal(12.5, ErPy.ParseFloat("12.50"));
        }
    }
}
