// Stand-in for the author's core library (RuneheimCore): its shared log, where plug-ins leave notes under their id.
using BepInEx.Logging;

namespace RuneheimCore
{
    public static class RhLog
    {
        static readonly ManualLogSource log = Logger.CreateLogSource("RuneheimCore");

        public static void Note(string pluginId, string text) => log.LogInfo(pluginId + ": " + text);
    }
}
