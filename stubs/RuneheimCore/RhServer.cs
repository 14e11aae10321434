// Stand-in for the author's core library (RuneheimCore): who may change a server's settings, and the guard on the
// admin-only entries of a watched config file.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace RuneheimCore
{
    public static class RhServer
    {
        /// <summary>The local player may change server settings: on the main menu and in a world hosted here.</summary>
        public static bool IsAdmin => ZNet.instance == null || ZNet.instance.IsServer();

        /// <summary>
        /// Watches a config file: a change of an admin-only entry (tagged with IsAdminOnly true, the attribute class
        /// being read by name) is undone while the local player is not an admin.
        /// </summary>
        public static void Watch(ConfigFile file)
        {
            var kept = new Dictionary<ConfigEntryBase, string>();
            foreach (ConfigDefinition d in file.Keys)
                if (AdminOnly(file[d])) kept[file[d]] = file[d].GetSerializedValue();
            bool undoing = false;
            file.SettingChanged += (_, e) =>
            {
                ConfigEntryBase c = e.ChangedSetting;
                if (undoing || !AdminOnly(c)) return;
                if (IsAdmin || !kept.TryGetValue(c, out string old)) { kept[c] = c.GetSerializedValue(); return; }
                undoing = true;
                c.SetSerializedValue(old);
                undoing = false;
            };
        }

        static bool AdminOnly(ConfigEntryBase c) =>
            c.Description.Tags.Any(t => t?.GetType().GetField("IsAdminOnly")?.GetValue(t) is true);
    }
}
