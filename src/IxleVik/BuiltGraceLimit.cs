/*
 * Caps how many Sites of Grace can be placed. The server counts them every few seconds and writes
 * the total into a global key. A Harmony patch on TryPlacePiece reads that key before letting the
 * local player place another. The published count lags behind placement, so successful placements
 * are also tallied locally until the published count changes.
 */
using HarmonyLib;
using UnityEngine;
namespace IxleVik
{
    // The server counts your Sites of Grace and publishes the total as a global
    // key (server global keys are authoritative and sync with everyone), which
    // building checks against.
    public static class BuiltGraceLimit
    {
        const string Key = "rs_builtgraces";
        static float nextCount;
        public static void ServerTick()
        {
            if (Time.time < nextCount || ZDOMan.instance == null || ZoneSystem.instance == null) return;
            // Limits the full scan to once every 5 seconds.
            nextCount = Time.time + 5f;
            var zdos = new System.Collections.Generic.List<ZDO>();
            int cursor = 0;
            // Each call scans part of the objects and returns true when done; zdos collects
            // results across calls.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("RS_SiteOfGrace", zdos, ref cursor)) { }
            int n = zdos.Count;
            if (n == lastPublished) return;
            lastPublished = n;
            // The count travels in the key text as "rs_builtgraces N", so the old key is removed
            // first. lastPublished starts at -1, so the first scan publishes even a zero.
            ZoneSystem.instance.RemoveGlobalKey(Key);
            ZoneSystem.instance.SetGlobalKey(Key + " " + n);
            Plugin.Log.LogInfo($"Built Sites of Grace in this world: {n}");
        }
        static int lastPublished = -1;

        public static int Count()
        {
            int n = 0;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(Key, out string v))
                int.TryParse(v, out n);
            return n;
        }

        // A pending place isn't in ZDOs yet, so pieces queued in the same tick
        // are counted too.
        static int pending;
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        internal static class PlacePatch
        {
            static int countAtPlace;
            static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                if (piece == null || Utils.GetPrefabName(piece.gameObject) != "RS_SiteOfGrace") return true;
                int limit = Plugin.GraceSystem.Value ? Difficulty.MaxGraces : -1;
                if (limit < 0) return true;
                int count = Count();
                // A new published count is taken to include the pending ones, so the local tally
                // restarts. Example: limit 3, count 2 and one pending gives 2 + 1 >= 3, which
                // blocks placement.
                if (count != countAtPlace) { pending = 0; countAtPlace = count; }
                if (limit == 0 || count + pending >= limit)
                {
                    __instance.Message(MessageHud.MessageType.Center,
                        limit == 0 ? "Building Sites of Grace is disabled"
                            : $"Only {limit} Site{(limit == 1 ? "" : "s")} of Grace can be built in this world");
                    // Returning false with __result false skips the original method and reports a
                    // failed placement.
                    __result = false;
                    return false;
                }
                return true;
            }
            static void Postfix(Piece piece, bool __result)
            {
                // __result holds the original method's outcome, so only placements that succeeded
                // add to pending.
                if (__result && piece != null && Utils.GetPrefabName(piece.gameObject) == "RS_SiteOfGrace")
                    pending++;
            }
        }
    }
}
