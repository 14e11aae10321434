// Stand-in for BepInEx.Paths: the folders BepInEx works in, set by the host before it loads any plug-in.
using System.IO;

namespace BepInEx
{
    /// <summary>The game's folder and BepInEx's folders under it (config, cache, plugins).</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string CachePath { get; private set; }
        public static string PluginPath { get; private set; }

        /// <summary>
        /// Called by the host at start: <paramref name="gameRoot"/> is the game's folder, and BepInEx's folders
        /// (BepInEx/config, BepInEx/cache, BepInEx/plugins) are made under it.
        /// </summary>
        public static void SetPaths(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            foreach (string dir in new[] { ConfigPath, CachePath, PluginPath }) Directory.CreateDirectory(dir);
        }
    }
}
