/*
 * Builds Elden Ring combat data from the player's own install on a background thread, then loads
 * it and reports its state to the menus and an on-screen box. Begin and LoadIfBuilt find the
 * install through the config or Steam libraries and compare a stamp against build.stamp. The stamp
 * holds the port version plus the size and write time of each key game file. From that comparison
 * they either load the existing data or start Run on a worker thread. Run unpacks the game files,
 * extracts attacks and timings, and bakes animations and, when sound banks exist, sounds. It
 * writes each output through a temp file, then asked.txt, and the stamp last. Static volatile
 * flags are shared between that worker and the main thread, where Update loads the data once done
 * is set. The same flags drive MenuLine, StatusLine and NeedsBuild, with CheckGaps refreshing the
 * list of missing moves and sounds now and then.
 */
using BepInEx;
using BepInEx.Configuration;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// The component is only needed so Update and OnGUI run on the main thread; all state is
    /// static, so callers add it to the host only when it is missing.
    /// </summary>
    internal class ErBuild : MonoBehaviour
    {
        /// <summary>
        /// Written as the stamp's first line; raising it changes the stamp but not its Body, which
        /// LoadIfBuilt reports as outdated and Run treats as an incremental build.
        /// </summary>
        private const int PortVersion = 16;
        public static ConfigEntry<string> GameFolder;
        /// <summary>
        /// Text for the OnGUI box; null hides it. Volatile because the build thread writes it while
        /// the main thread reads it.
        /// </summary>
        private static volatile string status;
        /// <summary>
        /// Fraction of the build, set by Run at fixed points (0.02, 0.4, 0.55, 0.82, 1).
        /// </summary>
        private static volatile float progress;
        /// <summary>
        /// busy keeps a second build from starting; done is set by the worker and cleared by
        /// Update, which then loads the data.
        /// </summary>
        private static volatile bool busy, failed, done;
        /// <summary>
        /// -1 asks OnGUI to start a 12 s timer on its next frame; float.MaxValue keeps the message
        /// until the next Show.
        /// </summary>
        private static float hideAt;
        private static GUIStyle style;
        /// <summary>
        /// Results of the last check or build; noGame is set by every Begin and LoadIfBuilt call.
        /// </summary>
        private static volatile bool noGame, notBuilt, outdated, built;
        /// <summary>
        /// Readable list of what the built data lacks, or null; gapsFixable says whether a rebuild
        /// could add any of it.
        /// </summary>
        private static string gapsText;
        private static bool gapsFixable;
        /// <summary>
        /// The last gapsText logged, so each new text is logged once rather than every check.
        /// </summary>
        private static string gapsLogged;
        /// <summary>
        /// Far in the past so the first CheckGaps runs at once; Run resets it so a finished build
        /// is checked right away.
        /// </summary>
        private static float gapsAt = -99f;

        // moves the built data should have; listed in the warning when they're missing
        private static readonly (CaldeNia.Sim.ActionId, string)[] NeededMoves =
        {
            (CaldeNia.Sim.ActionId.UseItem, "ringing the Calling Bell"),
            (CaldeNia.Sim.ActionId.UseGrease, "greasing a weapon"),
        };

        public static string Dir => Path.Combine(Paths.CachePath, "IxleVik", "EldenRing");
        /// <summary>
        /// While building, the worker's fraction; otherwise 1 when built data matches the install,
        /// else 0.
        /// </summary>
        public static float Progress => busy ? progress : (built ? 1f : 0f);

        public static void Bind(ConfigFile cfg)
        {
            // A blank default leaves FindGame to search the Steam libraries only.
            GameFolder = cfg.Bind("Elden Ring", "Game folder", "",
                "Your Elden Ring install's Game folder (the one with eldenring.exe). Blank: found through Steam. "
                + "The combat data is built from it once, on your PC; nothing from the game ships with the mod.");
        }

        // Builds the combat data from the player's Elden Ring install (a minute, one time). It then loads.
        public static void Begin(GameObject host, bool force = false)
        {
            if (busy) return;
            // The static state is shared, so only one component is added per host.
            if (host.GetComponent<ErBuild>() == null) host.AddComponent<ErBuild>();
            string game = FindGame();
            noGame = game == null;
            if (game == null)
            {
                Show("Elden Ring combat is off: no Elden Ring install found. Set its Game folder in the IxleVik "
                    + "settings (Elden Ring section) and restart.", true);
                Plugin.Log.LogWarning("[ER] no Elden Ring install found (Steam libraries, or config 'Elden Ring / Game folder').");
                return;
            }
            // Build.stamp holds the stamp of the last completed build.
            string stamp = Stamp(game), stampFile = Path.Combine(Dir, "build.stamp");
            // Skips the build only when not forced, the stamp matches exactly and the data loads;
            // a failed load falls through to a build.
            if (!force && File.Exists(stampFile) && File.ReadAllText(stampFile) == stamp && CaldeNia.Plugin.LoadData()) return;
            // Busy is set here, on the calling thread, so a second Begin before the thread starts
            // still returns early.
            busy = true; failed = false; notBuilt = false;
            // The index folder is the unpack cache Run points the archives at, so its presence
            // means a rebuild can skip most of the reading.
            Show(force
                ? "Rebuilding Elden Ring combat data from your install" + (Directory.Exists(Path.Combine(Dir, "index"))
                    ? " (a few seconds)..." : " (about 30 s)...")
                : "Building Elden Ring combat data from your install (one time, about 30 s)...", false);
            // A background thread does not keep the process alive if the game quits mid-build.
            new Thread(() => Run(game, stamp, stampFile)) { IsBackground = true, Name = "IxleVik ER build" }.Start();
        }

        public static bool Busy => busy;

        // Settles whether a build is needed, without loading the data.
        public static void Check(GameObject host) => LoadIfBuilt(host, false);

        // settles whether we need to build and, when asked, loads the data that's already built
        public static void LoadIfBuilt(GameObject host, bool load = true)
        {
            if (busy) return;
            if (host.GetComponent<ErBuild>() == null) host.AddComponent<ErBuild>();
            string game = FindGame();
            noGame = game == null;
            // Without an install there is nothing to build, so notBuilt stays false and noGame
            // carries the state.
            if (game == null) { notBuilt = false; return; }
            string stampFile = Path.Combine(Dir, "build.stamp");
            bool has = File.Exists(stampFile);
            string saved = has ? File.ReadAllText(stampFile) : null;
            string stamp = Stamp(game);
            // An exact match, port version included.
            bool sig = saved == stamp;
            built = sig;
            // With load false a matching stamp is enough; with load true a failed load drops
            // through to the checks below.
            if (sig && (!load || CaldeNia.Plugin.LoadData())) { outdated = notBuilt = false; return; }
            // the same game files but a newer build of the tool: offer a rebuild
            if (saved != null && Body(saved) == Body(stamp) && (!load || CaldeNia.Plugin.LoadData()))
            {
                // Only the port line differs, so the data is still usable and is marked built but
                // outdated.
                built = true;
                notBuilt = false;
                outdated = true;
                Plugin.Log.LogInfo("[ER] combat data loaded; press Build Elden Ring data to add the newest animations (the Calling Bell's summon)");
                return;
            }
            notBuilt = true;
            // Example: a stamp exists but Data0.bhd changed size, so has is true and sig false and
            // the message asks to update; with no stamp file it says not built yet.
            outdated = has && !sig;
            Plugin.Log.LogInfo(outdated
                ? "[ER] Elden Ring changed since the combat data was built: press Build Elden Ring data to update it"
                : "[ER] Elden Ring combat data isn't built yet: press Build Elden Ring data (F8 > Mods > IxleVik or the main menu)");
        }

        private static void CheckGaps()
        {
            // Reading asked.txt and probing files costs disk access, so the check runs at most
            // every 3 s.
            if (Time.realtimeSinceStartup - gapsAt < 3f) return;   // it checks the folders, so now and then not every frame
            gapsAt = Time.realtimeSinceStartup;
            var missed = new List<string>();
            var missedSounds = new List<string>();
            // Set when a rebuild could add something the last build never requested.
            bool doable = false;                                   // something missing that isn't asked yet
            try
            {
                // Clears the gap state while building, without an install, off the fork, or when
                // nothing is built or loaded.
                if (!EldenheimCompat.Fork || busy || noGame || (!built && !CaldeNia.Plugin.DataLoaded))
                {
                    gapsText = null;
                    gapsFixable = false;
                    return;
                }
                string askedFile = Path.Combine(Dir, "asked.txt");
                // Lines written by Run: "action <tag>" for each action tag and "sound <id>" for
                // each fixed sound.
                var asked = new HashSet<string>(File.Exists(askedFile) ? File.ReadAllLines(askedFile) : Array.Empty<string>());
                foreach ((CaldeNia.Sim.ActionId id, string what) in NeededMoves)
                {
                    // With data loaded a move counts only if its action exists and its source clip
                    // is among the loaded clips; without data, having asked for it is taken as
                    // having it.
                    bool have = CaldeNia.Plugin.DataLoaded
                        ? CaldeNia.Sim.ErData.Action(id) is var def && def != null && CaldeNia.Controller.Clips.Get(def.Source) != null
                        : asked.Contains("action " + id.Tag);    // no data loaded: what we asked about tells us
                    if (have) continue;
                    missed.Add(what);
                    // Example: a missing move whose tag is already in asked.txt is still listed,
                    // but only fixable when the install could give something new.
                    if (!asked.Contains("action " + id.Tag)) doable = true;
                }
                // sounds the built data should have: a missing one a rebuild can add unless the last build already asked for it
                if (File.Exists(Path.Combine(Dir, "player_sounds.bin")))
                {
                    foreach ((string what, uint[] ids) in ErPort.ErSoundBake.Needed)
                    {
                        // Each sound id is expected as sounds/<id>.ogg.
                        var lost = ids.Where(m => !File.Exists(Path.Combine(Dir, "sounds", m + ".ogg"))).ToList();
                        if (lost.Count == 0) continue;
                        missedSounds.Add(what);
                        // Fixable only if some missing id was not requested by the last build.
                        if (lost.Any(m => !asked.Contains("sound " + m))) doable = true;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ER] checking the built data: " + e.Message); }
            var texts = new List<string>();
            // Example: moves [a, b] and sound [c] give "the a and b animations and the c sound".
            if (missed.Count > 0) texts.Add("the " + Join(missed) + (missed.Count == 1 ? " animation" : " animations"));
            if (missedSounds.Count > 0) texts.Add("the " + Join(missedSounds) + (missedSounds.Count == 1 ? " sound" : " sounds"));
            gapsText = texts.Count == 0 ? null : string.Join(" and ", texts);
            gapsFixable = doable;
            // Logs once per distinct text, choosing wording by whether a rebuild helps.
            if (gapsText != null && gapsText != gapsLogged)
            {
                gapsLogged = gapsText;
                Plugin.Log.LogInfo(doable
                    ? $"[ER] the combat data is missing {gapsText}: press Build Elden Ring data to add them"
                    : $"[ER] the combat data is missing {gapsText} (your Elden Ring install doesn't have them; a rebuild won't help)");
            }
        }

        /// <summary>
        /// Example: [a, b, c] gives "a, b and c"; callers pass only non-empty lists.
        /// </summary>
        private static string Join(List<string> l) => l.Count == 1 ? l[0] : string.Join(", ", l.Take(l.Count - 1)) + " and " + l[l.Count - 1];

        // the built data is from an older build of the tool, or misses things a rebuild can add
        private static bool Stale
        {
            get
            {
                // Reading Stale refreshes the gap state, throttled by CheckGaps itself.
                CheckGaps();
                // Stale only when built data is in use and either the port is newer or a rebuild
                // could fill a gap.
                return !busy && !notBuilt && !failed && (outdated || (gapsText != null && gapsFixable));
            }
        }

        private static string StaleWhy => gapsText != null && gapsFixable ? "missing " + gapsText : "newer animations and sounds are available";

        // the one line about this mod's combat in its own menu group, so a new player sees it's there
        public static string MenuLine()
        {
            try
            {
                // Off the fork the line either names Eldenheim or is empty, so no line shows.
                if (!EldenheimCompat.Fork) return EldenheimCompat.Installed ? "Elden Ring combat: through Eldenheim" : "";
                // The checks run in order and the first match wins, so building hides every other
                // state.
                if (busy) return "<color=#e8c872>Elden Ring combat: building</color>";
                if (noGame) return "<color=#e08a7a>Elden Ring combat: no Elden Ring install found</color>";
                if (failed) return "<color=#e08a7a>Elden Ring combat: the last build failed</color>";
                if (notBuilt)
                    return "<color=#e8c872>" + (outdated ? "Elden Ring combat: needs updating" : "Elden Ring combat: not built yet") + "</color>";
                if (Stale) return "<color=#e8c872>Elden Ring combat: needs a rebuild</color>";
                // Ready also notes when another combat style is selected, since the data would
                // then go unused.
                if (CaldeNia.Plugin.DataLoaded || built)
                    return "<color=#8fd18f>Elden Ring combat: ready</color>"
                        + (Plugin.CombatNow != CombatStyle.EldenRing ? "  (Combat style is " + EldenheimCompat.Pretty(Plugin.CombatNow) + ")" : "");
                return "<color=#e8c872>Elden Ring combat: not built yet</color>";
            }
            catch { return ""; }
        }

        /// <summary>
        /// No build is offered off the fork, mid-build, or without an install.
        /// </summary>
        public static bool CanBuild => EldenheimCompat.Fork && !busy && !noGame;
        // whether the settings should ask for a build
        public static bool NeedsBuild => notBuilt || failed || Stale || (EldenheimCompat.Fork && !CaldeNia.Plugin.DataLoaded && !busy && !noGame);

        // one readable line about whether Elden Ring combat will actually work, reasons included
        public static string StatusLine()
        {
            try
            {
                // Combat style comes first: with another style chosen nothing else matters.
                if (Plugin.CombatNow != CombatStyle.EldenRing)
                    return "Elden Ring combat: off (Combat style is " + EldenheimCompat.Pretty(Plugin.CombatNow) + ").";
                if (!EldenheimCompat.Fork)
                    return EldenheimCompat.Active
                        ? "<color=#8fd18f>Elden Ring combat: working</color> (through Eldenheim)."
                        : "<color=#e08a7a>Elden Ring combat: not running</color> (Eldenheim's own Enabled switch is off).";
                if (busy)
                    return "<color=#e8c872>Elden Ring combat: building</color> (" + (status ?? "working...") + ")";
                if (noGame)
                    return "<color=#e08a7a>Elden Ring combat: not working</color>: no Elden Ring install found. Set its Game folder in welnelix.ixlevik.cfg (Elden Ring section) and restart.";
                if (notBuilt)
                    return "<color=#e8c872>Elden Ring combat: " + (outdated ? "needs updating" : "not built yet") + "</color>"
                        + (outdated ? ": Elden Ring changed since it was built. Press Build Elden Ring data."
                                    : ": press Build Elden Ring data (about a minute the first time, from your own Elden Ring install).");
                if (failed)
                    return "<color=#e08a7a>Elden Ring combat: not working</color>: the build failed (see LogOutput.log). Try Rebuild below.";
                if (!CaldeNia.Plugin.DataLoaded)
                    return "<color=#e08a7a>Elden Ring combat: not working</color>: its data isn't loaded. Try Rebuild below.";
                if (Stale)
                    return "<color=#e8c872>Elden Ring combat: needs a rebuild</color>: " + StaleWhy + ". It still works; press Build Elden Ring data to add them.";
                if (!EldenheimCompat.Active)
                    return "<color=#e08a7a>Elden Ring combat: not running</color> (the engine's Enabled switch is off).";
                // The counts fall back to 0 when the data or clip set is absent; any gap left here
                // is one a rebuild cannot fix.
                return "<color=#8fd18f>Elden Ring combat: working</color>"
                    + $" ({CaldeNia.Sim.ErData.Weapons?.Length ?? 0} weapon types, {CaldeNia.Controller.Clips?.Count ?? 0} animations"
                    + $"{(File.Exists(Path.Combine(Dir, "player_sounds.bin")) ? ", sounds" : ", no sounds")})"
                    + (gapsText != null ? ". Your Elden Ring install doesn't have " + gapsText + "." : ".");
            }
            catch (Exception e) { return "<color=#e08a7a>Elden Ring combat: status unknown</color> (" + e.Message + ")"; }
        }

        // the settings' rebuild button: rebuild from the Elden Ring files already seen, in the background
        public static void Rebuild()
        {
            // Ignored off the fork, mid-build, or before the plugin instance exists to host the
            // component.
            if (!EldenheimCompat.Fork || busy || Plugin.Instance == null) return;
            Plugin.Log.LogInfo("[ER] rebuild asked for in the settings");
            // Forced, so Begin builds even when the stamp matches.
            Begin(Plugin.Instance.gameObject, true);
        }

        private static void Run(string game, string stamp, string stampFile)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                string savedStamp = File.Exists(stampFile) ? File.ReadAllText(stampFile) : null;
                string formatFile = Path.Combine(Dir, "bake.format");
                // Incremental only when the game files are unchanged and the last build wrote bake
                // format 1.
                bool incremental = savedStamp != null && Body(savedStamp) == Body(stamp)
                    && File.Exists(formatFile) && File.ReadAllText(formatFile).Trim() == "1";
                // Animations from the last build are passed to the baker for reuse; null means
                // bake everything.
                var old = incremental && File.Exists(Path.Combine(Dir, "eldenheim_anims_all.bin"))
                    ? ErPort.ErBake.ReadOld(File.ReadAllBytes(Path.Combine(Dir, "eldenheim_anims_all.bin"))) : null;
                // Null paths on a full build give the sound reuse nothing to reuse.
                var soundReuse = ErPort.ErSoundBake.Reuse.Load(
                    incremental ? Path.Combine(Dir, "sound_check.txt") : null,
                    incremental ? Path.Combine(Dir, "sounds") : null);
                double lap = 0;
                // Logs the seconds since the previous step, then moves the lap mark.
                void Step(string what) { double t = sw.Elapsed.TotalSeconds; BuildLog($"{what}: {t - lap:0.0} s"); lap = t; }
                BuildLog(incremental ? "same Elden Ring files as the last build: keeping what it made, building only what's new" : "full build");
                // Unpack indexes are cached beside the output so later rebuilds can reuse them.
                ErPort.ErArchives.IndexCache.Dir = Path.Combine(Dir, "index");
                progress = 0.02f; Show("Building Elden Ring combat data: reading your game files...", false);
                ErPort.ErContainers.LoadOodle(game);
                var files = ErPort.ErUnpacker.Unpack(game, BuildLog);
                Step("reading the game files");
                progress = 0.4f; Show("Building Elden Ring combat data: attacks and timings...", false);
                var source = new ErPort.ErExtract.Source(files);
                var gathered = ErPort.ErExtract.Gather(source, BuildLog);
                string data = ErPort.ErExtract.Generate(source, gathered);
                var output = new Dictionary<string, byte[]> { ["eldenheim_data.bin"] = ErPort.ErExport.Export(data, BuildLog) };
                // Dropped before animation baking so the large generated text can be collected.
                data = null;
                Step("attacks and timings");
                progress = 0.55f; Show("Building Elden Ring combat data: animations...", false);
                using (var animStream = new MemoryStream())
                {
                    // Bakes only the clips the gathered moves name into one stream.
                    ErPort.ErBake.WriteLean(source, ErPort.ErBake.ClipNames(source, gathered), animStream, BuildLog, old);
                    output["eldenheim_anims_all.bin"] = animStream.ToArray();
                }
                // Released once baking is done, before sounds, to lower peak memory.
                old = null;
                Step("animations");
                // Sounds are optional: without banks no player_sounds.bin is written.
                if (ErPort.ErSoundBake.HaveBanks(files))
                {
                    progress = 0.82f; Show("Building Elden Ring combat data: sounds...", false);
                    var (combat, voices) = ErPort.ErSoundBake.Bake(source, files, gathered, BuildLog, soundReuse);
                    output["player_sounds.bin"] = combat;
                    foreach (var kv in voices) output[kv.Key] = kv.Value;
                    // Saved so the next incremental build can reuse unchanged sounds.
                    output["sound_check.txt"] = System.Text.Encoding.UTF8.GetBytes(soundReuse.Save());
                    Step("sounds");
                }
                Directory.CreateDirectory(Dir);
                // one folder of playable files, each written beside its temp and moved in, so a crash mid-build never
                // leaves a half-written file CaldeNia thinks is real
                if (Directory.Exists(Path.Combine(Dir, "sounds"))) Directory.Delete(Path.Combine(Dir, "sounds"), true);
                // The stamp goes first, so a crash while writing leaves no stamp and the next
                // check asks for a build.
                if (File.Exists(stampFile)) File.Delete(stampFile);
                foreach (var kv in output)
                {
                    // Keys may hold subfolders with '/', such as the voice files.
                    string path = Path.Combine(Dir, kv.Key.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path + ".tmp", kv.Value);
                    if (File.Exists(path)) File.Delete(path);
                    // The temp file replaces the old one only after it is fully written.
                    File.Move(path + ".tmp", path);
                }
                File.WriteAllText(formatFile, "1");
                var askedNow = new System.Text.StringBuilder();
                // Every action tag is recorded, so CheckGaps treats every move as already asked
                // for and stops offering a rebuild for it.
                foreach (string n in Enum.GetNames(typeof(CaldeNia.Sim.ActionTag))) askedNow.Append("action ").Append(n).Append('\n');
                // Fixed sounds are recorded only when sounds were built.
                if (output.ContainsKey("player_sounds.bin")) foreach (uint m in ErPort.ErSoundBake.Fixed) askedNow.Append("sound ").Append(m).Append('\n');
                File.WriteAllText(Path.Combine(Dir, "asked.txt"), askedNow.ToString());
                // Written last: a stamp exists only after every output is in place.
                File.WriteAllText(stampFile, stamp);
                built = true; outdated = false;
                progress = 1f; gapsAt = -99f;
                BuildLog($"done in {sw.Elapsed.TotalSeconds:0.0} s -> {Dir}");
                // Set last so Update on the main thread loads a complete build.
                done = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[ER build] failed: " + e);
                failed = true;
                // Failure leaves busy cleared by finally and the message shown for 12 s.
                Show("Elden Ring combat data could not be built (see LogOutput.log). Valheim's own combat stays on.", true);
            }
            finally { busy = false; GC.Collect(); }
        }

        private void Update()
        {
            // Loading runs here, not on the worker, because done hands the result to the main
            // thread.
            if (!done) return;
            done = false;
            if (CaldeNia.Plugin.LoadData()) Show("Elden Ring combat data ready.", true);
            else Show("Elden Ring combat data was built but could not be loaded (see LogOutput.log).", true);
        }

        /// <summary>
        /// Timed messages get their 12 s from OnGUI's clock on first draw.
        /// </summary>
        private static void Show(string s, bool timed) { status = s; hideAt = timed ? -1f : float.MaxValue; }

        internal static void BuildLog(string s) { Plugin.Log.LogInfo("[ER build] " + s); }

        private void OnGUI()
        {
            if (status == null) return;
            // The timer starts on the first frame the message is drawn.
            if (hideAt < 0) hideAt = Time.unscaledTime + 12f;
            if (Time.unscaledTime > hideAt) { status = null; return; }
            // Created lazily because GUI.skin is only available inside OnGUI.
            style ??= new GUIStyle(GUI.skin.box) { fontSize = 15, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            // A 660 by 44 box centred near the top of the screen.
            GUI.Box(new Rect(Screen.width / 2f - 330, 18f, 660, 44), "IxleVik: " + status, style);
        }

        /// <summary>
        /// Example: "port 16\nData0.bhd ..." gives everything after the first newline; a stamp
        /// without a newline gives "".
        /// </summary>
        private static string Body(string stamp) { int nl = stamp.IndexOf('\n'); return nl < 0 ? "" : stamp.Substring(nl + 1); }

        // Stamped on the built data: the port version plus the Elden Ring files it was made from, so a newer
        // port or a changed install asks for a rebuild
        private static string Stamp(string game)
        {
            // Each line is "name length ticks", or "name -" for a missing file, so any size or
            // write-time change makes a new stamp.
            var s = new System.Text.StringBuilder($"port {PortVersion}\n");
            foreach (string n in new[] { "Data0.bhd", "Data1.bhd", "Data2.bhd", "Data3.bhd", "regulation.bin", @"sd\sd.bhd" })
            {
                var f = new FileInfo(Path.Combine(game, n));
                s.Append(n).Append(' ').Append(f.Exists ? $"{f.Length} {f.LastWriteTimeUtc.Ticks}" : "-").Append('\n');
            }
            return s.ToString();
        }

        private static string FindGame()
        {
            var hints = new List<string>();
            // The configured folder is tried first, as given and with a Game subfolder.
            if (!string.IsNullOrWhiteSpace(GameFolder.Value))
            {
                // Surrounding quotes from a pasted path are removed.
                string g = GameFolder.Value.Trim().Trim('"');
                hints.Add(g);
                hints.Add(Path.Combine(g, "Game"));
            }
            foreach (string lib in SteamLibraries())
                hints.Add(Path.Combine(lib, "steamapps", "common", "ELDEN RING", "Game"));
            // The first candidate holding both the executable and regulation.bin wins; null when
            // none does.
            return hints.FirstOrDefault(c => File.Exists(Path.Combine(c, "eldenring.exe")) && File.Exists(Path.Combine(c, "regulation.bin")));
        }

        // Steam keeps its install path in the registry; Steam is also found through the folders Valheim itself runs from.
        private static IEnumerable<string> SteamLibraries()
        {
            var starts = new List<string>();
            // Steam may store the path with forward slashes, so they become backslashes.
            try { using RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"); if (k?.GetValue("SteamPath") is string p) starts.Add(p.Replace('/', '\\')); } catch (Exception e) { RhSafe.Swallowed(e); }
            try
            {
                // Walks up from the host game's folder to a steamapps folder; its parent is a
                // Steam library root.
                var d = new DirectoryInfo(Paths.GameRootPath);
                while (d != null && !d.Name.Equals("steamapps", StringComparison.OrdinalIgnoreCase)) d = d.Parent;
                if (d?.Parent != null) starts.Add(d.Parent.FullName);
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
            // A default install folder is always tried last.
            starts.Add(@"C:\Program Files (x86)\Steam");
            var libs = new List<string>();
            foreach (string start in starts.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Each start is itself a library, plus whatever libraries its library list names.
                libs.Add(start);
                try
                {
                    // The library list records each library under a "path" key.
                    string vdf = Path.Combine(start, "steamapps", "libraryfolders.vdf");
                    if (File.Exists(vdf))
                        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(vdf), @"""path""\s+""([^""]+)"""))
                            libs.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
            // Libraries can repeat across starts, so duplicates are dropped ignoring case.
            return libs.Distinct(StringComparer.OrdinalIgnoreCase);
        }
    }
}
