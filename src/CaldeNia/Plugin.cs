using BepInEx.Configuration;
using BepInEx.Logging;
using CaldeNia.Anim;
using HarmonyLib;
using RuneheimCore.Access;
using System;
using System.IO;
using UnityEngine;

namespace CaldeNia
{
    /// <summary>
    /// Entry point of the Elden Ring melee engine, started by the umbrella. Owns the
    /// single CaldeNia game object (update host, hotkey, overlay), the generated-data
    /// loading, and the results file.
    /// </summary>
    public static class Plugin
    {
        public const string Guid = "welnelix.ixlevik.caldenia";
        internal static ManualLogSource Log;
        /// <summary>Our own folder: dlls, generated data and results.log.</summary>
        internal static string Dir;
        private static string _results;

        public static ConfigFile Config { get; private set; }

        /// <summary>True once the engine has been started by the umbrella.</summary>
        public static bool Started { get; private set; }

        // Content hash of the loaded data: clips are keyed by (animation, frame), which two
        // clips behind one animation share, so the overlay's own length cannot tell apart
        // two packs.
        internal static int DataHash;

        /// <summary>Combat runs only over real loaded data; without it Valheim stays vanilla.</summary>
        public static bool DataLoaded => DataHash != 0 && Controller.Clips != null;
        public static event Action DataChanged;

        /// <summary>Boots the whole engine, called by the umbrella's host.</summary>
        public static void Start(ConfigFile config, string dir, ManualLogSource log)
        {
            // A second Start is a no-op, so Harmony patches and the host object are only created
            // once.
            if (Started)
            {
                return;
            }
            Started = true;
            Log = log;
            Dir = dir;
            Config = config;
            Directory.CreateDirectory(dir);
            _results = Path.Combine(dir, "results.log");

            Settings.Bind(config);
            Application.runInBackground = true;

            var harmony = new Harmony(Guid);
            Patches.Apply(harmony);
            Hands.Apply(harmony);
            BalanceSync.Apply(harmony, config);

            var go = new GameObject("IxleVik.CaldeNia");
            UnityEngine.Object.DontDestroyOnLoad(go);
            // DontDestroyOnLoad keeps the host across scene loads; the hide flags keep it out of
            // the hierarchy and out of saved scenes.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Host>();
            Report("engine started");
        }

        /// <summary>Loads the generated data pack and arms combat.</summary>
        public static bool LoadData()
        {
            var dataFile = Path.Combine(Dir, "eldenheim_data.bin");
            var animsFile = Path.Combine(Dir, "eldenheim_anims_all.bin");
            try
            {
                if (!File.Exists(dataFile) || !File.Exists(animsFile))
                {
                    Report("no generated data yet: the Elden Ring combat stays off");
                    return false;
                }
                Sim.ErData.Load(dataFile);
                // 32-bit FNV-1a over the data file; uint arithmetic wraps, so the multiply never
                // overflows into an exception.
                uint hash = 2166136261;
                foreach (var b in File.ReadAllBytes(dataFile))
                {
                    hash = (hash ^ b) * 16777619;
                }
                Controller.Clips = Clips.Load(animsFile);
                // The anims file length is folded in so a changed clip pack alters the hash even
                // when the data file is identical.
                DataHash = unchecked((int)hash ^ (int)new FileInfo(animsFile).Length);
                ErSounds.Reload();
                Report($"data: {Sim.ErData.Weapons?.Length} weapons, {Controller.Clips.Count} clips");
                DataChanged?.Invoke();
                return true;
            }
            catch (Exception e)
            {
                // Zeroing the hash makes DataLoaded false even if clips from an earlier pack
                // remain; listeners are still notified so they can switch combat off.
                DataHash = 0;
                Report("data failed to load: " + e);
                DataChanged?.Invoke();
                return false;
            }
        }

        public static void Trace(string line)
        {
            if (Settings.EventLog.Value) Report(line);
        }

        public static void Report(string line)
        {
            Log?.LogInfo("[ER] " + line);
            try
            {
                // Before Start, both Log and _results are null, so reported lines are dropped.
                if (_results != null)
                {
                    File.AppendAllText(_results, $"[{DateTime.Now:HH:mm:ss.fff}] {line}{Environment.NewLine}");
                }
            }
            catch (Exception e)
            {
                // A failed file write never escapes Report, which also runs inside LoadData's
                // catch.
                RhSafe.Swallowed(e);
            }
        }

        /// <summary>Our one behaviour: owns the update loop, the hotkey, the overlay.</summary>
        private class Host : MonoBehaviour
        {
            private GUIStyle _iframeStyle;

            private void Update()
            {
                if (Settings.ToggleKey.Value.IsDown())
                {
                    Settings.Enabled.Value = !Settings.Enabled.Value;
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                        "Elden Ring combat " + (Settings.Enabled.Value ? "on" : "off"));
                }
                // The test commands dropped into our folder run here, their answers going to
                // results.log.
                Commands.Poll(Path.Combine(Dir, "commands.txt"));
                Commands.Tick();
                Bindings.TrackModifier();
                // The notice is held until a local player and HUD exist, and cleared only once
                // shown.
                if (BalanceSync.PendingNotice != null
                    && Player.m_localPlayer != null && MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, BalanceSync.PendingNotice);
                    BalanceSync.PendingNotice = null;
                }
            }

            private void LateUpdate()
            {
                Commands.Late();
            }

            private void OnGUI()
            {
                CombatLog.OnGUI();
                if (Settings.IframeDebug.Value)
                {
                    var c = Controller.Local;
                    if (c != null && c.Active)
                    {
                        var st = c.IframeStatus();
                        if (!string.IsNullOrEmpty(st))
                        {
                            // GUI.skin is only usable inside OnGUI, so the style is built lazily
                            // here.
                            _iframeStyle ??= new GUIStyle(GUI.skin.box)
                            {
                                fontSize = 16,
                                alignment = TextAnchor.MiddleCenter
                            };
                            // The box is centred: 600 wide at x = width/2 - 300, e.g. x = 660 on a
                            // 1920-wide screen.
                            GUI.Box(new Rect(Screen.width / 2f - 300, 110, 600, 30), st, _iframeStyle);
                        }
                    }
                }
            }
        }
    }
}
