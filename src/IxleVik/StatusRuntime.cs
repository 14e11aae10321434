using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace IxleVik
{
    // Status-build-up bars. Per-enemy bars ride above the target's own Valheim health bar. The
    // local player gets a panel at the bottom centre of the screen instead, one row per active
    // build-up with its label.
    public class StatusHud : MonoBehaviour
    {
        // Pool of enemy-bar boxes. If more than this are on screen at once the leftover ones are
        // simply not drawn, so the build-up still counts, there are just no bars for it.
        private const int Pool = 12;

        /// <summary>
        /// Bars are 14 high with a 4 gap, but a 45 icon sits beside each, so the row height is set
        /// by the icon.
        /// </summary>
        private const float BarW = 120f;
        private const float BarH = 14f;
        private const float Gap = 4f;
        private const float IconSize = 45f;
        private const float PlayerBarH = 14f;
        private const float PlayerIcon = 51f;

        /// <summary>
        /// Takes the taller of bar-plus-gap and icon-plus-margin: Max(14 + 4, 45 + 2) = 47 per
        /// enemy row.
        /// </summary>
        private static float Row => Mathf.Max(BarH + Gap, IconSize + 2f);
        /// <summary>
        /// The 18 leaves room for the label above each player bar: Max(14 + 18, 51 + 4) = 55 per
        /// row.
        /// </summary>
        private static float PlayerRow => Mathf.Max(PlayerBarH + 18f, PlayerIcon + 4f);

        // Icons load from icons/status_<Type>.png beside the mod DLL, cached per type.
        private static readonly Dictionary<StatusType, Sprite> icons = new Dictionary<StatusType, Sprite>();


        private readonly List<Image[]> enemyBars = new List<Image[]>();
        private readonly List<Image[]> enemyFills = new List<Image[]>();
        private readonly List<RectTransform> enemyBoxes = new List<RectTransform>();

        // Previous fraction per enemy bar, to notice a proc emptying the meter.
        private readonly Dictionary<Character, float[]> lastFrac = new Dictionary<Character, float[]>();
        /// <summary>
        /// Time until which each meter of a character stays flashing, keyed like lastFrac and
        /// cleared with it.
        /// </summary>
        private readonly Dictionary<Character, float[]> burstUntil = new Dictionary<Character, float[]>();
        // Who each pooled box is currently drawn for; a new owner resets the box's animated fills.
        private readonly Character[] slotOwner = new Character[64];

        private RectTransform root;
        private RectTransform playerBox;
        private Image[] playerBars;
        private Image[] playerFills;
        private Text[] playerLabels;
        private readonly Vector3[] corners = new Vector3[4];

        // EnemyHud keeps its per-character HUD data private, so it is read reflectively.
        private static readonly System.Reflection.FieldInfo HudsField =
            typeof(EnemyHud).GetField("m_huds", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        private static System.Reflection.FieldInfo guiField, healthField, nameField;

        // Show the status name as floating text when a proc lands.
        public static void Flash(Character c, StatusType s)
        {
            if (DamageText.instance != null)
                DamageText.instance.ShowText(DamageText.TextType.Weak, c.GetTopPoint() + Vector3.up * 0.3f, StatusBuildup.ProcText[(int)s], true);
        }

        private bool loggedError;

        private void Update()
        {
            try
            {
                // Build-ups advance here before any early return, so they keep ticking while there
                // is no player or HUD.
                StatusBuildup.Tick();

                if (Player.m_localPlayer == null || Hud.instance == null)
                {
                    if (root) root.gameObject.SetActive(false);
                    return;
                }
                // A null root means a first run or a rebuild after an error; if the canvas is not
                // up yet, try again next frame.
                if (root == null && !Build()) return;

                // Same visibility rule as the rest of the HUD.
                bool on = SoulsHud.HudShown(Hud.instance.m_rootObject);
                root.gameObject.SetActive(on);
                if (!on) return;

                DrawEnemies();
                DrawPlayer();
            }
            catch (Exception e)
            {
                // Logged only once per component, so a failure that repeats every frame does not
                // flood the log.
                if (!loggedError) { Plugin.Log.LogError("Status HUD failed (rebuilding): " + e); loggedError = true; }
                // Dropping the root makes the next frame rebuild the whole HUD from scratch.
                if (root) Destroy(root.gameObject);
                root = null;
            }
        }

        private bool Build()
        {
            GameObject canvas = GUIManager.CustomGUIFront;
            if (canvas == null) return false;

            // A rebuild must start from empty lists, or the old boxes would stay at indices
            // 0..Pool-1 and the new ones would be appended after them.
            enemyBoxes.Clear(); enemyBars.Clear(); enemyFills.Clear();

            root = new GameObject("IxleVik_StatusHud", typeof(RectTransform)).GetComponent<RectTransform>();
            root.SetParent(canvas.transform, false);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = root.offsetMax = Vector2.zero;

            // Enemy bar boxes, hidden until needed; each holds one bar per build-up.
            for (int i = 0; i < Pool; i++)
            {
                RectTransform box = NewRect("Enemy", root, new Vector2(BarW, StatusBuildup.Count * Row));
                box.anchorMin = box.anchorMax = new Vector2(0.5f, 0.5f);
                // Pivot at the bottom centre, so the box's anchored position is the point the
                // stack sits on and rows hang down from its top.
                box.pivot = new Vector2(0.5f, 0f);

                Image[] barsA = new Image[StatusBuildup.Count], fillsA = new Image[StatusBuildup.Count];
                for (int s = 0; s < StatusBuildup.Count; s++) MakeBar(box, s, BarW, BarH, IconSize, Row, out barsA[s], out fillsA[s]);
                enemyBoxes.Add(box); enemyBars.Add(barsA); enemyFills.Add(fillsA);
            }

            // Player panel, at the bottom centre of the screen.
            playerBox = NewRect("Player", root, new Vector2(220f, PlayerRow * StatusBuildup.Count));
            playerBox.anchorMin = playerBox.anchorMax = new Vector2(0.5f, 0f);
            playerBox.pivot = new Vector2(0.5f, 0f);
            playerBox.anchoredPosition = new Vector2(0, 150f);

            playerBars = new Image[StatusBuildup.Count]; playerFills = new Image[StatusBuildup.Count]; playerLabels = new Text[StatusBuildup.Count];
            for (int s = 0; s < StatusBuildup.Count; s++)
            {
                MakeBar(playerBox, s, 220f, PlayerBarH, PlayerIcon, PlayerRow, out playerBars[s], out playerFills[s]);
                // Stack downward; the row spacing is taller than the bar so the label sits above it.
                playerBars[s].rectTransform.anchoredPosition = new Vector2(0, -s * PlayerRow - 10f);
                playerLabels[s] = GUIManager.Instance.CreateText(StatusBuildup.Names[s], playerBars[s].transform,
                    new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, 8f),
                    GUIManager.Instance.AveriaSerifBold, 12, StatusBuildup.Colors[s], true, Color.black, 220, 16, false)
                    .GetComponent<Text>();
                playerLabels[s].alignment = TextAnchor.MiddleCenter;
            }
            return true;
        }

        private static RectTransform NewRect(string name, Transform parent, Vector2 size)
        {
            RectTransform rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.sizeDelta = size;
            return rt;
        }

        // One build-up bar under `parent`: a dark back, a fill, and the element's icon to the left
        // of the back. back/fill are returned so SetFill can animate the fill.
        private static void MakeBar(RectTransform parent, int s, float w, float h, float iconSize, float row, out Image back, out Image fill)
        {
            RectTransform barRt = NewRect(StatusBuildup.Names[s], parent, new Vector2(w, h));
            barRt.anchorMin = barRt.anchorMax = new Vector2(0.5f, 1f);
            barRt.pivot = new Vector2(0.5f, 1f);
            barRt.anchoredPosition = new Vector2(0, -s * row);

            back = barRt.gameObject.AddComponent<Image>();
            back.color = new Color(0, 0, 0, 0.75f);
            back.raycastTarget = false;

            RectTransform fillRt = NewRect("Fill", barRt, Vector2.zero);
            fillRt.anchorMin = new Vector2(0, 0); fillRt.anchorMax = new Vector2(0, 1);
            fillRt.pivot = new Vector2(0, 0.5f);
            // Both x offsets are 1, so the fill starts with zero width one unit in from the left,
            // and is inset one unit top and bottom. Its width is left to BuildupFx.
            fillRt.offsetMin = new Vector2(1, 1); fillRt.offsetMax = new Vector2(1, -1);
            fill = fillRt.gameObject.AddComponent<Image>();
            fill.color = StatusBuildup.Colors[s];
            fill.raycastTarget = false;

            Sprite sp = Icon((StatusType)s);
            if (sp != null)
            {
                // Vertically centred on the bar's left edge, just outside it.
                RectTransform iconRt = NewRect("Icon", barRt, new Vector2(iconSize, iconSize));
                iconRt.anchorMin = iconRt.anchorMax = new Vector2(0f, 0.5f);
                iconRt.pivot = new Vector2(1f, 0.5f);
                iconRt.anchoredPosition = new Vector2(-4f, 0f);
                Image ic = iconRt.gameObject.AddComponent<Image>();
                ic.sprite = sp;
                ic.preserveAspect = true;
                ic.raycastTarget = false;
            }
        }

        public static Sprite Icon(StatusType s)
        {
            // Misses are cached as null too, so a missing or broken icon file is only looked for
            // once per type.
            if (icons.TryGetValue(s, out Sprite sp)) return sp;
            sp = null;
            try
            {
                string png = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Plugin.Instance.Info.Location),
                    "icons", "status_" + s + ".png");
                if (System.IO.File.Exists(png))
                {
                    Texture2D tex = Jotunn.Utils.AssetUtils.LoadTexture(png, false);
                    if (tex != null)
                    {
                        tex.wrapMode = TextureWrapMode.Clamp;
                        sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Status icon " + s + ": " + e.Message); }
            icons[s] = sp;
            return sp;
        }

        // Animate the fill toward `frac`; the drawing itself is BuildupFx's.
        private static void SetFill(Image back, Image fill, float frac)
        {
            BuildupFx.For(back, fill).Step(frac);
        }

        // True for a short beat after this meter dropped from nearly full to nearly empty, which
        // is what starts the flash. The previous value is stored per character.
        private bool Bursting(Character c, int s, float frac)
        {
            if (!lastFrac.TryGetValue(c, out float[] prev)) { lastFrac[c] = prev = new float[StatusBuildup.Count]; burstUntil[c] = new float[StatusBuildup.Count]; }
            float[] until = burstUntil[c];
            // A meter that was above 80% last frame and is under 20% now has just procced; it
            // flashes for 0.45 s.
            if (BuildupFx.Burst.Value && prev[s] > 0.8f && frac < 0.2f) until[s] = Time.time + 0.45f;
            prev[s] = frac;
            // Do not let the cache grow without bound over a long session.
            if (lastFrac.Count > 200) { lastFrac.Clear(); burstUntil.Clear(); }
            return Time.time < until[s];
        }

        // The anchor for the stack: the top of the enemy's health bar, raised over its name and
        // level/alert icons when they show, with the health bar's width.
        // `width` is in the root's local units, which is what the boxes' anchored position is in.
        private bool HealthBarTop(Character c, out Vector2 top, out float width)
        {
            top = Vector2.zero; width = BarW;
            if (EnemyHud.instance == null || HudsField == null) return false;
            if (!(HudsField.GetValue(EnemyHud.instance) is System.Collections.IDictionary huds) || !huds.Contains(c)) return false;
            object hd = huds[c];
            if (hd == null) return false;
            // Field handles are read from the first HUD entry's type and reused for all later
            // entries.
            if (guiField == null)
            {
                Type t = hd.GetType();
                guiField = t.GetField("m_gui"); healthField = t.GetField("m_healthFast"); nameField = t.GetField("m_name");
            }
            GameObject gui = guiField?.GetValue(hd) as GameObject;
            Component health = healthField?.GetValue(hd) as Component;
            if (gui == null || !gui.activeInHierarchy || health == null) return false;

            ((RectTransform)health.transform).GetWorldCorners(corners);
            Vector3 top3 = (corners[1] + corners[2]) * 0.5f;
            // Only a shown, non-empty name raises the anchor.
            if (nameField?.GetValue(hd) is Component name && name.gameObject.activeInHierarchy &&
                name is TMPro.TMP_Text txt && txt.text.Length > 0)
            {
                // textBounds is in the text's local space; lift out the scale to get screen px.
                Vector3[] nc = new Vector3[4];
                txt.rectTransform.GetWorldCorners(nc);
                // Bottom edge of the text rect plus the height from that edge to the top of the
                // rendered glyphs, scaled to world units.
                float roof = nc[0].y + (txt.textBounds.max.y - txt.rectTransform.rect.yMin) * txt.rectTransform.lossyScale.y;
                if (roof > top3.y) top3.y = roof;
            }
            // The level and alert icons can sit above the bar; only count the ones showing.
            foreach (string f in new[] { "m_alerted", "m_aware", "m_level2", "m_level3" })
            {
                var rt = hd.GetType().GetField(f)?.GetValue(hd) as RectTransform;
                if (rt == null || !rt.gameObject.activeInHierarchy) continue;
                Vector3[] pc = new Vector3[4];
                rt.GetWorldCorners(pc);
                if (pc[1].y > top3.y) top3.y = pc[1].y;
            }

            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(root, top3, null, out top)) return false;
            // Corners[1] is top-left, [2] is top-right.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(root, corners[1], null, out Vector2 lo) ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(root, corners[2], null, out Vector2 hi)) return false;
            // The bars are never narrower than BarW, even over a narrow health bar.
            width = Mathf.Max(BarW, hi.x - lo.x);
            return true;
        }

        private void DrawEnemies()
        {
            Camera cam = Utils.GetMainCamera();
            int used = 0;
            // With no camera nothing is drawn, and every box is hidden by the loop at the end.
            if (cam != null)
            {
                foreach (var kv in StatusBuildup.Meters)
                {
                    if (used >= Pool) break;
                    Character c = kv.Key;
                    StatusBuildup.Meter m = kv.Value;
                    if (c == null || c.IsDead()) continue;

                    // Which meters this enemy has that are worth showing: shown once built up, and
                    // kept on screen for a short beat after a proc empties them.
                    float[] fr = new float[StatusBuildup.Count];
                    bool[] show = new bool[StatusBuildup.Count];
                    bool any = false;
                    for (int s = 0; s < StatusBuildup.Count; s++)
                    {
                        fr[s] = m.Value[s] / StatusBuildup.Threshold(c, m, s);
                        // The non-short-circuit | makes Bursting run every frame, so it records
                        // the fraction even while the meter is above 0.5; otherwise it could not
                        // see the drop from a full meter.
                        show[s] = m.Value[s] > 0.5f | Bursting(c, s, fr[s]);
                        if (show[s]) any = true;
                    }
                    if (!any) continue;

                    // Stack above the enemy's own health bar with its width, or above the enemy's
                    // head when no health bar is showing.
                    Vector2 myPos;
                    float myW;
                    if (HealthBarTop(c, out Vector2 barTop, out float barW))
                    {
                        myPos = barTop + new Vector2(0, 4f);
                        myW = barW;
                    }
                    else
                    {
                        Vector3 top = c.GetTopPoint() + Vector3.up * 0.6f;
                        Vector3 sp = cam.WorldToScreenPoint(top);
                        // z <= 0 means the point is behind the camera; enemies more than 40 units
                        // away get no bars.
                        if (sp.z <= 0 || Vector3.Distance(cam.transform.position, top) > 40f) continue;
                        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(root, sp, null, out myPos)) continue;
                        myW = BarW;
                    }

                    RectTransform box = enemyBoxes[used];
                    box.gameObject.SetActive(true);
                    // A box that moves to a different enemy restarts its fill animation, so it
                    // does not slide from the previous enemy's values.
                    if (used < slotOwner.Length && slotOwner[used] != c)
                    {
                        slotOwner[used] = c;
                        for (int s = 0; s < StatusBuildup.Count; s++) BuildupFx.For(enemyBars[used][s], enemyFills[used][s]).Reset();
                    }
                    box.anchoredPosition = myPos;
                    int rows = 0;
                    for (int s = 0; s < StatusBuildup.Count; s++) if (show[s]) rows++;
                    // The box only takes as many rows as there are shown meters, so hidden meters
                    // leave no gaps.
                    box.sizeDelta = new Vector2(myW, rows * Row);

                    int row = 0;
                    for (int s = 0; s < StatusBuildup.Count; s++)
                    {
                        Image bar = enemyBars[used][s], fill = enemyFills[used][s];
                        bool vis = show[s];
                        bar.gameObject.SetActive(vis);
                        if (!vis) continue;
                        RectTransform rt = (RectTransform)bar.transform;
                        rt.sizeDelta = new Vector2(myW, BarH);
                        // Shown bars are packed from the top and centred in their row; e.g. the
                        // second shown bar is at -(1 * 47) - (47 - 14) / 2 = -63.5.
                        rt.anchoredPosition = new Vector2(0, -row++ * Row - (Row - BarH) / 2f);
                        SetFill(bar, fill, fr[s]);
                    }
                    used++;
                }
            }
            // Boxes not claimed this frame are hidden, including every box when no enemy needed
            // one.
            for (int i = used; i < Pool; i++) enemyBoxes[i].gameObject.SetActive(false);
        }

        private void DrawPlayer()
        {
            StatusBuildup.Meter m = StatusBuildup.PlayerMeter;
            int row = 0;
            for (int s = 0; s < StatusBuildup.Count; s++)
            {
                float frac = m.Value[s] / StatusBuildup.PlayerThreshold(s);
                // Frost also shows while frostbite lasts, not only while its meter is up.
                bool vis = m.Value[s] > 0.5f | (s == (int)StatusType.Frost && Time.time < StatusBuildup.PlayerFrostbiteUntil) |
                    (Player.m_localPlayer != null && Bursting(Player.m_localPlayer, s, frac));
                playerBars[s].gameObject.SetActive(vis);
                if (!vis) continue;
                // Visible rows are repositioned every frame so hidden meters leave no gap in the
                // panel.
                playerBars[s].rectTransform.anchoredPosition = new Vector2(0, -row++ * PlayerRow - 10f);
                bool screen = s == (int)StatusType.Frost && Time.time < StatusBuildup.PlayerFrostbiteUntil;
                playerLabels[s].text = screen
                    ? "Frostbitten (" + (StatusBuildup.PlayerFrostbiteUntil - Time.time).ToString("0") + "s)"
                    : StatusBuildup.Names[s];
                // During frostbite with an empty meter the bar shows full, as a timer rather than
                // a build-up.
                SetFill(playerBars[s], playerFills[s], screen && m.Value[s] <= 0.5f ? 1f : frac);
            }
        }
    }

    // A lingering ground zone left by a status proc. Frost slows foes standing in it; the other
    // kinds deal a share of their maximum health each second.
    public class StatusZone : MonoBehaviour
    {
        private StatusType kind;
        private Character owner;
        private float until;
        private float radius;
        private float next;

        public static void Make(StatusType kind, Character target, Character by, float seconds, float radius)
        {
            if (target == null) return;
            Vector3 pos = target.transform.position;
            // Settle it on the ground.
            if (Physics.Raycast(pos + Vector3.up, Vector3.down, out RaycastHit hit, 4f,
                LayerMask.GetMask("terrain", "Default", "static_solid", "piece")))
                pos = hit.point;

            StatusZone z = new GameObject("RS_StatusZone_" + kind).AddComponent<StatusZone>();
            z.transform.position = pos;
            z.kind = kind;
            z.owner = by;
            z.until = Time.time + seconds;
            z.radius = radius;
            // Frost ticks on its first frame; the damaging kinds wait a full second before their
            // first hit.
            z.next = kind == StatusType.Frost ? 0f : Time.time + 1f;

            StatusFx.Area(kind, pos, radius, seconds);
        }

        private void Update()
        {
            if (Time.time >= until) { Destroy(gameObject); return; }
            if (Time.time < next) return;
            bool frost = kind == StatusType.Frost;
            // Frost refreshes its short slow every 0.25s; the others tick once a second.
            next = Time.time + (frost ? 0.25f : 1f);

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (frost && !c.IsOnGround()) continue;
                Vector3 rel = c.transform.position - transform.position;
                // Only characters roughly level with the zone count; the damaging kinds reach
                // higher (2.5) than frost (1.5).
                if (rel.y < -1.5f || rel.y > (frost ? 1.5f : 2.5f)) continue;
                // Horizontal distance only, with half the character's radius added so large bodies
                // count once their edge is in.
                if (new Vector2(rel.x, rel.z).magnitude > radius + c.GetRadius() * 0.5f) continue;
                // Without an owner the zone hits players and tamed creatures.
                bool foe = owner != null ? BaseAI.IsEnemy(owner, c) : (c.IsPlayer() || c.IsTamed());
                if (!foe) continue;

                // The slow lasts 0.4 s and is renewed every 0.25 s, so it does not lapse while the
                // foe stays in the zone. At 30% the speed factor is 0.7.
                if (frost) { Slow.Apply(c, 1f - StatusBuildup.FrostSlowPercent.Value / 100f, 0.4f, "Frostbitten"); continue; }
                if (kind == StatusType.Banish)
                    StatusEffects.Hurt(c, owner as Player, c.GetMaxHealth() * StatusBuildup.BanishGroundPercent.Value / 100f *
                        (c.m_faction == Character.Faction.Undead ? 2f : 1f), false);
                else
                    StatusEffects.Hurt(c, owner as Player, c.GetMaxHealth() *
                        (kind == StatusType.Rot ? StatusBuildup.RotCloudPercent.Value : StatusBuildup.PoisonCloudPercent.Value) / 100f, false);
            }
        }
    }
}
