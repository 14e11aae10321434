using System;
using System.Collections.Generic;
using HarmonyLib;

namespace IxleVik
{
    // ZNetScene.RemoveObjects can meet instances whose object was already destroyed while the game still tracks
    // them: before it runs, those are taken out of the scene's instances and their ZDOs released.
    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
    static class NetSceneGuard
    {
        static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            RhSafe.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
        static readonly List<ZDO> dead = new List<ZDO>();
        /// <summary>
        /// Each prefab is logged only once, however often it is removed.
        /// </summary>
        static readonly HashSet<string> reported = new HashSet<string>();

        static void Prefix(ZNetScene __instance)
        {
            try
            {
                var instances = Instances(__instance);
                if (instances == null) return;

                // Dead keys are gathered first, because entries can't be removed from the
                // dictionary while it is being enumerated.
                dead.Clear();
                foreach (var kv in instances) if (kv.Value == null) dead.Add(kv.Key);
                foreach (var zdo in dead)
                {
                    instances.Remove(zdo);
                    // Only the owner destroys the ZDO. Other peers just mark it not created.
                    if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo); // makes sure it goes away
                    else zdo.Created = false;

                    var prefab = __instance.GetPrefab(zdo.GetPrefab());
                    var what = prefab != null ? prefab.name : zdo.GetPrefab().ToString();
                    if (reported.Add(what))
                        Plugin.Log.LogWarning("Removed a destroyed networked object the game still tracked: " + what + " (it would have stopped loading)");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Net scene guard: " + e.Message); }
        }
    }
}
