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

    /// <summary>The CaldeNia chooser on a small animation bank, over the made-up game's data that the mod's own
    /// exporter wrote (its roll, the light one, is the clip a000_027000).</summary>
    [Collection("Host")]
    public class SimTests
    {
        const string Idle = "a000_000000", RollClip = "a000_027000";

        public SimTests(BootedGame game) { }

        static readonly Button Tap = new Button { Pressed = true, Held = true, Released = true };

        static void Step(Player p, Input inp = default) => p.Step(inp, BlockLevel.Flat(), null, false);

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
            MadeUpData.With(() =>
            {
                var p = new Player(Vec3.Zero) { Load = Load.Light };

                Assert.True(chooser.Update(p, 0f, 1f / 60, 0f));
                Assert.Equal(Idle, chooser.Clip);
                Step(p, new Input { Mv = new Vec2(0, 1), Dodge = Tap });
                chooser.Update(p, 0.1f, 0.1f, 0f);
                Assert.Equal(RollClip, chooser.Clip);
                Assert.Equal(0.75f, chooser.Shown.Pos[0].y, 3);
                chooser.Update(p, 0.2f, 0.1f, 0f);
                Assert.Equal(0.5f, chooser.Shown.Pos[0].y, 3);
            });
        }
    }
}
