using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using RuneheimCore;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// Weapon effect settings: one set for every effect of every elemental weapon and grease coat, and — picked in
    /// "Edit effect" — a set for one effect in one color on its own.
    /// </summary>
    public static class MeshFxSettings
    {
        const string LookSection = "Weapon effects";
        const string RunSection = "Weapon effects while running";

        public static ConfigEntry<string> Editing; // which effect the effect sliders show: "All effects" or one of the names below
        public static int Version; // bumped when anything changes, so the effects are re-tinted

        /// <summary>
        /// One particle effect — painted by a weapon or a grease coat alike, in one color. "All effects" gives them
        /// all the same settings; its own section in the config file gives it its separate ones.
        /// </summary>
        public sealed class Variant
        {
            public string Key;
            public string Name;
            public StatusType Status;
            public MeshFx.Tint? Tint;
            public string Asset;       // the painted asset's prefab — null for the grease coat
            public int Version;        // bumped when this effect's own settings change
            // each setting's own value; below 0 = the same as All effects
            public readonly ConfigEntry<float>[] Own = new ConfigEntry<float>[Defs.Length];
        }

        static readonly Dictionary<string, Variant> byKey = new Dictionary<string, Variant>();
        public static readonly List<Variant> Variants = new List<Variant>();

        /// <summary>
        /// The own name, when given, replaces the status, so two assets with the same status get
        /// separate keys. An untinted effect ends in a bare bar: Burn with no tint gives "Burn|".
        /// </summary>
        public static string KeyOf(StatusType s, MeshFx.Tint? t, string own = null) => (own ?? s.ToString()) + "|" + (t == null ? "" : t.Value.Key);

        public static void Bind(ConfigFile c)
        {
            // Editing is bound last, so it marks a finished Bind. A second call returns here
            // rather than building the variants again and adding every handler twice.
            if (Editing != null) return;

            for (var i = 0; i < Defs.Length; i++)
            {
                var d = Defs[i];
                All[i] = c.Bind(d.Section, d.Key, d.Def0, new ConfigDescription("All weapon effects: " + d.Desc,
                    new AcceptableValueRange<float>(d.Min, d.Max)));
                // A shared value changed, so every recorded template is redone, not just one.
                All[i].SettingChanged += (_, __) => { Version++; Apply(null); };
            }

            BuildVariants();
            foreach (var v in Variants)
            {
                for (var i = 0; i < Defs.Length; i++)
                {
                    var d = Defs[i];
                    v.Own[i] = c.Bind("Weapon effect - " + Safe(v.Name), d.Key, Defaults.Same, new ConfigDescription(
                        v.Name + " only: " + d.Desc + " -1 = same as All effects.",
                        new AcceptableValueRange<float>(Defaults.Same, d.Max)));
                    // Only this effect's template is redone when its own value changes.
                    v.Own[i].SettingChanged += (_, __) => { v.Version++; Apply(v); };
                }
            }

            Editing = c.Bind(LookSection, "Edit effect", "All effects",
                "Which weapon effect the weapon effect sliders show and change: All effects, or one effect (each follows All effects until one of its sliders is moved).");
        }

        // a config section name without the characters the config file can't hold there
        static string Safe(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s) if ("'\"=[]\\".IndexOf(ch) < 0) sb.Append(ch);
            return sb.ToString();
        }

        static void BuildVariants()
        {
            // every effect once, with the weapons that use it
            var users = new Dictionary<string, List<string>>();
            var stat = new Dictionary<string, (StatusType, MeshFx.Tint?, string)>();
            // Registers each key once. The first status, tint and asset seen for a key are kept,
            // and each weapon is listed once per key.
            void are(StatusType s, MeshFx.Tint? t, string who, string a = null)
            {
                var key = KeyOf(s, t, a);
                if (!users.TryGetValue(key, out var w)) { users[key] = w = new List<string>(); stat[key] = (s, t, a); }
                if (who != null && !w.Contains(who)) w.Add(who);
            }
            // Grease coats are untinted and list no weapon, so each gets the key "Status|".
            foreach (var g in Greases.All) are(g.Status, null, null);
            foreach (var kv in WeaponAuras.Map)
                foreach (var f in kv.Value) are(f.S, f.T, Who(kv.Key), f.A);

            foreach (var kv in users)
            {
                var (s, t, asset) = stat[kv.Key];

                // the asset or the status, and for a tinted effect its color and up to two of its weapons
                var name = asset ?? Base(s, t);
                if (t != null)
                {
                    // The Spirit asset is always named pale gold, whatever its hue.
                    var parts = new List<string> { asset == "Spirit" ? "pale gold" : ColorName(t.Value) };
                    // Only the first two weapons, in the order they were met, go into the name.
                    parts.AddRange(kv.Value.Take(2));
                    name += " (" + string.Join(", ", parts) + ")";
                }

                var v = new Variant { Key = kv.Key, Name = name, Status = s, Tint = t, Asset = asset };
                Variants.Add(v);
                byKey[v.Key] = v;
            }
            // Untinted effects come before tinted ones. Tinted effects are ordered by name and
            // untinted ones by status enum value, so the list order is stable across runs.
            Variants.Sort((a, b) => a.Tint == null != (b.Tint == null) ? (a.Tint != null ? 1 : -1) /* untinted first */
                : a.Tint != null ? string.CompareOrdinal(a.Name, b.Name) /* tinted ones by name */
                : a.Status.CompareTo(b.Status)); // the others by status
        }

        static string Base(StatusType s, MeshFx.Tint? t)
        {
            switch (s)
            {
                case StatusType.Bleed: return "Bleed";
                case StatusType.Frost: return "Frostbite";
                case StatusType.Poison: return "Poison";
                case StatusType.Rot: return "Scarlet rot";
                case StatusType.Burn: return "Burn";
                case StatusType.Shock: return "Lightning";
                case StatusType.Banish: return "Holy";
                case StatusType.Madness: return "Madness";
                case StatusType.Sleep: return "Sleep";
                case StatusType.DeathBlight: return "Death blight";
                default: return s.ToString();
            }
        }

        // the name of a tint's color, by its hue
        static string ColorName(MeshFx.Tint t)
        {
            // Hue is stored 0–1 and turned into degrees here: H = .1 gives 36°, which is "gold".
            // Saturation under .25 is "pale" whatever the hue.
            var H = t.H * 360f;
            if (t.S < .25f) return "pale";
            if (H < 15 || H >= 345) return "red";
            if (H < 35) return "orange";
            if (H < 50) return "gold";
            if (H < 70) return "yellow";
            if (H < 160) return H < 100 ? "yellow-green" : H < 145 ? "green" : "cyan-green";
            if (H < 200) return "cyan";
            if (H < 245) return "deep blue";
            if (H < 290) return "purple";
            return "pink";
        }

        // the weapon a prefab belongs to, as shown in an effect's name
        static string Who(string prefab)
        {
            // Order matters here: "_BloodLightning" also ends in "Lightning" and "_FrostFire" in
            // neither, so these checks must come before the Ashlands ones.
            if (prefab.EndsWith("_BloodLightning")) return "Thunderblood";
            if (prefab.EndsWith("_FrostFire")) return "Frostfire";
            if (prefab == "BowAshlandsStorm" || prefab.EndsWith("Lightning") && !prefab.Contains("Gold")) return "Ashlands Storm";
            if (prefab == "BowAshlandsRoot" || prefab.EndsWith("Nature")) return "Ashlands Primal";
            if (prefab == "BowAshlandsBlood" || prefab.EndsWith("Blood") || prefab.EndsWith("_Blood")) return "Ashlands Blood";
            switch (prefab)
            {
                case "AxeJotunBane": return "Jotun Bane";
                case "BowDraugrFang": return "Draugr Fang";
                case "BowSpineSnap": return "Spinesnap";
                case "BattleaxeCrystal": return "Crystal Battleaxe";
                case "SwordIronFire": return "old Dyrnwyn";
                case "SwordDyrnwyn": return "Dyrnwyn";
                case "SwordMistwalker": return "Mistwalker";
                case "MaceSilver": return "Frostner";
                case "AtgeirHimminAfl": return "Himminafl";
            }
            // An unknown prefab shows under its own name.
            return prefab;
        }

        // ---------- settings ----------

        public enum S
        {
            /// <summary>
            /// The values index Defs, All and every Own array by (int)id, so Defs must list them in
            /// exactly this order.
            /// </summary>
            Amount, Strength, Glow, Size, Spread, Light, // the effects themselves — one set for every effect, and its own with "Edit effect"
            Follow, Trail, LetGo, Brightness, StartSpeed, FullSpeed, // the running
        }

        sealed class Def
        {
            public S Id;
            public string Section;
            public string Key;
            public string Title;
            public string Desc;
            public float Def0;
            public float Min;
            public float Max;
            public bool Running;
        }

        /// <summary>
        /// Defs takes its Def0 values from these.
        /// </summary>
        public static class Defaults
        {
            public const float Amount = 1f;
            public const float Strength = 1f;
            public const float Glow = 1f;
            public const float Size = 1f;
            public const float Spread = 0f;
            public const float Light = 1f;
            public const float Follow = 0f, Trail = 1f, LetGo = 1f, Brightness = 1f, StartSpeed = 4.5f, FullSpeed = 6.5f; // running
            public const float Same = -1f; // an effect's own setting that follows All effects
        }

        /// <summary>
        /// Must stay in the order of S, with Follow as the first running setting, since Rows puts
        /// the heading before it.
        /// </summary>
        static readonly Def[] Defs =
        {
            new Def { Id = S.Amount, Section = LookSection, Key = "Particle amount", Title = "Particle amount", Def0 = Defaults.Amount, Min = 0, Max = 2,
                Desc = "How many particles the effect makes, as a share of normal (bursts and the particle cap included)." },
            new Def { Id = S.Strength, Section = LookSection, Key = "Particle strength", Title = "Particle strength", Def0 = Defaults.Strength, Min = 0, Max = 2,
                Desc = "How strong the particles are: below 100% they fade, above 100% they glow brighter." },
            new Def { Id = S.Glow, Section = LookSection, Key = "Glow layer", Title = "Glow layer", Def0 = Defaults.Glow, Min = 0, Max = 2,
                Desc = "How strong the glow drawn over the weapon is, as a share of normal (0% = no glow)." },
            new Def { Id = S.Size, Section = LookSection, Key = "Particle size", Title = "Particle size", Def0 = Defaults.Size, Min = .5f, Max = 2,
                Desc = "How big the particles are, as a share of normal." },
            new Def { Id = S.Spread, Section = LookSection, Key = "Spread from weapon", Title = "Spread from weapon", Def0 = Defaults.Spread, Min = 0, Max = .3f,
                Desc = "How far off the weapon's surface the particles start (0 cm = on the surface; knuckles and claws too)." },
            new Def { Id = S.Light, Section = LookSection, Key = "Light", Title = "Light", Def0 = Defaults.Light, Min = 0, Max = 2,
                Desc = "How bright the effect's light on and around the weapon is, as a share of normal. Bleed, Frostbite, Poison and Death blight have no light." },
            new Def { Id = S.Follow, Section = RunSection, Key = "Follow the player", Title = "Follow the player", Def0 = Defaults.Follow, Min = 0, Max = 1, Running = true,
                Desc = "While you run: how much of your movement the loose particles (sparks, embers, drips) copy, so they don't string out behind you. 0% = they stay where they were let go (normal)." },
            new Def { Id = S.Trail, Section = RunSection, Key = "Trail length", Title = "Trail length", Def0 = Defaults.Trail, Min = .1f, Max = 1, Running = true,
                Desc = "While you run: how long loose particles live, as a share of normal. The mist on the weapon isn't changed." },
            new Def { Id = S.LetGo, Section = RunSection, Key = "Particles let go", Title = "Particles let go", Def0 = Defaults.LetGo, Min = 0, Max = 1, Running = true,
                Desc = "While you run: how many loose particles the effect lets go, as a share of normal." },
            new Def { Id = S.Brightness, Section = RunSection, Key = "Brightness", Title = "Brightness", Def0 = Defaults.Brightness, Min = .1f, Max = 1, Running = true,
                Desc = "While you run: how bright loose particles are, as a share of normal." },
            new Def { Id = S.StartSpeed, Section = RunSection, Key = "Start speed", Title = "Start speed", Def0 = Defaults.StartSpeed, Min = 0, Max = 10, Running = true,
                Desc = "The speed at which the running changes begin (walk about 1.6, jog about 4, run about 7 m/s). Slower, the effect is as normal." },
            new Def { Id = S.FullSpeed, Section = RunSection, Key = "Full speed", Title = "Full speed", Def0 = Defaults.FullSpeed, Min = .5f, Max = 12, Running = true,
                Desc = "The speed at which the running changes apply in full." },
        };

        /// <summary>
        /// Entries stay null until Bind runs. Get then falls back to Def0.
        /// </summary>
        static readonly ConfigEntry<float>[] All = new ConfigEntry<float>[Defs.Length]; // one copy for all effects

        /// <summary>The current value of a setting for one effect (or for all when v is null).</summary>
        public static float Get(S id, Variant v)
        {
            var i = (int)id;
            // An own value of 0 or more wins. -1 means it follows All effects: own -1 with All at
            // 1.5 gives 1.5.
            return v != null && v.Own[i] != null && v.Own[i].Value >= 0 ? v.Own[i].Value
                : All[i] != null ? All[i].Value
                : Defs[i].Def0;
        }

        /// <summary>The variant the sliders in "Edit effect" act on — none for "All effects".</summary>
        static Variant EditingVariant => Editing == null ? null : Variants.FirstOrDefault(v => v.Name == Editing.Value);

        // an effect's template materials with their bright colors as shipped; the strength multiplies them, and
        // it's redone whenever the strength changes
        sealed class Mats
        {
            /// <summary>
            /// Material, shader property id, and the color as it was first read.
            /// </summary>
            public readonly List<(Material, int, Color)> Colors = new List<(Material, int, Color)>();
            /// <summary>
            /// Starts at 1 to match the colors as read, so a strength of 1 or less leaves them
            /// untouched.
            /// </summary>
            public float Applied = 1;
        }

        readonly static string[] Bright =
            { "_TintColor", "_Color", "_EmissionColor", "_MainColor", "_CoreColor", "_FresnelColor", "_RimColor", "_BorderColor", "_ReflectColor" };

        // each effect's template materials, by its key
        static readonly Dictionary<string, Mats> templateMats = new Dictionary<string, Mats>();

        /// <summary>Records a painted weapon's template and redoes it from its strength setting.</summary>
        internal static void Template(
            StatusType status, MeshFx.Tint? tint, GameObject template, IEnumerable<Material> particleMats, string own = null)
        {
            var key = KeyOf(status, tint, own);
            var m = new Mats();
            var seen = new HashSet<Material>();
            foreach (var mat in particleMats)
            {
                if (mat == null || !seen.Add(mat)) continue;
                foreach (var p in Bright) if (mat.HasProperty(p))
                { var id = Shader.PropertyToID(p); m.Colors.Add((mat, id, mat.GetColor(id))); }
            }
            templateMats[key] = m;
            Brighten(key);
        }

        static void Brighten(string key)
        {
            if (!templateMats.TryGetValue(key, out var m)) return;
            // Only strengths above 1 change the materials here. Below 1 they stay as read.
            var k = Mathf.Max(1, Get(S.Strength, Of(key)));
            // Skips the rewrite when the strength hasn't changed since the last pass.
            if (Mathf.Approximately(k, m.Applied)) return;
            m.Applied = k;

            // Always scales from the stored color, so repeated changes don't compound. Strength
            // 1.5 turns red .8 into 1.2, and alpha is kept.
            foreach (var (_mat, prop, c) in m.Colors) if (_mat != null) _mat.SetColor(prop, new Color(c.r * k, c.g * k, c.b * k, c.a));
        }

        static void Apply(Variant v)
        {
            // Null means the shared settings changed. The keys are copied so the loop doesn't
            // enumerate the dictionary itself.
            if (v != null) Brighten(v.Key);
            else foreach (var k in templateMats.Keys.ToList()) Brighten(k);
        }

        /// <summary>The effect with this key, or null.</summary>
        public static Variant Of(string key) => key != null && byKey.TryGetValue(key, out var v) ? v : null;

        /// <summary>A character's speed — one velocity read per character a frame.</summary>
        internal static float Speed(Character c)
        {
            if (c == null) return 0;
            var id = c.GetInstanceID();
            var f = Time.frameCount;
            // Several effects on one character in the same frame share one velocity read.
            if (speeds.TryGetValue(id, out var hit) && hit.Item1 == f) return hit.Item2;

            var v = c.GetVelocity().magnitude;
            speeds[id] = (f, v);
            // Entries are never removed one by one, so the whole cache is dropped once it passes
            // 256 characters.
            if (speeds.Count > 256) speeds.Clear(); // characters that are gone
            return v;
        }

        /// <summary>0 below the start speed, rising smoothly to 1 at the full speed.</summary>
        internal static float RunAmount(float speed, Variant v)
        {
            var start = Get(S.StartSpeed, v);
            var full = Get(S.FullSpeed, v);
            // With start 4.5 and full 6.5, a speed of 5.5 gives .5 before smoothing and .5 after.
            // When full is not more than .01 above start, it becomes a plain step at start.
            return full <= start + .01f ? (speed >= start ? 1 : 0) : Mathf.SmoothStep(0, 1, Mathf.Clamp01((speed - start) / (full - start)));
        }

        /// <summary>True when all of the running settings are off: nothing to change.</summary>
        internal static bool RunsNeutral(Variant v) =>
            Get(S.Follow, v) <= 0 && Get(S.Trail, v) >= .999f && Get(S.LetGo, v) >= .999f && Get(S.Brightness, v) >= .999f;

        readonly static Dictionary<int, (int, float)> speeds = new Dictionary<int, (int, float)>();

        // ---------- the menu ----------

        /// <summary>The rows on an options page: which effect the sliders show, a reset, then a slider for each setting.</summary>
        public static void Rows(RhSettings.Page p, Func<bool> on)
        {
            if (Editing == null) return;

            // the values as shown: percent, m/s and cm
            Func<float, string> pct = v => string.Format("{0:0}%", v * 100), speed = v => string.Format("{0:0.0} m/s", v), cm = v => string.Format("{0:0} cm", v * 100);

            // Index 0 is "All effects" and the rest are effect names. Editing stores the name, not
            // the index.
            var opts = new[] { "All effects" }.Concat(Variants.Select(v => v.Name)).ToArray();
            p.Add(new RhSettings.Row
            {
                Kind = RhSettings.Kind.Choice, Title = "Edit effect", Active = on,
                Desc = "Which weapon effect the sliders below show and change: all of them, or one effect in one color on its own (the elemental weapons' effects and the grease coats). An effect follows All effects until you move one of its sliders.",
                Options = opts, ChoiceValues = opts.Cast<object>().ToArray(),
                GetI = () => Math.Max(0, Array.IndexOf(opts, Editing.Value)),
                SetI = i => Editing.Value = opts[Mathf.Clamp(i, 0, opts.Length - 1)],
                IsDefault = () => Editing.Value == "All effects",
                Reset = () => Editing.Value = "All effects",
            });

            p.Button("Reset to All", "Makes every slider of the chosen effect follow All effects again.", "Reset", () =>
            {
                var v = EditingVariant;
                if (v == null) return;
                foreach (var e in v.Own) if (e != null) e.Value = Defaults.Same;
            }).Active = () => on() && EditingVariant != null && EditingVariant.Own.Any(e => e != null && e.Value >= 0);

            foreach (var d in Defs)
            {
                if (d.Id == S.Follow) p.Heading("While running");
                var fmt = d.Id == S.Spread ? cm : d.Id == S.StartSpeed || d.Id == S.FullSpeed ? speed : pct; // speeds in m/s, not percent; the spread in cm
                Slider(p, d, fmt, on);
            }
        }

        /// <summary>A slider over the effect chosen in "Edit effect" — its own value when it has one, the shared one when it doesn't.</summary>
        static void Slider(RhSettings.Page p, Def d, Func<float, string> fmt, Func<bool> on)
        {
            var i = (int)d.Id;
            // Looked up on every read and write, so the sliders follow the current "Edit effect"
            // choice.
            ConfigEntry<float> Own() => EditingVariant?.Own[i];

            p.Add(new RhSettings.Row
            {
                Kind = RhSettings.Kind.Slider, Title = d.Title, Desc = d.Desc, Indent = true, Active = on,
                Min = d.Min, Max = d.Max, Fmt = fmt,
                GetF = () => { var o = Own(); return o != null && o.Value >= 0 ? o.Value : All[i].Value; },
                SetF = v => { v = (float)Math.Round(v, 2); var o = Own(); if (o != null) o.Value = Mathf.Max(0, v); else All[i].Value = v; },
                IsDefault = () => { var o = Own(); return o == null ? Mathf.Abs(All[i].Value - d.Def0) < .005f : o.Value < 0; },
                Reset = () => { var o = Own(); if (o != null) o.Value = Defaults.Same; else All[i].Value = d.Def0; },
            });
        }
    }

}
