/*
 * Puts connecting clients on the server's values for every config entry in a section ending in
 * "(server)", and gives them back their own values when they leave. The server sends the full
 * key/value set to a peer once its peer info arrives, and to every peer whenever such an entry
 * changes. On first receipt a client saves its own values and turns off saving to disk. It then
 * writes the received values with `_applying` set, so they are neither re-broadcast nor forwarded.
 * An admin client forwards its own edits to the server. The server checks the sender's host name
 * against its admin list, then sets the entry, and that change is broadcast in turn. `Apply` must
 * run first, since every other member reads `_config`.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IxleVik;

namespace CaldeNia
{
    // Makes connecting players use the server's tuning: the entries in "(server)"
    // sections are sent by the server once a peer's info arrives and again on every
    // change, and the player's own values come back when leaving.
    internal static class BalanceSync
    {
        /// <summary>
        /// Name of the RPC that carries the whole value set from the server to clients.
        /// </summary>
        private const string RPC = "Eldenheim_Balance";
        public static string PendingNotice;
        private static ConfigFile _config;
        /// <summary>
        /// The client's own serialized values, captured at the first server push. When this is
        /// non-null the client is on the server's values.
        /// </summary>
        private static Dictionary<ConfigEntryBase, string> _own;
        /// <summary>
        /// The client's `SaveOnConfigSet` from before the first push, put back in `Left`.
        /// </summary>
        private static bool _savedBefore;
        /// <summary>
        /// Set while received or restored values are being written, so the `SettingChanged` handler
        /// neither broadcasts them nor forwards them to the server.
        /// </summary>
        private static bool _applying;

        public static bool UsingServer => _own != null;
        public static bool Applying => _applying;

        // An admin client sends its changes to the server by this RPC; other
        // clients on a server's values are locked.
        const string SetRPC = "Eldenheim_BalanceSet";
        public static bool Locked => UsingServer && !RuneheimCore.RhServer.IsAdmin;

        private static IEnumerable<ConfigEntryBase> Entries() =>
            _config.Keys.Where(k => Server(k.Section)).Select(k => _config[k])
                .OrderBy(e => e.Definition.Key);

        private static bool Server(string section) => section.EndsWith("(server)");

        public static void Apply(Harmony h, ConfigFile config)
        {
            _config = config;

            // A change to a server entry goes out to the peers; an admin client
            // forwards it to the server. Our own writes aren't forwarded.
            _config.SettingChanged += (_, args) =>
            {
                if (!Server(args.ChangedSetting.Definition.Section)) return;
                // On a client, or while applying, `Changed` returns at once. On the server it
                // re-sends the whole set, not just the changed entry.
                Changed();
                if (!_applying && UsingServer && RuneheimCore.RhServer.IsAdmin
                    && ZNet.instance != null && !ZNet.instance.IsServer())
                    ZNet.instance.GetServerPeer()?.m_rpc.Invoke(SetRPC,
                        args.ChangedSetting.Definition.Key, args.ChangedSetting.GetSerializedValue());
            };

            h.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"), postfix: new HarmonyMethod(typeof(BalanceSync), nameof(Connected)));
            h.Patch(AccessTools.Method(typeof(ZNet), "RPC_PeerInfo"), postfix: new HarmonyMethod(typeof(BalanceSync), nameof(PeerInfo)));
            h.Patch(AccessTools.Method(typeof(ZNet), "OnDestroy"), postfix: new HarmonyMethod(typeof(BalanceSync), nameof(Left)));
        }

        /// <summary>
        /// Layout is an entry count, then a key string and a serialized value string per entry.
        /// `Received` reads it back in that order.
        /// </summary>
        private static ZPackage Values()
        {
            ZPackage pkg = new ZPackage();
            List<ConfigEntryBase> es = Entries().ToList();
            pkg.Write(es.Count);
            foreach (ConfigEntryBase e in es)
            {
                pkg.Write(e.Definition.Key);
                pkg.Write(e.GetSerializedValue());
            }
            return pkg;
        }

        private static void Changed()
        {
            if (_applying || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // A new package is built for each peer.
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
                p.m_rpc.Invoke(RPC, Values());
        }

        private static void Connected(ZNet __instance, ZNetPeer peer)
        {
            // A client takes the server's values; the server takes admins' changes.
            if (!__instance.IsServer()) { peer.m_rpc.Register<ZPackage>(RPC, Received); return; }
            peer.m_rpc.Register<string, string>(SetRPC, AdminSet);
        }

        private static void PeerInfo(ZNet __instance, ZRpc rpc)
        {
            if (__instance.IsServer() && rpc.IsConnected()) rpc.Invoke(RPC, Values());
        }

        // IsAdmin compares against the socket's host name.
        private static void AdminSet(ZRpc rpc, string key, string value)
        {
            string who = rpc?.GetSocket()?.GetHostName();
            if (ZNet.instance == null || string.IsNullOrEmpty(who) || !ZNet.instance.IsAdmin(who))
            {
                Plugin.Report($"balance: refused a change of {key} from a player who isn't an admin ({who})");
                return;
            }
            // Keys that don't match a server entry are dropped without a report.
            ConfigEntryBase entry = Entries().FirstOrDefault(x => x.Definition.Key == key);
            if (entry == null) return;
            // On the server `_applying` is false here, so this write reaches `Changed` and goes
            // out to all peers.
            entry.SetSerializedValue(value);   // the SettingChanged handler pushes it everywhere
        }

        private static void Received(ZRpc rpc, ZPackage pkg)
        {
            Dictionary<string, ConfigEntryBase> es = Entries().ToDictionary(e => e.Definition.Key, e => e);

            // Only the first push saves the player's values. Later pushes overwrite entries
            // without touching this copy, so `Left` restores the values from before joining.
            // Turning off saving keeps the server's values out of the player's config file.
            if (_own == null)
            {
                _own = es.Values.ToDictionary(e => e, e => e.GetSerializedValue());
                _savedBefore = _config.SaveOnConfigSet;
                _config.SaveOnConfigSet = false;
            }

            _applying = true;
            try
            {
                int n = pkg.ReadInt();
                for (int i = 0; i < n; ++i)
                {
                    string key = pkg.ReadString();
                    string val = pkg.ReadString();
                    // Keys unknown to this client are skipped. Local entries missing from the
                    // package keep their current value.
                    if (es.TryGetValue(key, out ConfigEntryBase entry)) entry.SetSerializedValue(val);
                }
            }
            finally { _applying = false; }

            Plugin.Report("balance: using the server's settings");

            // The combat-only setting is switched on but takes effect only after a restart, so the
            // notice is stored in `PendingNotice` for display.
            if (Settings.RequireCombatOnly != null && Settings.RequireCombatOnly.Value && !CombatOnly.Active)
            {
                if (CombatOnly.Setting != null) CombatOnly.Setting.Value = true;
                PendingNotice = "This server requires Souls Combat Only. It's now switched on: restart the game to play with it.";
            }
        }

        private static void Left()
        {
            // Nothing was taken from a server, so there is nothing to restore.
            if (_own == null) return;

            _applying = true;
            try
            {
                foreach (KeyValuePair<ConfigEntryBase, string> kv in _own)
                    kv.Key.SetSerializedValue(kv.Value);
            }
            finally { _applying = false; }

            _own = null;
            _config.SaveOnConfigSet = _savedBefore;
            // The restored values are written to disk only if saving was on before joining.
            if (_savedBefore) _config.Save();
        }
    }
}
