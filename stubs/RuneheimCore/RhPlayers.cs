// Stand-in for the author's core library (RuneheimCore): players' levels, shared through each player's ZDO.
using System;
using UnityEngine;

namespace RuneheimCore
{
    public static class RhPlayers
    {
        const string Key = "RuneheimLevel";
        static float next;

        /// <summary>The local player's level, as the plug-in that owns levels counts it.</summary>
        public static Func<int> LocalLevel;

        /// <summary>Writes the local level into the local player's ZDO, at most every 2 s.</summary>
        public static void Publish()
        {
            Player p = Player.m_localPlayer;
            if (p == null || LocalLevel == null || Time.time < next) return;
            ZDO zdo = p.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;
            next = Time.time + 2f;
            zdo.Set(Key, LocalLevel());
        }

        /// <summary>A player's level: the local one counted now, another as last published (1 before that).</summary>
        public static int Level(Player p)
        {
            if (p == null) return 1;
            if (p == Player.m_localPlayer && LocalLevel != null) return LocalLevel();
            ZDO zdo = p.GetComponent<ZNetView>()?.GetZDO();
            return zdo == null ? 1 : Math.Max(1, zdo.GetInt(Key));
        }
    }
}
