using System;
using System.IO;
using System.Text;
using CaldeNia.Anim;
using CaldeNia.Sim;
using Xunit;

// ErData is static, and other classes load their own tables into it: no two classes run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxleVik.Tests
{
    // The game's own Player stands in the global namespace, which outranks a using.
    using Player = CaldeNia.Sim.Player;

    /// <summary>The CaldeNia sim on a small data file built here in the format ErData reads
    /// (one weapon with a light attack, a roll, and the six swaps), and the chooser on a small
    /// animation bank. One class, because ErData is static.</summary>
    public class SimTests
    {
        const int Weapon = 0;
        const string Idle = "a000_000000", RollClip = "a000_027000";

        /// <summary>
        /// EHDT version 5, field for field as ErData.Load reads it. The roll carries the body 3 m
        /// forward over its 30 frames and is intangible from frame 2 to 14; the light attack's one
        /// hit is live from frame 10 to 14.
        /// </summary>
        static SimTests()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            void Str(string s) { var b = Encoding.UTF8.GetBytes(s); w.Write((uint)b.Length); w.Write(b); }
            void Rows(params float[][] rows) { w.Write((uint)rows.Length); foreach (var r in rows) foreach (var v in r) w.Write(v); }
            void Action(byte tag, byte a, byte b, byte c, string source, float total, float cancel, float iframesTo, float[][] motion, params float[][] hitBlade)
            {
                w.Write(new[] { tag, a, b, c });
                Str("act"); Str(source);
                w.Write(total);
                for (var i = 0; i < 9; i++) w.Write(cancel); // input, input dodge, then the seven cancels
                w.Write(2f); w.Write(iframesTo); w.Write((byte)0); w.Write(0f);
                w.Write((uint)(hitBlade.Length > 0 ? 1 : 0));
                if (hitBlade.Length > 0)
                {
                    foreach (var v in new[] { 10f, 14f, 1f, 0f, 15f, 0f, 0.3f }) w.Write(v);
                    Rows(hitBlade); w.Write((byte)ThrowKind.None);
                }
                w.Write((byte)0);
                Rows(); Rows(); Rows(motion); Rows();
                for (var i = 0; i < 4; i++) w.Write(0f);
                w.Write((byte)0); w.Write(0f); w.Write(0f);
            }
            w.Write(Encoding.ASCII.GetBytes("EHDT")); w.Write(5u);
            foreach (var v in new[] { 1.5f, 4.5f, 4f, 4f, 6.5f, 1f, 3f, 100f, 100f }) w.Write(v);
            foreach (var v in new uint[] { Weapon, 1, 2, 3 }) w.Write(v); // default weapon, shield, fist, torch
            w.Write(4u);
            foreach (var name in new[] { "Sword", "Shield", "Fist", "Torch" }) { Str(name); w.Write((byte)1); w.Write(100f); w.Write(3f); w.Write((byte)0); w.Write((byte)0); }
            var forward = new float[31][];
            for (var i = 0; i <= 30; i++) forward[i] = new[] { 0f, 0f, i * 0.1f };
            w.Write(2u);
            Action((byte)ActionTag.Roll, (byte)Load.Medium, (byte)Dir.Front, 0, RollClip, 30, 20, 14, forward);
            Action((byte)ActionTag.Attack, Weapon, 0, (byte)AttackKind.Light1, "a030_003000", 40, 25, 0, new float[0][],
                new[] { 0.5f, 1f, 0.5f, 0.5f, 2f, 0.5f }, new[] { -0.5f, 1f, 0.5f, -0.5f, 2f, 0.5f });
            w.Write(0u);
            for (var i = 0; i < 6; i++) { Str(Idle); Str(Idle); foreach (var v in new[] { 10f, 10f, 5f, 20f }) w.Write(v); }
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, ms.ToArray());
            ErData.Load(path);
        }

        static readonly Button Tap = new Button { Pressed = true, Held = true, Released = true };

        static void Step(Player p, Input inp = default) => p.Step(inp, BlockLevel.Flat(), null, false);

        [Fact]
        public void Player_RollsOnADodgeTapThenSwingsOnALightPress()
        {
            var p = new Player(Vec3.Zero);
            Step(p, new Input { Mv = new Vec2(0, 1), Dodge = Tap });
            Assert.Equal(ActionId.Roll(Load.Medium, Dir.Front), p.Act.Id);
            Assert.Equal(100f - 12f, p.Stamina);
            var iframes = 0;
            while (p.State == StateKind.Act) { if (p.Invincible()) iframes++; Step(p); }
            // Frames 2 to 14 at half a frame a step; the roll's own motion carries it 3 m.
            Assert.Equal(24, iframes);
            Assert.Equal(3f, p.Pos.Z, 3);

            Step(p, new Input { Light = Tap });
            Assert.Equal(ActionId.Attack(new Moveset(Weapon, false), AttackKind.Light1), p.Act.Id);
            var live = 0;
            while (p.State == StateKind.Act) { if (p.ActiveHitNow() != null) live++; Step(p); }
            Assert.Equal(8, live);
            Assert.Equal(StateKind.Ground, p.State);
        }

        [Fact]
        public void PoseState_ReadsBackWhatItWroteAndAdvancesTheAction()
        {
            var p = new Player(Vec3.Zero);
            Step(p, new Input { Light = Tap });
            for (var i = 0; i < 6; i++) Step(p);
            var copy = new Player(new Vec3(5, 0, 5));

            Assert.True(PoseState.Read(PoseState.Write(p), copy));
            Assert.Equal(PoseState.Write(p), PoseState.Write(copy));
            PoseState.Advance(copy, 1f / 60);
            Assert.Equal(p.Act.F + 0.5f, copy.Act.F);
            Assert.False(PoseState.Read(new byte[] { 1, 2 }, copy));
        }
        [Fact]
        public void Chooser_ShowsTheIdleThenFadesIntoTheRollOverItsBlend()
        {
            // A bank of one bone (the pelvis, positioned) and two clips of two frames: the idle
            // with the pelvis at 1 m, the roll at 0.5 m blending in over 6 frames (0.2 s).
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("EHAN")); w.Write(2u); w.Write(1u); w.Write(2u);
            w.Write((byte)6); w.Write(Encoding.ASCII.GetBytes("Pelvis"));
            foreach (var v in new[] { 0f, 0f, 0f, 0f, 0f, 0f, 1f }) w.Write(v);
            w.Write(1u); w.Write((ushort)0);
            foreach (var (name, blend, y) in new[] { (Idle, 0f, 1f), (RollClip, 6f, 0.5f) })
            {
                w.Write((byte)name.Length); w.Write(Encoding.ASCII.GetBytes(name)); w.Write(blend); w.Write(2u);
                for (var f = 0; f < 2; f++) { foreach (short q in new short[] { 0, 0, 0, 32767 }) w.Write(q); w.Write(0f); w.Write(y); w.Write(0f); }
            }
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, ms.ToArray());
            var chooser = new Chooser(Clips.Load(path));
            var p = new Player(Vec3.Zero);

            Assert.True(chooser.Update(p, 0f, 1f / 60, 0f));
            Assert.Equal(Idle, chooser.Clip);
            Step(p, new Input { Mv = new Vec2(0, 1), Dodge = Tap });
            chooser.Update(p, 0.1f, 0.1f, 0f);
            Assert.Equal(RollClip, chooser.Clip);
            Assert.Equal(0.75f, chooser.Shown.Pos[0].y, 3);
            chooser.Update(p, 0.2f, 0.1f, 0f);
            Assert.Equal(0.5f, chooser.Shown.Pos[0].y, 3);
        }
    }
}
