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
using UnityEngine.EventSystems;
using UnityEngine.UI;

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
        /// frame, "hold &lt;KeyCode&gt;[+&lt;KeyCode&gt;...] &lt;seconds&gt;" holds keys down while that time passes, "mouse &lt;x&gt; &lt;y&gt;" moves the
        /// pointer there (the move turns the player's look, as a mouse does in play), "click &lt;label&gt; [n]" clicks the nth
        /// shown button with that label, anything else goes to the game's console and a frame runs. Then the HUD's new texts are printed.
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
            else if (words.Length == 3 && words[0] == "hold" && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
            {
                var keys = new List<KeyCode>();
                foreach (string name in words[1].Split('+'))
                {
                    if (!Enum.TryParse(name, true, out KeyCode key)) { System.Console.WriteLine("No such key: " + name); return; }
                    keys.Add(key);
                }
                foreach (KeyCode key in keys) HostLoop.SetKey(key, true);
                HostLoop.Run(seconds, FrameTime);
                foreach (KeyCode key in keys) HostLoop.SetKey(key, false);
                HostLoop.Frame(FrameTime);
            }
            else if (words.Length == 3 && words[0] == "mouse" && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                HostLoop.SetMouse(new Vector2(x, y), new Vector2(x, y) - (Vector2)UnityEngine.Input.mousePosition, Vector2.zero);
                HostLoop.Frame(FrameTime);
            }
            else if (words.Length >= 2 && words[0] == "click")
            {
                int end = words.Length;
                if (words.Length > 2 && int.TryParse(words[end - 1], out int nth)) end--;
                else nth = 1;
                string label = string.Join(" ", words, 1, end - 1);
                var shown = new List<Button>();
                foreach (Button b in UnityEngine.Object.FindObjectsOfType<Button>())
                    if (b.isActiveAndEnabled && Label(b) == label) shown.Add(b);
                if (nth < 1 || nth > shown.Count) { System.Console.WriteLine("No such button: " + label); return; }
                // The pointer goes over the button and the left button goes down; on its release the button hears the click.
                HostLoop.SetMouse(shown[nth - 1].transform.position, Vector2.zero, Vector2.zero);
                HostLoop.Press(KeyCode.Mouse0);
                HostLoop.Frame(FrameTime);
                shown[nth - 1].OnPointerClick(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
                HostLoop.Frame(FrameTime);
            }
            else
            {
                if (words.Length > 0) Console.instance.TryRunCommand(line.Trim());
                HostLoop.Frame(FrameTime);
            }
            ShowHud();
        }

        /// <summary>A button's label: the text on it.</summary>
        private static string Label(Button button)
        {
            var text = button.GetComponentInChildren<UnityEngine.UI.Text>();
            if (text != null) return text.text;
            return button.GetComponentInChildren<TMP_Text>()?.text;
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
