/*
 * Turns lines of a command file into test actions and per-frame measurements on the local player.
 * Poll enqueues the file's lines. Tick fires due timers, feeds whichever samplers are switched on,
 * flushes the controller's event log, and then runs queued lines until a "wait" or an empty queue
 * stops it. A sampler is switched on when a "start" command sets its static collection to a new
 * value; Tick or Late fills it every frame, and the matching stop command reports it and sets it
 * back to null. Forced inputs set by Run are undone by timers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace CaldeNia {
    // Test commands read from a file, queued, and run one at a time from Tick on the game's own thread.
    internal static class Commands {
        /// <summary>
        /// Lines waiting to run, in file order. Poll fills it and the loop at the end of Tick
        /// empties it.
        /// </summary>
        private static readonly Queue<string> Queue = new Queue<string>();
        /// <summary>
        /// One-shot callbacks. Each fires once both the game time has reached "at" and the frame
        /// counter has reached "frame". The frame bound keeps a short press alive for three frames
        /// even when frames are slow: with a 0.12 s hold and 0.2 s frames, time alone would release
        /// the press after one frame.
        /// </summary>
        private static readonly List<(float at, int frame, Action run)> Timers = new List<(float, int, Action)>();
        /// <summary>
        /// Stacks that "give" added to the inventory. "remove" only takes these unless it is given
        /// "any", and it drops each stack it removes from this set.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData> Given = new HashSet<ItemDrop.ItemData>();
        /// <summary>
        /// Does nothing when the file is absent. Otherwise it enqueues the lines and deletes the
        /// file, so the same lines are not read again on the next call. An IOException from reading
        /// or deleting is swallowed.
        /// </summary>
        public static void Poll(string path) {
            if (!File.Exists(path)) {
                return;
            }
            try {
                // Each line is trimmed, and empty lines or lines starting with '#' are skipped.
                // For example, "  wait 2 " is queued as "wait 2", while "# comment" and a blank
                // line are dropped.
                foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"))) {
                    Queue.Enqueue(line);
                }
                File.Delete(path);
            } catch (IOException) {
            }
        }
        /// <summary>
        /// Game time before which Tick takes no further line from the queue. Only "wait" sets it.
        /// </summary>
        private static float _waitUntil;
        /// <summary>
        /// Non-null only between "deform start" and the next "deform" command. Maps a bone name to
        /// the largest twist angle seen for it, in degrees.
        /// </summary>
        private static Dictionary<string, float> _deform;
        /// <summary>
        /// Non-null only while a forearm probe runs. Maps a state label to the deepest penetration
        /// seen in that state, in metres, with a text describing where it happened.
        /// </summary>
        private static Dictionary<string, (float worst, string seen)> _probe;
        /// <summary>
        /// Reused target mesh for SkinnedMeshRenderer.BakeMesh in SampleProbe. It is created on
        /// first use and kept afterwards.
        /// </summary>
        private static Mesh _baked;
        /// <summary>
        /// Camera offset in the player's local space, set by "cam". While it has a value, the game
        /// camera component is disabled and Late places Camera.main itself.
        /// </summary>
        private static Vector3? _cam;
        /// <summary>
        /// Largest probe depth that has triggered a screenshot so far. It is reset to zero on
        /// "probe start".
        /// </summary>
        private static float _probeWorst;
        /// <summary>
        /// Name used in the probe screenshot file, from the optional third word of "probe start",
        /// or "worst" when that word is absent.
        /// </summary>
        private static string _probeRun;
        /// <summary>
        /// Cache of vertex indices per renderer whose dominant bone weight belongs to a torso bone.
        /// It is filled lazily by SampleProbe and cleared on "probe start".
        /// </summary>
        private static readonly Dictionary<SkinnedMeshRenderer, int[]> TorsoVerts = new Dictionary<SkinnedMeshRenderer, int[]>();
        /// <summary>
        /// Bone names whose vertices count as torso in SampleProbe.
        /// </summary>
        private static readonly HashSet<string> TorsoBones = new HashSet<string> { "Hips", "Spine", "Spine1", "Spine2" };
        /// <summary>
        /// Planar speeds, one per frame, collected between "smooth start" and the "smooth" report.
        /// </summary>
        private static List<float> _smooth;
        /// <summary>
        /// Text lines, one per frame, collected between "ytrace start" and the "ytrace" report.
        /// </summary>
        private static List<string> _ytrace;
        /// <summary>
        /// Set by "vdrive" as a horizontal vector with y = 0 and cleared by its timer. It is only
        /// written in this class.
        /// </summary>
        internal static Vector3? VDrive;
        /// <summary>
        /// True only when the "vdrive" command's fifth word is "run".
        /// </summary>
        internal static bool VDriveRun;
        /// <summary>
        /// Set directly from the argument of "padcam".
        /// </summary>
        internal static bool AsGamepad;
        /// <summary>
        /// Non-null while a cape probe runs. Maps a state label to the furthest distance any cape
        /// vertex reached in front of the chest.
        /// </summary>
        private static Dictionary<string, float> _cape;
        /// <summary>
        /// State label mapped to the deepest a cape vertex went inside the torso radius, in metres.
        /// It is cleared on "capeprobe start".
        /// </summary>
        private static readonly Dictionary<string, float> _capeIn = new Dictionary<string, float>();
        /// <summary>
        /// Frames sampled, frames with a vertex more than 10 cm in front of the chest, and frames
        /// with a vertex inside the torso radius.
        /// </summary>
        private static int _capeFrames, _capeOver, _capeInside;
        /// <summary>
        /// _capeDeep is the current frame's deepest intrusion and is reset at the end of every
        /// sample. _capeDeepest is the maximum over the whole run.
        /// </summary>
        private static float _capeDeep, _capeDeepest;
        /// <summary>
        /// Furthest rest-shape vertex in front of the chest. It is only reset on "capeprobe start",
        /// so it is a maximum over the run.
        /// </summary>
        private static float _capeBase;
        /// <summary>
        /// Measures, for one frame, how far the Magica cloth particles on the player reach forward
        /// of the Spine2 bone and how deep any of them sits inside a capsule around the spine. It
        /// adds the result to the per-state tables.
        /// </summary>
        private static void SampleCape(Player vp) {
            var spine = vp.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "Spine2");
            var hips = vp.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "Hips");
            var neck = vp.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "Neck");
            // Reads the global simulation and team arrays of the Magica manager. If Spine2, the
            // display positions or the team array is missing, the frame is skipped and nothing is
            // counted.
            var cloth = MagicaCloth2.MagicaManager.Simulation;
            var team = MagicaCloth2.MagicaManager.Team?.teamDataArray;
            if (spine == null || cloth?.dispPosArray == null || team == null) {
                return;
            }
            // Sentinel value. If no cloth contributes a particle, it stays at MinValue and the
            // frame is dropped further down.
            var worst = float.MinValue;
            foreach (var c in vp.GetComponentsInChildren<MagicaCloth2.MagicaCloth>()) {
                // A cloth without a process counts as team 0. Ids of 0 or below, and ids past the
                // end of the team array, are skipped.
                var teamId = c.Process?.TeamId ?? 0;
                if (teamId <= 0 || teamId >= team.Count) {
                    continue;
                }
                var chunk = team[teamId].particleChunk;
                // Walks this team's slice of the shared particle arrays, from startIndex for
                // dataLength entries. The loop also stops at the end of the display array.
                for (var i = chunk.startIndex; i < chunk.startIndex + chunk.dataLength && i < cloth.dispPosArray.Count; i++) {
                    var v = (Vector3)cloth.dispPosArray[i];
                    // Forward of the body the garment hangs on, not of the camera: how far in front of the chest a vertex sits.
                    worst = Mathf.Max(worst, Vector3.Dot(v - spine.position, vp.transform.forward));
                    // The cape's own rest shape: how far in front of the chest a vertex of it rests.
                    if (i < cloth.basePosArray.Count) {
                        // Uses the current Spine2 position and body forward even for rest
                        // positions, so the rest shape is measured in this frame's pose.
                        _capeBase = Mathf.Max(_capeBase, Vector3.Dot((Vector3)cloth.basePosArray[i] - spine.position, vp.transform.forward));
                    }

                    // How deep a vertex in front of the spine sits inside a 14 cm radius around the hips-to-neck segment.
                    if (hips != null && neck != null) {
                        // Projects the vertex onto the hips-to-neck segment, clamped to its ends.
                        // Example: hips at y 1.0, neck at y 1.5, and a vertex at y 1.25 that is
                        // 0.1 m ahead. Then t is 0.5, mid is at y 1.25, and the intrusion is 0.14
                        // − 0.1 = 0.04 m.
                        var seg = neck.position - hips.position;
                        // The 1e-6 floor keeps the division finite if the two bones coincide.
                        var t = Mathf.Clamp01(Vector3.Dot(v - hips.position, seg) / Mathf.Max(seg.sqrMagnitude, 1e-6f));
                        var mid = hips.position + seg * t;
                        // Only vertices on the front side of the segment count. A vertex behind
                        // the spine can be close to it without being recorded.
                        if (Vector3.Dot(v - mid, vp.transform.forward) > 0f) {
                            _capeDeep = Mathf.Max(_capeDeep, 0.14f - Vector3.Distance(v, mid));
                        }
                    }
                }
            }
            // No particle was read this frame, so nothing is counted.
            if (worst == float.MinValue) {
                return;
            }
            var local = Controller.Local;
            // The label is "?" without a local controller or sim. During an action it is the
            // action id and its frame rounded to a whole number, such as "12 f7"; otherwise it is
            // the sim state's name.
            var state = local?.Sim == null ? "?" : local.Sim.State == Sim.StateKind.Act ? $"{local.Sim.Act.Id} f{local.Sim.Act.F:0}" : local.Sim.State.ToString();
            _capeFrames++;
            // Counts frames where some vertex is more than 0.1 m, that is 10 cm, ahead of Spine2.
            if (worst > 0.1f) {
                _capeOver++;
            }
            // Keeps the maximum per state. The first frame of a state always writes its value.
            if (!_cape.TryGetValue(state, out var w) || worst > w) {
                _cape[state] = worst;
            }

            // A vertex inside the torso's radius on this frame.
            if (_capeDeep > 0f) {
                _capeInside++;
                _capeDeepest = Mathf.Max(_capeDeepest, _capeDeep);
                if (!_capeIn.TryGetValue(state, out var wi) || _capeDeep > wi) {
                    _capeIn[state] = _capeDeep;
                }
            }
            // Reset so the next frame's intrusion is measured from zero rather than carried over.
            _capeDeep = 0f;
        }
        private static Vector3 _smoothLast;
        /// <summary>
        /// Called once per frame. Timers run first, so inputs released by a timer are already
        /// released when this frame's queued commands run.
        /// </summary>
        public static void Tick() {
            // Walks backwards so RemoveAt does not shift entries still to be visited. Each entry
            // is removed before its callback runs, so it fires only once.
            for (var i = Timers.Count - 1; i >= 0; i--) {
                if (Time.time >= Timers[i].at && Time.frameCount >= Timers[i].frame) {
                    var f = Timers[i].run;
                    Timers.RemoveAt(i);
                    f();
                }
            }
            if (_deform != null) {
                SampleDeform();
            }
            if (_cape != null && Player.m_localPlayer != null) {
                SampleCape(Player.m_localPlayer);
            }
            // When the controller is not active, only the body position is traced, tagged
            // "vanilla".
            if (_ytrace != null && Player.m_localPlayer != null && !(Controller.Local?.Active ?? false)) {
                var bp = Player.m_localPlayer.transform.position;
                _ytrace.Add($"{Time.time:0.000} body {bp.x:0.00},{bp.y:0.000},{bp.z:0.00} vanilla");
            }
            // While the controller is active, each line pairs the body position with the sim's
            // position, state, speed, aim, yaw and the controller's debug values. This allows body
            // and sim to be compared frame by frame.
            if (_ytrace != null && Player.m_localPlayer != null && (Controller.Local?.Active ?? false) && Controller.Local.Sim is { } ysim) {
                var bp = Player.m_localPlayer.transform.position;
                _ytrace.Add($"{Time.time:0.000} body {bp.x:0.00},{bp.y:0.000},{bp.z:0.00} sim y {ysim.Pos.Y:0.000} simx {ysim.Pos.X:0.000} {ysim.State} { (ysim.State == Sim.StateKind.Act ? ysim.Act.Id.ToString() : "")} speed {ysim.Speed:0.0} slip {Controller.Local.Level?.Slippage:0.00} n.y {Controller.Local.Level?.GroundNormal.y:0.00} miss {Controller.Local.LastMiss.x:0.000},{Controller.Local.LastMiss.y:0.000},{Controller.Local.LastMiss.z:0.000} hips {Controller.Local.HipsY:0.000} aim {ysim.AimPitch * Mathf.Rad2Deg:0} shown {Controller.Local.AimShown * Mathf.Rad2Deg:0.00} chest {Controller.Local.ChestPitch:0.00} yaw {ysim.Yaw * Mathf.Rad2Deg:0} cam {GameCamera.instance?.transform.eulerAngles.y:0} look {Quaternion.LookRotation(Player.m_localPlayer.GetLookDir()).eulerAngles.y:0} radial {Hud.InRadial()} clip {Controller.Local.ShownClip} {Controller.Local.FeetDebug} {Controller.Local.HandDebug}");
            }
            // Frames with zero deltaTime, such as while the time scale is zero, are skipped so the
            // speed is never a division by zero.
            if (_smooth != null && Player.m_localPlayer != null && Time.deltaTime > 0f) {
                // The planar distance moved over the frame, as a speed.
                var p = Player.m_localPlayer.transform.position;
                // Example: 0.05 m moved in a 1/60 s frame gives 3 m/s. Vertical movement is
                // ignored.
                _smooth.Add(new Vector2(p.x - _smoothLast.x, p.z - _smoothLast.z).magnitude / Time.deltaTime);
                _smoothLast = p;
            }
            var controller = Controller.Local;
            // The controller's log is cleared every frame whether or not it was printed, so it
            // does not grow while EventLog is off.
            if (controller != null && controller.Log.Count > 0) {
                if (Settings.EventLog.Value) {
                    foreach (var line in controller.Log) {
                        Plugin.Report("  " + line);
                    }
                }
                controller.Log.Clear();
            }
            // Runs as many lines as possible in one frame. A "wait 2" sets _waitUntil two seconds
            // ahead, which ends the loop, and the remaining lines resume once that time has
            // passed.
            while (Queue.Count > 0 && Time.time >= _waitUntil) {
                // Without a local player, only wait lines run. Any other line is left at the head
                // of the queue unread, so the whole queue holds until a player exists.
                if (Player.m_localPlayer == null && !Queue.Peek().StartsWith("wait")) {
                    return;
                }
                var line = Queue.Dequeue();
                // An exception from one line is reported with the line's text, and the loop moves
                // on to the next line.
                try {
                    Run(line);
                } catch (Exception e) {
                    Plugin.Report($"{line}: {e.GetType().Name}: {e.Message}");
                }
            }
        }
        /// <summary>
        /// Parses with the invariant culture, so "0.5" reads the same in every locale. Malformed
        /// text throws FormatException, which Tick reports.
        /// </summary>
        private static float F(string s) {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Describes a transform and its descendants on one line: name, local position, local
        /// rotation, mesh bounds, a skinned flag and an "off" flag for inactive objects. Children
        /// are shown in brackets.
        /// </summary>
        private static string Tree(Transform t, int depth) {
            var mesh = t.GetComponent<MeshFilter>();
            var skin = t.GetComponent<SkinnedMeshRenderer>();
            var line = $"{t.name}(lp {t.localPosition:F2} lr {t.localEulerAngles:F0}" + (mesh != null ? $" mesh {mesh.sharedMesh?.bounds.size:F2}" : "") + (skin != null ? " skinned" : "") + (t.gameObject.activeSelf ? "" : " off") + ")";
            // Recursion stops below depth 3, so a call at depth 0 lists five levels, 0 to 4.
            if (depth > 3 || t.childCount == 0) {
                return line;
            }
            var kids = new List<string>();
            for (var i = 0; i < t.childCount; i++) {
                kids.Add(Tree(t.GetChild(i), depth + 1));
            }
            return line + " [" + string.Join("; ", kids) + "]";
        }
        /// <summary>
        /// Maps a direction word to a unit vector. Any word not listed, including "right", gives
        /// Vector3.right.
        /// </summary>
        private static Vector3 Axis(string s) {
            switch (s) {
                case "up": return Vector3.up;
                case "down": return Vector3.down;
                case "forward": return Vector3.forward;
                case "back": return Vector3.back;
                case "left": return Vector3.left;
                default: return Vector3.right;
            }
        }
        /// <summary>
        /// Runs one command line. Only the first word is lower-cased, so arguments such as prefab
        /// names are matched as written. A missing argument throws IndexOutOfRangeException, which
        /// Tick reports. Only "wait" can reach here with self and me null, because Tick holds every
        /// other line until a player exists.
        /// </summary>
        private static void Run(string line) {
            var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var self = Player.m_localPlayer;
            var me = self != null ? Controller.For(self) : null;
            switch (parts[0].ToLowerInvariant()) {
                case "wait":
                    // The wait starts from the current game time and does not add to an earlier
                    // wait.
                    _waitUntil = Time.time + F(parts[1]);
                    break;
                case "status":
                    Plugin.Report($"status: pos {self.transform.position:F2} yaw {self.transform.eulerAngles.y:0} health {self.GetHealth():0}/{self.GetMaxHealth():0} " + $"stamina {self.GetStamina():0}/{self.GetMaxStamina():0} | {me.Status()}");
                    break;
                case "effects":
                    Plugin.Report($"effects: {Combat.DescribeEffects(me.Right ?? (self.m_unarmedWeapon != null ? self.m_unarmedWeapon.m_itemData : null))}");
                    break;
                case "press":
                    // Held for the given time and at least three frames, then taken out of the forced set again.
                    var action = parts[1];
                    // The hold time defaults to 0.12 s.
                    var hold = parts.Length > 2 ? F(parts[2]) : 0.12f;
                    Bindings.Forced[action] = true;
                    // The lambda captures this command's action name, so a later press of the same
                    // action can be removed early by this timer.
                    Timers.Add((Time.time + hold, Time.frameCount + 3, () => Bindings.Forced.Remove(action)));
                    break;
                case "hold":
                    // Stays forced until a "release" or "press" of the same action removes it.
                    Bindings.Forced[parts[1]] = true;
                    break;
                case "release":
                    // The action is forced to false for 0.1 s and at least three frames, and only
                    // then is its entry dropped.
                    Bindings.Forced[parts[1]] = false;
                    Timers.Add((Time.time + 0.1f, Time.frameCount + 3, () => Bindings.Forced.Remove(parts[1])));
                    break;
                case "stick":
                    // Forces the movement stick, for the given time if one is given.
                    Bindings.ForcedStick = new Vector2(F(parts[1]), F(parts[2]));
                    if (parts.Length > 3) {
                        Timers.Add((Time.time + F(parts[3]), Time.frameCount + 3, () => Bindings.ForcedStick = null));
                    }
                    break;
                case "equip":
                    // "equip none" unequips everything and ignores any further words.
                    if (parts[1] == "none") {
                        self.UnequipAllItems();
                        break;
                    }
                    var items = self.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == parts[1]).ToList();
                    // Matches the item by its drop prefab name. It prefers a copy that is not
                    // equipped and falls back to the first match.
                    var pick = items.FirstOrDefault(i => !i.m_equipped) ?? items.FirstOrDefault();
                    if (pick == null) {
                        Plugin.Report($"equip: no {parts[1]} in the inventory");
                        break;
                    }
                    if (parts.Length > 2 && parts[2] == "left") {
                        // With "left", TwoHandModifier is forced only around the EquipItem call
                        // and is removed straight after it, whatever the result.
                        Bindings.Forced["TwoHandModifier"] = true;
                    }
                    var ok = self.EquipItem(pick);
                    Bindings.Forced.Remove("TwoHandModifier");
                    Plugin.Report($"equip: {parts[1]} {(ok ? "ok" : "refused")}; right {me.Right?.m_dropPrefab?.name} left {me.Left?.m_dropPrefab?.name}");
                    break;
                case "cleanup":
                    // Pieces of that name within 20 m; only those without a creator are removed.
                    var pieces = UnityEngine.Object.FindObjectsOfType<Piece>();
                    for (var i = 0; i < pieces.Length; i++) {
                        var p = pieces[i];
                        if (p != null && p.name.StartsWith(parts[1]) && Vector3.Distance(p.transform.position, self.transform.position) <= 20f) {
                            var creator = p.GetCreator();
                            Plugin.Report($"cleanup: {p.name} at {p.transform.position:F1} creator {creator}{(creator == 0L ? " → removed" : " (kept)")}");
                            if (creator == 0L) {
                                ZNetScene.instance.Destroy(p.gameObject);
                            }
                        }
                    }
                    break;
                case "duals":
                    // Every unarmed or dual-wield item in the item table.
                    Plugin.Report("duals: " + string.Join(", ", ObjectDB.instance.m_items.Select(g => g.GetComponent<ItemDrop>()).Where(d => d != null && (d.m_itemData.m_shared.m_skillType == Skills.SkillType.Unarmed || (d.m_itemData.m_shared.m_attack?.m_attackAnimation ?? "").Contains("dual"))).Select(d => $"{d.name} [{d.m_itemData.m_shared.m_name}, {d.m_itemData.m_shared.m_attack?.m_attackAnimation}]")));
                    break;
                case "dumpvis":
                    var visDump = self.GetComponent<VisEquipment>();
                    // Reads four fields of VisEquipment by name through Traverse and prints each
                    // instance's tree, or "none" when it is null.
                    foreach (var inst in new[] { "m_rightItemInstance", "m_leftItemInstance", "m_rightBackItemInstance", "m_leftBackItemInstance" }) {
                        var go = Traverse.Create(visDump).Field(inst).GetValue<GameObject>();
                        Plugin.Report($"dumpvis {inst}: {(go != null ? Tree(go.transform, 0) : "none")}");
                    }
                    break;
                case "clipfeet":
                    // The feet of a clip at frame 10: how far apart they are, and the pelvis height.
                    var clip = Controller.Clips.Get(parts[1]);
                    if (clip == null) {
                        Plugin.Report($"clipfeet: no {parts[1]}");
                        break;
                    }
                    var pose = new Anim.ErPose(Controller.Clips.Bones.Length);
                    Controller.Clips.Sample(clip, 10f, true, pose);
                    var leftFoot = Controller.Clips.Bone("L_Foot");
                    var rightFoot = Controller.Clips.Bone("R_Foot");
                    var pelvis = Controller.Clips.Bone("Pelvis");
                    Plugin.Report($"clipfeet {parts[1]}: feet {pose.Pos[leftFoot]:F2} / {pose.Pos[rightFoot]:F2}, apart {Vector3.Distance(pose.Pos[leftFoot], pose.Pos[rightFoot]):0.00} m, pelvis y {pose.Pos[pelvis].y:0.00}");
                    break;
                case "stamina":
                    // Spends the difference, so stamina ends at the given value. Example: at 80
                    // stamina, "stamina 30" uses 50.
                    self.UseStamina(self.GetStamina() - F(parts[1]));
                    break;
                case "hitdebug":
                    // Only the exact word "on" enables it; anything else disables it.
                    Combat.Debug = parts[1] == "on";
                    break;
                case "unequip":
                    // Copied to a list first because unequipping changes the items being
                    // enumerated.
                    foreach (var i in self.GetInventory().GetAllItems().Where(i => i.m_equipped && i.m_dropPrefab != null && i.m_dropPrefab.name == parts[1]).ToList()) {
                        self.UnequipItem(i);
                    }
                    break;
                case "remove":
                    // By prefab name: only items given this session, unless "any" is added.
                    var any = parts.Length > 2 && parts[2] == "any";
                    var n = 0;
                    foreach (var i in self.GetInventory().GetAllItems().Where(i => (any || Given.Contains(i)) && i.m_dropPrefab != null && i.m_dropPrefab.name == parts[1]).ToList()) {
                        self.UnequipItem(i, false);
                        self.GetInventory().RemoveItem(i);
                        Given.Remove(i);
                        n++;
                    }
                    Plugin.Report($"remove: {parts[1]} x{n}");
                    break;
                case "inv":
                    // Each entry is prefab@x,y. A "*" marks an equipped item, and "(L)" marks an
                    // item whose custom data has the key "eldenheim.left".
                    Plugin.Report("inv: " + string.Join(", ", self.GetInventory().GetAllItems().Select(i => $"{i.m_dropPrefab?.name}{(i.m_equipped ? "*" : "")}{(i.m_customData.ContainsKey("eldenheim.left") ? "(L)" : "")}@{i.m_gridPos.x},{i.m_gridPos.y}")));
                    break;
                case "cloth":
                    // Includes inactive cloths. For each one it reports the team's current update
                    // settings, when the team id is in range, and its type, root bones and
                    // colliders.
                    var cloths = self.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true);
                    for (var i = 0; i < cloths.Length; i++) {
                        var c = cloths[i];
                        var data = c.SerializeData;
                        if (c.Process != null) {
                            var team = MagicaCloth2.MagicaManager.Team?.teamDataArray;
                            if (team != null && c.Process.TeamId > 0 && c.Process.TeamId < team.Count) {
                                var td = team[c.Process.TeamId];
                                Plugin.Report($"cloth: {c.name} team {c.Process.TeamId}: runs as {td.updateMode} (set {td.originalUpdateMode}), this frame {td.updateCount} steps, frame time {td.frameDeltaTime:0.0000}");
                            }
                        }
                        var dump = data.ExportJson();
                        Plugin.Report($"cloth: {c.name} under {c.transform.parent?.name} type {data.clothType} roots {string.Join(",", data.rootBones.Where(b => b != null).Select(b => b.name))} " + $"mode {data.colliderCollisionConstraint.mode} colliders " + string.Join("; ", data.colliderCollisionConstraint.colliderList.Where(cc => cc != null).Select(cc => $"{cc.GetType().Name} on {cc.transform.name} size {cc.GetSize():F3} center {cc.center:F3}")));
                        // The JSON file is named after the equipped Shoulder item's prefab and the
                        // cloth, so each equipped cape gets its own file. The prefab part is empty
                        // when no shoulder item is equipped.
                        File.WriteAllText(Path.Combine(Plugin.Dir, $"cloth-{self.GetInventory().GetAllItems().FirstOrDefault(item => item.m_equipped && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder)?.m_dropPrefab?.name}-{c.name}.json"), dump);
                    }
                    break;
                case "vanilla":
                    Plugin.Report($"vanilla: walk {self.m_walkSpeed} jog {self.m_speed} run {self.m_runSpeed} crouch {self.m_crouchSpeed} jumpForce {self.m_jumpForce} fwd {self.m_jumpForceForward} " + $"gravity {Physics.gravity.y} drag {self.GetComponent<Rigidbody>().linearDamping} run skill {self.GetSkillFactor(Skills.SkillType.Run):0.00} jump skill {self.GetSkillFactor(Skills.SkillType.Jump):0.00}");
                    break;
                case "vdrive":
                    // Usage: "vdrive x z seconds [run]". The fourth word is the duration after
                    // which the timer clears VDrive.
                    VDrive = new Vector3(F(parts[1]), 0f, F(parts[2]));
                    VDriveRun = parts.Length > 4 && parts[4] == "run";
                    Timers.Add((Time.time + F(parts[3]), Time.frameCount + 3, () => VDrive = null));
                    break;
                case "padcam":
                    // bool.Parse accepts "true" or "false" in any case and throws on anything
                    // else.
                    AsGamepad = bool.Parse(parts[1]);
                    break;
                case "radial":
                    Hud.instance.m_radialMenu.Open(Hud.instance.m_config, null);
                    break;
                case "vjump":
                    self.Jump(true);
                    break;
                case "skill":
                    // Resets the skill first, so the level is set to the given value rather than
                    // raised on top of the current one.
                    self.GetSkills().CheatResetSkill(parts[1]);
                    self.GetSkills().CheatRaiseSkill(parts[1], F(parts[2]), false);
                    break;
                case "landings":
                    // Frame data of the jump-attack landings.
                    var moveset = me.Sim.Moveset();
                    foreach (var k in new[] { Sim.AttackKind.JumpLightLand, Sim.AttackKind.JumpLightLandShort, Sim.AttackKind.JumpHeavyLand, Sim.AttackKind.JumpHeavyLandShort, Sim.AttackKind.PairedJumpLand, Sim.AttackKind.PairedJumpLandShort }) {
                        var a = moveset.Attack(k);
                        Plugin.Report(a == null ? $"landings: {k} none" : $"landings: {k} total {a.Total:0} move {a.CancelMove:0} light {a.CancelLight:0} hits {string.Join(" ", a.Hits.Select(h => $"{h.From:0}-{h.To:0}"))} src {a.Source}");
                    }
                    // The air attacks, light and heavy, and the paired one.
                    foreach (var heavy in new[] { false, true }) {
                        var a = moveset.Air(heavy);
                        Plugin.Report($"landings: air {(heavy ? "heavy" : "light")} {a?.From:0}-{a?.To:0} src {a?.Source}");
                    }
                    var pa = moveset.AirPaired();
                    Plugin.Report($"landings: air paired {pa?.From:0}-{pa?.To:0} src {pa?.Source}");
                    break;
                case "capeprobe":
                    // "capeprobe start" resets every counter and turns sampling on. Any other
                    // second word prints the report and stops sampling, and it does nothing if no
                    // probe is running.
                    if (parts[1] == "start") {
                        _cape = new Dictionary<string, float>();
                        _capeFrames = _capeOver = _capeInside = 0;
                        _capeDeepest = _capeBase = 0f;
                        _capeIn.Clear();
                        break;
                    }
                    if (_cape == null) {
                        break;
                    }
                    // Lists the four states with the furthest forward reach, signed to two
                    // decimals, and the six states with the deepest intrusion in centimetres.
                    Plugin.Report($"capeprobe: {_capeFrames} frames, {_capeOver} with the cape over 10 cm in front of the chest; worst: " + string.Join(", ", _cape.OrderByDescending(kv => kv.Value).Take(4).Select(kv => $"{kv.Key} {kv.Value:+0.00;-0.00}")) + $" | the skinned cape's own worst {_capeBase:+0.00}" + $" | INSIDE the torso on {_capeInside} frames, deepest {_capeDeepest * 100f:0} cm: " + string.Join(", ", _capeIn.OrderByDescending(kv => kv.Value).Take(6).Select(kv => $"{kv.Key} {kv.Value * 100f:0}")));
                    _cape = null;
                    break;
                case "clothset":
                    // A dotted field path into each cloth's serialized data, converted to the field's own type.
                    foreach (var c in self.GetComponentsInChildren<MagicaCloth2.MagicaCloth>()) {
                        // Walks the dotted path one field at a time by reflection, starting from
                        // the cloth's serialized data. Example: "clothset a.b 0.5" reads field a,
                        // then sets its field b.
                        object obj = c.SerializeData;
                        var segs = parts[1].Split('.');
                        for (var s = 0; s < segs.Length - 1; s++) {
                            obj = obj.GetType().GetField(segs[s]).GetValue(obj);
                        }
                        var f = obj.GetType().GetField(segs[segs.Length - 1]);
                        // The text is converted to the field's declared type with the invariant
                        // culture, so "0.5" becomes 0.5 for a float field. A wrong field name
                        // throws and Tick reports it.
                        f.SetValue(obj, Convert.ChangeType(parts[2], f.FieldType, System.Globalization.CultureInfo.InvariantCulture));
                        // Called after every set so the cloth picks up the changed parameters.
                        c.SetParameterChange();
                        Plugin.Report($"clothset: {c.name} {parts[1]} = {f.GetValue(obj)}");
                    }
                    break;
                case "heal":
                    self.Heal(1000f, true);
                    break;
                case "ytrace":
                    // "ytrace start" starts a new trace. Any other word prints all collected lines
                    // in one report and stops the trace.
                    if (parts[1] == "start") {
                        _ytrace = new List<string>();
                        break;
                    }
                    if (_ytrace == null) {
                        break;
                    }
                    Plugin.Report("ytrace:\n" + string.Join("\n", _ytrace));
                    _ytrace = null;
                    break;
                case "ramp":
                    // A test ramp of the given slope ahead of the player: a cube on the static_solid layer, or with "bumpy" a jittered
                    // mesh on the terrain layer.
                    var deg = F(parts[1]);
                    if (parts.Length > 2 && parts[2] == "bumpy") {
                        var bump = new GameObject("eh_test_ramp");
                        bump.layer = LayerMask.NameToLayer("terrain");
                        var fwd = self.transform.forward;
                        fwd.y = 0;
                        fwd.Normalize();
                        var side = Vector3.Cross(Vector3.up, fwd);
                        var bstart = self.transform.position + fwd * 1f;
                        // Rise per metre along the ramp. Example: 20° gives tan ≈ 0.364, so the 12
                        // m ramp climbs about 4.4 m.
                        var rise = Mathf.Tan(F(parts[1]) * Mathf.Deg2Rad);
                        // Fixed seed, so a bumpy ramp of a given slope gets the same jitter every
                        // time.
                        var rng = new System.Random(7);
                        var bv = new List<Vector3>();
                        var bt = new List<int>();
                        // Builds a grid of 13 rows, 1 m apart along the forward axis, by 6 columns
                        // at −2.5 to +2.5 m to the side. The ramp is therefore 12 m long and 5 m
                        // wide.
                        for (var x = 0; x <= 12; x++) {
                            for (var y = 0; y < 6; y++) {
                                // The first row gets no jitter, so the ramp starts flush with its
                                // base height. Other rows move up or down by at most 0.15 m.
                                var jitter = x == 0 ? 0f : (float)(rng.NextDouble() * 0.3 - 0.15);
                                bv.Add(bstart + side * (y - 2.5f) + fwd * x + Vector3.up * (x * rise + jitter));
                            }
                        }
                        for (var x = 0; x < 12; x++) {
                            for (var y = 0; y < 5; y++) {
                                // Index of a quad's corner. Row x has six vertices, so the next
                                // row's matching vertex is at q + 6. Each quad becomes two
                                // triangles, giving 12 × 5 × 2 = 120 in all.
                                var q = x * 6 + y;
                                bt.AddRange(new[] { q, q + 6, q + 1, q + 1, q + 6, q + 6 + 1 });
                            }
                        }
                        var bmesh = new Mesh { vertices = bv.ToArray(), triangles = bt.ToArray() };
                        bmesh.RecalculateNormals();
                        bump.AddComponent<MeshFilter>().sharedMesh = bmesh;
                        // The same mesh serves as both the visible mesh and the collider.
                        bump.AddComponent<MeshCollider>().sharedMesh = bmesh;
                        Plugin.Report($"ramp: bumpy {parts[1]}° from {bstart:F1}");
                        break;
                    }
                    var ramp = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    ramp.name = "eh_test_ramp";
                    ramp.layer = LayerMask.NameToLayer("static_solid");
                    var forward = self.transform.forward;
                    forward.y = 0;
                    forward.Normalize();
                    // Pitches the cube by −deg about its right axis, so its forward end rises away
                    // from the player.
                    var rot = Quaternion.LookRotation(forward) * Quaternion.Euler(-deg, 0, 0);
                    ramp.transform.rotation = rot;
                    // 4 m wide, 1 m thick and 12 m long.
                    ramp.transform.localScale = new Vector3(4f, 1f, 12f);

                    // Starts a metre ahead of the player.
                    var start = self.transform.position + forward * 1f;
                    // The centre sits half the length ahead and half the thickness down along the
                    // tilted axes. This puts the near edge of the top face exactly at start.
                    ramp.transform.position = start + rot * new Vector3(0, -0.5f, 6f);
                    Plugin.Report($"ramp: {deg}° from {start:F1} toward yaw {Quaternion.LookRotation(forward).eulerAngles.y:0}");
                    break;
                case "steep":
                    // Raycasts a 1 m grid around the player out to the given range and lists the ground points whose slope lies between
                    // the two given angles, with their uphill direction.
                    var spread = parts.Length > 1 ? F(parts[1]) : 40f;
                    var excluded = parts.Length > 2 ? F(parts[2]) : 38f;
                    var reportBelow = parts.Length > 3 ? F(parts[3]) : 65f;
                    var found = new List<(float dist, string line)>();
                    for (var ax = -spread; ax <= spread; ax++) {
                        for (var az = -spread; az <= spread; az++) {
                            // Each ray starts 50 m above the grid cell and looks 120 m down on the
                            // ground mask, so it finds ground from 50 m above to 70 m below the
                            // player.
                            if (!Physics.Raycast(self.transform.position + new Vector3(ax, 50f, az), Vector3.down, out var rh, 120f, PhysicsLevel.GroundMask)) {
                                continue;
                            }
                            // Slope from the vertical part of the normal. Example: normal.y 0.766
                            // gives about 40°. The clamp keeps Acos defined.
                            var lean = Mathf.Acos(Mathf.Clamp01(rh.normal.y)) * Mathf.Rad2Deg;
                            if (lean < excluded || lean > reportBelow) {
                                continue;
                            }
                            // n × (n × up) equals n·ny − up, a vector lying in the surface that
                            // points downhill. Its negated horizontal part gives the uphill yaw.
                            var down = Vector3.Cross(rh.normal, Vector3.Cross(rh.normal, Vector3.up));
                            found.Add((new Vector2(ax, az).magnitude, $"{lean:0}° at {rh.point:F1} on {rh.collider.name}, uphill yaw {Quaternion.LookRotation(new Vector3(-down.x, 0, -down.z)).eulerAngles.y:0}"));
                        }
                    }
                    // Reports the total count and the twelve points closest to the player.
                    Plugin.Report($"steep: {found.Count} points; " + string.Join(" | ", found.OrderBy(f => f.dist).Take(12).Select(f => f.line)));
                    Plugin.Report("steep cells: " + string.Join(" | ", found.Select(f => f.line).Select(w => {
                        // Recovers the hit point from the text between the first pair of
                        // parentheses, which is the formatted hit point. Leading spaces after the
                        // commas are accepted by float.Parse.
                        var p = w.Split(new[] { '(', ')' })[1].Split(',');
                        // Snaps x and z to 5 m cells. Example: x 12.3 becomes round(2.46) × 5 =
                        // 10.
                        return $"{Mathf.Round(F(p[0]) / 5) * 5},{Mathf.Round(F(p[2]) / 5) * 5}";
                    }).GroupBy(w => w).OrderByDescending(g => g.Count()).Take(10).Select(g => $"{g.Key} x{g.Count()} ({g.First()})")));
                    break;
                case "smooth":
                    {
                        // Frame-to-frame planar speed over a run: the mean, its spread and the worst frame.
                        if (parts[1] == "start") {
                            // The starting position is recorded so the first sampled frame
                            // measures movement from here.
                            _smooth = new List<float>();
                            _smoothLast = self.transform.position;
                            break;
                        }
                        if (_smooth == null) {
                            break;
                        }
                        // Frames with no movement are left out, so standing still does not pull
                        // the mean down. Example: speeds 4, 4 and 5 give a mean of 4.33, a
                        // standard deviation of 0.47, a spread of 10.9% and a worst of 1.15× the
                        // mean.
                        var steady = _smooth.Where(d => d > 0.0001f).ToList();
                        var mean = steady.Count > 0 ? steady.Average() : 0f;
                        var sd = steady.Count > 0 ? (float)Math.Sqrt(steady.Average(d => (d - mean) * (d - mean))) : 0f;
                        Plugin.Report($"smooth: {steady.Count} frames, speed {mean:0.00} m/s, frame-to-frame spread {sd / Mathf.Max(mean, 0.0001f) * 100f:0.0}%, worst {(steady.Count > 0 ? steady.Max() / mean : 0f):0.00}x mean");
                        _smooth = null;
                        break;
                    }
                case "sound":
                    // Plays a sound by its signature, as a body sound would be.
                    ErSounds.PlaySignature(self, parts[1], 0f);
                    Plugin.Report($"sound: {parts[1]} requested");
                    break;
                case "leftaxes":
                    // Both words are read through Axis, so any unknown word becomes right.
                    Controller.LeftBladeAxis = Axis(parts[1]);
                    Controller.ShieldFaceAxis = Axis(parts[2]);
                    break;
                case "mv":
                    {
                        // The motion values of every attack of a weapon, one- and two-handed.
                        var weapon = Array.FindIndex(Sim.ErData.Weapons, w => w.Name == string.Join(" ", parts.Skip(1)));
                        foreach (var twoHand in new[] { false, true }) {
                            var set = new Sim.Moveset(weapon, twoHand);
                            var names = new List<string>();
                            // Lists every attack kind that has at least one hit, with each hit's
                            // motion value to two decimals joined by "+".
                            foreach (Sim.AttackKind k in Enum.GetValues(typeof(Sim.AttackKind))) {
                                var a = set.Attack(k);
                                if (a != null && a.Hits.Length > 0) {
                                    names.Add($"{k} {string.Join("+", a.Hits.Select(h => h.Mv.ToString("0.00")))}");
                                }
                            }
                            Plugin.Report($"mv {(twoHand ? "2H" : "1H")}: " + string.Join(", ", names));
                        }
                        break;
                    }
                case "inventory":
                    // Only "open" shows the inventory; any other word hides it.
                    if (parts[1] == "open") {
                        InventoryGui.instance.Show(null, 1);
                    } else {
                        InventoryGui.instance.Hide();
                    }
                    break;
                case "hide":
                    self.HideHandItems(false, true);
                    break;
                case "show":
                    // ShowHandItems is invoked by name through Traverse, with the same two flags
                    // that "hide" passes.
                    Traverse.Create(self).Method("ShowHandItems", new object[] { false, true }).GetValue();
                    break;
                case "give":
                    // The new stacks are remembered, so that "remove" takes them back.
                    var before = new HashSet<ItemDrop.ItemData>(self.GetInventory().GetAllItems());
                    var prefab = ObjectDB.instance.GetItemPrefab(parts[1]);
                    var got = prefab != null && self.GetInventory().AddItem(prefab, 1);
                    foreach (var i in self.GetInventory().GetAllItems().Where(i => !before.Contains(i))) {
                        Given.Add(i);
                    }
                    // Reports "not found" for an unknown prefab and "FAILED" when AddItem returns
                    // false.
                    Plugin.Report($"give: {parts[1]} {(prefab == null ? "not found" : got ? "ok" : "FAILED (inventory full?)")}");
                    break;
                case "deform":
                    // How far a bone turns about its own axis during a run: the biggest angle about the bone's own axis, per bone, as the worst over whatever time
                    // was sampled since "deform start".
                    if (parts[1] == "start") {
                        _deform = new Dictionary<string, float>();
                        break;
                    }
                    if (_deform == null) {
                        break;
                    }
                    Plugin.Report("deform: " + string.Join(" ", _deform.OrderByDescending(kv => kv.Value).Take(12).Select(kv => $"{kv.Key}={kv.Value:0}")));
                    _deform = null;
                    break;
                case "tp":
                    self.transform.position = new Vector3(F(parts[1]), F(parts[2]), F(parts[3]));
                    // The rigidbody is moved as well as the transform, so physics does not carry
                    // the player back to the old position.
                    self.GetComponent<Rigidbody>().position = self.transform.position;
                    // Resets the recorded air altitude far below any position, through Traverse.
                    Traverse.Create(self).Field("m_maxAirAltitude").SetValue(-10000f);
                    if (me.Sim != null) {
                        // The sim position is set through the Space conversion so the sim agrees
                        // with the new body position.
                        me.Sim.Pos = Space.ToSim(self.transform.position);
                    }
                    break;
                case "face":
                    // Sets body rotation, look direction and sim yaw to the same heading. "turn"
                    // below leaves the look direction alone.
                    self.GetComponent<Rigidbody>().rotation = Quaternion.Euler(0, F(parts[1]), 0);
                    self.SetLookDir(Quaternion.Euler(0, F(parts[1]), 0) * Vector3.forward, 0f);
                    if (me.Sim != null) {
                        me.Sim.Yaw = Space.YawToSim(F(parts[1]));
                    }
                    break;
                case "look":
                    // Usage: "look yaw [pitch]", with pitch defaulting to 10. The look yaw and
                    // pitch fields are also written by name, through Traverse.
                    self.SetLookDir(Quaternion.Euler(F(parts.Length > 2 ? parts[2] : "10"), F(parts[1]), 0) * Vector3.forward, 0f);
                    Traverse.Create(self).Field("m_lookYaw").SetValue(Quaternion.Euler(0, F(parts[1]), 0));
                    Traverse.Create(self).Field("m_lookPitch").SetValue(F(parts.Length > 2 ? parts[2] : "10"));
                    break;
                case "shot":
                    Directory.CreateDirectory(Path.Combine(Plugin.Dir, "shots"));
                    // The file is written to the shots folder under the given name. The player's
                    // status is reported alongside it.
                    ScreenCapture.CaptureScreenshot(Path.Combine(Plugin.Dir, "shots", parts[1] + ".png"));
                    Plugin.Report($"shot: {parts[1]} | {me.Status()}");
                    break;
                case "clear":
                    // Copied to a list because destroying characters changes the collection.
                    // Characters are matched by name prefix, and the player is always skipped.
                    foreach (var c in Character.GetAllCharacters().ToList()) {
                        if (c != self && c.name.StartsWith(parts[1])) {
                            ZNetScene.instance.Destroy(c.gameObject);
                            Plugin.Report($"clear: {c.name}");
                        }
                    }
                    break;
                case "near":
                    foreach (var c in Character.GetAllCharacters()) {
                        var d = c.transform.position - self.transform.position;
                        // The radius defaults to 15 m.
                        if (c != self && d.magnitude < (parts.Length > 1 ? F(parts[1]) : 15f)) {
                            // Uses the camera's forward when there is a camera, otherwise the
                            // body's. A dot of 1 means straight ahead and −1 means behind.
                            var fwd = GameCamera.instance != null ? GameCamera.instance.transform.forward : self.transform.forward;
                            Plugin.Report($"near: {c.name} {d.magnitude:0.0} m at {c.transform.position:F1} height {c.GetHeight():0.0}, dot {Vector3.Dot(d.normalized, fwd):0.00}, enemy {BaseAI.IsEnemy(self, c)}, dead {c.IsDead()}, layer {LayerMask.LayerToName(c.gameObject.layer)}");
                        }
                    }
                    // Also reports the sim's guard state and whether Guard is currently forced on.
                    Plugin.Report($"near: guard held? sim guarding {me.Sim?.Guarding} up {me.Sim?.GuardUp()} t {me.Sim?.GuardT} forced {Bindings.Forced.TryGetValue("Guard", out var gh) && gh}");
                    break;
                case "spawn":
                    var spawnPrefab = ZNetScene.instance.GetPrefab(parts[1]);
                    var sp = self.transform.position + self.transform.forward * (parts.Length > 2 ? F(parts[2]) : 3f);
                    if (spawnPrefab != null) {
                        // The new object is placed the given distance ahead, default 3 m, and
                        // turned to face the player.
                        UnityEngine.Object.Instantiate(spawnPrefab, sp, Quaternion.LookRotation(-self.transform.forward));
                    }
                    Plugin.Report($"spawn: {parts[1]} {(spawnPrefab != null ? $"at {sp:F1}" : "not found")}");
                    break;
                case "noon":
                    EnvMan.instance.m_debugTimeOfDay = true;
                    // Pins the time of day through the debug switches. 0.5 is halfway through the
                    // day cycle.
                    EnvMan.instance.m_debugTime = 0.5f;
                    break;
                case "turn":
                    self.GetComponent<Rigidbody>().rotation = Quaternion.Euler(0, F(parts[1]), 0);
                    if (me.Sim != null) {
                        me.Sim.Yaw = Space.YawToSim(F(parts[1]));
                    }
                    break;
                case "cam":
                    // "cam off" restores the game camera. Otherwise the three numbers are an
                    // offset in the player's local space, used by Late.
                    _cam = parts[1] == "off" ? (Vector3?)null : new Vector3(F(parts[1]), F(parts[2]), F(parts[3]));
                    GameCamera.instance.enabled = _cam == null;
                    break;
                case "parryfx":
                    // What the parry sound and the particles actually are, read off the prefabs: a missing clip or a disabled entry is the silence.
                    var effects = self.m_perfectBlockEffect.m_effectPrefabs;
                    for (var i = 0; i < effects.Length; i++) {
                        var e = effects[i];
                        Plugin.Report($"parryfx: {e.m_prefab?.name} enabled {e.m_enabled} " + $"sound {e.m_prefab?.GetComponentInChildren<ZSFX>(true) != null || e.m_prefab?.GetComponentInChildren<AudioSource>(true) != null} " + $"particles {e.m_prefab?.GetComponentInChildren<ParticleSystem>(true) != null}");
                    }
                    break;
                case "camdist":
                    // Writes the camera's distance field by name through Traverse.
                    Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(F(parts[1]));
                    break;
                case "comps":
                    { // The Animators and Magica components on the player
                        // Lists every Animator under the player, inactive ones included, with
                        // avatar validity, initialisation, update mode and culling mode.
                        foreach (var a in self.GetComponentsInChildren<Animator>(true)) {
                            Plugin.Report($"comps: Animator on {a.name} (parent {a.transform.parent?.name}) enabled {a.enabled} avatar {(a.avatar == null ? "none" : $"{a.avatar.name} {(a.avatar.isValid ? "valid" : "INVALID")} {(a.avatar.isHuman ? "human" : "generic")}")} init {a.isInitialized} update {a.updateMode} cull {a.cullingMode}");
                        }
                        // Shows at most twelve behaviours whose type name contains "Magica", in
                        // any case.
                        foreach (var m in self.GetComponentsInChildren<MonoBehaviour>(true).Where(m => m != null && m.GetType().FullName.IndexOf("Magica", StringComparison.OrdinalIgnoreCase) >= 0).Take(12)) {
                            Plugin.Report($"comps: {m.GetType().FullName} on {m.name} enabled {m.enabled}");
                        }
                        break;
                    }
                case "compsof":
                    // Everything attached to a named transform.
                    foreach (var t in self.GetComponentsInChildren<Transform>(true).Where(t => t.name.IndexOf(parts[1], StringComparison.OrdinalIgnoreCase) >= 0).Take(4)) {
                        Plugin.Report($"compsof: {t.name} under {t.parent?.name}: " + string.Join(", ", t.GetComponentsInChildren<Component>(true).Where(c => c != null).GroupBy(c => c.GetType().Name).Select(g => $"{g.Key} x{g.Count()}")));
                    }
                    break;
                case "items":
                    // Everything in the item table whose prefab or item name holds the given text.
                    Plugin.Report("items: " + string.Join(", ", ObjectDB.instance.m_items.Select(g => g.GetComponent<ItemDrop>()).Where(d => d != null && (d.name.IndexOf(parts[1], StringComparison.OrdinalIgnoreCase) >= 0 || d.m_itemData.m_shared.m_name.IndexOf(parts[1], StringComparison.OrdinalIgnoreCase) >= 0)).Select(d => $"{d.name} [{d.m_itemData.m_shared.m_name}, {d.m_itemData.m_shared.m_itemType}, {d.m_itemData.m_shared.m_skillType}]")));
                    break;
                case "goto":
                    GameObject bestObj = null;
                    // Finds the nearest root object within 60 m whose name starts with the
                    // argument. Roots are found through their colliders.
                    foreach (var col in Physics.OverlapSphere(self.transform.position, 60f)) {
                        var r = col.transform.root;
                        if (r.name.StartsWith(parts[1])) {
                            if (bestObj == null || Vector3.Distance(r.position, self.transform.position) < Vector3.Distance(bestObj.transform.position, self.transform.position)) {
                                bestObj = r.gameObject;
                            }
                        }
                    }
                    if (bestObj == null) {
                        Plugin.Report($"goto: no {parts[1]} near");
                        break;
                    }
                    // Usage: "goto name [distance] [yaw]". The stand direction is the object's
                    // forward, turned by the optional yaw and flattened.
                    var dir = (parts.Length > 3 ? Quaternion.Euler(0, F(parts[3]), 0) : Quaternion.identity) * bestObj.transform.forward;
                    dir.y = 0;
                    // Merges the world bounds of every active collider in the object into one box.
                    var bounds = bestObj.GetComponentsInChildren<Collider>().Select(col => col.bounds).Aggregate((x, y) => {
                        x.Encapsulate(y);
                        return x;
                    });
                    // Stands the given distance, default 1.5 m, behind the bottom centre of that
                    // box. Example: with the object facing +z, the player stands 1.5 m on its −z
                    // side, facing +z.
                    var feet = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z) - dir.normalized * (parts.Length > 2 ? F(parts[2]) : 1.5f);
                    // Snaps to ground found from 3 m above within 10 m, lifted by 5 cm. If no
                    // ground is hit, the unsnapped point is used.
                    if (Physics.Raycast(feet + Vector3.up * 3f, Vector3.down, out var ground, 10f, PhysicsLevel.GroundMask)) {
                        feet = ground.point + Vector3.up * 0.05f;
                    }
                    self.transform.position = feet;
                    self.GetComponent<Rigidbody>().position = feet;
                    var yaw = Quaternion.LookRotation(dir).eulerAngles.y;
                    self.GetComponent<Rigidbody>().rotation = Quaternion.Euler(0, yaw, 0);
                    if (me.Sim != null) {
                        me.Sim.Yaw = Space.YawToSim(yaw);
                        me.Sim.Pos = Space.ToSim(feet);
                    }
                    // Looks along the same yaw with a 10° pitch.
                    self.SetLookDir(Quaternion.Euler(10, yaw, 0) * Vector3.forward, 0f);
                    Plugin.Report($"goto: {bestObj.name} at {bestObj.transform.position:F1}, standing at {feet:F1} facing {yaw:0}");
                    break;
                case "colliders":
                    GameObject bestC = null;
                    // Uses the same nearest-root search as "goto". If nothing matches, the loop
                    // below has nothing to print.
                    foreach (var col in Physics.OverlapSphere(self.transform.position, 60f)) {
                        var r = col.transform.root;
                        if (r.name.StartsWith(parts[1])) {
                            if (bestC == null || Vector3.Distance(r.position, self.transform.position) < Vector3.Distance(bestC.transform.position, self.transform.position)) {
                                bestC = r.gameObject;
                            }
                        }
                    }
                    // Includes inactive colliders. Box, mesh and capsule colliders get their shape
                    // details; other types get only their type name.
                    foreach (var col in bestC != null ? bestC.GetComponentsInChildren<Collider>(true) : Array.Empty<Collider>()) {
                        var desc = col is BoxCollider bx ? $"box {bx.center:F2} size {bx.size:F2}" : col is MeshCollider mc ? $"mesh {mc.sharedMesh?.name} convex {mc.convex}" : col is CapsuleCollider cc ? $"capsule r {cc.radius:F2} h {cc.height:F2}" : col.GetType().Name;
                        Plugin.Report($"colliders: {col.name} {desc} layer {LayerMask.LayerToName(col.gameObject.layer)} trigger {col.isTrigger} enabled {col.enabled} rot {col.transform.rotation.eulerAngles:F0} bounds {col.bounds.center:F2} {col.bounds.size:F2}");
                    }
                    break;
                case "timescale":
                    // Sets the global time scale. The wait timing and the timers in this class
                    // follow Time.time, which this scale affects.
                    Time.timeScale = F(parts[1]);
                    break;
                case "probe":
                    // "probe start [name]" resets the probe tables and the torso vertex cache, and
                    // makes sure the shots folder exists.
                    if (parts[1] == "start") {
                        _probe = new Dictionary<string, (float worst, string seen)>();
                        _probeWorst = 0f;
                        _probeRun = parts.Length > 2 ? parts[2] : "worst";
                        Directory.CreateDirectory(Path.Combine(Plugin.Dir, "shots"));
                        TorsoVerts.Clear();
                        break;
                    }
                    if (_probe != null) {
                        // Otherwise prints the worst states, 25 by default or the given count,
                        // then the number of states deeper than 0.5 cm. Sampling stops either way.
                        foreach (var kv in _probe.OrderByDescending(kv => kv.Value.worst).Take(parts.Length > 2 ? int.Parse(parts[2]) : 25)) {
                            Plugin.Report($"probe: {kv.Key} {kv.Value.worst * 100f:0.0} cm ({kv.Value.seen})");
                        }
                        Plugin.Report($"probe: {_probe.Count} frames, {_probe.Count(kv => kv.Value.worst > 0.005f)} deeper than 0.5 cm");
                    }
                    _probe = null;
                    break;
                case "shaft":
                    Plugin.Report("shaft: " + me.ShaftSections());
                    break;
                case "setting":
                    // The setting names are matched case-sensitively. Unknown names are reported
                    // and change nothing.
                    switch (parts[1]) {
                        case "ThrowSpears": Settings.ThrowSpears.Value = bool.Parse(parts[2]); break;
                        case "NegativeStamina": Settings.NegativeStamina.Value = bool.Parse(parts[2]); break;
                        case "CombatLog": Settings.CombatLog.Value = bool.Parse(parts[2]); break;
                        case "EventLog": Settings.EventLog.Value = bool.Parse(parts[2]); break;
                        case "HitboxDebug": Settings.HitboxDebug.Value = bool.Parse(parts[2]); break;
                        case "ValheimIframes": Settings.ValheimIframes.Value = bool.Parse(parts[2]); break;
                        case "IframeDebug": Settings.IframeDebug.Value = bool.Parse(parts[2]); break;
                        case "Enabled": Settings.Enabled.Value = bool.Parse(parts[2]); break;
                        // Every word after the moveset key is joined back into the value.
                        case "Moveset": Settings.Moveset[parts[2]].Value = string.Join(" ", parts.Skip(3)); break;
                        case "ValheimEmptyHanded": Settings.ValheimEmptyHanded.Value = bool.Parse(parts[2]); break;
                        case "GuardTowardCamera": Settings.GuardTowardCamera.Value = bool.Parse(parts[2]); break;
                        case "ArmsOutOfTorso":
                            // A plain field rather than a config entry. The controller's ArmPeak
                            // is zeroed with it.
                            Settings.ArmsOutOfTorso = bool.Parse(parts[2]);
                            me.ArmPeak = 0f;
                            break;
                        default: Plugin.Report("setting: " + parts[1] + " unknown"); break;
                    }
                    break;
                case "target":
                    {
                        // Spawns the prefab the given distance ahead, default 2 m, facing the
                        // player. It gets 100000 health and all BaseAI components are disabled.
                        var targetPrefab = ZNetScene.instance.GetPrefab(parts[1]);
                        var at = self.transform.position + self.transform.forward * (parts.Length > 2 ? F(parts[2]) : 2f);
                        if (targetPrefab == null) {
                            Plugin.Report($"target: {parts[1]} not found");
                            break;
                        }
                        var tgt = UnityEngine.Object.Instantiate(targetPrefab, at, Quaternion.LookRotation(-self.transform.forward));
                        var ch = tgt.GetComponent<Character>();
                        if (ch != null) {
                            ch.SetMaxHealth(100000f);
                            ch.SetHealth(100000f);
                        }
                        var ai = tgt.GetComponents<BaseAI>();
                        for (var i = 0; i < ai.Length; i++) {
                            ai[i].enabled = false;
                        }
                        Plugin.Report($"target: {parts[1]} at {at:F1}");
                        break;
                    }
                case "quit":
                    Plugin.Report("quit");
                    Application.Quit();
                    break;
                default:
                    Plugin.Report($"{line}: unknown command");
                    break;
            }
        }
        /// <summary>
        /// Places the pinned camera and runs the forearm probe.
        /// </summary>
        public static void Late() {
            if (_cam != null && Player.m_localPlayer != null && Camera.main != null) {
                var p = Player.m_localPlayer.transform;
                // Converts the stored offset through the player's transform, so the camera keeps
                // its place relative to the body as the body turns.
                Camera.main.transform.position = p.TransformPoint(_cam.Value);
                // Aims 1.1 m above the player's position.
                Camera.main.transform.LookAt(p.position + Vector3.up * 1.1f);
            }
            if (_probe != null) {
                SampleProbe();
            }
        }

        // How deep the left forearm, wrist and fingers sit inside the torso's skinned mesh, measured against the nearest torso vertex within 12 cm,
        // kept as the worst per action frame.
        private static void SampleProbe() {
            // Returns without sampling unless the controller is active and has a retargeter, and
            // the retargeter has LeftForeArm and LeftHand bones.
            var me = Controller.Local;
            var player = Player.m_localPlayer;
            if (me?.Retargeter == null || !me.Active || player == null) {
                return;
            }
            var points = new List<(string name, Vector3 pos)>();
            var forearm = me.Retargeter.Bones.Find(b => b.name == "LeftForeArm");
            var hand = me.Retargeter.Bones.Find(b => b.name == "LeftHand");
            if (forearm == null || hand == null) {
                return;
            }
            // The forearm is sampled at its midpoint. Each direct child of the hand and that
            // child's first child is sampled as well.
            points.Add(("forearm", Vector3.Lerp(forearm.position, hand.position, 0.5f)));
            points.Add(("wrist", hand.position));
            foreach (Transform f in hand) {
                points.Add((f.name, f.position));
                if (f.childCount > 0) {
                    points.Add((f.GetChild(0).name, f.GetChild(0).position));
                }
            }
            _baked = _baked ?? new Mesh();
            var worst = 0f;
            var seen = "";
            foreach (var smr in player.GetComponentsInChildren<SkinnedMeshRenderer>()) {
                if (!smr.enabled || smr.sharedMesh == null) {
                    continue;
                }
                // On first sight of a renderer, keeps the vertices whose first bone weight is
                // above 0.5 and whose bone is a torso bone. Renderers with none are skipped from
                // then on.
                if (!TorsoVerts.TryGetValue(smr, out var torso)) {
                    var bones = smr.bones;
                    var w = smr.sharedMesh.boneWeights;
                    torso = Enumerable.Range(0, w.Length).Where(i => w[i].weight0 > 0.5f && w[i].boneIndex0 < bones.Length && bones[w[i].boneIndex0] != null && TorsoBones.Contains(bones[w[i].boneIndex0].name)).ToArray();
                    TorsoVerts[smr] = torso;
                }
                if (torso.Length == 0) {
                    continue;
                }
                // Bakes the renderer's current skinned pose into the shared mesh, so vertices
                // follow this frame's animation.
                smr.BakeMesh(_baked);
                var vs = _baked.vertices;
                var ns = _baked.normals;
                var m = Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, Vector3.one);
                foreach (var (name, p) in points) {
                    // Moves the point into the renderer's position-and-rotation frame, without
                    // scale, to compare it with the baked vertices.
                    var lp = m.inverse.MultiplyPoint3x4(p);
                    var best = -1;
                    // Only torso vertices within 12 cm are considered, so points far from the
                    // torso yield no depth.
                    var bestSq = 0.12f * 0.12f;
                    foreach (var i in torso) {
                        var d = (vs[i] - lp).sqrMagnitude;
                        if (d < bestSq) {
                            bestSq = d;
                            best = i;
                        }
                    }
                    // Positive when the point lies behind the nearest vertex's surface, against
                    // its normal. Example: 2 cm behind gives 0.02. With no vertex in range the
                    // depth is 0.
                    var depth = best >= 0 ? -Vector3.Dot(lp - vs[best], ns[best].normalized) : 0f;
                    if (depth > worst) {
                        worst = depth;
                        // The location text is built only when a new worst appears. The point is
                        // expressed relative to the Spine-to-Neck segment in Spine2's rotation
                        // frame.
                        var spine = me.Retargeter.Bones.Find(b => b.name == "Spine");
                        var neck = me.Retargeter.Bones.Find(b => b.name == "Neck");
                        var spine2 = me.Retargeter.Bones.Find(b => b.name == "Spine2");
                        var seg = neck.position - spine.position;
                        var t = Mathf.Clamp01(Vector3.Dot(p - spine.position, seg) / seg.sqrMagnitude);
                        var side = Quaternion.Inverse(spine2.rotation) * (p - spine.position - seg * t);
                        seen = $"{name} in {smr.name}, oval frame {side.x:0.00} {side.y:0.00} {side.z:0.00} t {t:0.00}";
                    }
                }
            }
            // The label is the action's name, or its id when it has none, plus the frame padded to
            // width 3. Outside actions it is the state's name.
            var state = me.Sim.State == Sim.StateKind.Act ? $"{Sim.ErData.Action(me.Sim.Act.Id)?.Name ?? me.Sim.Act.Id.ToString()} F{(int)me.Sim.Act.F,3}" : me.Sim.State.ToString();
            // Keeps the deepest sample per label, with its description.
            if (!_probe.TryGetValue(state, out var p1) || worst > p1.worst) {
                _probe[state] = (worst, seen);
            }
            // A screenshot is taken only when the worst beats the previous screenshot by more than
            // 5 mm. Example: after 1.0 cm, a frame at 1.4 cm takes no shot, but 1.6 cm does.
            if (worst > _probeWorst + 0.005f) {
                _probeWorst = worst;
                ScreenCapture.CaptureScreenshot(Path.Combine(Plugin.Dir, "shots", $"probe_{_probeRun}.png"));
                Plugin.Report($"probe shot {_probeRun}: {state} {worst * 100f:0.0} cm");
            }
        }
        /// <summary>
        /// Records, for each retargeted bone, the largest twist angle seen, but only while the
        /// controller is active.
        /// </summary>
        private static void SampleDeform() {
            var me = Controller.Local;
            if (me?.Retargeter == null || !me.Active) {
                return;
            }
            foreach (var b in me.Retargeter.Bones) {
                var a = TwistAngle(b);
                if (!_deform.TryGetValue(b.name, out var prev) || a > prev) {
                    _deform[b.name] = a;
                }
            }
        }
        /// <summary>
        /// Rest rotation per bone: its local rotation the first time TwistAngle saw it. It is never
        /// cleared, so later runs measure from that same first pose.
        /// </summary>
        private static readonly Dictionary<Transform, Quaternion> Rest = new Dictionary<Transform, Quaternion>();

        // The angle of the rotation since rest about the bone's own axis, towards its first child: the swing is removed by projecting the
        // rotation's vector part onto that axis.
        private static float TwistAngle(Transform t) {
            if (!Rest.TryGetValue(t, out var rest)) {
                Rest[t] = rest = t.localRotation;
            }
            if (t.childCount == 0) {
                return 0f;
            }
            // Twist axis in the bone's own space, pointing at its first child.
            var axis = t.GetChild(0).localPosition.normalized;
            // Rotation relative to rest.
            var local = Quaternion.Inverse(rest) * t.localRotation;
            // Swing-twist split: keeping only the part of the vector along the axis, with the same
            // w, leaves the twist.
            var proj = Vector3.Project(new Vector3(local.x, local.y, local.z), axis);
            var twist = new Quaternion(proj.x, proj.y, proj.z, local.w);
            var len = Mathf.Sqrt(twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);
            // Only happens when both the projection and w are zero, as with a 180° swing about a
            // perpendicular axis. That case counts as no twist.
            if (len < 1e-6f) {
                return 0f;
            }
            var c = Mathf.Clamp(Mathf.Abs(twist.w / len), 0f, 1f);
            // The absolute value of w keeps the result between 0° and 180°. Example: a pure 90°
            // twist has w = cos 45° ≈ 0.707, giving 2 × 45° = 90°. A pure swing projects to zero,
            // so w/len is 1 and the result is 0°.
            return 2f * Mathf.Acos(c) * Mathf.Rad2Deg;
        }
    }
}
