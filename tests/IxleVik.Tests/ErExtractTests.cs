/*
 * Builds small binary game files in memory, then runs them through the extractor, exporter,
 * loader, baker and unpacker and checks the numbers that come out. The files are binders, param
 * tables, animation event files, a tagfile skeleton and tagfile clips. Every writer goes through
 * Build and At: At grows the stream with zeros and seeks, so each format is laid out by absolute
 * offsets and any byte not written stays zero. Game() gives the path-keyed dictionary that the
 * first two tests hand to ErExtract.Source. The unpack test instead writes real files, with an
 * RSA-encrypted index and AES-encrypted data, into a temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using CaldeNia.Sim;
using IxleVik.ErPort;
using Xunit;

namespace IxleVik.Tests
{
    /// <summary>The Elden Ring data build on a small made-up game: its archives unpacked, its
    /// moves extracted and exported, and the tables loaded back as the engine loads them.</summary>
    public class ErExtractTests
    {
        /// <summary>
        /// Runs fill on a writer over a fresh stream and returns every byte written, gaps included.
        /// </summary>
        private static byte[] Build(Action<BinaryWriter> fill)
        {
            var ms = new MemoryStream();
            // Disposing the writer closes the MemoryStream, but ToArray still returns its contents
            // afterwards.
            using (var w = new BinaryWriter(ms)) fill(w);
            return ms.ToArray();
        }

        /// <summary>
        /// Seeks to an absolute offset, first lengthening the stream with zero bytes if it is
        /// shorter, so a later seek never lands past the end.
        /// </summary>
        private static void At(BinaryWriter w, long offset)
        {
            if (w.BaseStream.Length < offset) w.BaseStream.SetLength(offset);
            w.Seek((int)offset, SeekOrigin.Begin);
        }

        /// <summary>A BND4 with ANSI names, ids and the extra size field (flags 0x74).</summary>
        private static byte[] Bnd(params (string Name, byte[] Data)[] files) => Build(w =>
        {
            // The header is 64 bytes and is followed by 36-byte entries, then the names, then the
            // data. For example, files "a" and "bc" give names = 64 + 72 = 136 and data = 136 + 2
            // + 3 = 141.
            int names = 64 + files.Length * 36, data = names + files.Sum(f => f.Name.Length + 1);
            w.Write(Encoding.ASCII.GetBytes("BND4"));
            // The file count goes at offset 12, the entry size at 32 and the flags byte at 49.
            At(w, 12); w.Write(files.Length);
            At(w, 32); w.Write(36L);
            At(w, 49); w.Write((byte)0x74);
            for (int i = 0; i < files.Length; i++)
            {
                At(w, 64 + i * 36 + 8);
                // Each entry's first 8 bytes stay zero, then the data length twice, the data
                // offset, the index as id, and the name offset.
                w.Write((long)files[i].Data.Length); w.Write((long)files[i].Data.Length); w.Write((uint)data); w.Write(i); w.Write((uint)names);
                At(w, names); w.Write(Encoding.ASCII.GetBytes(files[i].Name + "\0"));
                At(w, data); w.Write(files[i].Data);
                // Both cursors move past this file's name (with its terminator) and data, ready
                // for the next entry.
                names += files[i].Name.Length + 1; data += files[i].Data.Length;
            }
        });

        /// <summary>A param of 256-byte rows.</summary>
        private static byte[] Param(params (int Id, Action<BinaryWriter> Fill)[] rows) => Build(w =>
        {
            // Rows start after the 64-byte header and the 24-byte row entries; for one row that is
            // 88.
            int first = 64 + rows.Length * 24;
            // The first int is the offset where the rows end, which is also the file's length: 88
            // + 256 = 344 for one row.
            w.Write(first + rows.Length * 256);
            At(w, 10); w.Write((ushort)rows.Length);
            for (int i = 0; i < rows.Length; i++)
            {
                // Each row entry holds the id, a zero int and the row's offset as a long.
                At(w, 64 + i * 24); w.Write(rows[i].Id); w.Write(0); w.Write((long)(first + i * 256));
                // Seeking first to the row's end makes the stream cover all 256 bytes however few
                // Fill writes; the writer is then left at the row's start for Fill.
                At(w, first + i * 256 + 256); At(w, first + i * 256); rows[i].Fill(w);
            }
        });

        private static Action<BinaryWriter> Fields(params (int At, object Value)[] fields) => w =>
        {
            // The row start is the writer's position when the lambda runs, which Param sets just
            // before calling it.
            long row = w.BaseStream.Position;
            foreach (var (at, v) in fields)
            {
                w.Seek((int)(row + at), SeekOrigin.Begin);
                // A value that is not a float, short or byte is unboxed as an int, so any other
                // boxed type would throw.
                if (v is float f) w.Write(f); else if (v is short s) w.Write(s); else if (v is byte b) w.Write(b); else w.Write((int)v);
            }
        };

        /// <summary>A 64-bit TAE: each clip id with the clip it takes its animation from (-1: its
        /// own) and its events (type, start and end in seconds, int parameters).</summary>
        private static byte[] Tae(params (long Id, int From, (int Type, float Start, float End, int[] Params)[] Events)[] anims) => Build(w =>
        {
            // Writes the magic, then the byte at offset 7, then the clip count and the 96 where
            // the clip table starts.
            w.Write(Encoding.ASCII.GetBytes("TAE ")); At(w, 7); w.Write((byte)0xFF);
            At(w, 84); w.Write(anims.Length); w.Write(96L);
            // Clip bodies follow the table of 16-byte (id, offset) pairs.
            long at = 96 + anims.Length * 16;
            for (int i = 0; i < anims.Length; i++)
            {
                var evs = anims[i].Events;
                At(w, 96 + i * 16); w.Write(anims[i].Id); w.Write(at);
                long table = at + 64;
                // A clip body points at its event table 64 bytes on, and at +24 holds a pointer to
                // +40 and the event count.
                At(w, at); w.Write(table); At(w, at + 24); w.Write(at + 40); w.Write(evs.Length);
                At(w, at + 40); w.Write(0L); w.Write(at + 48);
                // Only a clip borrowing another's animation gets the flag byte and the borrowed
                // id; -1 leaves both zero.
                if (anims[i].From >= 0) { At(w, at + 57); w.Write((byte)1); At(w, at + 60); w.Write(anims[i].From); }
                for (int e = 0; e < evs.Length; e++)
                {
                    // Event blocks follow the 24-byte event headers, 48 bytes each. For two events
                    // with table at 176, the blocks sit at 224 and 272.
                    long block = table + evs.Length * 24 + e * 48;
                    At(w, table + e * 24); w.Write(block); w.Write(block + 4); w.Write(block + 8);
                    // A block is start, end, type as a long, a pointer to its parameters just
                    // after it, and then the parameters.
                    At(w, block); w.Write(evs[e].Start); w.Write(evs[e].End); w.Write((long)evs[e].Type); w.Write(block + 24);
                    foreach (int p in evs[e].Params) w.Write(p);
                }
                // Each event takes 24 + 48 = 72 bytes, and a 16-byte gap follows. With table 176
                // and two events, the next clip starts at 336.
                at = table + evs.Length * 72 + 16;
            }
            // Lengthens the file 64 bytes past the last clip's end.
            At(w, at + 64);
        });

        /// <summary>A Havok tagfile: DATA, then ITEM entries (type, offset, count).</summary>
        private static byte[] Tagfile(byte[] data, params (int Off, int Count)[] items) => Build(w =>
        {
            // Section headers are big-endian ints: size with the 0x40000000 flag, where size
            // counts the 8 header bytes. Reversing GetBytes gives big-endian on a little-endian
            // machine.
            void Header(int size, string tag) { w.Write(BitConverter.GetBytes(0x40000000 | size).Reverse().ToArray()); w.Write(Encoding.ASCII.GetBytes(tag)); }
            Header(data.Length + 8, "DATA"); w.Write(data);
            Header(items.Length * 12 + 8, "ITEM");
            foreach (var (off, count) in items) { w.Write(0); w.Write(off); w.Write(count); }
        });

        private static readonly string[] Bones = { "RootPos", "Pelvis", "Spine", "Spine1", "Spine2", "Neck", "Head",
            "R_Clavicle", "R_UpperArm", "R_Forearm", "R_Hand", "R_Weapon", "L_Hand", "L_Weapon", "L_Foot", "R_Foot" };

        /// <summary>A chain of bones, each 0.1 up from its parent.</summary>
        private static byte[] Skeleton()
        {
            int n = Bones.Length;
            // The three items are the parent indices, a zero region and the transforms.
            var items = new List<(int, int)> { (0, n), (32, n), (32 + n * 16, n) };
            byte[] data = Build(w =>
            {
                // Parent of bone i is i - 1, so bone 0 gets -1 and the bones form one chain.
                // Sixteen shorts fill bytes 0 to 31 exactly.
                for (int i = 0; i < n; i++) w.Write((short)(i - 1));
                At(w, 32 + n * 16);
                // Each 48-byte transform is translation (0, 0.1, 0, 0) and rotation (0, 0, 0, 1);
                // At skips the remaining 16 zero bytes.
                for (int i = 0; i < n; i++) { w.Write(0f); w.Write(0.1f); w.Write(0f); w.Write(0f); w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f); At(w, 32 + n * 16 + (i + 1) * 48); }
                // One name item per string: "skeleton" first, then each bone, with its offset and
                // length including the terminator.
                foreach (string s in new[] { "skeleton" }.Concat(Bones)) { items.Add(((int)w.BaseStream.Position, s.Length + 1)); w.Write(Encoding.ASCII.GetBytes(s + "\0")); }
            });
            return Tagfile(data, items.ToArray());
        }

        /// <summary>A spline-compressed clip holding the skeleton's pose, with root motion
        /// forward at `speed` metres a second.</summary>
        private static byte[] Clip(int frames, float speed = 0)
        {
            // Per-frame samples start after the 272-byte header and 32 bytes per bone: 800 for
            // sixteen bones.
            int n = Bones.Length, samples = 288 + n * 32;
            // At 30 frames a second, 31 frames last 1 s and 46 frames 1.5 s.
            float duration = (frames - 1) / 30f;
            byte[] data = Build(w =>
            {
                At(w, 24); w.Write(3); w.Write(duration); w.Write(n);
                At(w, 64); w.Write(frames); w.Write(1); w.Write(frames);
                At(w, 88); w.Write(1 / 30f); At(w, 96); w.Write(2L); At(w, 160); w.Write(3L);
                At(w, 212); w.Write(1f); At(w, 232); w.Write(1f); w.Write(0f); w.Write(duration);
                At(w, 272);
                for (int i = 0; i < n; i++) w.Write(new byte[] { 5 << 2, 0b111, 0b1111, 0 });
                // Each bone's static value repeats the skeleton's pose: 0.1 up, identity rotation.
                for (int i = 0; i < n; i++) { w.Write(0f); w.Write(0.1f); w.Write(0f); w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f); }
                At(w, samples);
                // Root motion moves along negative z by speed/30 each frame; at speed 5, frame 30
                // sits at -5.
                for (int f = 0; f < frames; f++) { w.Write(0f); w.Write(0f); w.Write(-speed * f / 30f); w.Write(1f); }
            });
            return Tagfile(data, (0, 1), (176, 1), (256, 1), (272, n * 32), (samples, frames));
        }

        /// <summary>The made-up game: the Longsword (attack file a30) with two light attacks and a
        /// jump attack, its hit's numbers in the params, a light roll, a standing jump and a run to measure.</summary>
        private static Dictionary<string, byte[]> Game() => new Dictionary<string, byte[]>
        {
            ["regulation.bin"] = Bnd(
                ("N:\\param\\EquipParamWeapon.param", Param((2000000, Fields((0x00, 100), (0x0C, 3.5f), (0xC8, (short)120), (0xE5, (byte)30), (0xE7, (byte)3))))),
                ("N:\\param\\BehaviorParam_PC.param", Param((100100310, Fields((9, (byte)0), (12, 7000), (20, 22))))),
                ("N:\\param\\AtkParam_Pc.param", Param((7000, Fields((0x00, 0.25f), (0x44, 0.1f), (0xA4, (short)150), (0xB0, (short)40)))))),
            ["chr/c0000.anibnd.dcx"] = Bnd(
                ("skeleton.hkx", Skeleton()),
                ("a000.tae", Tae((27000, -1, new[] { (67, 0.1f, 0.4f, new int[0]) }))),
                ("a000_027000.hkx", Clip(31)), ("a000_202000.hkx", Clip(31)), ("a000_020100.hkx", Clip(31, 5f)),
                ("a030.tae", Tae((30000, -1, new[] { (1, 0.3f, 0.5f, new[] { 0, 0, 310 }), (0, 0.8f, 1.2f, new[] { 4 }) }),
                    (30010, 30000, new (int, float, float, int[])[0]), (30610, -1, new[] { (1, 0.2f, 0.4f, new[] { 0, 0, 310 }) }))),
                ("a030_030000.hkx", Clip(46))),
        };

        /// <summary>
        /// Runs Game() through gathering, generation, export and loading, then checks the loaded
        /// tables against the event times and param fields.
        /// </summary>
        [Fact]
        public void ExtractAndExport_GiveTablesTheEngineLoads()
        {
            var source = new ErExtract.Source(Game());
            var gathered = ErExtract.Gather(source, null);
            // A unique temporary file, deleted in the finally whether Load succeeds or throws.
            string path = Path.Combine(Path.GetTempPath(), $"erextract-{Guid.NewGuid():N}.bin");
            // An air arm that is None for a weapon is left out, as in the other tables.
            string text = ErExtract.Generate(source, gathered)
                .Replace("Some(match (w, heavy, two_hand) {\n", "Some(match (w, heavy, two_hand) {\n        (1, true, true) => None,\n")
                .Replace("Option<AirAttackDef> {\n    Some(match w {\n", "Option<AirAttackDef> {\n    Some(match w {\n        1 => None,\n");
            File.WriteAllBytes(path, ErExport.Export(text));
            try { ErData.Load(path); } finally { File.Delete(path); }

            Assert.Equal(ErExtract.Weapons.Length, ErData.Weapons.Length);
            var sword = ErData.Weapons[ErData.DEFAULT_WEAPON];
            Assert.Equal(("Longsword", 30, 120f, 3.5f), (sword.Name, (int)sword.Category, sword.Attack, sword.Weight));
            Assert.Equal(new byte[] { 0, 3 }, sword.Stance);
            Assert.Equal("Torch", ErData.Weapons[ErData.TORCH].Name);
            Assert.Equal(5f, ErData.RUN_SPEED, 3);

            var light = ErData.Attack(ErData.DEFAULT_WEAPON, false, AttackKind.Light1);
            // Total 45 is the 46-frame clip less one. CancelLight 24 is the 0.8 s event times 30.
            Assert.Equal(("a030_030000", 45f, 24f), (light.Source, light.Total, light.CancelLight));
            var hit = Assert.Single(light.Hits);
            // From and To come from the 0.3 s to 0.5 s event: 9 and 15. Mv 1.5 matches the short
            // 150, Radius the 0.25 float and GuardDamage the 40 in AtkParam, and Stamina the 22 in
            // BehaviorParam.
            Assert.Equal((9f, 15f, 1.5f, 40f, 22f, 3f, 0.25f), (hit.From, hit.To, hit.Mv, hit.GuardDamage, hit.Stamina, hit.Stop, hit.Radius));
            // One blade row a frame, 9 through 15: the blade runs along the weapon bone, 1.2 m up.
            Assert.Equal(7, hit.Blade.Length);
            // The 1.2 height matches the weapon bone: the twelfth link of the 0.1 chain.
            Assert.Equal(new[] { 0f, 1.2f, -0.18f, 0f, 1.2f, -0.9f }, hit.Blade[0].Select(v => MathF.Round(v, 3)));
            Assert.Null(ErData.Attack(ErData.DEFAULT_WEAPON, true, AttackKind.Light1));
            // Light2 plays Light1's clip under its own name, and Light1 chains on into it.
            var light2 = ErData.Attack(ErData.DEFAULT_WEAPON, false, AttackKind.Light2);
            Assert.Equal(("a030_030010", 45f), (light2.Source, light2.Total));
            Assert.Equal(2, light.ChainLightSwing);
            // The one-handed heavy jump attack, looked up as the engine does: weapon, grip, kind.
            var air = ErData.Air(ErData.DEFAULT_WEAPON, false, 1);
            // 0.2 s and 0.4 s at 30 frames a second give 6 and 12.
            Assert.Equal(("a030_030610", 6f, 12f, 22f), (air.Source, air.From, air.To, air.Stamina));

            var roll = ErData.Action(ActionId.Roll(Load.Light, Dir.Front));
            // The roll's 0.1 s to 0.4 s event gives frames 3 to 12.
            Assert.Equal(("a000_027000", 3f, 12f), (roll.Source, roll.IframesFrom, roll.IframesTo));
            Assert.Null(ErData.Action(ActionId.Roll(Load.Heavy, Dir.Front)));
            Assert.Equal(6, ErData.Swaps.Length);

            // The clips the data names are baked beside it.
            var anims = new MemoryStream();
            ErBake.WriteLean(source, ErBake.ClipNames(source, gathered), anims);
            // Bakes the clips that the gathered data names into a stream, then reads them back.
            var baked = ErBake.ReadOld(anims.ToArray());
            Assert.Equal(46, baked.Clips["a030_030000"].Frames);
            // Clip 30010 has no hkx of its own, yet gets 46 frames from the clip 30000 it borrows.
            Assert.Equal(46, baked.Clips["a030_030010"].Frames);
            Assert.Equal(31, baked.Clips["a000_027000"].Frames);
        }

        [Fact]
        public void Regulation_EncryptedWithTheFormatsKey_IsRead_AndOneThatIsNot_IsRefused()
        {
            var files = Game();
            // AES-256-CBC under the format's key, the IV in front, the binder zero-padded to whole blocks.
            byte[] plain = files["regulation.bin"], iv = RandomNumberGenerator.GetBytes(16);
            // Array.Resize pads with zeros; 1000 bytes would become 1008.
            Array.Resize(ref plain, (plain.Length + 15) / 16 * 16);
            using (var aes = Aes.Create())
            {
                aes.Key = Convert.FromHexString("99BF11EC21B731A7C7E3176DB39AC63EF9A1D44314845957F69AAD7A57199BA5");
                // The stored file is the 16-byte IV followed by the ciphertext.
                files["regulation.bin"] = iv.Concat(aes.EncryptCbc(plain, iv, PaddingMode.None)).ToArray();
            }

            var sword = ErExtract.Gather(new ErExtract.Source(files), null).Item1.First(w => w.Name == "Longsword");
            Assert.Equal((30, 3, 120.0, 3.5), (sword.Category, sword.Stance2, sword.Attack, sword.Weight));

            // Sixty-four zero bytes fail to read as the binder, and the constructor must throw.
            files["regulation.bin"] = new byte[64];
            Assert.Throws<InvalidDataException>(() => new ErExtract.Source(files));
        }

        /// <summary>A BHD5 index of one file, with that file's AES key over its first 16 bytes.</summary>
        private static byte[] Bhd5(string path, int size, byte[] key) => Build(w =>
        {
            // Header fields, then at offset 32 one bucket of one entry, the entry starting at 40.
            w.Write(Encoding.ASCII.GetBytes("BHD5")); w.Write(255); w.Write(1); w.Write(116); w.Write(1); w.Write(32); w.Write(0);
            At(w, 32); w.Write(1); w.Write(40);
            // Stored size is rounded up to 16 beside the real size. The key pointer is 0 when the
            // file is unencrypted.
            w.Write(ErArchives.Hash(path)); w.Write((size + 15) / 16 * 16); w.Write(size); w.Write(0L); w.Write(0L); w.Write(key == null ? 0L : 80L);
            // The key record is the key, one range, and that range's start 0 and end 16.
            if (key != null) { w.Write(key); w.Write(1); w.Write(0L); w.Write(16L); }
        });

        private static byte[] Bdt(byte[] file, byte[] key)
        {
            // Pads to whole 16-byte blocks with zeros, for example 20 bytes to 32.
            var data = new byte[(file.Length + 15) / 16 * 16];
            file.CopyTo(data, 0);
            if (key != null)
            {
                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    // Only the first block is encrypted, in ECB mode, as the index's single range
                    // says.
                    aes.EncryptEcb(data.AsSpan(0, 16), data.AsSpan(0, 16), PaddingMode.None);
                }
            }
            return data;
        }

        /// <summary>
        /// Lays out a game folder on disk and checks that Unpack returns each archived file and
        /// regulation.bin by path.
        /// </summary>
        [Fact]
        public void Unpack_ReadsTheArchivesFilesOpeningAnEncryptedIndexWithTheExecutablesKey()
        {
            string game = Path.Combine(Path.GetTempPath(), $"ergame-{Guid.NewGuid():N}");
            Directory.CreateDirectory(Path.Combine(game, "sd"));
            try
            {
                byte[] binder = Encoding.ASCII.GetBytes("the player's animations, 35 bytes"), key = RandomNumberGenerator.GetBytes(16);
                byte[] bank = Build(w => { w.Write(Encoding.ASCII.GetBytes("BKHD")); w.Write(0); });
                File.WriteAllBytes(Path.Combine(game, "regulation.bin"), new byte[] { 1, 2, 3 });
                // The index is encrypted with a private key whose public half sits in the executable.
                RSAParameters p;
                string pem;
                using (var rsa = RSA.Create(1024))
                {
                    p = rsa.ExportParameters(true);
                    pem = rsa.ExportRSAPublicKeyPem();
                }
                byte[] plain = Bhd5("chr/c0000.anibnd.dcx", binder.Length, key);
                // Resizing to 127 bytes keeps the number below any 1024-bit modulus, which is at
                // least 2^1023.
                Array.Resize(ref plain, 127);
                // Raises the index to the private exponent, so only the public key recovers it.
                byte[] cipher = BigInteger.ModPow(new BigInteger(plain, true, true), new BigInteger(p.D, true, true), new BigInteger(p.Modulus, true, true)).ToByteArray(true, true);
                // ToByteArray drops leading zeros, so the result is left-padded back to the
                // 128-byte block.
                File.WriteAllBytes(Path.Combine(game, "Data0.bhd"), new byte[128 - cipher.Length].Concat(cipher).ToArray());
                File.WriteAllBytes(Path.Combine(game, "Data0.bdt"), Bdt(binder, key));
                // The public key's PEM text is embedded in the executable's bytes, where the
                // unpacker is to find it.
                File.WriteAllText(Path.Combine(game, "eldenring.exe"), "MZ\0\0" + pem + "\0\0");
                // The sound index carries no key, so its data stays plain.
                File.WriteAllBytes(Path.Combine(game, "sd", "sd.bhd"), Bhd5("/enus/cs_main.bnk", bank.Length, null));
                File.WriteAllBytes(Path.Combine(game, "sd", "sd.bdt"), Bdt(bank, null));

                var files = ErUnpacker.Unpack(game, null);

                // The sound file's key gets its folder's name in front, and regulation.bin is read
                // as it lies.
                Assert.Equal(new[] { "chr/c0000.anibnd.dcx", "regulation.bin", "sd/enus/cs_main.bnk" }, files.Keys.OrderBy(k => k, StringComparer.Ordinal));
                // The returned bytes equal the unpadded original, so the stored size, not the
                // padded one, decides the length.
                Assert.Equal(binder, files["chr/c0000.anibnd.dcx"]);
                Assert.Equal(bank, files["sd/enus/cs_main.bnk"]);
            }
            finally { Directory.Delete(game, true); }
        }
    }
}
