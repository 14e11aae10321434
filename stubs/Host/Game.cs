// The host's part (not a stand-in of a library): it does what BepInEx and the game do to load and run the plug-in,
// in the order the mod relies on (BepInEx's paths and the plug-in, the game's boot and main menu, a world with the
// local player), then runs the game's frames for typed lines. The program and the tests both boot through here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using TMPro;
using UnityEngine;

namespace Host
{
    /// <summary>The game as the host runs it: <see cref="Boot"/> once, then <see cref="Run"/> for each typed line.</summary>
    public static class Game
    {
        /// <summary>One frame's length: the game runs at 50 frames a second here.</summary>
        public const float FrameTime = 1f / 50f;

        /// <summary>The text each HUD text showed when last printed.</summary>
        private static readonly Dictionary<UnityEngine.Object, string> s_shown = new Dictionary<UnityEngine.Object, string>();

        /// <summary>The folder the host runs in: BepInEx's folders and the saves are under it.</summary>
        public static string RunDir { get; private set; }

        /// <summary>
        /// Loads the plug-in and starts a world with the local player in it. Once per process: the engine's and the
        /// game's state is static, as in the game.
        /// </summary>
        public static void Boot(string runDir)
        {
            if (RunDir != null) throw new InvalidOperationException("The game is booted already.");
            RunDir = Path.GetFullPath(runDir);
            // BepInEx: its folders, then the plug-in's object; Awake runs at once.
            Paths.SetPaths(RunDir);
            // The game's own physics layers that the mod names, before its masks are read.
            string[] layers = { "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net",
                "character_ghost", "hitbox", "character_noenv", "vehicle", "item" };
            for (int i = 0; i < layers.Length; i++) HostLoop.SetLayerName(8 + i, layers[i]);
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<IxleVik.Plugin>();
            // The game boots: its prefabs wake, then Jotunn adds the mods' things into it.
            var main = new GameObject("_GameMain");
            main.AddComponent<ZNetScene>();
            main.AddComponent<ObjectDB>();
            Jotunn.Main.LoadIntoGame();
            // The game's saves (characters and worlds), which the main menu lists.
            SaveSystem.SaveRoot = Path.Combine(RunDir, "saves");
            Directory.CreateDirectory(SaveSystem.SaveRoot);
            // The main menu; its Start runs in the first frame.
            GameObject menu = FejdStartup.LoadStartScene();
            HostLoop.Frame(FrameTime);
            // A world on this machine, server and client at once: the menu goes, the world's objects come.
            ZNet.SetWorld(new World("world"));
            UnityEngine.Object.Destroy(menu);
            HostLoop.Frame(FrameTime);
            main.AddComponent<MonoUpdaters>();
            main.AddComponent<ZNet>();
            main.AddComponent<ZoneSystem>();
            main.AddComponent<EnvMan>();
            main.AddComponent<RandEventSystem>();
            main.AddComponent<DungeonDB>();
            main.AddComponent<Minimap>();
            main.AddComponent<ZInput>();
            main.AddComponent<Console>();
            main.AddComponent<Chat>();
            main.AddComponent<Hud>();
            main.AddComponent<MessageHud>();
            main.AddComponent<DamageText>();
            main.AddComponent<EnemyHud>();
            main.AddComponent<InventoryGui>();
            main.AddComponent<StoreGui>();
            main.AddComponent<TextViewer>();
            main.AddComponent<TextInput>();
            main.AddComponent<UnifiedPopup>();
            main.AddComponent<Menu>();
            main.AddComponent<AudioMan>();
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.AddComponent<GameCamera>();
            // The game spawns the local player from the Player prefab in the first frame; the HUD shows it in the next.
            main.AddComponent<global::Game>().RequestRespawn(0f);
            HostLoop.Frame(FrameTime);
            HostLoop.Frame(FrameTime);
            ShowHud();
        }

        /// <summary>
        /// One typed line: "wait &lt;seconds&gt;" lets time pass, "press &lt;KeyCode&gt;" presses a key for one
        /// frame, anything else goes to the game's console and a frame runs. Then the HUD's new texts are printed.
        /// </summary>
        public static void Run(string line)
        {
            string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 2 && words[0] == "wait" && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                HostLoop.Run(seconds, FrameTime);
            else if (words.Length == 2 && words[0] == "press")
            {
                if (!Enum.TryParse(words[1], true, out KeyCode key)) { System.Console.WriteLine("No such key: " + words[1]); return; }
                HostLoop.Press(key);
                HostLoop.Frame(FrameTime);
            }
            else
            {
                if (words.Length > 0) Console.instance.TryRunCommand(line.Trim());
                HostLoop.Frame(FrameTime);
            }
            ShowHud();
        }

        /// <summary>Prints each HUD text that is on screen and shows something new since it was last printed.</summary>
        private static void ShowHud()
        {
            var texts = new List<(UnityEngine.Object, string)>();
            foreach (UnityEngine.UI.Text t in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text>()) texts.Add((t, t.text));
            foreach (TMP_Text t in UnityEngine.Object.FindObjectsOfType<TMP_Text>()) texts.Add((t, t.text));
            foreach (var (o, text) in texts)
            {
                if (s_shown.TryGetValue(o, out string was) && was == text) continue;
                s_shown[o] = text;
                if (!string.IsNullOrWhiteSpace(text)) System.Console.WriteLine("[hud] " + text);
            }
        }
    }
}
