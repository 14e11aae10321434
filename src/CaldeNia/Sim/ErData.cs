/*
 * Holds the game data the simulation reads, filled once by Load into static fields and two
 * dictionaries. Load checks a four-byte tag and version 5. It then reads, in a fixed order,
 * movement speeds, limits, special weapon indexes, the weapon list, actions keyed by ActionId.Key,
 * air attacks keyed by weapon, hand and kind, and six swaps. That order must match the file's
 * writer byte for byte, because nothing in the stream marks where a section starts. Lookups return
 * null for missing entries, and Skill falls back from a weapon-category variant to the generic
 * one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CaldeNia.Sim
{
    /// <summary>The extracted game data: speeds, weapons, actions, air attacks and
    /// swaps, read from the one derived file.</summary>
    public static class ErData
    {
        /// <summary>
        /// Read from the file by Load; ActionId.ExitSpeed returns these as the speeds actions end
        /// at.
        /// </summary>
        public static float WALK_SPEED, RUN_SPEED, RUN_BACK_SPEED, RUN_SIDE_SPEED, SPRINT_SPEED;
        public static float CROUCH_WALK_SPEED, CROUCH_RUN_SPEED;

        public static float MAX_HP, MAX_STAMINA;

        public static int DEFAULT_WEAPON;

        /// <summary>
        /// Read as plain ints straight after DEFAULT_WEAPON, in this order.
        /// </summary>
        public static int SHIELD, FIST, TORCH;
        public static WeaponInfo[] Weapons;

        /// <summary>
        /// Keyed by ActionId.Key. Load clears and refills it, so a second Load replaces the
        /// contents instead of merging, and a duplicate key within one file keeps the later entry.
        /// </summary>
        static readonly Dictionary<int, ActionDef> Actions = new Dictionary<int, ActionDef>();
        /// <summary>
        /// The key packs weapon &lt;&lt; 16, hand &lt;&lt; 8 and kind, the same packing Air uses
        /// for lookups.
        /// </summary>
        static readonly Dictionary<int, AirAttackDef> Airs = new Dictionary<int, AirAttackDef>();
        public static SwapDef[] Swaps;
        /// <summary>
        /// Set only after every section has been read without an exception.
        /// </summary>
        public static bool Loaded;

        /// <summary>Every extracted action, for tools that walk the whole finite set.</summary>
        public static IEnumerable<KeyValuePair<int, ActionDef>> AllActions => Actions;

        /// <summary>
        /// Skills go through Skill's category fallback; all other ids use an exact key lookup.
        /// </summary>
        public static ActionDef Action(ActionId id) =>
            id.Tag == ActionTag.Skill ? Skill(id.A, id.B, id.C)
                                      : (Actions.TryGetValue(id.Key, out var d) ? d : null);

        public static ActionDef Attack(int weapon, bool twoHand, AttackKind kind) =>
            Action(new ActionId(ActionTag.Attack, (byte)weapon, (byte)(twoHand ? 1 : 0), (byte)kind));

        /// <summary>The current weapon's fixed air attack in one hand, or in two.</summary>
        public static AirAttackDef Air(int weapon, bool twoHand, int kind) =>
            Airs.TryGetValue(weapon << 16 | (twoHand ? 1 : 0) << 8 | kind, out var d) ? d : null;

        /// <summary>
        /// Swaps holds exactly six entries after Load, one per index from 0 to 5.
        /// </summary>
        public static SwapDef Swap(SwapKind kind) => Swaps[(int)kind];

        /// <summary>A skill's part, preferring the variant for the weapon's category.</summary>
        public static ActionDef Skill(int ash, int part, int weapon)
        {
            // The category is 0 when no weapon list is loaded or the index is out of range. Only
            // categories 1 to 99 are tried as a variant. Stored skill keys put the category in B
            // and the part in C, unlike ActionId.Skill, which puts the part in B and the weapon in
            // C.
            int cat = Weapons == null || weapon < 0 || weapon >= Weapons.Length ? 0 : Weapons[weapon].Category;
            if (cat > 0 && cat < 100 && Actions.TryGetValue(new ActionId(ActionTag.Skill, (byte)ash, (byte)cat, (byte)part).Key, out var def))
                return def;
            // Falls back to the category-0 entry, and yields null if that is missing too.
            return Actions.TryGetValue(new ActionId(ActionTag.Skill, (byte)ash, 0, (byte)part).Key, out def) ? def : null;
        }

        /// <summary>Reads the file the extraction writes. A stale or foreign
        /// file is worse than none, so the version mismatch is an error.</summary>
        public static void Load(string path)
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                // A wrong tag or any version other than 5 stops the load before any field changes.
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "EHDT" || r.ReadUInt32() != 5)
                    throw new IOException("not an eldenheim_data.bin of version 5: make the data again (EldenheimSetup, or the README's steps)");
                WALK_SPEED = r.ReadSingle();
                RUN_SPEED = r.ReadSingle();
                RUN_BACK_SPEED = r.ReadSingle();
                RUN_SIDE_SPEED = r.ReadSingle();
                SPRINT_SPEED = r.ReadSingle();
                CROUCH_WALK_SPEED = r.ReadSingle();
                CROUCH_RUN_SPEED = r.ReadSingle();
                MAX_HP = r.ReadSingle();
                MAX_STAMINA = r.ReadSingle();
                DEFAULT_WEAPON = (int)r.ReadUInt32();
                SHIELD = (int)r.ReadUInt32();
                FIST = (int)r.ReadUInt32();
                TORCH = (int)r.ReadUInt32();
                // A uint count comes first, then each weapon's name, category, attack, weight and
                // two stance bytes.
                Weapons = new WeaponInfo[r.ReadUInt32()];
                for (var i = 0; i < Weapons.Length; i++)
                    Weapons[i] = new WeaponInfo { Name = Str(r), Category = r.ReadByte(), Attack = r.ReadSingle(), Weight = r.ReadSingle(), Stance = new[] { r.ReadByte(), r.ReadByte() } };
                Actions.Clear();
                var actions = r.ReadUInt32();
                for (uint i = 0; i < actions; i++)
                {
                    // Each action record starts with its four id bytes, read in the order Tag, A,
                    // B, C, which rebuilds the same Key the lookups pack.
                    var id = new ActionId((ActionTag)r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
                    Actions[id.Key] = ReadAction(r);
                }
                Airs.Clear();
                var airs = r.ReadUInt32();
                for (uint i = 0; i < airs; i++)
                {
                    var weapon = r.ReadByte();
                    var twoHand = r.ReadByte();
                    var kind = r.ReadByte();
                    // The key is built exactly as Air builds its lookup key.
                    Airs[weapon << 16 | twoHand << 8 | kind] = new AirAttackDef
                    {
                        From = r.ReadSingle(), To = r.ReadSingle(), Stamina = r.ReadSingle(), Source = Str(r),
                        Radius = r.ReadSingle(), Blade = Rows(r, 6), Speed = Rows(r, 4), Throw = (ThrowKind)r.ReadByte(),
                    };
                }
                // The swap count is not stored in the file; six records are always read.
                Swaps = new SwapDef[6];
                for (var i = 0; i < 6; i++)
                    Swaps[i] = new SwapDef
                    {
                        Start = Str(r), End = Str(r), StartLen = r.ReadSingle(), EndLen = r.ReadSingle(),
                        Apply = r.ReadSingle(), FreeFrom = r.ReadSingle(),
                    };
            }
            Loaded = true;
        }

        /// <summary>
        /// The field order here is the file format. The charge frames are present only when the
        /// flag byte is nonzero, so the flag decides how many bytes follow it.
        /// </summary>
        static ActionDef ReadAction(BinaryReader r)
        {
            var a = new ActionDef
            {
                Name = Str(r), Source = Str(r), Total = r.ReadSingle(), InputFrom = r.ReadSingle(),
                InputDodgeFrom = r.ReadSingle(), CancelLight = r.ReadSingle(), CancelHeavy = r.ReadSingle(),
                CancelDodge = r.ReadSingle(), CancelJump = r.ReadSingle(), CancelGuard = r.ReadSingle(), CancelMove = r.ReadSingle(), CancelLeft = r.ReadSingle(), IframesFrom = r.ReadSingle(),
                IframesTo = r.ReadSingle(), JumpFrames = r.ReadByte() != 0, Stamina = r.ReadSingle(),
            };
            a.Hits = new Hit[r.ReadUInt32()];
            for (var i = 0; i < a.Hits.Length; i++)
                a.Hits[i] = new Hit
                {
                    From = r.ReadSingle(), To = r.ReadSingle(), Mv = r.ReadSingle(), GuardDamage = r.ReadSingle(),
                    Stamina = r.ReadSingle(), Stop = r.ReadSingle(), Radius = r.ReadSingle(), Blade = Rows(r, 6), Throw = (ThrowKind)r.ReadByte(),
                };
            a.HasCharge = r.ReadByte() != 0;
            if (a.HasCharge) { a.ChargeFrom = r.ReadSingle(); a.ChargeTo = r.ReadSingle(); }
            a.NoTurn = Rows(r, 2);
            a.Turn = Rows(r, 3);
            a.Motion = Rows(r, 3);
            a.Speed = Rows(r, 4);
            a.GuardFrom = r.ReadSingle(); a.GuardTo = r.ReadSingle();
            a.ChainLightFrom = r.ReadSingle(); a.ChainLightTo = r.ReadSingle(); a.ChainLightSwing = r.ReadByte();
            a.ChainHeavyFrom = r.ReadSingle(); a.ChainHeavyTo = r.ReadSingle();
            return a;
        }

        /// <summary>
        /// A uint row count, then width floats per row. The width is not stored, so each caller
        /// passes it: 6 for blades, 4 for speeds, 3 for turn and motion, and 2 for no-turn rows.
        /// </summary>
        static float[][] Rows(BinaryReader r, int width)
        {
            var rows = new float[r.ReadUInt32()][];
            for (var i = 0; i < rows.Length; i++)
            {
                rows[i] = new float[width];
                for (var j = 0; j < width; j++) rows[i][j] = r.ReadSingle();
            }
            return rows;
        }

        /// <summary>
        /// A uint byte length followed by that many UTF-8 bytes.
        /// </summary>
        static string Str(BinaryReader r) => Encoding.UTF8.GetString(r.ReadBytes((int)r.ReadUInt32()));
    }
}
