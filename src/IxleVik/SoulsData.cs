/*
 * Keeps a character's progression in the local player's m_customData as strings under keys
 * prefixed with K: runes, craft runes, stats, craft values, flask counters, grace spots and
 * dropped runes. Keys for spots, graces and dropped runes also carry the world's uid. Every public
 * member first calls Ensure, which binds to Player.m_localPlayer and reparses all cached values
 * whenever that player changes. Writes go through Set and Remove, which flag SoulsSave.Dirty. A
 * Harmony postfix on Player.Load drops the binding so loaded data is reread. Keys once stored
 * under the world's name are moved once to the uid form by Migrate.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    public static class SoulsData
    {
        private const string K = "IxleVik.";
        /// <summary>
        /// The bound player's m_customData dictionary itself, so Set writes straight into the
        /// player's saved data; null until the first successful Ensure.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> data;
        /// <summary>
        /// Set by ClearGrace when no player is bound; the next bind then removes the grace record
        /// and resets this flag.
        /// </summary>
        private static bool clearGraceOnLoad;
        public static Player Owner { get; private set; }
        public static long Runes { get; private set; }
        public static int Level => Stats.Level(StatValues);
        public static long CraftRunes { get; private set; }
        public static int CraftLevel => CraftSkills.Level(CraftValues);

        public static event System.Action<long> CraftRunesGained;

        public static int FlaskChargeUps { get; private set; }
        public static int FlaskPotencyUps { get; private set; }
        public static int FlaskLeft { get; private set; }       // -1: not tracked yet
        public static int FlaskEitrLeft { get; private set; }   // -1: not tracked yet
        public static int FlaskEitrShare { get; private set; }

        [HarmonyPatch(typeof(Player), "Load")]
        private static class LoadPatch
        {
            /// <summary>
            /// Resetting Owner makes the following Ensure treat the player as new and reparse the
            /// freshly loaded data, instead of returning early with stale cached values.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance == Owner) { Owner = null; Ensure(); }
            }
        }

        public static event System.Action<long> RunesGained;

        /// <summary>
        /// Returns false and unbinds when there is no local player, and returns true at once for
        /// the player already bound. Otherwise it rebinds and reloads every cached value; missing
        /// or unparsable values fall back to 0, or -1 for the two flask-left counters.
        /// </summary>
        public static bool Ensure()
        {
            Player p = Player.m_localPlayer;
            if (p == null) { Owner = null; return false; }
            if (p == Owner) return true;
            Owner = p;
            data = p.m_customData;
            // Owner and data must be assigned before World is read, since World runs Migrate,
            // which reads both.
            if (clearGraceOnLoad) { clearGraceOnLoad = false; Remove("Grace." + World); }
            long runes;
            Runes = long.TryParse(Get("Runes"), System.Globalization.NumberStyles.Integer, Inv, out runes) ? System.Math.Max(0, runes) : 0;
            string[] now = (Get("Stats") ?? "").Split(',');
            // Only a character with a Class key gets Stats.Base as its lowest stat; one without a
            // class may sit at 0.
            int statFloor = string.IsNullOrEmpty(Get("Class")) ? 0 : Stats.Base;
            for (int i = 0; i < Stats.Count; i++)
            {
                int v;
                // Entries missing or unparsable fall to the floor. With a class, a stored "12,abc"
                // gives clamp(12) for the first stat and Stats.Base for every other stat.
                StatValues[i] = i < now.Length && int.TryParse(now[i], System.Globalization.NumberStyles.Integer, Inv, out v)
                    ? Mathf.Clamp(v, statFloor, Stats.Max) : statFloor;
            }
            long craft;
            CraftRunes = long.TryParse(Get("CraftRunes"), System.Globalization.NumberStyles.Integer, Inv, out craft) ? System.Math.Max(0, craft) : 0;
            int n;
            FlaskChargeUps = int.TryParse(Get("FlaskChargeUps"), System.Globalization.NumberStyles.Integer, Inv, out n) ? Mathf.Max(0, n) : 0;
            FlaskPotencyUps = int.TryParse(Get("FlaskPotencyUps"), System.Globalization.NumberStyles.Integer, Inv, out n) ? Mathf.Max(0, n) : 0;
            FlaskLeft = int.TryParse(Get("FlaskLeft"), System.Globalization.NumberStyles.Integer, Inv, out n) ? Mathf.Max(0, n) : -1;
            FlaskEitrLeft = int.TryParse(Get("FlaskEitrLeft"), System.Globalization.NumberStyles.Integer, Inv, out n) ? Mathf.Max(0, n) : -1;
            FlaskEitrShare = int.TryParse(Get("FlaskEitrShare"), System.Globalization.NumberStyles.Integer, Inv, out n) ? Mathf.Max(0, n) : 0;
            string[] earned = (Get("CraftSkills") ?? "").Split(',');
            for (int j = 0; j < CraftSkills.Count; j++)
            {
                int v;
                CraftValues[j] = j < earned.Length && int.TryParse(earned[j], System.Globalization.NumberStyles.Integer, Inv, out v)
                    ? Mathf.Clamp(v, 0, CraftSkills.Max) : 0;
            }
            return true;
        }

        public static void AddRunes(long amount)
        {
            // Non-positive amounts are ignored, so RunesGained only ever reports a real gain, and
            // it fires after the new total is stored.
            if (!Ensure() || amount <= 0) return;
            Runes += amount;
            Set("Runes", Runes.ToString(Inv));
            RunesGained?.Invoke(amount);
        }

        public static bool SpendRunes(long amount)
        {
            // Returns false and changes nothing when the cost exceeds the runes held.
            if (!Ensure() || amount > Runes) return false;
            Runes -= amount;
            Set("Runes", Runes.ToString(Inv));
            return true;
        }

        /// <summary>
        /// values needs at least Stats.Count entries. Each value is clamped with the same
        /// class-dependent floor Ensure uses, then all are stored as one comma-joined string.
        /// </summary>
        public static void SetStats(int[] values)
        {
            if (!Ensure()) return;
            int floor = string.IsNullOrEmpty(Get("Class")) ? 0 : Stats.Base;
            for (int i = 0; i < Stats.Count; i++) StatValues[i] = Mathf.Clamp(values[i], floor, Stats.Max);
            Set("Stats", string.Join(",", System.Array.ConvertAll(StatValues, v => v.ToString(Inv))));
        }

        public static void AddCraftRunes(long amount)
        {
            if (!Ensure() || amount <= 0) return;
            CraftRunes += amount;
            Set("CraftRunes", CraftRunes.ToString(Inv));
            CraftRunesGained?.Invoke(amount);
        }

        public static bool SpendCraftRunes(long amount)
        {
            if (!Ensure() || amount > CraftRunes) return false;
            CraftRunes -= amount;
            Set("CraftRunes", CraftRunes.ToString(Inv));
            return true;
        }

        /// <summary>
        /// Clamps each of the first CraftSkills.Count values to 0..CraftSkills.Max and stores them
        /// comma-joined.
        /// </summary>
        public static void SetCraftValues(int[] values)
        {
            if (!Ensure()) return;
            for (int i = 0; i < CraftSkills.Count; i++) CraftValues[i] = Mathf.Clamp(values[i], 0, CraftSkills.Max);
            Set("CraftSkills", string.Join(",", System.Array.ConvertAll(CraftValues, v => v.ToString(Inv))));
        }

        /// <summary>
        /// Clamping to 0 also moves the counter off the -1 "not tracked" state once it is first
        /// set.
        /// </summary>
        public static void SetFlaskLeft(int n)
        {
            if (!Ensure()) return;
            FlaskLeft = Mathf.Max(0, n);
            Set("FlaskLeft", FlaskLeft.ToString(Inv));
        }
        public static void SetFlaskEitrLeft(int n)
        {
            if (!Ensure()) return;
            FlaskEitrLeft = Mathf.Max(0, n);
            Set("FlaskEitrLeft", FlaskEitrLeft.ToString(Inv));
        }
        public static void SetFlaskEitrShare(int n)
        {
            if (!Ensure()) return;
            FlaskEitrShare = Mathf.Max(0, n);
            Set("FlaskEitrShare", FlaskEitrShare.ToString(Inv));
        }
        public static void SetFlaskUpgrades(int charges, int potency)
        {
            if (!Ensure()) return;
            FlaskChargeUps = Mathf.Max(0, charges);
            FlaskPotencyUps = Mathf.Max(0, potency);
            Set("FlaskChargeUps", FlaskChargeUps.ToString(Inv));
            Set("FlaskPotencyUps", FlaskPotencyUps.ToString(Inv));
        }

        public static bool TryGetLost(out Vector3 pos, out long amount) { long c; return TryGetLost(out pos, out amount, out c); }
        /// <summary>
        /// Reads this world's Lost record "x,y,z,runes[,craft]"; a record with fewer than four
        /// fields yields false. The craft field is optional, so a four-field record reads craft as
        /// 0. Returns true if either amount is positive.
        /// </summary>
        public static bool TryGetLost(out Vector3 pos, out long amount, out long craft)
        {
            pos = Vector3.zero; amount = 0; craft = 0;
            if (!Ensure()) return false;
            string raw = Get("Lost." + World);
            if (string.IsNullOrEmpty(raw)) return false;
            string[] parts = raw.Split(',');
            if (parts.Length < 4) return false;
            pos = new Vector3(F(parts[0]), F(parts[1]), F(parts[2]));
            long.TryParse(parts[3], System.Globalization.NumberStyles.Integer, Inv, out amount);
            if (parts.Length >= 5) long.TryParse(parts[4], System.Globalization.NumberStyles.Integer, Inv, out craft);
            amount = System.Math.Max(0, amount);
            craft = System.Math.Max(0, craft);
            return amount > 0 || craft > 0;
        }

        public static long DropRunes(Vector3 pos) { long c; return DropRunes(pos, out c); }
        /// <summary>
        /// Moves everything held into this world's Lost record at pos, replacing any earlier
        /// record. When nothing is held, the old record is removed instead. For example, 500 runes
        /// and 20 craft runes dropped at (1,2,3) store "1,2,3,500,20" and return 500.
        /// </summary>
        public static long DropRunes(Vector3 pos, out long craft)
        {
            craft = 0;
            if (!Ensure()) return 0;
            long dropped = Runes;
            craft = CraftRunes;
            if (dropped <= 0 && craft <= 0) { Remove("Lost." + World); return 0; }
            Runes = 0;
            Set("Runes", "0");
            CraftRunes = 0;
            Set("CraftRunes", "0");
            Set("Lost." + World, string.Join(",", pos.x.ToString(Inv), pos.y.ToString(Inv), pos.z.ToString(Inv), dropped.ToString(Inv), craft.ToString(Inv)));
            return dropped;
        }

        /// <summary>
        /// Zeroes both balances and deletes this world's Lost record, leaving nothing to recover.
        /// </summary>
        public static void LoseAllRunes()
        {
            if (!Ensure()) return;
            Runes = 0;
            Set("Runes", "0");
            CraftRunes = 0;
            Set("CraftRunes", "0");
            Remove("Lost." + World);
        }

        /// <summary>
        /// Counts are kept per world and key; a missing or unparsable entry reads as 0.
        /// </summary>
        public static int DungeonSeen(string key)
        {
            int n;
            return Ensure() && int.TryParse(Get("DungeonSeen." + World + "." + key), System.Globalization.NumberStyles.Integer, Inv, out n) ? n : 0;
        }
        public static void SetDungeonSeen(string key, int count)
        {
            if (Ensure()) Set("DungeonSeen." + World + "." + key, count.ToString(Inv));
        }

        public static long RecoverRunes() { long c; return RecoverRunes(out c); }
        /// <summary>
        /// Deletes the record before adding the runes back through AddRunes and AddCraftRunes, so
        /// their gain events fire with the recovered amounts. Returns only the rune part.
        /// </summary>
        public static long RecoverRunes(out long craft)
        {
            craft = 0;
            long amount;
            Vector3 pos;
            if (!TryGetLost(out pos, out amount, out craft)) return 0;
            Remove("Lost." + World);
            if (amount > 0) AddRunes(amount);
            if (craft > 0) AddCraftRunes(craft);
            return amount;
        }

        /// <summary>
        /// Reads this world's "x,y,z" respawn point; a record with fewer than three fields yields
        /// false.
        /// </summary>
        public static bool TryGetGrace(out Vector3 pos)
        {
            pos = Vector3.zero;
            Ensure();
            string raw = Get("Grace." + World);
            if (string.IsNullOrEmpty(raw)) return false;
            string[] parts = raw.Split(',');
            if (parts.Length < 3) return false;
            pos = new Vector3(F(parts[0]), F(parts[1]), F(parts[2]));
            return true;
        }

        public static void SetGrace(Vector3 pos)
        {
            if (!Ensure()) return;
            Set("Grace." + World, string.Join(",", pos.x.ToString(Inv), pos.y.ToString(Inv), pos.z.ToString(Inv)));
        }

        /// <summary>
        /// Removes the record from the data currently held. When no player is bound, it also arms
        /// clearGraceOnLoad so the next bind removes it again.
        /// </summary>
        public static void ClearGrace()
        {
            Ensure();
            Remove("Grace." + World);
            if (Owner == null) clearGraceOnLoad = true;
        }

        /// <summary>
        /// GracesFound is a ';'-separated list of "x,y,z" entries; any entry without exactly three
        /// fields is skipped.
        /// </summary>
        public static System.Collections.Generic.List<Vector3> DiscoveredGraces()
        {
            var list = new System.Collections.Generic.List<Vector3>();
            string all = Ensure() ? Get("GracesFound." + World) : null;
            if (string.IsNullOrEmpty(all)) return list;
            foreach (string g in all.Split(';'))
            {
                string[] a = g.Split(',');
                if (a.Length == 3) list.Add(new Vector3(F(a[0]), F(a[1]), F(a[2])));
            }
            return list;
        }

        public static void ForgetGraces()
        {
            // Drops this world's discoveries together with their custom names, and bumps
            // GraceVersion so callers see the change.
            if (!Ensure()) return;
            Remove("GracesFound." + World);
            Remove("GraceNames." + World);
            GraceVersion++;
        }

        /// <summary>
        /// Incremented on each change to discoveries or names, including a migration, so callers
        /// can cache lists and rebuild when this value moves.
        /// </summary>
        public static int GraceVersion { get; private set; }

        /// <summary>World grace sites (WorldGraces.Key) whose grace has faded; the guide leads to none of them.</summary>
        public static readonly System.Collections.Generic.HashSet<string> GraceFadedSites = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Parses "key=name|key=name" into a dictionary keyed by WorldGraces.Key; entries with no
        /// '=' or an empty key are skipped, and a later duplicate key overwrites an earlier one.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> Names()
        {
            var d = new System.Collections.Generic.Dictionary<string, string>();
            string raw = Ensure() ? Get("GraceNames." + World) : null;
            if (string.IsNullOrEmpty(raw)) return d;
            foreach (string entry in raw.Split('|'))
            {
                int q = entry.IndexOf('=');
                if (q > 0) d[entry.Substring(0, q)] = entry.Substring(q + 1);
            }
            return d;
        }

        public static string GraceName(Vector3 pos)
        {
            string n;
            return Names().TryGetValue(WorldGraces.Key(pos), out n) ? n : null;
        }

        /// <summary>
        /// '|' and '=' are stripped so a name cannot break the stored format; a name left empty
        /// removes the custom name for that spot.
        /// </summary>
        public static void SetGraceName(Vector3 pos, string name)
        {
            if (!Ensure()) return;
            var d = Names();
            name = (name ?? "").Replace("|", "").Replace("=", "").Trim();
            if (name.Length == 0) d.Remove(WorldGraces.Key(pos));
            else d[WorldGraces.Key(pos)] = name;
            Set("GraceNames." + World, string.Join("|", System.Linq.Enumerable.Select(d, kv => kv.Key + "=" + kv.Value)));
            GraceVersion++;
        }

        public static string GraceDisplayName(Vector3 pos)
        {
            string n = GraceName(pos);
            // A custom name takes priority, with WorldGraces.NameFor as the fallback.
            return n ?? WorldGraces.NameFor(pos, null);
        }

        /// <summary>
        /// Matching is horizontal only: any discovered spot within 20 units in x/z counts, whatever
        /// the height.
        /// </summary>
        public static bool GraceDiscovered(Vector3 pos)
        {
            foreach (Vector3 g in DiscoveredGraces())
                if (new Vector2(g.x - pos.x, g.z - pos.z).magnitude < 20f) return true;
            return false;
        }

        /// <summary>
        /// Appends the spot with one decimal per axis, unless it already lies within 20 units of a
        /// known one.
        /// </summary>
        public static void DiscoverGrace(Vector3 pos)
        {
            if (!Ensure() || GraceDiscovered(pos)) return;
            string all = Get("GracesFound." + World);
            string pin = string.Join(",", pos.x.ToString("0.0", Inv), pos.y.ToString("0.0", Inv), pos.z.ToString("0.0", Inv));
            Set("GracesFound." + World, string.IsNullOrEmpty(all) ? pin : all + ";" + pin);
            GraceVersion++;
        }

        /// <summary>
        /// Generic accessors: keys still get the K prefix but are not scoped to a world; a missing
        /// int reads as 0.
        /// </summary>
        public static int GetInt(string key) { int n; return Ensure() && int.TryParse(Get(key), System.Globalization.NumberStyles.Integer, Inv, out n) ? n : 0; }
        public static void SetInt(string key, int value) { if (Ensure()) Set(key, value.ToString(Inv)); }
        public static string GetString(string key) { return Ensure() ? Get(key) : null; }
        public static void SetString(string key, string value) { if (Ensure()) Set(key, value ?? ""); }

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        public static readonly int[] StatValues = new int[Stats.Count];
        public static readonly int[] CraftValues = new int[CraftSkills.Count];
        /// <summary>
        /// Each read copies StatValues into one shared buffer and returns that same array, so a
        /// later read overwrites what an earlier caller holds.
        /// </summary>
        public static int[] EffStats { get { Ensure(); System.Array.Copy(StatValues, eff, Stats.Count); return eff; } }
        private static readonly int[] eff = new int[Stats.Count];

        /// <summary>
        /// Yields "id" plus the world uid, or "unknown" without a world, and runs Migrate on each
        /// read.
        /// </summary>
        private static string World
        {
            get
            {
                World w = ZNet.instance != null ? ZNet.instance.GetWorld() : null;
                if (w == null) return "unknown";
                string id = "id" + w.m_uid.ToString(Inv);
                Migrate(id, w.m_name);
                return id;
            }
        }

        /// <summary>
        /// Entries are "worldKey|playerID" pairs already settled this session, so Migrate returns
        /// at once for them.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> migrated = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Copies records kept under the world's name to its uid key. It does nothing once the flag
        /// is set, and sets the flag when no name-keyed records exist. If WorldGraces.Spots is
        /// still empty it returns without the flag, so a later read retries. Name-keyed records are
        /// left in place, and uid keys that already exist are never overwritten.
        /// </summary>
        private static void Migrate(string key, string name)
        {
            if (data == null || string.IsNullOrEmpty(name) || migrated.Contains(key + "|" + Owner?.GetPlayerID())) return;
            string flag = K + "Migrated." + key;
            if (data.ContainsKey(flag)) { migrated.Add(key + "|" + Owner?.GetPlayerID()); return; }
            if (!(data.ContainsKey(K + "GracesFound." + name) || data.ContainsKey(K + "Grace." + name) || data.ContainsKey(K + "Lost." + name) || data.ContainsKey(K + "GraceNames." + name)))
            {
                data[flag] = "1";
                migrated.Add(key + "|" + Owner?.GetPlayerID());
                return;
            }
            var spots = WorldGraces.Spots;
            if (spots.Count == 0) return;
            var built = new System.Collections.Generic.List<Vector3>();
            // A pin counts when it lies within a spot's MatchRadius plus 14 units, or within 20
            // units of a placed RS_SiteOfGrace object, measured in x/z only.
            bool Real(Vector3 p)
            {
                return System.Linq.Enumerable.Any(spots, s => new Vector2(s.Pos.x - p.x, s.Pos.z - p.z).magnitude < WorldGraces.MatchRadius(s) + 14f)
                    || System.Linq.Enumerable.Any(built, b => new Vector2(b.x - p.x, b.z - p.z).magnitude < 20f);
            }
            if (ZDOMan.instance != null)
            {
                var zdos = new System.Collections.Generic.List<ZDO>();
                int skip = 0;
                // The iterative call returns true once every ZDO has been scanned; skip carries
                // its position between calls.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("RS_SiteOfGrace", zdos, ref skip)) { }
                foreach (ZDO z in zdos) built.Add(z.GetPosition());
            }
            var keptPins = new System.Collections.Generic.List<string>();
            string oldPins;
            if (data.TryGetValue(K + "GracesFound." + name, out oldPins) && !string.IsNullOrEmpty(oldPins))
                foreach (string g in oldPins.Split(';'))
                {
                    string[] a = g.Split(',');
                    if (a.Length == 3 && Real(new Vector3(F(a[0]), F(a[1]), F(a[2])))) keptPins.Add(g);
                }
            bool kept = keptPins.Count > 0;
            if (keptPins.Count > 0 && !data.ContainsKey(K + "GracesFound." + key))
                data[K + "GracesFound." + key] = string.Join(";", keptPins);
            string oldNames;
            // Names, respawn point and lost runes are copied only when at least one discovered pin
            // matched this world.
            if (kept && data.TryGetValue(K + "GraceNames." + name, out oldNames) && !data.ContainsKey(K + "GraceNames." + key))
                data[K + "GraceNames." + key] = oldNames;
            string oldGrace;
            if (kept && data.TryGetValue(K + "Grace." + name, out oldGrace) && !data.ContainsKey(K + "Grace." + key))
                data[K + "Grace." + key] = oldGrace;
            string oldLost;
            if (kept && data.TryGetValue(K + "Lost." + name, out oldLost) && !data.ContainsKey(K + "Lost." + key))
                data[K + "Lost." + key] = oldLost;
            data[flag] = "1";
            migrated.Add(key + "|" + Owner?.GetPlayerID());
            // These writes go straight to data, bypassing Set, so the dirty flag must be raised
            // here.
            SoulsSave.Dirty = true;
            GraceVersion++;
            Plugin.Log.LogInfo($"Souls data for '{name}' moved to this world's id: {keptPins.Count} discovered grace(s) kept{(kept ? "" : " (none matched this world: its old discoveries, respawn and lost runes stay behind)")}");
        }

        /// <summary>
        /// Parses with the invariant culture to match how values are written; malformed text
        /// throws.
        /// </summary>
        private static float F(string s) => float.Parse(s, System.Globalization.NumberStyles.Float, Inv);

        private static string Get(string key)
        {
            string v;
            return data != null && data.TryGetValue(K + key, out v) ? v : null;
        }

        /// <summary>
        /// Without bound data the write is dropped and nothing is marked dirty.
        /// </summary>
        private static void Set(string key, string value)
        {
            if (data == null) return;
            data[K + key] = value;
            SoulsSave.Dirty = true;
        }

        private static void Remove(string key)
        {
            if (data != null && data.Remove(K + key)) SoulsSave.Dirty = true;
        }
    }
}
