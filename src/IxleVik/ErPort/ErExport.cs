/*
 * Converts Rust source text holding game tables into a little-endian binary blob. Export reads
 * numeric constants with a regex, parses the weapon slice and the match arms of several functions
 * with Parser, and writes everything through Out in a fixed order that a reader must follow:
 * header, constants, weapons, actions, air attacks, then swap records. FuncBody turns each
 * one-line match arm into a dictionary keyed by Key's canonical string. The export loops then
 * enumerate every candidate key and write only the arms whose value parsed into a struct map. Enum
 * variants and attack kind names become their positions in the static name arrays, so the order of
 * those arrays defines the numbers in the output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace IxleVik.ErPort
{
    public static class ErExport
    {
        /// <summary>
        /// Returned by Parser whenever it meets the bare identifier NEVER, and written as the float
        /// 9999.
        /// </summary>
        private const double NEVER = 9999;
        private static readonly string[] Loads = { "Light", "Medium", "Heavy" };
        private static readonly string[] Dirs = { "Front", "Back", "Left", "Right" };
        private static readonly string[] Levels = { "Small", "Middle", "Large", "Knockdown" };
        private static readonly string[] Jumps = { "Stand", "Walk", "WalkBack", "WalkLeft", "WalkRight",
                                                    "Run", "RunBack", "RunLeft", "RunRight", "Sprint" };
        private static readonly string[] SwapKinds = { "ToTwoHandRight", "ToTwoHandLeft",
            "ToOneHandFromRight", "ToOneHandFromLeft", "NextWeapon", "NextLeft" };
        /// <summary>
        /// The position of a name here is the kind index used in attack keys and as the fourth id
        /// byte. Value also maps any bare identifier with one of these names to that index.
        /// </summary>
        private static readonly string[] Kinds = {
            "Light1", "Light2", "Light3", "Light4", "Light5", "Light6", "RunLight", "RunHeavy",
            "RollAttack", "CrouchAttack", "BackstepAttack", "Heavy1Charge", "Heavy1", "Heavy2Charge", "Heavy2",
            "GuardCounter", "JumpLightLand", "JumpLightLandShort", "JumpHeavyLand", "JumpHeavyLandShort",
            "LeftLight1", "LeftLight2", "LeftLight3", "LeftLight4", "LeftLight5", "LeftLight6",
            "PairedLight1", "PairedLight2", "PairedLight3", "PairedLight4", "PairedLight5", "PairedLight6",
            "PairedRun", "PairedRoll", "PairedBackstep",
            "PairedJumpLand", "PairedJumpLandShort",
            "Feint1", "Feint2" };
        /// <summary>
        /// Maps the text before "::" to its variant list, so Dir::Left reads as 2.0 and
        /// HurtLevel::Knockdown as 3.0.
        /// </summary>
        private static readonly Dictionary<string, string[]> Enums = new Dictionary<string, string[]>
        {
            { "Load", Loads }, { "Dir", Dirs }, { "HurtLevel", Levels },
            { "JumpKind", Jumps }, { "SwapKind", SwapKinds }, { "AttackKind", Kinds }
        };

        /// <summary>
        /// Builds one string under which a parsed match key and a key built in code compare equal.
        /// </summary>
        private static string Key(object v)
        {
            if (v == null) return "None";
            // Bools are formatted from 1 or 0 with the same precision argument as doubles.
            if (v is bool b) return ErPy.F(b ? 1 : 0, 6);
            if (v is double d) return ErPy.F(d, 6);
            // The leading apostrophe keeps a name's key apart from any number's key.
            if (v is string s) return "'" + s;
            // Tuples recurse element by element; anything else, including plain lists and ints,
            // throws.
            if (v is Tup t) return "(" + string.Join(",", ((System.Collections.IEnumerable)t).Cast<object>().Select(Key)) + ")";
            throw new InvalidDataException("unhashable key");
        }

        /// <summary>
        /// Cuts out the match block of `pub fn name`, starting on the line after the first "{\n"
        /// that follows the first "match" after the signature. If the signature is absent, the
        /// first IndexOf yields -1 and the next IndexOf throws ArgumentOutOfRangeException, which
        /// is why Export checks for skill before calling this.
        /// </summary>
        private static Dictionary<string, object> FuncBody(string text, string name)
        {
            int start = text.IndexOf("pub fn " + name + "(", StringComparison.Ordinal);
            start = text.IndexOf("{\n", text.IndexOf("match", start, StringComparison.Ordinal), StringComparison.Ordinal) + 2;
            // Swap has no `_ => return None` arm, so its block ends where the match and the
            // function close at four-space indent. Each arm must fit on one line, because the
            // block is split on newlines.
            int end = name == "swap"
                ? text.IndexOf("\n    }\n}", start, StringComparison.Ordinal)
                : text.IndexOf("\n        _ => return None", start, StringComparison.Ordinal);
            var rows = new Dictionary<string, object>();
            foreach (string raw in text.Substring(start, end - start).Split('\n'))
            {
                if (raw.Trim().Length == 0) continue;
                string line = raw.Trim().TrimEnd(',');
                var p = new Parser(line);
                object key = p.Value();
                p.Take("=>");
                string id = Key(key);
                object val = p.Value();
                // As in a Rust match, the first arm for a key wins and later duplicates are
                // ignored.
                if (!rows.ContainsKey(id)) rows[id] = val;
            }
            return rows;
        }

        private static string Const(string text, string name)
        {
            // Captures only an unsigned run of digits and dots after a one-word type. With no
            // match, the group value is an empty string, which long.Parse rejects.
            return Regex.Match(text, "pub const " + name + ": \\w+ = ([\\d.]+);").Groups[1].Value;
        }

        /// <summary>
        /// Lists the 70 non-weapon action keys in output order, each with a 4-byte id: a category
        /// code, then up to two indices, padded with zeros. Code 12 is left for weapon attacks and
        /// 19 for Ash of War parts.
        /// </summary>
        private static List<(string, int[])> AllBase()
        {
            var keys = new List<(string, int[])>();
            for (int load = 0; load < 3; load++)
                for (int dir = 0; dir < 4; dir++)
                {
                    // For load 2 and dir 1, the key is that of the tuple ("Roll", 2.0, 1.0), which
                    // is how Parser reads Roll(Load::Heavy, Dir::Back). Its id is [0, 2, 1, 0].
                    keys.Add((TupleKey("Roll", (double)load, (double)dir), new[] { 0, load, dir, 0 }));
                    keys.Add((TupleKey("CrouchRoll", (double)load, (double)dir), new[] { 1, load, dir, 0 }));
                }
            // Parser leaves a bare name such as Backstep as a string, so it matches
            // Key("Backstep").
            keys.Add((Key("Backstep"), new[] { 2, 0, 0, 0 }));
            keys.Add((Key("SprintStop"), new[] { 3, 0, 0, 0 }));
            for (int j = 0; j < 10; j++)
                keys.Add((TupleKey("Jump", (double)j), new[] { 4, j, 0, 0 }));
            keys.Add((Key("LandLight"), new[] { 5, 0, 0, 0 }));
            keys.Add((Key("LandRun"), new[] { 6, 0, 0, 0 }));
            keys.Add((Key("LandSprint"), new[] { 7, 0, 0, 0 }));
            for (int spd = 0; spd < 4; spd++) keys.Add((TupleKey("LandStrafeWalk", (double)spd), new[] { 8, spd, 0, 0 }));
            for (int spd = 0; spd < 4; spd++) keys.Add((TupleKey("LandStrafe", (double)spd), new[] { 9, spd, 0, 0 }));
            keys.Add((Key("LandHeavy"), new[] { 10, 0, 0, 0 }));
            keys.Add((Key("LandFall"), new[] { 11, 0, 0, 0 }));
            // Records are written in list order, so codes 13, 14 and 16 come before the sixteen
            // code-15 Hurt entries.
            keys.Add((Key("GuardHit"), new[] { 13, 0, 0, 0 }));
            keys.Add((Key("GuardBreak"), new[] { 14, 0, 0, 0 }));
            keys.Add((Key("GuardBlow"), new[] { 16, 0, 0, 0 }));
            for (int level = 0; level < 4; level++)
                for (int dir = 0; dir < 4; dir++)
                    keys.Add((TupleKey("Hurt", (double)level, (double)dir), new[] { 15, level, dir, 0 }));
            keys.Add((Key("UseItem"), new[] { 17, 0, 0, 0 }));
            keys.Add((Key("UseGrease"), new[] { 18, 0, 0, 0 }));
            return keys;
        }

        // Write the binary data from the parsed Rust tables.
        public static byte[] Export(string text, Action<string> log = null)
        {
            // The blob starts with ASCII "EHDT" and the u32 5, then nine float constants and four
            // u32 constants in the listed order.
            var o = new Out();
            o.Bytes("EHDT");
            o.U32(5);
            foreach (string name in new[] { "WALK_SPEED", "RUN_SPEED", "RUN_BACK_SPEED", "RUN_SIDE_SPEED", "SPRINT_SPEED",
                "CROUCH_WALK_SPEED", "CROUCH_RUN_SPEED", "MAX_HP", "MAX_STAMINA" }) o.F32(ErPy.ParseFloat(Const(text, name)));
            foreach (string name in new[] { "DEFAULT_WEAPON", "SHIELD", "FIST", "TORCH" }) o.U32(long.Parse(Const(text, name)));

            // wStart lands on "&[", and the substring ends after the closing "]", just before ";".
            // Because the tokenizer skips newlines, this table, unlike match arms, may span lines.
            // Each WeaponInfo { ... } becomes a field map.
            int wStart = text.IndexOf("pub const WEAPONS: &[WeaponInfo] = &[", StringComparison.Ordinal) + "pub const WEAPONS: &[WeaponInfo] = ".Length;
            var weapons = (List<object>)new Parser(text.Substring(wStart, text.IndexOf("\n];", wStart, StringComparison.Ordinal) + 2 - wStart)).Value();
            o.U32(weapons.Count);
            foreach (Dictionary<string, object> w in weapons)
            {
                o.Str((string)w["name"]);
                o.U8(w["category"]);
                o.F32(w["attack"]);
                o.F32(w["weight"]);
                var stance = (List<object>)w["stance"];
                o.U8(stance[0]);
                o.U8(stance[1]);
            }

            var baseFn = FuncBody(text, "base");
            var attackFn = FuncBody(text, "attack");
            var actions = new List<(int[], Dictionary<string, object>)>();
            // Arms that are missing, or whose value is not a struct map (None parses to null), are
            // left out, so the count written later covers only the records actually emitted.
            foreach (var (id, key) in AllBase())
                if (baseFn.TryGetValue(id, out object hit) && hit is Dictionary<string, object> d)
                    actions.Add((key, d));
            // Weapon 3 as archer with Heavy1 (index 12) is looked up under the key of (3.0, true,
            // 12.0) and written with id [12, 3, 1, 12].
            for (int w = 0; w < weapons.Count; w++)
                foreach (bool archer in new[] { false, true })
                    for (int kind = 0; kind < Kinds.Length; kind++)
                        if (attackFn.TryGetValue(Key(new Tup(new object[] { (double)w, archer, (double)kind })), out object hit) &&
                            hit is Dictionary<string, object> dd)
                            actions.Add((new[] { 12, w, archer ? 1 : 0, kind }, dd));
            // Ash of War parts (skipped when the export comes from a source without them)
            if (text.Contains("pub fn skill("))
            {
                // Tries next from 0 through 99 for every ash in ErAshes.All and every value in
                // ErSkills.Parts, giving ids [19, ash, next, part].
                var skillFn = FuncBody(text, "skill");
                for (int ash = 0; ash < ErAshes.All.Length; ash++)
                    for (int next = 0; next < 100; next++)
                        foreach (int part in ErSkills.Parts)
                            if (skillFn.TryGetValue(Key(new Tup(new object[] { (double)ash, (double)next, (double)part })), out object hit) &&
                                hit is Dictionary<string, object> dd)
                                actions.Add((new[] { 19, ash, next, part }, dd));
            }
            // Each action record is its four id bytes followed by the Out.Action layout.
            o.U32(actions.Count);
            foreach (var (key, d) in actions)
            {
                foreach (int k in key) o.U8(k);
                o.Action(d);
            }

            var airFn = FuncBody(text, "air_attack");
            var airPairedFn = FuncBody(text, "air_paired");
            var air = new List<(int[], Dictionary<string, object>)>();
            // The key order is (weapon, heavy, weak), but the id bytes are [weapon, weak, heavy],
            // so weapon 0 heavy and not weak gets [0, 0, 1].
            for (int w = 0; w < weapons.Count; w++)
            {
                foreach (bool heavy in new[] { false, true })
                    foreach (bool weak in new[] { false, true })
                        if (airFn.TryGetValue(Key(new Tup(new object[] { (double)w, heavy, weak })), out object hit) &&
                            hit is Dictionary<string, object> d)
                            air.Add((new[] { w, weak ? 1 : 0, heavy ? 1 : 0 }, d));
                // The paired arm is keyed by the weapon index alone and takes 2 as its third byte.
                if (airPairedFn.TryGetValue(Key((double)w), out object paired) && paired is Dictionary<string, object> pd)
                    air.Add((new[] { w, 0, 2 }, pd));
            }
            o.U32(air.Count);
            foreach (var (key, d) in air)
            {
                foreach (int k in key) o.U8(k);
                o.Air(d);
            }

            var swapFn = FuncBody(text, "swap");
            // One record per SwapKinds entry, with no count written. Keys are variant indices,
            // because SwapKind::X parses to its position. A missing arm throws
            // KeyNotFoundException, and a None arm fails the cast.
            for (int j = 0; j < SwapKinds.Length; j++)
            {
                var d = (Dictionary<string, object>)swapFn[Key((double)j)];
                o.Str((string)d["start"]);
                o.Str((string)d["end"]);
                foreach (string name in new[] { "start_len", "end_len", "apply", "free_from" }) o.F32(d[name]);
            }
            if (log != null)
                log($"data: {actions.Count} actions ({actions.Count(x => x.Item1[0] == 19)} Ash of War parts), {air.Count} air attacks, {weapons.Count} weapons");
            return o.B.ToArray();
        }

        /// <summary>
        /// Lets code build the key a parsed tuple would get. Numbers must be passed as double,
        /// because Key throws on int.
        /// </summary>
        internal static string TupleKey(params object[] v) { return Key(new Tup(v)); }

        /// <summary>
        /// Marks parenthesised values apart from bracket lists, so Key accepts only tuples and
        /// Action can cast pair fields to Tup.
        /// </summary>
        private class Tup : List<object>
        {
            public Tup(IEnumerable<object> x) : base(x) { }
        }

        // Reads one match-arm line: key => value.
        private class Parser
        {
            /// <summary>
            /// Token classes are signed integers or decimals, double-quoted strings without
            /// escapes, identifiers with optional ::paths, and punctuation including the
            /// two-character &amp;[ and =&gt;. \G pins each match to the current position, so no
            /// text is skipped silently.
            /// </summary>
            private static readonly Regex Token = new Regex(
                "\\G\\s*(?:(-?\\d+\\.\\d+|-?\\d+)|(\"[^\"]*\")|([A-Za-z_]\\w*(?:::\\w+)*)|(&\\[|=>|[\\[\\](){},:]))",
                RegexOptions.Compiled);
            private readonly List<string> toks = new List<string>();
            private int i;

            public Parser(string text)
            {
                int pos = 0;
                while (pos < text.Length)
                {
                    var m = Token.Match(text, pos);
                    // When no token matches, only trailing whitespace may remain; otherwise the
                    // error shows up to 40 characters of what is left.
                    if (!m.Success || m.Index + m.Length == pos)
                    {
                        if (text.Substring(pos).Trim().Length > 0)
                            throw new InvalidDataException("cannot read: " + text.Substring(pos, Math.Min(40, text.Length - pos)));
                        break;
                    }
                    // Exactly one group succeeds per token, and its text, without the leading
                    // whitespace, is stored.
                    for (int g = 4; g >= 1; g--)
                        if (m.Groups[g].Success) { toks.Add(m.Groups[g].Value); break; }
                    pos = m.Index + m.Length;
                }
            }

            /// <summary>
            /// Peek returns null past the end, so loops that compare it with a closer cannot index
            /// out of range. Take instead throws there.
            /// </summary>
            public string Peek() { return i < toks.Count ? toks[i] : null; }
            public string Take(string want = null)
            {
                string t = toks[i];
                if (want != null && t != want) throw new InvalidDataException("expected " + want + ", got " + t);
                i++;
                return t;
            }

            private List<object> Items(string close)
            {
                var list = new List<object>();
                // Values may be separated by commas, and a trailing comma is accepted; the closing
                // token is then consumed.
                while (Peek() != close) { list.Add(Value()); if (Peek() == ",") Take(); }
                Take(close);
                return list;
            }

            public object Value()
            {
                // Decides by the first token plus one token of lookahead. Literals are checked
                // first, then an identifier followed by { or (, then paths, then kind names;
                // everything else stays a string. For example, Hurt(HurtLevel::Large, Dir::Front)
                // becomes Tup("Hurt", 2.0, 0.0).
                string t = Take();
                if (t[0] == '"') return t.Substring(1, t.Length - 2);
                // Every number, integers included, becomes a double.
                if (char.IsDigit(t[0]) || t[0] == '-') return ErPy.ParseFloat(t);
                if (t == "&[" || t == "[") return Items("]");
                if (t == "(") return new Tup(Items(")"));
                if (t == "true" || t == "false") return t == "true";
                if (t == "NEVER") return NEVER;
                if (t == "None") return null;
                if (Peek() == "{")
                {
                    Take();
                    var map = new Dictionary<string, object>();
                    // The struct name is dropped and field names become keys; a repeated field
                    // keeps its last value.
                    while (Peek() != "}") { string key = Take(); Take(":"); map[key] = Value(); if (Peek() == ",") Take(); }
                    Take("}");
                    return map;
                }
                if (Peek() == "(")
                {
                    Take();
                    var args = Items(")");
                    // Some(x) unwraps to x while None is null, so optional fields such as charge
                    // arrive as a value or null.
                    if (t == "Some") return args[0];
                    var tup = new List<object> { t };
                    tup.AddRange(args);
                    return new Tup(tup);
                }
                if (t.Contains("::"))
                {
                    string[] p = t.Split(new[] { "::" }, StringSplitOptions.None);
                    // An unknown variant gives -1.0 from Array.IndexOf, and an unknown enum name
                    // throws KeyNotFoundException.
                    return (double)Array.IndexOf(Enums[p[0]], p[1]);
                }
                // This is how bare attack kind names in match keys line up with the kind index in
                // Export's loop.
                int kind = Array.IndexOf(Kinds, t);
                if (kind >= 0) return (double)kind;
                return t;
            }
        }

        private class Out
        {
            public readonly MemoryStream B = new MemoryStream();
            private readonly BinaryWriter w;
            public Out() { w = new BinaryWriter(B); }

            /// <summary>
            /// Bools become 0 or 1; numbers go through double and long to byte, dropping any
            /// fraction, so 2.9 is written as 2.
            /// </summary>
            public void U8(object v) { w.Write((byte)(long)(v is bool b ? (b ? 1 : 0) : Convert.ToDouble(v))); }
            public void U32(long v) { w.Write((uint)v); }
            public void F32(object v) { w.Write((float)Convert.ToDouble(v)); }
            /// <summary>
            /// Writes a u32 byte count followed by the UTF-8 bytes, with no terminator.
            /// </summary>
            public void Str(string s) { var b = Encoding.UTF8.GetBytes(s); U32(b.Length); w.Write(b); }
            public void Bytes(string s) { w.Write(Encoding.ASCII.GetBytes(s)); }
            /// <summary>
            /// Writes the row count, then every row's values back to back with no per-row length,
            /// so the reader must know the row width. Rows may be tuples or lists.
            /// </summary>
            public void Floats(object rows)
            {
                var l = (List<object>)rows;
                U32(l.Count);
                foreach (var row in l)
                    foreach (var f in (List<object>)AsList(row)) F32(f);
            }
            private static object AsList(object row)
            {
                return row is Tup t ? new List<object>(t) : row;
            }

            /// <summary>
            /// The field order here is the record layout; every listed key must be present or the
            /// indexer throws.
            /// </summary>
            public void Action(Dictionary<string, object> d)
            {
                Str((string)d["name"]);
                Str((string)d["source"]);
                foreach (string name in new[] { "total", "input_from", "input_dodge_from", "cancel_light", "cancel_heavy",
                    "cancel_dodge", "cancel_jump", "cancel_guard", "cancel_move", "cancel_left" }) F32(d[name]);
                var ia = (Tup)d["iframes"];
                F32(ia[0]); F32(ia[1]);
                U8(d["jump_frames"]);
                F32(d["stamina"]);
                var hits = (List<object>)d["hits"];
                U32(hits.Count);
                foreach (Dictionary<string, object> h in hits)
                {
                    foreach (string name in new[] { "from", "to", "mv", "guard_damage", "stamina", "stop", "radius" }) F32(h[name]);
                    Floats(h["blade"]);
                    U8(h["throw"]);
                }
                // An optional charge is a flag byte: 0 alone, or 1 followed by two floats.
                if (d["charge"] == null) U8(0);
                else { U8(1); var c = (Tup)d["charge"]; F32(c[0]); F32(c[1]); }
                Floats(d["no_turn"]);
                Floats(d["turn"]);
                Floats(d["motion"]);
                Floats(d["speed"]);
                var g = (Tup)d["guard"]; F32(g[0]); F32(g[1]);
                // chain_light is a triple whose third item is written as a byte.
                var cl = (Tup)d["chain_light"]; F32(cl[0]); F32(cl[1]); U8(cl[2]);
                var ch = (Tup)d["chain_heavy"]; F32(ch[0]); F32(ch[1]);
            }

            /// <summary>
            /// Writes the shorter air record: from, to and stamina floats, the source name, the
            /// radius, blade and speed rows, and a throw byte.
            /// </summary>
            public void Air(Dictionary<string, object> d)
            {
                F32(d["from"]); F32(d["to"]); F32(d["stamina"]);
                Str((string)d["source"]);
                F32(d["radius"]);
                Floats(d["blade"]);
                Floats(d["speed"]);
                U8(d["throw"]);
            }
        }
    }
}
