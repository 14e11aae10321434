using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace IxleVik
{
    // World graces, placed by the server.
    //
    // The server plans spots on dry land from the world generator. It
    // spawns a grace at a spot only once that spot's zone is loaded,
    // after a short delay that lets the zone finish populating. Spawned
    // spots are saved per world so they aren't placed twice. The piece
    // itself replicates as a normal, persistent object.
    public class WorldGraces : MonoBehaviour
    {
        public const string WorldPrefab = "RS_SiteOfGraceWorld";

        public static GameObject Prefab;

        // Cleared with every new plan.
        public static Vector3? StartGrace;

        private static List<Spot> spots;

        private const float Cell = 64f;
        private const float WorldRadius = 10000f;
        private const float RiverheimBridge = 400f;

        public class Spot
        {
            public Vector3 Pos;
            public string Name;
            public bool Trader;   // a grace at a vendor's camp
        }

        // A planned grace stands near its spot, not exactly on
        // it, and a camp's real grace is near the planned spot
        // at best. Matching is done within these.
        public static float MatchRadius(Spot s) { return s.Trader ? 20f : 6f; }

        // When each spot's zone was first seen loaded: a spawn waits a
        // few seconds after that, a trader check longer.
        private static readonly Dictionary<string, float> loadedSince = new Dictionary<string, float>();

        // The camps with no trader at them: their grace keeps an
        // ordinary region name.
        public static readonly HashSet<string> EmptyCamps = new HashSet<string>();

        // Camps whose trader has already been checked, found or not.
        private static readonly HashSet<string> verified = new HashSet<string>();

        public static List<Spot> Spots
        {
            get
            {
                // Planning here skips LoadSpawned and RemoveStale. Those run only from Update.
                if (spots == null && ZoneSystem.instance != null && WorldGenerator.instance != null)
                    spots = Plan();
                // Before planning, a new empty list is returned on each call.
                return spots ?? new List<Spot>();
            }
        }

        // Where graces were placed, per world, so a spot gets
        // its grace only once across restarts.
        private static readonly HashSet<string> spawned = new HashSet<string>();
        /// <summary>
        /// -1 means no world loaded yet.
        /// </summary>
        private static long worldUid = -1;
        private static long clearedUid = -1;
        private static readonly int GroundMask = LayerMask.GetMask("static_solid", "terrain", "piece");

        private float nextCheck;

        // Set once the graces of the current world have been removed,
        // reset while Elden Ring mode is on.
        private static bool cleared;
        /// <summary>
        /// Only x and z count, each rounded to whole metres. This key is what the spawn file
        /// stores.
        /// </summary>
        public static string Key(Vector3 p) { return Mathf.RoundToInt(p.x) + "," + Mathf.RoundToInt(p.z); }
        private static string SpawnFile
        {
            get { return Path.Combine(Paths.ConfigPath, "IxleVik.Graces", worldUid + ".txt"); }
        }

        private void Update()
        {
            // Checks run at most every 2 s.
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + 2f;
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null
                    || WorldGenerator.instance == null || Prefab == null)
                {
                    // Without a network session, forget the world, so the
                    // next one is planned afresh.
                    if (ZNet.instance == null) { spots = null; worldUid = -1; }
                    return;
                }
                // This runs before the mode check, so it still runs with Elden Ring mode off.
                BuiltGraceLimit.ServerTick();
                // With Elden Ring mode off there are no world graces.
                if (!Plugin.EldenRingMode.Value) { RemoveAll(); return; }
                // Resetting this lets a later switch-off remove the graces again.
                cleared = false;
                if (!Plugin.WorldGracesEnabled.Value || !Plugin.GraceSystem.Value || CombatOnly.Active)
                    return;
                long uid = ZNet.instance.GetWorldUID();
                if (uid != worldUid)
                {
                    worldUid = uid;
                    spots = null;
                    LoadSpawned();
                }
                if (spots == null)
                {
                    // Wait until the world's locations are known.
                    if (ZoneSystem.instance.m_locationInstances.Count == 0) return;
                    spots = Plan();
                    // This must follow LoadSpawned, because RemoveStale reads the spawned list to
                    // decide which camp graces stay.
                    RemoveStale();
                }

                bool dirty = false;
                foreach (Spot s in spots)
                {
                    string key = Key(s.Pos);
                    if (spawned.Contains(key))
                    {
                        // A camp grace already placed: check once whether
                        // its trader is there.
                        if (s.Trader) dirty |= VerifyTrader(s, key);
                        continue;
                    }
                    if (!ZoneSystem.instance.IsZoneLoaded(s.Pos))
                    {
                        // Unloading resets the clock, so a zone must stay loaded the whole delay.
                        loadedSince.Remove(key);
                        continue;
                    }
                    float since;
                    if (!loadedSince.TryGetValue(key, out since))
                    {
                        loadedSince[key] = Time.time;
                        continue;
                    }
                    // The first loaded check only records the time, so with 2 s checks a spawn
                    // comes on the third check at the earliest.
                    if (Time.time - since < 4f) continue;
                    Vector3 pos = s.Pos;
                    // Any spot gets a random yaw - a camp grace takes
                    // its trader's rotation below.
                    Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                    if (s.Trader)
                    {
                        // The trader nearest the planned camp spot, within 40 m.
                        Trader t = Object.FindObjectsByType<Trader>(FindObjectsSortMode.None)
                            .Where(t2 => new Vector2(t2.transform.position.x - s.Pos.x,
                                                     t2.transform.position.z - s.Pos.z).magnitude < 40f)
                            .OrderBy(t2 => (t2.transform.position - s.Pos).sqrMagnitude)
                            .FirstOrDefault();
                        if (t == null)
                        {
                            // No trader at the planned camp spot: once that
                            // is certain, the grace goes on the spot itself
                            // and keeps the region's name.
                            if (Time.time - since < 30f) continue;
                            EmptyCamps.Add(key);
                            verified.Add(key);
                        }
                        else
                        {
                            // A bit off the trader, not on top of the merchant.
                            pos = t.transform.position + t.transform.right * Plugin.TraderGraceDistance.Value;
                            rot = t.transform.rotation;
                            verified.Add(key);
                        }
                    }
                    float top;
                    // Not marked spawned, so the spot is retried on the next check.
                    if (!Surface(pos, out top)) continue;
                    // Once the ground is found the spot counts as done;
                    // a submerged one gets no grace.
                    spawned.Add(key);
                    dirty = true;
                    loadedSince.Remove(key);
                    if (top < ZoneSystem.instance.m_waterLevel + 1f) continue;
                    pos.y = top;
                    Object.Instantiate(Prefab, pos, rot);
                    Plugin.Log.LogInfo("Spawned " + NameFor(pos) + " at " + pos);
                }
                // Saved once per pass, however many spots changed.
                if (dirty) SaveSpawned();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("World graces failed: " + e);
                // Any exception turns this component off for the rest of the session.
                enabled = false;
            }
        }

        // The first trader within 40 m of a camp.
        private static Trader TraderNear(Vector3 camp)
        {
            return System.Linq.Enumerable.FirstOrDefault(
                Object.FindObjectsByType<Trader>(FindObjectsSortMode.None),
                t => new Vector2(t.transform.position.x - camp.x,
                                 t.transform.position.z - camp.z).magnitude < 40f);
        }

        // True when the camp has just been found empty, so the list needs saving.
        private static bool VerifyTrader(Spot s, string key)
        {
            if (verified.Contains(key)) return false;
            // The "v" prefix keeps verification timers apart from spawn timers in the same
            // dictionary.
            if (!ZoneSystem.instance.IsZoneLoaded(s.Pos)) { loadedSince.Remove("v" + key); return false; }
            float since;
            if (!loadedSince.TryGetValue("v" + key, out since)) { loadedSince["v" + key] = Time.time; return false; }
            // A present trader isn't saved, and verified lives only in memory, so every camp is
            // checked again after a restart.
            if (TraderNear(s.Pos) != null) { verified.Add(key); return false; }
            if (Time.time - since < 30f) return false;   // let the vendor spawn when the camp wakes
            // No trader here, once that is certain: keep the region's name.
            EmptyCamps.Add(key);
            verified.Add(key);
            Plugin.Log.LogInfo("No trader at the " + s.Name.Replace("Grace of ", "") + " camp near " + s.Pos
                + "; its grace keeps an ordinary name");
            // true makes the caller save, which writes the new nocamp entry.
            return true;
        }

        // The highest solid ground at a spot: terrain, static objects or pieces.
        private static bool Surface(Vector3 p, out float h)
        {
            float best = p.y;
            float terrain;
            bool hasTerrain = ZoneSystem.instance.GetGroundHeight(p, out terrain);
            if (hasTerrain) best = Mathf.Max(best, terrain);
            RaycastHit hit;
            // The ray starts 30 m above the higher of the spot and the terrain and reaches 100 m
            // down, so it can land on a piece or object above the ground.
            if (Physics.Raycast(new Vector3(p.x, best + 30f, p.z), Vector3.down, out hit, 100f, GroundMask,
                QueryTriggerInteraction.Ignore))
            {
                h = hit.point.y;
                return true;
            }
            // With no hit this falls back to terrain, and fails when there is no terrain height
            // either.
            h = terrain;
            return hasTerrain;
        }

        // Server side, with Elden Ring mode off: every world grace is
        // destroyed once per world, and the spawned list cleared.
        private static void RemoveAll()
        {
            long uid = ZNet.instance.GetWorldUID();
            if (cleared && clearedUid == uid) return;
            cleared = true;
            clearedUid = uid;
            List<ZDO> zdos = new List<ZDO>();
            int offset = 0;
            // The call returns false until every ZDO of the prefab has been gathered.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(WorldPrefab, zdos, ref offset)) { }
            foreach (ZDO zdo in zdos) ZDOMan.instance.DestroyZDO(zdo);
            // Otherwise the file of whichever world was loaded before would be cleared.
            if (worldUid != uid)
            {
                // Switch to this world's saved list before clearing it.
                worldUid = uid;
                spots = null;
                LoadSpawned();
            }
            bool dirty = spawned.Count > 0;
            spawned.Clear();
            // spawned is emptied, but nocamp entries are written back. Clearing spots means the
            // next switch-on replans and runs RemoveStale.
            if (dirty || zdos.Count > 0)
            {
                SaveSpawned();
                Plugin.Log.LogInfo("Elden Ring mode off: removed " + zdos.Count + " world grace(s)");
            }
        }

        // Graces that match no planned spot (an older plan, or changed
        // settings) are destroyed, and so are camp graces not yet recorded
        // as placed; saved spots no longer planned are forgotten.
        private static void RemoveStale()
        {
            HashSet<string> keep = new HashSet<string>(spots.Select(sp => Key(sp.Pos)));
            List<ZDO> zdos = new List<ZDO>();
            int offset = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(WorldPrefab, zdos, ref offset)) { }
            int removed = 0;
            foreach (ZDO zdo in zdos)
            {
                Vector3 p = zdo.GetPosition();
                Spot match = spots.FirstOrDefault(sp =>
                    new Vector2(sp.Pos.x - p.x, sp.Pos.z - p.z).magnitude < MatchRadius(sp));
                // A camp grace whose spot isn't recorded as placed is destroyed, because the spawn
                // loop would otherwise place that spot's grace again.
                if (match == null || (match.Trader && !spawned.Contains(Key(match.Pos))))
                {
                    ZDOMan.instance.DestroyZDO(zdo);
                    removed++;
                }
            }
            int before = spawned.Count;
            // Only spawned keys are pruned. nocamp entries stay in EmptyCamps.
            spawned.RemoveWhere(k => !keep.Contains(k));
            if (removed > 0 || spawned.Count != before)
            {
                SaveSpawned();
                Plugin.Log.LogInfo("Removed " + removed + " world grace(s) from an older layout");
            }
        }

        private static void LoadSpawned()
        {
            spawned.Clear();
            EmptyCamps.Clear();
            verified.Clear();
            List<string> removed = new List<string>();
            try
            {
                if (File.Exists(SpawnFile))
                    foreach (string line in File.ReadAllLines(SpawnFile))
                    {
                        string k = line.Trim();
                        // "nocamp:" is 7 characters and "empty:" is 6.
                        if (k.StartsWith("nocamp:")) EmptyCamps.Add(k.Substring(7));
                        else if (k.StartsWith("empty:")) removed.Add(k.Substring(6));   // never written anymore
                        else if (k != "") spawned.Add(k);
                    }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read spawned graces: " + e.Message);
            }
            // The old file marked skipped (submerged) spots as
            // present, so those get retried from now on.
            foreach (string k in removed) spawned.Remove(k);
        }

        private static void SaveSpawned()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SpawnFile));
                // One key per line, then one "nocamp:"-prefixed line per empty camp.
                File.WriteAllLines(SpawnFile, spawned.Concat(EmptyCamps.Select(k => "nocamp:" + k)).ToArray());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not save spawned graces: " + e.Message);
            }
        }

        // Whether the world was generated by Riverheim, asked through its
        // own check. If Riverheim is installed but the check can't be found
        // or the world isn't known, the answer is yes.
        public static bool RiverheimWorld()
        {
            try
            {
                foreach (string guid in RiverheimGuids)
                {
                    PluginInfo info;
                    if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out info)
                        || info.Instance == null) continue;
                    var ext = info.Instance.GetType().Assembly.GetType("Riverheim.Plugin.WorldExtensions");
                    var method = ext?.GetMethod("IsCustomWorldgen", new Type[] { typeof(World) });
                    World world = WorldGenerator.instance != null
                        ? AccessTools.Field(typeof(WorldGenerator), "m_world")?.GetValue(WorldGenerator.instance) as World
                        : null;
                    world = world ?? ZNet.World;
                    // The first installed Riverheim plugin decides. With no plugin installed, or
                    // on an exception, the answer is false.
                    if (method == null || world == null) return true;
                    return (bool)method.Invoke(null, new object[] { world });
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Riverheim check failed: " + e.Message); }
            return false;
        }

        // Steepest rise/fall over a few metres: above the cap means a cliff edge.
        private static float Slope(Vector3 p, WorldGenerator wg)
        {
            // Units are metres of rise over 4 m, so 0.6 is a 15 % grade and 3 is 75 %.
            float c = wg.GetHeight(p.x, p.z);
            float worst = 0f;
            foreach (Vector2 o in new[] { new Vector2(4, 0), new Vector2(-4, 0), new Vector2(0, 4), new Vector2(0, -4) })
                worst = Mathf.Max(worst, Mathf.Abs(wg.GetHeight(p.x + o.x, p.z + o.y) - c));
            return worst;
        }

        // On dry ground as judged by the world generator, the spot
        // itself and 8 and 16 m around it in eight directions.
        private static bool Dry(Vector3 p, WorldGenerator wg, float water)
        {
            // This is stricter than a land cell's water + 1 m. The spot plus 16 samples must all
            // stand 1.5 m above water.
            if (wg.GetHeight(p.x, p.z) < water + 1.5f) return false;
            for (int r = 8; r <= 16; r += 8)
                for (int a = 0; a < 8; a++)
                    if (wg.GetHeight(p.x + Mathf.Sin(a * 45f * Mathf.Deg2Rad) * r,
                        p.z + Mathf.Cos(a * 45f * Mathf.Deg2Rad) * r) < water + 1.5f)
                        return false;
            return true;
        }

        // The nearest dry, gentle spot to the wanted one: rings of
        // 30 m out to 120 m, eight directions each. Returns false
        // if nothing dry and gentle enough is within that.
        private static bool FlatSpot(Vector3 near, WorldGenerator wg, float water, out Vector3 spot)
        {
            spot = near;
            float best = float.MaxValue;   // slope (m per 4 m) of the gentlest dry spot so far
            // Rings at 0, 30, 60, 90 and 120 m give 1 + 4 × 8 = 33 candidates, tried nearest
            // first.
            for (int r = 0; r <= 120; r += 30)
                for (int dir = 0; dir < (r == 0 ? 1 : 8); dir++)
                {
                    Vector3 p = near + Quaternion.Euler(0f, dir * 45f, 0f) * Vector3.forward * r;
                    if (!Dry(p, wg, water)) continue;
                    float gradient = Slope(p, wg);
                    if (gradient < best) { best = gradient; spot = p; }
                    // Flat enough - settle straight away.
                    if (best < 0.6f) return true;
                }
            return best < 3f;
        }

        // What to call a grace: its camp name if it's right next to
        // one, otherwise the biome and how far out from spawn it is.
        public static string NameFor(Vector3 p, WorldGenerator wg = null)
        {
            // A planned camp or start grace keeps its own name within
            // matching distance, unless the camp turned out empty.
            if (spots != null)
                foreach (Spot s in spots)
                    if (s.Name != null && !EmptyCamps.Contains(Key(s.Pos)) && (s.Name == "First Step" || s.Name.StartsWith("Grace of"))
                        && new Vector2(s.Pos.x - p.x, s.Pos.z - p.z).magnitude < MatchRadius(s))
                        return s.Name;
            wg = wg ?? WorldGenerator.instance;
            string region = wg != null ? wg.GetBiome(p.x, p.z, 0.02f, false).ToString() : "Wild";
            if (region == "BlackForest") region = "Black Forest";
            if (region == "DeepNorth") region = "Deep North";
            float dist = new Vector2(p.x, p.z).magnitude;
            string[] dirs = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Angles run clockwise from +z, which counts as N. Rounding 350° gives 7.78, then 8,
            // then % 8 gives 0, which is N. At (1000, 0, 1000) the angle is 45°, so the sector is
            // NE and the name reads "1.4 km NE".
            int sector = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(p.x, p.z) * Mathf.Rad2Deg, 360f) / 45f) % 8;
            // Within 150 m of the origin no distance or direction is given.
            return dist < 150f ? region + " Grace (center)"
                : region + " Grace (" + (dist / 1000f).ToString("0.0") + " km " + dirs[sector] + ")";
        }

        // Plans the world's graces from the world generator alone: land
        // cells are flood-filled into islands, water narrower than the
        // bridging width joining them, then graces are spread over the
        // big islands' land, and each big island still without one gets
        // one near its middle. Vendor camps get their own graces.
        public static List<Spot> Plan()
        {
            float start = Time.realtimeSinceStartup;
            WorldGenerator wg = WorldGenerator.instance;
            float water = ZoneSystem.instance.m_waterLevel;

            Vector3 World(Vector2Int pg)
            {
                return new Vector3(
                    -WorldRadius + (pg.x + 0.5f) * Cell,
                    0f,
                    -WorldRadius + (pg.y + 0.5f) * Cell);
            }

            // Here 20000 / 64 = 312.5, rounded up to 313 cells per side.
            int side = Mathf.CeilToInt(WorldRadius * 2 / Cell);
            bool[,] land = new bool[side, side];
            for (int x = 0; x < side; x++)
                for (int z = 0; z < side; z++)
                {
                    float wx = -WorldRadius + (x + 0.5f) * Cell;
                    float wz = -WorldRadius + (z + 0.5f) * Cell;
                    // Cells outside the circle stay water, though bridging can still spread
                    // barrier into them.
                    if (wx * wx + wz * wz > WorldRadius * WorldRadius) continue;   // outside the playable circle
                    land[x, z] = wg.GetHeight(wx, wz) > water + 1f;
                }
            // On Riverheim terrain the rivers are bridged at least
            // RiverheimBridge wide.
            bool riverheim = RiverheimWorld();
            float bridgeWater = riverheim ? Mathf.Max(Plugin.BridgeWater.Value, RiverheimBridge) : Plugin.BridgeWater.Value;
            // Each land cell marks the square of bridgeHops cells around it, so water gaps up to
            // about twice that reach are joined. For example, 400 m gives 400 / 2 / 64 = 3.125,
            // rounded to 3 hops, so each shore grows 192 m and gaps of about 384 m close. The
            // square reaches farther on diagonals.
            int bridgeHops = Mathf.Max(0, Mathf.RoundToInt(bridgeWater / 2f / Cell));
            bool[,] barrier = new bool[side, side];
            for (int x = 0; x < side; x++)
                for (int z = 0; z < side; z++)
                    if (land[x, z])
                        for (int dx = -bridgeHops; dx <= bridgeHops; dx++)
                            for (int dz = -bridgeHops; dz <= bridgeHops; dz++)
                            {
                                int nx = x + dx, nz = z + dz;
                                if (nx < 0 || nz < 0 || nx >= side || nz >= side) continue;
                                barrier[nx, nz] = true;
                            }

            int[,] label = new int[side, side];
            List<List<Vector2Int>> islands = new List<List<Vector2Int>>();
            Stack<Vector2Int> stack = new Stack<Vector2Int>();
            for (int x = 0; x < side; x++)
                for (int z = 0; z < side; z++)
                {
                    if (!barrier[x, z] || label[x, z] != 0) continue;
                    List<Vector2Int> island = new List<Vector2Int>();
                    int id = islands.Count + 1;
                    label[x, z] = id;
                    stack.Push(new Vector2Int(x, z));
                    while (stack.Count > 0)
                    {
                        Vector2Int c = stack.Pop();
                        // Only land cells are added. Bridging water joins cells but never counts
                        // toward an island's size or its middle. Every land cell marks itself as
                        // barrier, so each island holds at least one land cell, and island[0] and
                        // the division below are always defined.
                        if (land[c.x, c.y]) island.Add(c);
                        foreach (Vector2Int d in new[] { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) })
                        {
                            int nx = c.x + d.x, nz = c.y + d.y;
                            if (nx < 0 || nz < 0 || nx >= side || nz >= side) continue;
                            if (!barrier[nx, nz] || label[nx, nz] != 0) continue;
                            label[nx, nz] = id;
                            stack.Push(new Vector2Int(nx, nz));
                        }
                    }
                    islands.Add(island);
                }

            // The setting is a side length. At 500 m the area is 250000 m², which needs at least
            // 62 cells of 4096 m².
            float minSize = Plugin.MinIslandSize.Value * Plugin.MinIslandSize.Value;
            float spacing = Plugin.GraceSpacing.Value;
            List<Vector2Int> landCells = new List<Vector2Int>();
            foreach (List<Vector2Int> island in islands)
                if (island.Count * Cell * Cell >= minSize)
                    landCells.AddRange(island);
            List<Vector3> picked = new List<Vector3>();

            // Farthest-point spacing over the land of all big islands,
            // starting at the cell nearest the world's centre, until every
            // cell is within the spacing of a pick.
            if (landCells.Count > 0)
            {
                float[] dist = new float[landCells.Count];
                for (int i = 0; i < landCells.Count; i++)
                    dist[i] = float.MaxValue;

                // Starting from the cell nearest the centre gives the same layout for the same
                // terrain.
                int current = 0;
                float nearest = float.MaxValue;
                for (int c = 0; c < landCells.Count; c++)
                {
                    float d = World(landCells[c]).sqrMagnitude;
                    if (d < nearest) { nearest = d; current = c; }
                }
                // dist[c] is the distance from cell c to its nearest pick. Each pass adds the cell
                // farthest from all picks, and the loop stops once that distance is under the
                // spacing. A picked cell has distance 0, so it is never picked twice. The loop
                // costs picks times land cells.
                while (true)
                {
                    Vector3 pick = World(landCells[current]);
                    picked.Add(pick);
                    float mostFar = 0f;
                    int next = -1;
                    for (int c = 0; c < landCells.Count; c++)
                    {
                        float d = (World(landCells[c]) - pick).magnitude;
                        if (d < dist[c]) dist[c] = d;
                        if (dist[c] > mostFar) { mostFar = dist[c]; next = c; }
                    }
                    if (next < 0 || mostFar < spacing) break;
                    current = next;
                }
            }

            // A big island without a pick gets one at the land cell
            // nearest its middle, unless another pick is close by.
            foreach (List<Vector2Int> island in islands)
            {
                if (island.Count * Cell * Cell < minSize) continue;
                Vector3 centre = Vector3.zero;
                foreach (Vector2Int pg in island) centre += World(pg);
                centre /= island.Count;
                // The mean position can fall in water, for example on a ring-shaped island, so the
                // land cell nearest it is used instead.
                Vector3 middle = World(island[0]);
                float best = float.MaxValue;
                foreach (Vector2Int pg in island)
                {
                    float d = (World(pg) - centre).sqrMagnitude;
                    if (d < best) { best = d; middle = World(pg); }
                }
                int id = label[island[0].x, island[0].y];
                bool reached = false;
                foreach (Vector3 k in picked)
                {
                    // Picks are cell centres, so this floor maps a pick back to its own cell
                    // exactly.
                    int kx = Mathf.Clamp((int)((k.x + WorldRadius) / Cell), 0, side - 1);
                    int kz = Mathf.Clamp((int)((k.z + WorldRadius) / Cell), 0, side - 1);
                    if (label[kx, kz] == id)
                    {
                        reached = true;
                        break;
                    }
                }
                if (reached) continue;
                bool nearOther = false;
                foreach (Vector3 k in picked)
                    if ((k - middle).magnitude < spacing * 0.5f)
                    {
                        nearOther = true;
                        break;
                    }
                if (!nearOther) picked.Add(middle);
            }

            List<Spot> final = new List<Spot>();
            foreach (Vector3 p in picked)
            {
                Vector3 spot;
                // A pick with no dry, gentle ground within 120 m is dropped, so an island can
                // still end up without a grace.
                if (!FlatSpot(p, wg, water, out spot)) continue;
                final.Add(new Spot { Pos = spot, Name = NameFor(spot, wg) });
            }
            // Each vendor camp gets a grace of its own, which replaces
            // ordinary planned graces close to it.
            foreach (ZoneSystem.LocationInstance li in ZoneSystem.instance.m_locationInstances.Values)
            {
                string prefab = li.m_location?.m_prefabName ?? "";
                string vendor = prefab.Contains("Vendor_BlackForest") ? "Haldor"
                    : prefab.Contains("Hildir_camp") ? "Hildir"
                    : prefab.Contains("BogWitch") ? "the Bog Witch" : null;
                if (vendor == null) continue;
                Vector3 camp = new Vector3(li.m_position.x, 0, li.m_position.z);
                // Planned and camp positions all have y = 0, so this is a horizontal distance.
                // Other camps' graces are never removed here.
                final.RemoveAll(sp => (sp.Pos - camp).magnitude < spacing * 0.4f && !sp.Name.StartsWith("Grace of"));
                final.Add(new Spot { Pos = camp, Name = "Grace of " + vendor, Trader = true });
            }
            StartGrace = null;

            Plugin.Log.LogInfo("World graces planned: " + final.Count + " (" + islands.Count + " islands after bridging rivers)"
                + (riverheim ? " on Riverheim terrain" : "")
                + " in " + (Time.realtimeSinceStartup - start).ToString("0.0") + " s");
            return final;
        }

        // Riverheim's plugin ids, stable and unstable.
        static readonly string[] RiverheimGuids = { "dev.example.riverheim.stable", "dev.example.riverheim.unstable" };
    }
}
