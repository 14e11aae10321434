// Stand-in for Jotunn's plug-in class: its GUID, its log, and the host's entry that loads the mods' additions into the game.
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Registry;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.0.0";

        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource(ModName);

        /// <summary>
        /// The host's entry, called once the game's ZNetScene and ObjectDB exist with their prefabs (and again if the
        /// game makes a new ObjectDB): the first time it patches the game as Jotunn does (GUIManager's input block) and
        /// raises PrefabManager.OnVanillaPrefabsAvailable; each time it makes the front GUI canvas if missing, registers
        /// every added prefab, status effect, item (with its recipe), piece and console command into the game, then
        /// raises ItemManager.OnItemsRegistered. What mods add after this goes into the game at once.
        /// </summary>
        public static void LoadIntoGame()
        {
            if (!Harmony.HasAnyPatches(ModGuid)) new Harmony(ModGuid).PatchAll(typeof(Main).Assembly);
            GUIManager.CreateCustomGUIFront();
            GameRegistry.Load();
        }
    }
}
