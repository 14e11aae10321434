using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using RuneheimCore;
using UnityEngine;

namespace IxleVik;

/// <summary>Optional: dungeons fill up again after a set number of in-game
/// days. Every dungeon generator gets a watcher. The clock starts the first
/// time the dungeon is loaded while this is on. A respawn never runs while
/// someone is inside.</summary>
internal static class DungeonRespawn
{
    public static ConfigEntry<bool> Enabled = null!;
    public static ConfigEntry<int> Days = null!;

    private const string DayKey = "rh_dungeon_day";

    /// <summary>How many times a dungeon has re-filled, synced to players.</summary>
    private const string CountKey = "rh_dungeon_resets";

    public static void Bind(ConfigFile cfg)
    {
        Enabled = cfg.Bind("Dungeons", "Respawning dungeons", false,
            new ConfigDescription("Server: dungeons fill up again every few in-game days: creatures, chests with fresh loot, pots, ore and pickups come back, and doors lock again. Never while someone is inside. What players built, graves and dropped items stay.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        // Clamped to 1..100 by the acceptable range.
        Days = cfg.Bind("Dungeons", "Days between respawns", 10,
            new ConfigDescription("Server: in-game days before a dungeon fills up again (counted from its last respawn, or from the first time it's loaded).",
                new AcceptableValueRange<int>(1, 100), new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }

    /// <summary>
    /// Checked in this order, so a name holding both "cave" and "mine" reads as the Frost Cave.
    /// Anything unmatched gets the generic name.
    /// </summary>
    private static string NameOf(DungeonGenerator dg)
    {
        string n = dg.name.ToLowerInvariant();
        if (n.Contains("sunkencrypt")) return "The Sunken Crypt";
        if (n.Contains("forestcrypt")) return "The Burial Chamber";
        if (n.Contains("cave"))        return "The Frost Cave";
        if (n.Contains("dvergr") || n.Contains("mine")) return "The Infested Mine";
        return "The dungeon";
    }

    // ---- the interior, from the generator's own ZDO ----

    /// <summary>Rooms as placed: the same (prefab, position, rotation) the
    /// generator spawns them with.</summary>
    private static List<(DungeonDB.RoomData room, Vector3 pos, Quaternion rot)> Rooms(ZDO zdo)
    {
        var list = new List<(DungeonDB.RoomData, Vector3, Quaternion)>();
        // With no room data yet this returns an empty list, which callers treat as not loaded.
        if (!zdo.GetByteArray(ZDOVars.s_roomData, out byte[]? data) || data == null) return list;
        var br = new BinaryReader(new MemoryStream(data));
        // Read as a count, then per room a hash, three position floats and three Euler angles. A
        // short buffer throws, and the watcher then backs off for a minute.
        int count = br.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            int hash = br.ReadInt32();
            Vector3 pos = new(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            Quaternion rot = Quaternion.Euler(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            // An unknown room hash is skipped, but its bytes are already read, so the next record
            // stays aligned.
            DungeonDB.RoomData? room = DungeonDB.instance.GetRoom(hash);
            if (room != null) list.Add((room, pos, rot));
        }
        return list;
    }

    /// <summary>The dungeon's world-space bounding box, from its rooms.</summary>
    private static Bounds? InteriorBounds(ZDO zdo)
    {
        var rooms = Rooms(zdo);
        if (rooms.Count == 0) return null;
        // The box starts at the first room's position with no size and grows over room positions
        // only.
        var b = new Bounds(rooms[0].pos, Vector3.zero);
        foreach (var r in rooms) b.Encapsulate(r.pos);
        // Until the box clears y 1000 this returns null, so the watcher keeps retrying.
        if (b.center.y < 1000f) return null;                 // not an interior
        // Expand adds to the full size: 50, 40, 50 means 25, 20 and 25 more on each side.
        b.Expand(new Vector3(50f, 40f, 50f));                // the rooms' real walls poke a bit outside them
        return b;
    }

    /// <summary>
    /// Local players and every peer's reference position both count, so a remote player inside also
    /// holds the respawn off.
    /// </summary>
    private static bool SomeoneInside(Bounds b)
    {
        foreach (var p in Player.GetAllPlayers())
            if (p != null && b.Contains(p.transform.position)) return true;
        // and any other connected player
        if (ZNet.instance != null)
            foreach (var peer in ZNet.instance.GetPeers())
                if (b.Contains(peer.m_refPos)) return true;
        return false;
    }

    /// <summary>Removes the dungeon's own objects (not what players built,
    /// graves or tamed creatures), shuts open doors and places a fresh fill
    /// as the generator rolls it.</summary>
    private static void Reset(DungeonGenerator dg, ZDO dgZdo, Bounds b)
    {
        // Rolled before anything is removed, so the keep set and the new fill come from the same
        // roll.
        var rooms = Rooms(dgZdo);
        // The room prefabs stay loaded until the fill is placed, and the rolls toggle children of
        // those shared assets, so their active states are put back afterwards.
        foreach (var r in rooms) r.room.m_prefab.Load();
        var states = rooms.Select(r => r.room.m_prefab.Asset).Distinct()
            .SelectMany(prefab => prefab.GetComponentsInChildren<Transform>(true))
            .Select(t => (obj: t.gameObject, active: t.gameObject.activeSelf)).ToList();
        var placements = Placements(dg, rooms);

        // Things players dropped (or built) inside it are not reset's to delete. Fresh pickups
        // match by prefab + position, so a loot pile that stays behind doesn't double up.
        HashSet<(int prefab, Vector3Int pos)> keep = new(placements
            .Where(pl => pl.prefab.GetComponent<ItemDrop>() != null)
            .Select(pl => (pl.prefab.name.GetStableHashCode(), Snap(pl.pos))));

        int removed = 0, relocked = 0;
        var scene = ZNetScene.instance;
        // A copy is iterated, so removals during the loop do not disturb the enumeration.
        foreach (var kv in Instances(scene).ToList())
        {
            ZDO? z = kv.Key;
            ZNetView? nv = kv.Value;
            if (z == null || nv == null || z == dgZdo) continue;
            if (!b.Contains(z.GetPosition())) continue;
            GameObject go = nv.gameObject;
            if (go.GetComponent<Player>() != null || go.GetComponent<TombStone>() != null) continue;
            // Anything with a creator id is left alone, and so is anything tamed.
            if (z.GetLong(ZDOVars.s_creator, 0L) != 0 || z.GetBool(ZDOVars.s_tamed, false)) continue;

            // Doors are never destroyed or placed again. Only an open one is shut, after taking
            // ownership of its ZDO.
            if (go.GetComponent<Door>() != null)
            {
                if (z.GetInt(ZDOVars.s_state, 0) != 0)       // open: shut again
                {
                    nv.ClaimOwnership();
                    z.Set(ZDOVars.s_state, 0);
                    relocked++;
                }
                continue;
            }
            // What a player dropped, or built inside, is not the dungeon's to
            // put back: it shares the interior box.
            if (go.GetComponent<ItemDrop>() != null
                && !keep.Contains((z.GetPrefab(), Snap(z.GetPosition())))) continue;
            // Ownership is taken first, so the destroy is done as the ZDO's owner.
            nv.ClaimOwnership();
            scene.Destroy(go);
            removed++;
        }

        int added = 0;
        foreach (var (prefab, pos, rot) in placements)
        {
            if (prefab.GetComponent<Door>() != null) continue;   // already locked above
            // Through the game's instantiate, same as the generator's own spawns.
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            if (go.GetComponent<WearNTear>() != null)
                go.GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_preSnow, true);
            added++;
        }
        foreach (var (obj, active) in states) obj.SetActive(active);
        foreach (var r in rooms) r.room.m_prefab.Release();
        Plugin.Log.LogInfo($"Dungeon respawn: {NameOf(dg)} at {dg.transform.position}: {removed} removed, {added} placed, {relocked} doors locked again.");
    }

    /// Position as an integer key: everything that stood where a fresh pickup will
    /// be is assumed to be part of the old fill and goes too.
    private static Vector3Int Snap(Vector3 p)
        => new(Mathf.RoundToInt(p.x * 2f), Mathf.RoundToInt(p.y * 2f), Mathf.RoundToInt(p.z * 2f));

    /// <summary>Every object the generator will spawn for these rooms, rolled
    /// with the same per-room seed the generator uses (RandomObject,
    /// RandomSpawn).</summary>
    private static List<(GameObject prefab, Vector3 pos, Quaternion rot)> Placements(DungeonGenerator dg, List<(DungeonDB.RoomData room, Vector3 pos, Quaternion rot)> rooms)
    {
        var result = new List<(GameObject, Vector3, Quaternion)>();
        // The global Random state is saved here and restored in the finally, so reseeding per room
        // leaves the game's own sequence where it was.
        UnityEngine.Random.State outer = UnityEngine.Random.state;   // ours must not be reseeded
        try
        {
            foreach (var (data, pos, rot) in rooms)
            {
                // Load and Release are paired per room by the inner finally, even when a room
                // throws.
                data.m_prefab.Load();
                try
                {
                    GameObject prefab = data.m_prefab.Asset;
                    Room room = prefab.GetComponent<Room>();
                    List<ZNetView> all = EnabledIn<ZNetView>(prefab);
                    List<RandomObject> ro = EnabledIn<RandomObject>(prefab);
                    List<RandomSpawn> rs = EnabledIn<RandomSpawn>(prefab);
                    foreach (RandomSpawn s in rs) s.Prepare();

                    Vector3 relative = dg.m_useCustomInteriorTransform ? pos - dg.transform.position : pos;
                    // The casts truncate toward zero: relative (10.7, 3.2, -5.9) gives 10*4271 +
                    // 3*9187 - 5*2134 = 59601.
                    int seed = (int)relative.x * 4271 + (int)relative.y * 9187 + (int)relative.z * 2134;
                    if (dg.m_addBaseSeedToRandomSpawn) seed += dg.GetSeed();
                    Vector3 center = room.transform.position;
                    Quaternion inv = Quaternion.Inverse(room.transform.rotation);
                    // Spawns and then objects draw from this stream in that order, so reordering
                    // them changes what each room gets.
                    UnityEngine.Random.InitState(seed);

                    // Object lists rolled with ONE seed per room, like the generator, so what a room
                    // drops doesn't change when another room's list does.
                    foreach (RandomSpawn s in rs)
                        s.Randomize(pos + rot * (inv * (s.gameObject.transform.position - center)), null, dg);
                    foreach (RandomObject o in ro)
                        o.Randomize(pos + rot * (inv * (o.gameObject.transform.position - center)), null, dg);

                    foreach (ZNetView nv in all)
                    {
                        // Randomizing may have switched it off.
                        if (!nv.gameObject.activeSelf) continue;
                        // The child's offset from the room centre has the prefab's rotation
                        // undone, is turned by the placed rotation, then is added to the placed
                        // position.
                        Vector3 position = pos + rot * (inv * (nv.gameObject.transform.position - center));
                        Quaternion rotation = rot * (inv * nv.gameObject.transform.rotation);
                        result.Add((nv.gameObject, position, rotation));
                    }
                }
                finally { data.m_prefab.Release(); }
            }
        }
        finally
        {
            UnityEngine.Random.state = outer;
        }
        return result;
    }

    /// <summary>
    /// Collects T depth first from active objects only. An inactive object hides its whole subtree,
    /// and disabled Behaviours are left out while other components always count.
    /// </summary>
    private static List<T> EnabledIn<T>(GameObject root) where T : Component
    {
        var result = new List<T>();
        void Walk(Transform t)
        {
            if (!t.gameObject.activeSelf) return;
            foreach (T c in t.GetComponents<T>())
                if (c is not Behaviour { enabled: false }) result.Add(c);
            foreach (Transform child in t) Walk(child);
        }
        Walk(root.transform);
        return result;
    }

    /// <summary>
    /// Private fields, read by name.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances
        = RhSafe.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
    private static readonly AccessTools.FieldRef<DungeonGenerator, ZNetView?> DgView
        = RhSafe.FieldRef<DungeonGenerator, ZNetView?>("m_nview");

    // ---- the watch: a generator comes to life, or is already alive ----

    [HarmonyPatch(typeof(DungeonGenerator), "Awake")]
    private static class Watch
    {
        private static void Postfix(DungeonGenerator __instance)
        {
            // Only generators using the Dungeon algorithm are watched, and each gets at most one
            // watcher.
            if (__instance.m_algorithm != DungeonGenerator.Algorithm.Dungeon) return;
            if (__instance.GetComponent<Watcher>() == null)
                __instance.gameObject.AddComponent<Watcher>();
        }
    }

    /// <summary>Only the owner of the generator's ZDO respawns the dungeon;
    /// everyone else just watches. A local player inside a dungeon that has
    /// respawned since their last visit gets a message, once per respawn.</summary>
    private class Watcher : MonoBehaviour
    {
        private DungeonGenerator dg = null!;
        private float next;
        private Bounds? inside;

        private void Start()
        {
            dg = GetComponent<DungeonGenerator>();
            // The first check waits 6 seconds. After that checks run every 3 seconds, or 60 after
            // an error.
            next = Time.time + 6f;                          // let the ZDO's rooms load
        }

        private void Update()
        {
            if (Time.time < next || dg == null) return;
            next = Time.time + 3f;
            try
            {
                ZNetView? nv = DgView(dg);
                if (nv == null || !nv.IsValid() || EnvMan.instance == null) return;
                // Once found, the bounds are cached and never recomputed.
                if (inside == null) inside = InteriorBounds(nv.GetZDO());
                if (inside == null) return;                  // rooms not loaded yet
                ZDO zdo = nv.GetZDO();
                // This runs on every client before the owner check, so non-owners still get the
                // message.
                Announce(zdo, inside.Value);
                if (!Enabled.Value || !nv.IsOwner()) return;
                int day = EnvMan.instance.GetDay();
                // -1 marks a dungeon whose clock has not started.
                int last = zdo.GetInt(DayKey, -1);
                if (last < 0)                                // first sighting: start the clock
                {
                    zdo.Set(DayKey, day);
                    return;
                }
                // With last 12 and Days 10, day 22 is the first that can respawn. While someone is
                // inside, it is retried every tick.
                if (day - last < Days.Value || SomeoneInside(inside.Value)) return;
                Reset(dg, zdo, inside.Value);
                // The day is stamped only after Reset returns. If Reset throws, the day is
                // unchanged and the next try comes after the 60 second back-off.
                zdo.Set(DayKey, day);
                zdo.Set(CountKey, zdo.GetInt(CountKey, 0) + 1);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Dungeon respawn: " + e.Message); next = Time.time + 60f; }
        }

        private void Announce(ZDO zdo, Bounds b)
        {
            Player? p = Player.m_localPlayer;
            if (p == null || !b.Contains(p.transform.position)) return;
            int count = zdo.GetInt(CountKey, 0);
            if (count <= 0) return;
            string uid = zdo.m_uid.ToString();
            // Seen counts are kept per ZDO id, so several respawns since the last visit still give
            // one message.
            if (SoulsData.DungeonSeen(uid) >= count) return;
            SoulsData.SetDungeonSeen(uid, count);
            p.Message(MessageHud.MessageType.Center, NameOf(dg) + " stirs again.");
        }
    }
}
