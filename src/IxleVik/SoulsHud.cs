/*
 * A Unity component that, each frame, drives several gameplay subsystems and draws a small
 * bottom-right HUD block showing runes, level, craft runes and flask charges. Gain events from
 * SoulsData feed short pop-ups. While SoulsData reports a lost-runes drop, it keeps a world marker
 * (a flame clone, a glow and a minimap death pin) and recovers the runes when the player comes
 * close or after the player's own grave there has been looted. Discovered graces get minimap
 * icons, which are rebuilt only when a combined key changes; the hover state feeds that key.
 * Update wraps everything in a try so that a failure destroys the HUD root, which the next frame
 * rebuilds. LateUpdate then moves the lost-runes pin label away from vanilla death labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using Splatform;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

namespace IxleVik
{
    public class SoulsHud : MonoBehaviour
    {
        /// <summary>
        /// Invariant culture keeps "N0" grouping the same on every locale, so 12345 always reads
        /// "12,345".
        /// </summary>
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
        // Faint read-out, carved HUD-language tones — not an RPG stat strip.
        private static readonly Color Gold = new Color(0.94f, 0.76f, 0.40f);
        private static readonly Color FlaskColor = new Color(0.95f, 0.45f, 0.38f);
        private static readonly Color CraftColor = new Color(0.78f, 0.86f, 0.62f);
        /// <summary>
        /// Reflection handles resolved once. The handles used by hover and grave checks are
        /// null-checked before each use, so a missing member disables that feature instead of
        /// throwing.
        /// </summary>
        private static readonly System.Reflection.MethodInfo ScreenToWorld =
            AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
        private static readonly System.Reflection.PropertyInfo PinRadius =
            AccessTools.Property(typeof(Minimap), "PinInteractRadius");
        private static readonly System.Reflection.MethodInfo GraveIsOwner =
            AccessTools.Method(typeof(TombStone), "IsOwner");
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
            RhSafe.FieldRef<Minimap, List<Minimap.PinData>>("m_pins");

        /// <summary>
        /// Time at which the player level is next published, which gives a two-second cadence.
        /// </summary>
        private float nextLevelShare;
        private GameObject root;
        private bool loggedError;
        private Text runesText, levelText, gainText, craftText, flaskText;
        private string shownFlask;
        /// <summary>
        /// Total of main-rune gains in the current pop-up window; gainTimer counts that window down
        /// in seconds.
        /// </summary>
        private long gainAmount;
        private float gainTimer;
        private GameObject marker;
        private Vector3 markerPos;
        private Minimap.PinData lostPin;
        private float nextFoundCheck;
        private string hoveredKey;
        private long craftGain;
        private float craftGainTimer;
        /// <summary>
        /// Grave-tracking state: graveFor is the drop position being watched, and graveSeen records
        /// that the player's grave was once found near it.
        /// </summary>
        private GraveGlow glow;
        private bool graveSeen;
        private Vector3 graveFor;
        private float nextGraveCheck;

        /// <summary>
        /// Subscribing here and unsubscribing in OnDisable keeps exactly one handler per event
        /// across disable/enable cycles.
        /// </summary>
        private void OnEnable()
        {
            SoulsData.RunesGained += OnGain;
            SoulsData.CraftRunesGained += OnCraftGain;
        }

        private void OnDisable()
        {
            SoulsData.RunesGained -= OnGain;
            SoulsData.CraftRunesGained -= OnCraftGain;
        }

        private void OnCraftGain(long amount)
        {
            // Gains arriving while the pop-up is still running add up and restart the 2.5 s
            // window. For example, +100 then +50 within the window shows +150; a later +30 after
            // expiry shows +30.
            craftGain = craftGainTimer > 0f ? craftGain + amount : amount;
            craftGainTimer = 2.5f;
        }

        private void OnGain(long amount)
        {
            gainAmount = gainTimer > 0f ? gainAmount + amount : amount;
            gainTimer = 2.5f;
        }

        /// <summary>
        /// Cached values of what the labels last showed. A value of -1 forces a rewrite on the next
        /// UpdateHud, and the caches are reset whenever the root is rebuilt.
        /// </summary>
        private long shownRunes = -1;
        private long shownCraft = -1;
        private int shownLevel = -1;

        private void Update()
        {
            try
            {
                // Publishing happens before the data and HUD checks, so it continues even while
                // the HUD is torn down.
                if (Time.time >= nextLevelShare)
                {
                    nextLevelShare = Time.time + 2.0f;
                    RuneheimCore.RhPlayers.Publish();
                }
                // Without data or a game HUD, the lost-runes marker and grace pins are removed so
                // nothing stale stays on the map.
                if (!SoulsData.Ensure()) { Cleanup(); return; }
                if (Hud.instance == null) { Cleanup(); return; }
                Player p = Player.m_localPlayer;
                SE_Souls.EnsureOn(p);
                GraceRest.Tick(p);
                Flask.Tick(p);
                RuneBlessing.SyncIcon(p);
                GraceTravel.Tick();
                UpdateHud();
                UpdateLostRunes(p);
                UpdateHover();
                UpdateFoundPins();
                // Waits until a player exists and three seconds of game time have passed.
                if (p != null && Time.time > 3.0f) LevelScreen.Prebuild(); // calmly, long before the first open
            }
            catch (Exception e)
            {
                // Never let a HUD error kill this script, or every Valheim Update() in the frame.
                if (!loggedError) { Plugin.Log.LogError("HUD update failed (rebuilding): " + e); loggedError = true; }
                // Clearing root makes the next UpdateHud build a fresh block. loggedError limits
                // logging to the first failure.
                if (root) Destroy(root);
                root = null;
            }
        }

        private void UpdateHud()
        {
            // Built lazily, since Jotunn's front GUI canvas may not exist yet on early frames.
            if (root == null)
            {
                GameObject cg = GUIManager.CustomGUIFront;
                if (cg == null) return;
                root = new GameObject("IxleVik_Hud", typeof(RectTransform));
                RectTransform r = (RectTransform)root.transform;
                r.SetParent(cg.transform, false);
                // Anchor and pivot at the bottom-right corner. The labels are stacked upward from
                // the bottom edge at 28-unit steps (32, 60, 88, 116, 144).
                r.anchorMin = r.anchorMax = new Vector2(1f, 0f);
                r.pivot = new Vector2(1f, 0f);
                r.sizeDelta = new Vector2(260f, 150f);
                gainText = Label(r, 18, new Vector2(0, 144f), Gold);
                flaskText = Label(r, 20, new Vector2(0, 116f), FlaskColor);
                levelText = Label(r, 18, new Vector2(0, 88f), Color.white);
                runesText = Label(r, 24, new Vector2(0, 60f), Gold);
                craftText = Label(r, 18, new Vector2(0, 32f), CraftColor);
                // New labels start empty, so every cached value is invalidated.
                shownRunes = -1; shownLevel = -1; shownCraft = -1; shownFlask = null;
            }

            // Shown only while the game's own HUD is visible.
            GameObject hud = Hud.instance.m_rootObject;
            // The block shows only when the config allows it and the vanilla HUD is itself
            // visible.
            bool want = Plugin.ShowHud.Value && HudShown(hud);
            if (root.activeSelf != want) root.SetActive(want);
            if (!want) return;

            ((RectTransform)root.transform).anchoredPosition = Plugin.HudPosition.Value;
            if (shownRunes != SoulsData.Runes)
            {
                shownRunes = SoulsData.Runes;
                runesText.text = "Runes  " + shownRunes.ToString("N0", Ci);
            }
            // The Eitr part appears only when Eitr charges exist. The string is compared with the
            // last one shown so the label is not reassigned every frame.
            string flaskLine = Flask.MaxEitrCharges > 0
                ? string.Format("Flask  {0}/{1}   <color=#7fa8e8>Eitr  {2}/{3}</color>",
                    Flask.Left, Flask.MaxCharges, Flask.EitrLeft, Flask.MaxEitrCharges)
                : string.Format("Flask  {0} / {1}", Flask.Left, Flask.MaxCharges);
            if (flaskLine != shownFlask)
            {
                shownFlask = flaskLine;
                this.flaskText.text = flaskLine;
                this.flaskText.color = Flask.Left > 0 ? FlaskColor : Color.gray;
            }
            // The flask label is hidden entirely when the flask feature is off.
            if (this.flaskText.gameObject.activeSelf != Flask.Enabled)
                this.flaskText.gameObject.SetActive(Flask.Enabled);
            if (shownLevel != SoulsData.Level)
            {
                shownLevel = SoulsData.Level;
                levelText.text = string.Format("Level {0}", shownLevel);
            }
            // The craft label is rewritten when the total changes and on every frame while its
            // pop-up timer runs, so the "+gain" suffix stays current.
            bool craftPop = craftGainTimer > 0f && (gainTimer <= 0f || craftGainTimer > gainTimer);
            if (shownCraft != SoulsData.CraftRunes || craftPop || craftGainTimer > 0f)
            {
                shownCraft = SoulsData.CraftRunes;
                craftText.text = craftGainTimer > 0f
                    ? "Craft runes  " + shownCraft.ToString("N0", Ci)
                      + "  <color=#cfe6a0>+" + craftGain.ToString("N0", Ci) + "</color>"
                    : "Craft runes  " + shownCraft.ToString("N0", Ci);
            }
            if (craftGainTimer > 0f)
            {
                craftGainTimer -= Time.deltaTime;
                // Once the pop-up runs out, the label is written again without the gain.
                if (craftGainTimer <= 0f) shownCraft = -1;
            }
            // Alpha follows the remaining time clamped to 0..1. The text stays opaque from 2.5 s
            // down to 1 s and then fades; at 0.4 s left, alpha is 0.4.
            if (gainTimer > 0f)
            {
                gainTimer -= Time.deltaTime;
                gainText.text = "+" + gainAmount.ToString("N0", Ci);
                gainText.color = new Color(Gold.r, Gold.g, Gold.b, Mathf.Clamp01(gainTimer));
            }
            else if (gainText.text != "") gainText.text = "";
        }

        // HUD visibility is read only from the game's own GUI objects: the whole HUD root
        // must be active, and the CanvasGroups above it must not have faded it out.
        // The loading screen is judged by its own CanvasGroup alpha.
        public static bool HudShown(GameObject hudRoot)
        {
            if (hudRoot == null || !hudRoot.activeInHierarchy) return false;
            CanvasGroup loading = Hud.instance != null ? Hud.instance.m_loadingScreen : null;
            if (loading != null && loading.gameObject.activeInHierarchy && loading.alpha > 0.01f)
                return false;
            float a = 1f;
            // Alphas multiply up the parent chain: groups at 0.5 and 0.01 give 0.005, which counts
            // as hidden.
            for (Transform t = hudRoot.transform; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled)
                {
                    a *= g.alpha;
                    // A group that ignores its parents ends the walk, matching how Unity combines
                    // CanvasGroups.
                    if (g.ignoreParentGroups) break;
                }
            }
            return a > 0.01f;
        }

        /// <summary>
        /// Creates a right-anchored label 260 units wide and size+10 tall with a dark outline. The
        /// middle-right pivot makes pos the label's right-edge centre, and raycasts are off so the
        /// text never blocks clicks.
        /// </summary>
        private static Text Label(RectTransform parent, int size, Vector2 pos, Color color)
        {
            Vector2 corner = new Vector2(1f, 0f);
            Text t = GUIManager.Instance.CreateText("", parent, corner, corner, pos,
                GUIManager.Instance.AveriaSerifBold, size, color, true, new Color(0f, 0f, 0f, 0.9f),
                260f, size + 10, false).GetComponent<Text>();
            RectTransform rt = (RectTransform)t.transform;
            rt.pivot = new Vector2(1f, 0.5f);
            t.alignment = TextAnchor.MiddleRight;   // right-aligned block
            t.raycastTarget = false;
            return t;
        }

        private void UpdateLostRunes(Player p)
        {
            // No recorded drop means any marker left over is removed.
            if (!SoulsData.TryGetLost(out Vector3 pos, out long amount, out long craftAmount))
            { ClearMarker(); return; }
            // While the player is dead, the marker is left as it is and no recovery happens.
            if (p.IsDead()) return;
            // A new drop position replaces the old marker and pin.
            if (marker == null || markerPos != pos) { ClearMarker(); CreateMarker(pos, amount, craftAmount); }
            if (GraveLooted(p, pos) || Vector3.Distance(p.transform.position, pos) < Plugin.PickupRange.Value)
            {
                // RecoverRunes returns the main runes and reports craft runes through cr. The glow
                // plays its recover effect and is released.
                long runes = SoulsData.RecoverRunes(out long cr);
                glow?.Recover();
                glow = null;
                ClearMarker();
                // For example, 500 runes and 0 craft runes gives "Recovered 500 runes". When both
                // are zero, no message is shown.
                string given = runes > 0 && cr > 0
                    ? runes.ToString("N0", Ci) + " runes and " + cr.ToString("N0", Ci) + " craft runes"
                    : runes > 0 ? runes.ToString("N0", Ci) + " runes"
                    : cr.ToString("N0", Ci) + " craft runes";
                if (runes > 0 || cr > 0) p.Message(MessageHud.MessageType.Center, "Recovered " + given);
            }
        }

        /// <summary>
        /// Ownership check via reflection; a missing method or any exception counts as not owned.
        /// </summary>
        private static bool OwnGrave(TombStone t)
        {
            try { return GraveIsOwner != null && (bool)GraveIsOwner.Invoke(t, null); }
            catch { return false; }
        }

        // The player's own drop, on the ground: it counts as looted once the grave
        // that was standing there has been taken.
        private bool GraveLooted(Player p, Vector3 pos)
        {
            // A new drop position forgets whether a grave was seen at the old one.
            if (graveFor != pos) { graveFor = pos; graveSeen = false; }
            // Scanning every TombStone is costly, so it runs at most every 0.5 s and only within
            // 40 m of the drop.
            if (Time.time < nextGraveCheck) return false;
            nextGraveCheck = Time.time + 0.5f;
            if (Vector3.Distance(p.transform.position, pos) >= 40f) return false;
            bool here = false;
            foreach (TombStone t in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
                if (t != null && OwnGrave(t) && Vector3.Distance(t.transform.position, pos) < 6f)
                { here = true; break; }
            // While the player's own grave stands within 6 m of the drop, the runes are not yet
            // looted.
            if (here) { graveSeen = true; return false; }
            // Counts as looted only after the grave was once seen and is now gone, with the player
            // within 12 m. Standing 10 m away after looting triggers recovery.
            return graveSeen && Vector3.Distance(p.transform.position, pos) < 12f;
        }

        private void CreateMarker(Vector3 pos, long amount, long craftAmount)
        {
            markerPos = pos;
            marker = new GameObject("IxleVik_LostRunes");
            marker.transform.position = pos;
            // The flame is optional: without a template, only the glow and pin mark the drop.
            if (SiteOfGrace.FlameTemplate != null)
            {
                GameObject flame = UnityEngine.Object.Instantiate(SiteOfGrace.FlameTemplate, marker.transform, false);
                flame.SetActive(true);
                flame.transform.localPosition = Vector3.zero;
                flame.transform.localScale = Vector3.one * 0.6f;
                // A cloned site-of-grace must not heal, dim lights, or sync over the network.
                foreach (Collider c in flame.GetComponentsInChildren<Collider>(true)) Destroy(c);
                foreach (EffectArea ea in flame.GetComponentsInChildren<EffectArea>(true)) Destroy(ea);
                foreach (ZNetView nv in flame.GetComponentsInChildren<ZNetView>(true)) Destroy(nv);
            }
            glow = GraveGlow.Create(marker.transform, amount, craftAmount);
            // With craft runes the pin reads, for example, "Lost runes (1,200 · 40 craft)".
            if (Minimap.instance != null)
                lostPin = Minimap.instance.AddPin(pos, Minimap.PinType.Death,
                    craftAmount > 0
                        ? "Lost runes (" + amount.ToString("N0", Ci) + " · " + craftAmount.ToString("N0", Ci) + " craft)"
                        : "Lost runes (" + amount.ToString("N0", Ci) + ")", false, false);
        }

        // Runs after the vanilla minimap (whose pins are also updated in LateUpdate):
        // if our label would land on one of the game's own death-marker labels, shift it
        // below its marker instead — neither sign of a real marker gets covered.
        private void LateUpdate()
        {
            try
            {
                Minimap m = Minimap.instance;
                RectTransform lbl = lostPin?.m_NamePinData?.PinNameRectTransform;
                if (m == null || lbl == null || lostPin.m_uiElement == null) return;
                bool occupied = false;
                // Another death pin within 8 m of ours counts as overlapping.
                foreach (Minimap.PinData other in Pins(m))
                    if (other != lostPin && other.m_type == Minimap.PinType.Death
                        && Vector3.Distance(other.m_pos, lostPin.m_pos) < 8f) { occupied = true; break; }
                Vector2 ap = lostPin.m_uiElement.anchoredPosition;
                // The shift is 1.3 font heights, for example 18.2 units at font size 14, or 18
                // when no text component exists. Otherwise the label is snapped back onto the pin
                // every frame.
                if (occupied) { TMP_Text t = lostPin.m_NamePinData.PinNameText; ap.y -= t != null ? t.fontSize * 1.3f : 18f; }
                lbl.anchoredPosition = ap;
            }
            catch (Exception e)
            {
                // Diagnosed rather than shown.
                RhSafe.Swallowed(e);
            }
        }

        private void ClearMarker()
        {
            // Can be called repeatedly; each part is removed only if present.
            if (marker != null) Destroy(marker);
            marker = null;
            if (lostPin != null && Minimap.instance != null) Minimap.instance.RemovePin(lostPin);
            lostPin = null;
        }

        // Map pins on the sites you've discovered.
        private readonly List<Minimap.PinData> foundPins = new List<Minimap.PinData>();
        /// <summary>
        /// Holds the last combined key, not a count; -1 forces a rebuild.
        /// </summary>
        private int foundCount = -1;

        private void UpdateFoundPins()
        {
            // Runs at most every 2 s, but UpdateHover zeroes nextFoundCheck to force a run on the
            // next call.
            if (Minimap.instance == null || Time.time < nextFoundCheck) return;
            nextFoundCheck = Time.time + 2f;
            List<Vector3> graces = SoulsData.DiscoveredGraces();
            bool hasGrace = SoulsData.TryGetGrace(out Vector3 rp);
            // Re-evaluate when the set of sites, the respawn site, the naming mode, or
            // the hover target changes: otherwise an Elden Ring discovery stays unnamed
            // until some other grace is found.
            int key = SoulsData.GraceVersion * 397
                ^ (hasGrace ? WorldGraces.Key(rp).GetHashCode() : 0)
                ^ ((int)Plugin.MapNames.Value) * 7919
                ^ (hoveredKey ?? "").GetHashCode() ^ (Plugin.EldenRingMode.Value ? 104729 : 0);
            if (key == foundCount) return;
            // Pins are always removed and recreated together, so labels reflect the current naming
            // mode.
            foreach (Minimap.PinData pin in foundPins) Minimap.instance.RemovePin(pin);
            foundPins.Clear();
            // Grace pins exist only in Elden Ring mode; otherwise the list stays empty after the
            // clear.
            if (Plugin.EldenRingMode.Value)
                foreach (Vector3 g in graces)
                {
                    // The respawn site is matched on the horizontal plane within 6 m, ignoring
                    // height.
                    bool respawnHere = hasGrace
                        && new Vector2(g.x - rp.x, g.z - rp.z).magnitude < 6f;
                    Minimap.PinData pin = Minimap.instance.AddPin(g, Minimap.PinType.Icon0,
                        PinLabel(g, respawnHere), false, false);
                    pin.m_icon = GraceIcon.Sprite;
                    foundPins.Add(pin);
                }
            foundCount = key;
        }

        // What the map shows for a grace, under the player's chosen policy.
        // HoverOnly keeps the sprite on every site, naming one only while the
        // cursor is over it — no need to memorize which spot is which.
        private string PinLabel(Vector3 g, bool respawnHere)
        {
            string respawn = respawnHere ? "(respawn)" : "";
            switch (Plugin.MapNames.Value)
            {
                case GraceMapNames.HoverOnly:
                    // In HoverOnly mode a pin is named only when its key equals the hovered one;
                    // all other pins get an empty label.
                    if (WorldGraces.Key(g) != hoveredKey) return "";
                    return SoulsData.GraceDisplayName(g) + (respawnHere ? " (respawn)" : "");
                case GraceMapNames.Hidden:  return "";
                // When GraceName yields no string, the label is just "(respawn)" at the respawn
                // site, or empty elsewhere.
                default:    return SoulsData.GraceName(g) is string n ? n + (respawnHere ? " (respawn)" : "") : respawn;
            }
        }

        private void UpdateHover()
        {
            // Nearest found grace to the cursor, measured in the minimap's own distance metric.
            string hovered = null;
            // Hover detection only runs in HoverOnly mode while the minimap is open.
            if (Plugin.MapNames.Value == GraceMapNames.HoverOnly
                && Minimap.instance != null && Minimap.IsOpen() && ScreenToWorld != null)
            {
                Vector3 world = (Vector3)ScreenToWorld.Invoke(Minimap.instance, new object[] { ZInput.pointerPosition });
                // The search radius is 1.5 times the minimap's pin interaction radius, or 100 if
                // that property could not be resolved.
                float radius = PinRadius != null ? (float)PinRadius.GetValue(Minimap.instance, null) * 1.5f : 100f;
                foreach (Vector3 g in SoulsData.DiscoveredGraces())
                {
                    float d = new Vector2(g.x - world.x, g.z - world.z).magnitude;
                    // Shrinking the radius to each closer hit leaves the nearest grace inside the
                    // starting radius as the hovered one.
                    if (d < radius) { radius = d; hovered = WorldGraces.Key(g); }
                }
            }
            if (hovered == hoveredKey) return;
            hoveredKey = hovered;
            nextFoundCheck = 0f;   // restamp next frame
        }

        private void Cleanup()
        {
            ClearMarker();
            if (Minimap.instance != null) foreach (Minimap.PinData pin in foundPins) Minimap.instance.RemovePin(pin);
            foundPins.Clear();
            // Forces a full pin rebuild once data and HUD come back.
            foundCount = -1;
        }
    }
}
