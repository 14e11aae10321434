using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IxleVik.ErPort
{
    /// <summary>Reads the player's moves out of the game files (the regulation's params, the
    /// TAE timelines, the hkx clips and the skeleton) and writes them as the Rust tables that
    /// ErExport turns into the data file: the weapons, the base actions and reactions, each
    /// weapon's attacks and air attacks, the swaps and the Ash of War parts.</summary>
    public static class ErExtract
    {
        /// <summary>
        /// TAE event types read here, as the player's timelines number them: the jump table that
        /// opens a cancel (its first parameter names which), an attack behaviour and a thrown
        /// one (their third parameter is the behaviour judge), the intangible window and the
        /// blend into the clip.
        /// </summary>
        const int EVENT_JUMP_TABLE = 0;
        const int EVENT_ATTACK = 1;
        const int EVENT_BULLET = 2;
        const int EVENT_BLEND = 16;
        const int EVENT_INVINCIBLE = 67;
        /// <summary>
        /// Jump tables that open the attack, guard, dodge and move cancels.
        /// </summary>
        const int JUMP_TABLE_ATTACK = 4;
        const int JUMP_TABLE_GUARD = 7;
        const int JUMP_TABLE_DODGE = 11;
        const int JUMP_TABLE_MOVE = 26;

        /// <summary>
        /// Byte offsets in the param rows read here. BehaviorParam_PC rows are keyed 100000000 +
        /// variation × 1000 + judge; a reference type of 0 at byte 9 points at the AtkParam_Pc row
        /// whose id is at 12.
        /// </summary>
        const int BEHAVIOR_ROW = 100000000;
        const int BEHAVIOR_STAMINA = 20;
        const int ATTACK_RADIUS = 0;
        const int ATTACK_STOP = 68;
        const int ATTACK_MOTION = 164;
        const int ATTACK_GUARD = 176;
        const int WEAPON_VARIATION = 0;
        const int WEAPON_WEIGHT = 12;
        const int WEAPON_ATTACK = 200;
        const int WEAPON_CATEGORY = 229;
        const int WEAPON_STANCE_ONE = 230;
        const int WEAPON_STANCE_TWO = 231;
        /// <summary>
        /// The regulation's AES-256 key, the file format's own.
        /// </summary>
        static readonly byte[] RegulationKey =
        {
            0x99, 0xBF, 0xFC, 0x36, 0x6A, 0x6B, 0xC8, 0xC6, 0xF5, 0x82, 0x7D, 0x09, 0x36, 0x02, 0xD6, 0x76,
            0xC4, 0x28, 0x92, 0xA0, 0x1C, 0x20, 0x7F, 0xB0, 0x24, 0xD3, 0xAF, 0x4E, 0x49, 0x3F, 0xEF, 0x99,
        };
        /// <summary>
        /// Reach of a hit whose row the regulation lacks, so the swing still connects.
        /// </summary>
        const double DEFAULT_RADIUS = 0.3;

        /// <summary>The weapons of the table, in its order, with the regulation row each one's
        /// numbers are read from: the moveset classes, the added movesets, then the shield. Names are
        /// the data's, which the engine's menu shows under others (CaldeNia.Settings.DataName).</summary>
        public static readonly (string Name, int Id)[] Weapons = new (string, int)[]
        {
            ("Dagger", 1000000), ("Erdsteel Dagger", 1140000), ("Smithscript Dagger", 62500000), ("Longsword", 2000000),
            ("Warhawk's Talon", 2540000), ("Carian Knight's Sword", 2190000), ("Milady", 67500000), ("Claymore", 3180000),
            ("Inseparable Sword", 3040000), ("Greatsword", 4000000), ("Rapier", 5000000), ("Heavy Thrusting Sword", 6000000),
            ("Great Epee", 6000000), ("Curved Sword", 7000000), ("Shamshir", 7030000), ("Curved Greatsword", 8000000),
            ("Zamor Curved Sword", 8100000), ("Uchigatana", 9000000), ("Serpentbone Blade", 9060000), ("Meteoric Ore Blade", 9070000),
            ("Great Katana", 66500000), ("Rakshasa's Great Katana", 66520000), ("Twinblade", 10000000), ("Godskin Peeler", 10010000),
            ("Battle Axe", 14000000), ("Hand Axe", 14020000), ("Warped Axe", 14050000), ("Smithscript Axe", 14500000),
            ("Greataxe", 15000000), ("Crescent Moon Axe", 15010000), ("Club", 11000000), ("Morning Star", 11040000),
            ("Stone Club", 11060000), ("Flail", 13000000), ("Great Hammer", 12000000), ("Smithscript Hammer", 12500000),
            ("Colossal Weapon", 23000000), ("Short Spear", 16000000), ("Smithscript Spear", 16500000), ("Cross-Naginata", 16060000),
            ("Great Spear", 17000000), ("Halberd", 18000000), ("Banished Knight's Halberd", 18030000), ("Guardian's Swordspear", 18040000),
            ("Reaper", 19000000), ("Whip", 20000000), ("Fist", 21000000), ("Dryleaf Arts", 60500000),
            ("Dane's Footwork", 60510000), ("Claw", 22000000), ("Raptor Talons", 22030000), ("Beast Claw", 65500000),
            ("Torch", 24000000),
        }.Concat(ErMovesetsMore.Weapons.Select(m => (m.Name, m.Regulation)))
         .Append(("Shield", 30000000)).ToArray();

        /// <summary>
        /// Each AttackKind in ErExport's order: its clip id in the weapon's file held in one hand
        /// and in two, -1 where the grip has none. The left hand's and the paired attacks are
        /// one-handed only.
        /// </summary>
        static readonly (string Kind, int One, int Two)[] Kinds =
        {
            ("Light1", 30000, 40000), ("Light2", 30010, 40010), ("Light3", 30020, 40020), ("Light4", 30030, 40030),
            ("Light5", 30040, 40040), ("Light6", 30050, 40050), ("RunLight", 30200, 40200), ("RunHeavy", 30210, 40210),
            ("RollAttack", 30300, 40300), ("CrouchAttack", 30310, 40310), ("BackstepAttack", 30400, 40400),
            ("Heavy1Charge", 30500, 40500), ("Heavy1", 30505, 40505), ("Heavy2Charge", 30510, 40510), ("Heavy2", 30515, 40515),
            ("GuardCounter", 30700, 40700), ("JumpLightLand", 30620, 40620), ("JumpLightLandShort", 30625, 40625),
            ("JumpHeavyLand", 30640, 40640), ("JumpHeavyLandShort", 30645, 40645),
            ("LeftLight1", 31000, -1), ("LeftLight2", 31010, -1), ("LeftLight3", 31020, -1), ("LeftLight4", 31030, -1),
            ("LeftLight5", 31040, -1), ("LeftLight6", 31050, -1),
            ("PairedLight1", 34000, -1), ("PairedLight2", 34010, -1), ("PairedLight3", 34020, -1), ("PairedLight4", 34030, -1),
            ("PairedLight5", 34040, -1), ("PairedLight6", 34050, -1), ("PairedRun", 34200, -1), ("PairedRoll", 34300, -1),
            ("PairedBackstep", 34400, -1), ("PairedJumpLand", 34620, -1), ("PairedJumpLandShort", 34625, -1),
            ("Feint1", 30550, 40550), ("Feint2", 30560, 40560),
        };
        /// <summary>
        /// Air attacks, light then heavy, in one hand and in two; the paired one is one-handed.
        /// </summary>
        const int AIR_LIGHT = 30600;
        const int AIR_HEAVY = 30610;
        const int AIR_TWO_HAND = 10000;
        const int AIR_PAIRED = 34600;

        static readonly string[] Loads = { "Light", "Medium", "Heavy" }, Dirs = { "Front", "Back", "Left", "Right" };
        static readonly string[] Jumps = { "Stand", "Walk", "WalkBack", "WalkLeft", "WalkRight", "Run", "RunBack", "RunLeft", "RunRight", "Sprint" };

        /// <summary>The base actions: (arm of the table, file, clip id).</summary>
        public static readonly List<(string, string file, int id)> Base = BaseActions();
        /// <summary>What the body does when it is hit, guarding or not.</summary>
        public static readonly List<(string, string file, int id)> Reactions = ReactionActions();
        /// <summary>The swaps in SwapKind order: their start and end clips in a00.</summary>
        public static readonly List<(string, int a, int b)> Swaps = new List<(string, int, int)>
        {
            ("ToTwoHandRight", 43000, 43001), ("ToTwoHandLeft", 43010, 43011), ("ToOneHandFromRight", 43020, 43021),
            ("ToOneHandFromLeft", 43030, 43031), ("NextWeapon", 43100, 43101), ("NextLeft", 43110, 43111),
        };

        static List<(string, string, int)> BaseActions()
        {
            var l = new List<(string, string, int)>();
            // Rolls go by load, then direction: 27000 + 100 × load + direction.
            for (int load = 0; load < 3; load++)
                for (int dir = 0; dir < 4; dir++)
                {
                    l.Add(($"Roll(Load::{Loads[load]}, Dir::{Dirs[dir]})", "a00", 27000 + 100 * load + dir));
                    l.Add(($"CrouchRoll(Load::{Loads[load]}, Dir::{Dirs[dir]})", "a00", 327000 + 100 * load + dir));
                }
            l.Add(("Backstep", "a00", 27400));
            l.Add(("SprintStop", "a00", 22200));
            for (int j = 0; j < Jumps.Length; j++) l.Add(($"Jump(JumpKind::{Jumps[j]})", "a00", 202000 + j));
            l.Add(("LandLight", "a00", 202060));
            l.Add(("LandRun", "a00", 202061));
            l.Add(("LandSprint", "a00", 202062));
            l.Add(("LandHeavy", "a00", 202063));
            l.Add(("LandFall", "a00", 202064));
            for (int dir = 0; dir < 4; dir++) l.Add(($"LandStrafeWalk(Dir::{Dirs[dir]})", "a00", 202070 + dir));
            for (int dir = 0; dir < 4; dir++) l.Add(($"LandStrafe(Dir::{Dirs[dir]})", "a00", 202080 + dir));
            l.Add(("UseItem", "a00", 50000));
            l.Add(("UseGrease", "a00", 50100));
            return l;
        }

        static List<(string, string, int)> ReactionActions()
        {
            // The guard clips are the shield style 0 ones; Chooser swaps in the other styles.
            var l = new List<(string, string, int)> { ("GuardHit", "a00", 19200), ("GuardBlow", "a00", 19220), ("GuardBreak", "a00", 19500) };
            string[] levels = { "Small", "Middle", "Large", "Knockdown" };
            for (int level = 0; level < 4; level++)
                for (int dir = 0; dir < 4; dir++)
                    l.Add(($"Hurt(HurtLevel::{levels[level]}, Dir::{Dirs[dir]})", "a00", 10000 + 100 * level + dir));
            return l;
        }

        /// <summary>A weapon as the regulation has it: its motion category (the file of its
        /// attacks) and the two stance files it idles and moves in, one hand then two.</summary>
        public class WeaponInfo
        {
            public string Name;
            public int Category, Stance1, Stance2, Variation;
            public double Attack, Weight;
            public string File;
        }

        public class Attack
        {
            public int Weapon, Kind;
            public bool TwoHand;
            public string File;
            public long Id;
        }

        public class Air
        {
            public int Weapon;
            public bool Heavy, TwoHand, Paired;
            public string File;
            public long Id;
        }

        /// <summary>The game files the extraction reads, opened: the regulation's params and the
        /// player's animation binders.</summary>
        public class Source
        {
            /// <summary>
            /// Clips by ClipName, such as "a000_020000".
            /// </summary>
            public readonly Dictionary<string, byte[]> Hkx = new Dictionary<string, byte[]>();
            public readonly Dictionary<int, byte[]> Behavior = new Dictionary<int, byte[]>();
            public readonly Dictionary<int, byte[]> Atk = new Dictionary<int, byte[]>();
            public readonly Dictionary<int, byte[]> WeaponRows = new Dictionary<int, byte[]>();
            /// <summary>
            /// TAE entries by file number, then by clip id.
            /// </summary>
            private readonly Dictionary<int, Dictionary<long, ErTae.Anim>> taes = new Dictionary<int, Dictionary<long, ErTae.Anim>>();
            private byte[] skeletonFile;
            private (List<string>, int[], (double[] t, double[] q)[])? skeleton;

            public Source(Dictionary<string, byte[]> files)
            {
                foreach (var kv in files)
                {
                    string name = kv.Key.ToLowerInvariant();
                    if (name == "regulation.bin") Params(kv.Value);
                    else if (name.StartsWith("chr/c0000") && name.Contains(".anibnd"))
                        foreach (var f in ErContainers.OpenBnd(kv.Value)) Entry(f);
                }
            }

            private void Params(byte[] regulation)
            {
                // The install's regulation is encrypted as its file format is, the same for every
                // install: AES-256-CBC under RegulationKey, the file's first 16 bytes being the IV.
                // Decrypted, or opened already, it is a DCX or a plain BND4.
                if (!IsBinder(regulation) && regulation.Length > 16)
                    using (var aes = Aes.Create())
                    {
                        aes.Mode = CipherMode.CBC;
                        aes.Padding = PaddingMode.None;
                        aes.Key = RegulationKey;
                        aes.IV = regulation.Take(16).ToArray();
                        using (ICryptoTransform d = aes.CreateDecryptor())
                            regulation = d.TransformFinalBlock(regulation, 16, (regulation.Length - 16) / 16 * 16);
                    }
                if (!IsBinder(regulation))
                    throw new InvalidDataException("regulation.bin is neither a binder nor one encrypted with the format's key");
                foreach (var f in ErContainers.OpenBnd(regulation))
                {
                    var rows = FileName(f.Name) switch
                    {
                        "equipparamweapon.param" => WeaponRows,
                        "behaviorparam_pc.param" => Behavior,
                        "atkparam_pc.param" => Atk,
                        _ => null,
                    };
                    if (rows != null) foreach (var r in ErParam.Rows(f.Data)) rows[r.Key] = r.Value;
                }
            }

            private void Entry(ErContainers.BndFile f)
            {
                string name = FileName(f.Name);
                // a030.tae holds file 30's timelines; a030_030000.hkx is one clip of it.
                if (name.EndsWith(".tae")) taes[Num(name.Substring(0, name.Length - 4))] = ErTae.Parse(f.Data).GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.Last());
                else if (name == "skeleton.hkx") skeletonFile = f.Data;
                else if (name.EndsWith(".hkx")) Hkx[name.Substring(0, name.Length - 4)] = f.Data;
            }

            private static bool IsBinder(byte[] d)
            {
                string magic = Encoding.ASCII.GetString(d, 0, Math.Min(4, d.Length));
                return magic == "BND4" || magic == "DCX\0";
            }

            private static string FileName(string path) => path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1).ToLowerInvariant();

            /// <summary>
            /// A TAE entry that only imports another's timeline stands for it. The chain is cut
            /// after eight steps, so a loop in the data ends.
            /// </summary>
            public ErTae.Anim AnimEntry(string file, long id)
            {
                int f = Num(file);
                for (int step = 0; step < 8; step++)
                {
                    if (!taes.TryGetValue(f, out var t) || !t.TryGetValue(id, out var a)) return null;
                    if (a.ImportFrom == null || a.Events.Count > 0) return a;
                    (f, id) = Split(a.ImportFrom.Value, f);
                }
                return null;
            }

            /// <summary>The clip a TAE entry plays, following what it takes its animation from,
            /// or null when the binders haven't got it.</summary>
            public string HkxName(string file, long id)
            {
                int f = Num(file);
                for (int step = 0; step < 8 && taes.TryGetValue(f, out var t) && t.TryGetValue(id, out var a)
                    && (a.HkxFrom ?? a.ImportFrom) is int from; step++)
                    (f, id) = Split(from, f);
                string name = ClipName(f, id);
                return Hkx.ContainsKey(name) ? name : null;
            }

            public (List<string>, int[], (double[] t, double[] q)[]) Skeleton()
            {
                if (skeletonFile == null) throw new InvalidDataException("the player's animations have no skeleton.hkx");
                if (skeleton == null)
                {
                    var (names, parents, pose) = ErHavok.Skeleton(skeletonFile);
                    skeleton = (names, parents, pose.Select(x => (new[] { x.P.X, x.P.Y, x.P.Z }, new[] { x.R.X, x.R.Y, x.R.Z, x.R.W })).ToArray());
                }
                return skeleton.Value;
            }
        }

        /// <summary>
        /// "a125" → 125. The file name may carry a leading zero ("a010").
        /// </summary>
        private static int Num(string file) => int.Parse(file.Substring(1));

        /// <summary>
        /// An id of 1000000 or more names its file too: 30030000 is clip 30000 of file 30.
        /// </summary>
        private static (int, long) Split(long full, int file) => full >= 1000000 ? ((int)(full / 1000000), full % 1000000) : (file, full);

        private static string ClipName(int file, long id) => $"a{file:000}_{id:000000}";
        /// <summary>
        /// ("a00", 20000) → "a000_020000": the file number in characters 1–3, the id from 5 on.
        /// </summary>
        public static string ClipName(string file, long id) => ClipName(Num(file), id);

        /// <summary>The hits of a timeline in time order: start and end frame, the behaviour
        /// judge, and 1 where the hit is thrown.</summary>
        public static IEnumerable<double[]> HitEvents(ErTae.Anim a) =>
            a.Events.Where(e => (e.Type == EVENT_ATTACK || e.Type == EVENT_BULLET) && e.Params.Length >= 12).OrderBy(e => e.Start)
                .Select(e => new[] { e.Start * 30, e.End * 30, e.S32(2), e.Type == EVENT_BULLET ? 1 : 0 });

        /// <summary>The frames the clip blends in over, from its timeline's blend event; 0 when
        /// it has none.</summary>
        public static double BlendFrames(Source src, string file, long id) =>
            src.AnimEntry(file, id)?.Events.FirstOrDefault(e => e.Type == EVENT_BLEND) is ErTae.Event e ? (e.End - e.Start) * 30 : 0;

        /// <summary>
        /// Blade length by weapon type, in metres; a type not listed gets a metre.
        /// </summary>
        static readonly Dictionary<string, double> BladeLength = new Dictionary<string, double>
        {
            { "Dagger", 0.35 }, { "Throwing Blade", 0.35 }, { "Straight Sword", 0.9 }, { "Greatsword", 1.3 },
            { "Colossal Sword", 1.7 }, { "Light Greatsword", 1.2 }, { "Thrusting Sword", 1.0 }, { "Heavy Thrusting Sword", 1.3 },
            { "Curved Sword", 0.9 }, { "Curved Greatsword", 1.4 }, { "Katana", 1.0 }, { "Great Katana", 1.3 },
            { "Twinblade", 1.6 }, { "Backhand Blade", 0.9 }, { "Axe", 0.7 }, { "Greataxe", 1.3 }, { "Hammer", 0.7 },
            { "Great Hammer", 1.2 }, { "Flail", 1.0 }, { "Colossal Weapon", 1.6 }, { "Spear", 2.0 }, { "Great Spear", 2.5 },
            { "Halberd", 2.2 }, { "Reaper", 2.0 }, { "Whip", 2.5 }, { "Fist", 0.15 }, { "Hand-to-Hand Art", 0.15 },
            { "Claw", 0.25 }, { "Beast Claw", 0.3 }, { "Torch", 0.6 }, { "Small Shield", 0.5 },
        };

        /// <summary>A weapon's blade as two points in its weapon bone's space: from the grip's end
        /// to the tip, along the bone's z axis.</summary>
        public static double[][] BladeOf(string weapon)
        {
            string type = ErMovesetsMore.TypeOf.TryGetValue(weapon, out string t) ? t : weapon;
            double len = BladeLength.TryGetValue(type, out double l) ? l : 1.0;
            return new[] { new[] { 0, 0, len * 0.2 }, new[] { 0, 0, len } };
        }

        private class HitRow
        {
            public double From, To, Mv = 1, GuardDamage, Stamina, Stop, Radius = DEFAULT_RADIUS;
            public int Throw;
            public List<double[]> Blade;
        }

        /// <summary>One action's timings and hits, in frames at 30 per second.</summary>
        private class Act
        {
            public string Name, Source;
            public double Total, InputFrom, Light, Heavy, Dodge, Jump, Guard, Move, Left, Stamina;
            public (double, double) Iframes, GuardWindow, ChainHeavy;
            public (double, double)? Charge;
            public (double, double, int) ChainLight;
            public bool JumpFrames;
            public readonly List<HitRow> Hits = new List<HitRow>();
            public readonly List<double[]> NoTurn = new List<double[]>(), Motion = new List<double[]>();

            /// <summary>The one-line ActionDef literal ErExport reads.</summary>
            public string Literal()
            {
                var s = new StringBuilder("ActionDef{");
                s.Append($"name: \"{Name}\", source: \"{Source}\", total: {N(Total)}, input_from: {N(InputFrom)}, input_dodge_from: {N(InputFrom)}, ");
                s.Append($"cancel_light: {N(Light)}, cancel_heavy: {N(Heavy)}, cancel_dodge: {N(Dodge)}, cancel_jump: {N(Jump)}, ");
                s.Append($"cancel_guard: {N(Guard)}, cancel_move: {N(Move)}, cancel_left: {N(Left)}, ");
                s.Append($"iframes: {T(Iframes.Item1, Iframes.Item2)}, jump_frames: {ErPy.Bool(JumpFrames)}, stamina: {N(Stamina)}, hits: [");
                s.Append(string.Join(", ", Hits.Select(h => $"Hit{{from: {N(h.From)}, to: {N(h.To)}, mv: {N(h.Mv)}, guard_damage: {N(h.GuardDamage)}, "
                    + $"stamina: {N(h.Stamina)}, stop: {N(h.Stop)}, radius: {N(h.Radius)}, blade: {Rows(h.Blade)}, throw: {h.Throw}}}")));
                s.Append($"], charge: {(Charge is (double from, double to) ? $"Some({T(from, to)})" : "None")}, no_turn: {Rows(NoTurn)}, turn: [], ");
                s.Append($"motion: {Rows(Motion)}, speed: [], guard: {T(GuardWindow.Item1, GuardWindow.Item2)}, ");
                s.Append($"chain_light: ({N(ChainLight.Item1)}, {N(ChainLight.Item2)}, {ChainLight.Item3}), chain_heavy: {T(ChainHeavy.Item1, ChainHeavy.Item2)}}}");
                return s.ToString();
            }
        }

        private static string N(double v) => ErPy.F(v, 3);
        private static string T(params double[] v) => "(" + string.Join(", ", v.Select(N)) + ")";
        private static string Rows(IEnumerable<double[]> rows) => "[" + string.Join(", ", rows.Select(T)) + "]";

        /// <summary>
        /// An action from its timeline and clip. Null when the binders have neither.
        /// </summary>
        private static Act Build(Source src, string name, string file, long id, int variation, bool left,
            double[][] blade, string clipFile, bool jump, bool charge)
        {
            ErTae.Anim tae = src.AnimEntry(file, id);
            string hkx = src.HkxName(clipFile, id);
            if (tae == null && hkx == null) return null;
            var anim = hkx == null ? null : new ErHavok.Animation(src.Hkx[hkx]);
            var events = tae?.Events ?? new List<ErTae.Event>();
            // The clip's own length; without a clip, the timeline's last event ends the action.
            double total = anim != null ? anim.FramesAt30() : events.Select(e => e.End * 30).DefaultIfEmpty(0).Max();
            var a = new Act { Name = name, Source = ClipName(clipFile, id), Total = total, JumpFrames = jump };
            if (tae != null)
                foreach (double[] ev in HitEvents(tae)) a.Hits.Add(HitOf(src, ev, variation, left, anim, blade));
            // A cancel opens where its jump table starts; an action without one plays out.
            double Opens(int table) => events.Where(e => e.Type == EVENT_JUMP_TABLE && e.Params.Length >= 4 && e.S32(0) == table)
                .Select(e => e.Start * 30).DefaultIfEmpty(total).Min();
            a.Light = a.Heavy = a.Left = Opens(JUMP_TABLE_ATTACK);
            a.Dodge = a.Jump = Opens(JUMP_TABLE_DODGE);
            a.Guard = Opens(JUMP_TABLE_GUARD);
            a.Move = Opens(JUMP_TABLE_MOVE);
            // Presses are kept for the next move once the first swing has landed.
            a.InputFrom = a.Hits.Count > 0 ? Math.Min(a.Hits[0].To, a.Light) : Math.Min(a.Light, a.Dodge);
            if (events.FirstOrDefault(e => e.Type == EVENT_INVINCIBLE) is ErTae.Event inv) a.Iframes = (inv.Start * 30, inv.End * 30);
            // A charged heavy is held in its wind-up, up to the first swing.
            if (charge) a.Charge = (0, a.Hits.Count > 0 ? a.Hits[0].From : total);
            if (name == "GuardHit") a.GuardWindow = (0, total);
            // The body is set in its swing from the first hit on.
            if (a.Hits.Count > 0) a.NoTurn.Add(new[] { a.Hits[0].From, total });
            if (hkx != null && ErHavok.RootMotion(src.Hkx[hkx]) is { } root)
                // Havok's x and z point the other way: the rows are left, up, forward.
                foreach (double[] p in root.Samples) a.Motion.Add(new[] { -p[0], p[1], -p[2] });
            return a;
        }

        private static HitRow HitOf(Source src, double[] ev, int variation, bool left, ErHavok.Animation anim, double[][] blade)
        {
            var h = new HitRow { From = ev[0], To = ev[1], Throw = ev[3] != 0 ? (left ? 2 : 1) : 0 };
            if (src.Behavior.TryGetValue(BEHAVIOR_ROW + variation * 1000 + (int)ev[2], out byte[] beh))
            {
                h.Stamina = BitConverter.ToInt32(beh, BEHAVIOR_STAMINA);
                if (beh[9] == 0 && src.Atk.TryGetValue(BitConverter.ToInt32(beh, 12), out byte[] atk))
                {
                    h.Radius = BitConverter.ToSingle(atk, ATTACK_RADIUS);
                    h.Stop = BitConverter.ToSingle(atk, ATTACK_STOP) * 30;
                    h.Mv = BitConverter.ToInt16(atk, ATTACK_MOTION) / 100.0;
                    h.GuardDamage = BitConverter.ToInt16(atk, ATTACK_GUARD);
                }
            }
            h.Blade = BladeRows(src, anim, h.From, h.To, left, blade);
            return h;
        }

        /// <summary>
        /// The blade's two ends at each whole frame of a hit, from its floored start through its
        /// end: the weapon bone's model-space transform at that frame applied to the blade's
        /// points, as (left, up, forward) pairs beside the feet.
        /// </summary>
        private static List<double[]> BladeRows(Source src, ErHavok.Animation anim, double from, double to, bool left, double[][] blade)
        {
            var rows = new List<double[]>();
            if (anim == null || blade == null) return rows;
            var (names, parents, bind) = src.Skeleton();
            int bone = names.IndexOf(left ? "L_Weapon" : "R_Weapon");
            if (bone < 0) return rows;
            var local = new (double[], double[])[bind.Length];
            for (int f = (int)Math.Floor(from); f <= Math.Ceiling(to); f++)
            {
                Array.Copy(bind, local, bind.Length);
                var pose = anim.SampleSeconds(f / 30.0);
                for (int k = 0; k < anim.Bones.Length && k < pose.Count; k++)
                    if (anim.Bones[k] < local.Length) local[anim.Bones[k]] = pose[k];
                var (t, q) = ErHavok.Fk(parents, local)[bone];
                var row = new List<double>();
                foreach (double[] point in blade)
                {
                    double[] r = ErHavok.QRot(q, point);
                    row.AddRange(new[] { -(t[0] + r[0]), t[1] + r[1], -(t[2] + r[2]) });
                }
                rows.Add(row.ToArray());
            }
            return rows;
        }

        /// <summary>The one-line ActionDef literal for a clip, or null when the binders have
        /// neither its timeline nor its clip.</summary>
        public static string ActionDef(Source src, string name, string file, long id, int variation, bool left,
            double[][] blade, string clipFile, bool jump, bool charge)
            => Build(src, name, file, id, variation, left, blade, clipFile, jump, charge)?.Literal();

        private static bool Has(Source src, string file, long id) => src.AnimEntry(file, id) != null || src.HkxName(file, id) != null;

        /// <summary>The weapons in table order with their regulation numbers, and the attacks
        /// and air attacks their files hold.</summary>
        public static (List<WeaponInfo>, List<Attack>, List<Air>) Gather(Source src, Action<string> log)
        {
            var weapons = new List<WeaponInfo>();
            var attacks = new List<Attack>();
            var air = new List<Air>();
            int rowLength = src.WeaponRows.Values.Select(r => r.Length).DefaultIfEmpty(1024).Max();
            for (int w = 0; w < Weapons.Length; w++)
            {
                var (name, id) = Weapons[w];
                if (!src.WeaponRows.TryGetValue(id, out byte[] row))
                {
                    // A weapon the regulation lacks reads as zeros, so every weapon keeps its
                    // place in the table and its sound lookup.
                    log?.Invoke($"  no regulation row {id} for {name}");
                    src.WeaponRows[id] = row = new byte[rowLength];
                }
                var info = new WeaponInfo
                {
                    Name = name, Category = row[WEAPON_CATEGORY], Stance1 = row[WEAPON_STANCE_ONE], Stance2 = row[WEAPON_STANCE_TWO],
                    Variation = BitConverter.ToInt32(row, WEAPON_VARIATION), Attack = BitConverter.ToUInt16(row, WEAPON_ATTACK),
                    Weight = BitConverter.ToSingle(row, WEAPON_WEIGHT),
                };
                info.File = $"a{info.Category:00}";
                weapons.Add(info);
                for (int k = 0; k < Kinds.Length; k++)
                    foreach (bool two in new[] { false, true })
                    {
                        int clip = two ? Kinds[k].Two : Kinds[k].One;
                        if (clip >= 0 && Has(src, info.File, clip))
                            attacks.Add(new Attack { Weapon = w, Kind = k, TwoHand = two, File = info.File, Id = clip });
                    }
                foreach (bool two in new[] { false, true })
                    foreach (bool heavy in new[] { false, true })
                    {
                        int clip = (heavy ? AIR_HEAVY : AIR_LIGHT) + (two ? AIR_TWO_HAND : 0);
                        if (Has(src, info.File, clip)) air.Add(new Air { Weapon = w, Heavy = heavy, TwoHand = two, File = info.File, Id = clip });
                    }
                if (Has(src, info.File, AIR_PAIRED)) air.Add(new Air { Weapon = w, Paired = true, File = info.File, Id = AIR_PAIRED });
            }
            log?.Invoke($"found {weapons.Count} weapons, {attacks.Count} attacks, {air.Count} air attacks");
            return (weapons, attacks, air);
        }

        /// <summary>
        /// A locomotion clip's ground speed in metres per second, from its root motion; the
        /// fallback when the clip or its motion is missing.
        /// </summary>
        private static double Speed(Source src, int id, double fallback)
        {
            string hkx = src.HkxName("a00", id);
            if (hkx == null || !(ErHavok.RootMotion(src.Hkx[hkx]) is { } root) || root.Duration <= 0) return fallback;
            double[] end = root.Samples[root.Samples.Count - 1];
            return Math.Sqrt(end[0] * end[0] + end[2] * end[2]) / root.Duration;
        }

        /// <summary>
        /// The light chains: each light goes on with the next of its run if the moveset has it,
        /// else back to the first.
        /// </summary>
        private static readonly string[] Chains = { "Light", "LeftLight", "PairedLight" };

        /// <summary>The Rust tables ErExport reads, one arm per line.</summary>
        public static string Generate(Source src, (List<WeaponInfo> weapons, List<Attack> attacks, List<Air> air) g)
        {
            var s = new StringBuilder();
            void Line(string l) => s.Append(l).Append('\n');
            Line("// The player's moves, read from the Elden Ring files by IxleVik's port.");
            void Const(string name, string type, string value) => Line($"pub const {name}: {type} = {value};");
            Const("WALK_SPEED", "f32", N(Speed(src, 20000, 1.6)));
            Const("RUN_SPEED", "f32", N(Speed(src, 20100, 4.6)));
            Const("RUN_BACK_SPEED", "f32", N(Speed(src, 20101, 3.8)));
            Const("RUN_SIDE_SPEED", "f32", N(Speed(src, 20102, 4.2)));
            Const("SPRINT_SPEED", "f32", N(Speed(src, 20200, 6.6)));
            Const("CROUCH_WALK_SPEED", "f32", N(Speed(src, 320000, 1.0)));
            Const("CROUCH_RUN_SPEED", "f32", N(Speed(src, 320100, 2.4)));
            Const("MAX_HP", "f32", N(1200));
            Const("MAX_STAMINA", "f32", N(120));
            int Index(string weapon) => Array.FindIndex(Weapons, w => w.Name == weapon);
            Const("DEFAULT_WEAPON", "usize", Index("Longsword").ToString());
            Const("SHIELD", "usize", Index("Shield").ToString());
            Const("FIST", "usize", Index("Fist").ToString());
            Const("TORCH", "usize", Index("Torch").ToString());
            Line("");
            Line("pub const WEAPONS: &[WeaponInfo] = &[");
            foreach (WeaponInfo w in g.weapons)
                Line($"    WeaponInfo{{name: \"{w.Name}\", category: {w.Category}, attack: {N(w.Attack)}, weight: {N(w.Weight)}, stance: [{w.Stance1}, {w.Stance2}]}},");
            Line("];");
            Line("");

            // One table: its arms, one a line, then the fallback arm. ErExport finds a table's
            // end by the newline before the fallback, so an empty table keeps a blank line.
            void Table(string signature, string match, IEnumerable<string> arms)
            {
                Line(signature);
                Line($"    Some(match {match} {{");
                int n = 0;
                foreach (string arm in arms) { Line("        " + arm + ","); n++; }
                if (n == 0) Line("");
                Line("        _ => return None,");
                Line("    })");
                Line("}");
                Line("");
            }

            Table("pub fn base(id: ActionId) -> Option<ActionDef> {", "id",
                Base.Concat(Reactions).Select(b =>
                {
                    string name = b.Item1.Split('(')[0];
                    return Build(src, name, b.file, b.id, 0, false, null, b.file, name == "Jump", false) is Act a ? $"{b.Item1} => {a.Literal()}" : null;
                }).Where(arm => arm != null));

            var has = new HashSet<(int, bool, string)>(g.attacks.Select(x => (x.Weapon, x.TwoHand, Kinds[x.Kind].Kind)));
            string AttackArm(Attack x)
            {
                WeaponInfo w = g.weapons[x.Weapon];
                string kind = Kinds[x.Kind].Kind;
                Act a = Build(src, kind, x.File, x.Id, w.Variation, kind.StartsWith("Left"), BladeOf(w.Name), x.File,
                    kind.StartsWith("Jump") || kind.StartsWith("PairedJump"), kind.EndsWith("Charge"));
                string chain = Chains.FirstOrDefault(c => kind.StartsWith(c) && kind.Length == c.Length + 1);
                if (chain != null)
                {
                    int n = kind[kind.Length - 1] - '0';
                    int next = n < 6 && has.Contains((x.Weapon, x.TwoHand, chain + (n + 1))) ? n + 1 : 1;
                    a.ChainLight = (a.Light, a.Total, next);
                }
                if ((kind == "Heavy1" || kind == "Heavy1Charge") && has.Contains((x.Weapon, x.TwoHand, "Heavy2")))
                    a.ChainHeavy = (a.Heavy, a.Total);
                return $"({x.Weapon}, {ErPy.Bool(x.TwoHand)}, AttackKind::{kind}) => {a.Literal()}";
            }
            Table("pub fn attack(w: usize, two_hand: bool, kind: AttackKind) -> Option<ActionDef> {", "(w, two_hand, kind)",
                g.attacks.Select(AttackArm));

            string AirDef(Air x)
            {
                WeaponInfo w = g.weapons[x.Weapon];
                Act a = Build(src, "Air", x.File, x.Id, w.Variation, false, BladeOf(w.Name), x.File, true, false);
                HitRow h = a.Hits.FirstOrDefault() ?? new HitRow { Blade = new List<double[]>() };
                return $"AirAttackDef{{from: {N(h.From)}, to: {N(h.To)}, stamina: {N(a.Hits.Sum(e => e.Stamina))}, source: \"{a.Source}\", "
                    + $"radius: {N(h.Radius)}, blade: {Rows(h.Blade)}, speed: [], throw: {h.Throw}}}";
            }
            Table("pub fn air_attack(w: usize, heavy: bool, two_hand: bool) -> Option<AirAttackDef> {", "(w, heavy, two_hand)",
                g.air.Where(x => !x.Paired).Select(x => $"({x.Weapon}, {ErPy.Bool(x.Heavy)}, {ErPy.Bool(x.TwoHand)}) => {AirDef(x)}"));
            Table("pub fn air_paired(w: usize) -> Option<AirAttackDef> {", "w",
                g.air.Where(x => x.Paired).Select(x => $"{x.Weapon} => {AirDef(x)}"));

            Line("pub fn swap(kind: SwapKind) -> SwapDef {");
            Line("    match kind {");
            foreach (var (kind, start, end) in Swaps)
            {
                double Len(int id) => src.HkxName("a00", id) is string h ? new ErHavok.Animation(src.Hkx[h]).FramesAt30() : 0;
                double startLen = Len(start), endLen = Len(end);
                // The grip changes as the start clip ends; the body is free again halfway through
                // the end clip.
                Line($"        SwapKind::{kind} => SwapDef{{start: \"{ClipName("a00", start)}\", end: \"{ClipName("a00", end)}\", "
                    + $"start_len: {N(startLen)}, end_len: {N(endLen)}, apply: {N(startLen)}, free_from: {N(endLen / 2)}}},");
            }
            Line("    }");
            Line("}");
            Line("");
            // Without a single part there is no skill table; ErExport then leaves the skills out.
            var parts = ErSkills.Gather(src, g.weapons, null);
            if (parts.Count > 0) foreach (string l in ErSkills.Generate(parts)) Line(l);
            return s.ToString();
        }
    }
}
