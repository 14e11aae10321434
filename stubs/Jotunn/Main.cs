// Stand-in for Jotunn's plug-in class: its GUID, and its log.
using BepInEx;
using BepInEx.Logging;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.0.0";

        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource(ModName);
    }
}
