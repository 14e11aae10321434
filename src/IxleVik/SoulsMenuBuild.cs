/*
 * Shows a wooden panel on the main menu that reports the state of a build step through ErBuild and
 * offers a Build or Rebuild button with a progress bar. Update hides the panel unless the main
 * menu is active and the other UI plugin is not showing, then rebuilds its text at most every
 * quarter second and only moves the bar in between. Make creates the panel on first need, and
 * Place then sets it just above whichever active menu element reads "changelog", converting its
 * corners through screen space with ToScreen and ToLocal. A controller Y press fires the same
 * click handler as the mouse.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using RuneheimCore;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxleVik
{
    public class SoulsMenuBuild : MonoBehaviour
    {
        /// <summary>
        /// Key into the loaded-plugin table; when that plugin is loaded and enabled this panel
        /// stays hidden.
        /// </summary>
        private const string UiGuid = "welnelix.runeheimui";
        private GameObject root;
        private Text line;
        private Text pct;
        private Button build;
        private RectTransform barFill;
        /// <summary>
        /// Unscaled time at which the next full refresh is due; until then only the bar is updated.
        /// </summary>
        private float next;
        /// <summary>
        /// Cached placement target; null until the "changelog" search succeeds, after which it is
        /// reused without searching again.
        /// </summary>
        private RectTransform changelog;

        public static void Init(GameObject host)
        {
            host.AddComponent<SoulsMenuBuild>();
        }

        public static bool RuneheimUiShowing()
        {
            if (!Chainloader.PluginInfos.TryGetValue(UiGuid, out BepInEx.PluginInfo info) || info?.Instance == null)
            {
                return false;
            }
            // A loaded plugin whose config has no General/Enabled entry counts as showing; only an
            // entry set to false lets this panel appear.
            return !info.Instance.Config.TryGetEntry("General", "Enabled", out BepInEx.Configuration.ConfigEntry<bool> enabled) || enabled.Value;
        }

        private void Update()
        {
            bool main = FejdStartup.instance != null && FejdStartup.instance.m_mainMenu != null && FejdStartup.instance.m_mainMenu.activeInHierarchy;
            bool show = main && !RuneheimUiShowing() && GUIManager.Instance != null && GUIManager.CustomGUIFront != null;
            if (!show)
            {
                if (root != null && root.activeSelf)
                {
                    root.SetActive(false);
                }
                return;
            }
            try
            {
                // Pad input is polled every frame, ahead of the throttle, so a Y press is not lost
                // between quarter-second refreshes; it only clicks a button that is visible and
                // interactable.
                if (root != null && root.activeSelf && build != null && build.interactable && build.gameObject.activeInHierarchy && RhPad.Using && RhPad.Down(RhPad.Button.Y))
                {
                    build.onClick.Invoke();
                }
            }
            catch (Exception e) { RhSafe.Swallowed(e, "IxleVik\\SoulsMenuBuild.cs", 41, "Update"); }
            // While root is null this check is skipped, so creation is retried on every frame
            // rather than every 0.25 s.
            if (Time.unscaledTime < next && root != null)
            {
                Bar();
                return;
            }
            next = Time.unscaledTime + 0.25f;
            string text = ErBuild.MenuLine();
            // An empty menu line means nothing to report, so the panel is hidden rather than shown
            // blank.
            if (string.IsNullOrEmpty(text))
            {
                if (root != null)
                {
                    root.SetActive(false);
                }
                return;
            }
            if (root == null)
            {
                Make();
            }
            // Make leaves root null when creation throws, so nothing below may touch the panel's
            // parts.
            if (root == null)
            {
                return;
            }
            if (!root.activeSelf)
            {
                root.SetActive(true);
            }
            if (line.text != text)
            {
                line.text = text;
            }
            build.gameObject.SetActive(ErBuild.CanBuild);
            Text label = build.GetComponentInChildren<Text>();
            if (label != null)
            {
                bool padConnected = false;
                try { padConnected = RhPad.Using; } catch (Exception e) { RhSafe.Swallowed(e, "IxleVik\\SoulsMenuBuild.cs", 51, "Update"); }
                // For example, when NeedsBuild is false and a pad is in use, the label reads
                // "Rebuild (Y)".
                label.text = (ErBuild.NeedsBuild ? "Build" : "Rebuild") + (padConnected ? " (Y)" : "");
            }
            Place();
            Bar();
        }

        /// <summary>
        /// Shows the bar background and the percentage only while ErBuild.Busy, and sizes the fill
        /// by its right anchor: a Progress of 0.374 gives anchorMax (0.374, 1) and the text "37%",
        /// with values outside 0 to 1 clamped first.
        /// </summary>
        private void Bar()
        {
            if (barFill == null)
            {
                return;
            }
            bool busy = ErBuild.Busy;
            // Both objects are toggled only when the busy state changes, using the bar
            // background's state as the record.
            if (barFill.parent.gameObject.activeSelf != busy)
            {
                barFill.parent.gameObject.SetActive(busy);
                pct.gameObject.SetActive(busy);
            }
            if (!busy)
            {
                return;
            }
            float f = Mathf.Clamp01(ErBuild.Progress);
            barFill.anchorMax = new Vector2(f, 1f);
            string s = Mathf.RoundToInt(f * 100f) + "%";
            if (pct.text != s)
            {
                pct.text = s;
            }
        }

        /// <summary>
        /// Positions the panel relative to the main menu's changelog element, found once by
        /// searching the menu's text and cached; if none is found it returns and tries again on the
        /// next refresh.
        /// </summary>
        private void Place()
        {
            FejdStartup fejd = FejdStartup.instance;
            if (fejd == null || root == null)
            {
                return;
            }
            if (changelog == null)
            {
                TMP_Text[] texts = fejd.GetComponentsInChildren<TMP_Text>(false);
                for (int i = 0; i < texts.Length; i++)
                {
                    TMP_Text t = texts[i];
                    if (t == null || !t.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    // The first active label whose trimmed text equals "changelog", ignoring case,
                    // wins; its enclosing Button's rect is preferred so the panel clears the whole
                    // button.
                    if ((t.text ?? "").Trim().Equals("changelog", StringComparison.OrdinalIgnoreCase))
                    {
                        Button b = t.GetComponentInParent<Button>();
                        changelog = b != null ? (RectTransform)b.transform : t.rectTransform;
                        break;
                    }
                }
                if (changelog == null)
                {
                    return;
                }
            }
            Vector3[] corners = new Vector3[4];
            changelog.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so these are
            // the bottom-left and top-right corners.
            Vector2 bl = ToScreen(changelog, corners[0]);
            Vector2 tr = ToScreen(changelog, corners[2]);
            RectTransform rt = (RectTransform)root.transform;
            RectTransform parentRect = (RectTransform)rt.parent;
            Vector2 centerScreen = ToLocal(parentRect, bl);
            Vector2 topScreen = ToLocal(parentRect, tr);
            // Make puts the panel's anchors and pivot at its parent's bottom-left, so
            // anchoredPosition is measured from parentRect.rect.min; subtracting it converts the
            // local point, putting the panel's left edge at the target's left and its bottom 12
            // units above the target's top.
            Vector2 wanted = new Vector2(centerScreen.x, topScreen.y + 12f) - parentRect.rect.min;
            // Writes only on a move of more than one unit, so the layout is not dirtied on every
            // refresh.
            if ((rt.anchoredPosition - wanted).sqrMagnitude > 1f)
            {
                rt.anchoredPosition = wanted;
            }
        }

        /// <summary>
        /// Without a canvas the world point is returned unchanged. For an overlay canvas the point
        /// is taken into canvas space, scaled and shifted by half the screen: scaleFactor 2 and
        /// local (100, 0) on a 1920x1080 screen give (1160, 540).
        /// </summary>
        private static Vector2 ToScreen(Transform under, Vector3 world)
        {
            Canvas canvas = under.GetComponentInParent<Canvas>()?.rootCanvas;
            if (canvas == null)
            {
                return world;
            }
            if (canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                return RectTransformUtility.WorldToScreenPoint(canvas.worldCamera, world);
            }
            return (Vector2)canvas.transform.InverseTransformPoint(world) * canvas.scaleFactor + new Vector2(Screen.width, Screen.height) * 0.5f;
        }

        /// <summary>
        /// Inverse of ToScreen's overlay branch: subtract half the screen, divide by the scale
        /// factor (floored at 0.0001 against division by zero), then map canvas space into the
        /// parent's local space; other cases go through the utility with the canvas camera, or
        /// none.
        /// </summary>
        private static Vector2 ToLocal(RectTransform parent, Vector2 screen)
        {
            Canvas canvas = parent.GetComponentInParent<Canvas>()?.rootCanvas;
            if (canvas == null || canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                Vector2 local;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, canvas != null ? canvas.worldCamera : null, out local);
                return local;
            }
            Vector2 ui = (screen - new Vector2(Screen.width, Screen.height) * 0.5f) / Mathf.Max(0.0001f, canvas.scaleFactor);
            return parent.InverseTransformPoint(canvas.transform.TransformPoint(ui));
        }

        private void Make()
        {
            try
            {
                GUIManager gui = GUIManager.Instance;
                root = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(260f, -80f), 480f, 130f);
                root.name = "IxleVik_MenuBuild";
                RectTransform rt = (RectTransform)root.transform;
                // Zero anchors and pivot are what Place's subtraction of the parent's rect.min
                // relies on.
                rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
                line = gui.CreateText("", root.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -32f), gui.AveriaSerifBold, 18, Color.white, true, Color.black, 440f, 30f).GetComponent<Text>();
                line.alignment = TextAnchor.MiddleCenter;
                line.supportRichText = true;
                Text sub = gui.CreateText("Builds the Elden Ring moves, animations and sounds from your own Elden Ring install (about a minute).", root.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-60f, -72f), gui.AveriaSerifBold, 13, new Color(0.8f, 0.76f, 0.68f), true, Color.black, 300f, 44f).GetComponent<Text>();
                sub.alignment = TextAnchor.MiddleLeft;
                build = OneClick.Fix(gui.CreateButton("Build", root.transform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-80f, -72f), 120f, 36f).GetComponent<Button>());
                build.onClick.AddListener(() => ErBuild.Rebuild());
                RectTransform bar = new GameObject("Bar", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
                bar.SetParent(root.transform, false);
                bar.anchorMin = bar.anchorMax = new Vector2(0.5f, 0f);
                bar.pivot = new Vector2(0.5f, 0f);
                bar.sizeDelta = new Vector2(400f, 10f);
                bar.anchoredPosition = new Vector2(-20f, 14f);
                bar.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
                barFill = new GameObject("Fill", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
                barFill.SetParent(bar, false);
                barFill.anchorMin = Vector2.zero;
                // The fill starts at zero width; Bar widens it by moving anchorMax.x.
                barFill.anchorMax = new Vector2(0f, 1f);
                barFill.offsetMin = barFill.offsetMax = Vector2.zero;
                barFill.GetComponent<Image>().color = new Color(0.91f, 0.78f, 0.45f);
                pct = gui.CreateText("", root.transform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-30f, 19f), gui.AveriaSerifBold, 13, Color.white, true, Color.black, 50f, 20f).GetComponent<Text>();
                pct.alignment = TextAnchor.MiddleCenter;
                // Bar and percentage start hidden and are shown by Bar only while a build is busy.
                bar.gameObject.SetActive(false);
                pct.gameObject.SetActive(false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Main menu build panel: " + e.Message);
                if (root != null)
                {
                    Destroy(root);
                }
                // A half-built panel is discarded so that Update retries creation cleanly.
                root = null;
            }
        }
    }
}
