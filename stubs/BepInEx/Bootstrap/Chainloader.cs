// Stand-in for BepInEx.Bootstrap.Chainloader: the table of the plug-ins the host has loaded.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// The loaded plug-ins by GUID. A plug-in enters it when the host creates it (see BaseUnityPlugin); a plug-in
    /// the host does not load is absent, so a look-up of it finds nothing.
    /// </summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
