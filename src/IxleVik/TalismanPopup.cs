/*
 * A single pick-up banner on the front GUI canvas that shows queued messages one at a time. Show
 * creates the banner on first use, queues an entry and starts it at once if nothing is on screen;
 * otherwise the entry waits its turn. Next takes the next entry, colours it by the item's tier,
 * sizes the backing to the text and stamps the start time. LateUpdate drives everything from that
 * time: the fade-in, the hold, then a burn that sweeps each character's vertices from left to
 * right while sparks break off the edge. When the burn ends it calls Next again, which goes idle
 * once the queue is empty.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Jotunn.Managers;

namespace IxleVik
{
    // On-screen pick-up banner: queued entries fade in, hold, then burn away
    // from left to right while embers break off the edge.
    public class TalismanPopup : MonoBehaviour
    {
        /// <summary>
        /// The id may be null; then no icon or tier colour is looked up.
        /// </summary>
        private readonly Queue<(string caption, string title, string detail, string id)> waiting
            = new Queue<(string, string, string, string)>();
        /// <summary>
        /// LateUpdate compares this against Gold to choose the rule-line colour, so it must stay
        /// exactly Gold when no tier colour applies.
        /// </summary>
        private Color titleColor = Gold;
        private const string RootName = "IxleVik_TalismanPopup";
        // Effect names tried in order; the first one that exists is played.
        private static readonly string[] AppearSounds = { "sfx_runestone_activate", "sfx_lootspawn", "sfx_offering" };
        private static readonly string[] BurnSounds = { "sfx_UndeadBurn_Start", "sfx_FireAddFuel" };
        private static readonly Color Gold = new Color(1f, 0.84f, 0.52f);
        private static readonly Color Parchment = new Color(0.93f, 0.88f, 0.78f);
        private static readonly Color Caption = new Color(0.78f, 0.7f, 0.56f);
        private static readonly Color Hot = new Color(1f, 0.62f, 0.18f);
        private static readonly Color Ember = new Color(0.85f, 0.2f, 0.04f);
        private static readonly Color Char = new Color(0.12f, 0.05f, 0.03f);
        /// <summary>
        /// Seconds, so each entry lasts 0.9 + 3.2 + 1.7 = 5.8 s. Stagger is the delay added for
        /// each further visible character before it appears.
        /// </summary>
        private const float FadeIn = 0.9f, Hold = 3.2f, Burn = 1.7f, Stagger = 0.018f;

        /// <summary>
        /// One banner is shared by every caller; OnDestroy clears it so a later Show builds a new
        /// one.
        /// </summary>
        private static TalismanPopup instance;
        /// <summary>
        /// Built once on first use and shared, so repeated spawns create no new textures.
        /// </summary>
        private static Sprite dot, band;

        private UnityEngine.UI.Image icon;
        private UnityEngine.UI.Image lineTop, lineBottom;

        private RectTransform root;
        private CanvasGroup group;
        private Image backing;
        private TMP_Text caption, title, detail;
        /// <summary>
        /// -1 means idle. Otherwise it holds the unscaled time the current entry began, and both
        /// Show and LateUpdate test it.
        /// </summary>
        private float start = -1f;
        /// <summary>
        /// Lets the burn sound play once per entry rather than every frame of the burn.
        /// </summary>
        private bool burnSounded;

        // --- sparks -------------------------------------------------------
        private class Spark { public RectTransform R; public Image I; public Vector2 V; public float Age, Life; }
        /// <summary>
        /// Sparks are pooled. An inactive one is reused, and none is ever destroyed.
        /// </summary>
        private readonly List<Spark> sparks = new List<Spark>();
        /// <summary>
        /// The fractional spark count carried between frames. At 70 a second, a 60 fps frame adds
        /// about 1.17, so one spark spawns and 0.17 carries over.
        /// </summary>
        private float sparkDebt;

        // --- entry point --------------------------------------------------
        public static bool Show(string captionText, string titleText, string detailText)
        {
            return Show(captionText, titleText, detailText, null);
        }
        public static bool Show(string captionText, string titleText, string detailText, string talismanId)
        {
            try
            {
                // If there is no canvas yet, nothing is queued and the caller gets false; a later
                // call can try again.
                if (instance == null && !Create()) return false;
                instance.waiting.Enqueue((captionText ?? "", titleText ?? "", detailText ?? "", talismanId));
                // Only an idle banner starts the entry now; a busy one reaches it through Next
                // when its burn finishes.
                if (instance.start < 0f) instance.Next();
                return true;
            }
            catch (System.Exception e)
            {
                // A failure is logged and reported as false rather than thrown into the caller.
                Plugin.Log.LogWarning("Talisman pop-up: " + e.Message);
                return false;
            }
        }

        private static bool Create()
        {
            // This canvas can be null while the GUI is not yet built, so Create can fail.
            GameObject canvas = GUIManager.CustomGUIFront;
            if (canvas == null) return false;
            var go = new GameObject(RootName,
                typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(canvas.transform, false);
            // The instance is assigned before Build, so Show can enqueue on it right after.
            instance = go.AddComponent<TalismanPopup>();
            instance.Build();
            return true;
        }

        private void Build()
        {
            root = (RectTransform)transform;
            // The root spans the screen's width, centred vertically, 150 above the middle and 190
            // tall.
            root.anchorMin = new Vector2(0f, 0.5f);
            root.anchorMax = new Vector2(1f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.anchoredPosition = new Vector2(0f, 150f);
            root.sizeDelta = new Vector2(0f, 190f);

            group = GetComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;
            // Hidden until Next shows an entry. With raycasts off, the banner never blocks clicks.
            group.alpha = 0f;

            // A soft dark band behind the text.
            var bk = new GameObject("backing", typeof(RectTransform), typeof(Image));
            bk.transform.SetParent(root, false);
            var br = (RectTransform)bk.transform;
            br.anchorMin = br.anchorMax = new Vector2(0.5f, 0.5f);
            // This width is only a starting value; Next resizes the backing for each entry.
            br.sizeDelta = new Vector2(1100f, 170f);
            backing = bk.GetComponent<Image>();
            backing.sprite = Band();
            backing.raycastTarget = false;
            backing.color = new Color(0f, 0f, 0f, 0.62f);

            // The lines sit at ±85, half of the backing's 170 height. They stay clear until
            // LateUpdate colours them.
            lineTop = Line("rarityTop", 85f);
            lineBottom = Line("rarityBottom", -85f);

            var go = new GameObject("icon", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(root, false);
            var r = (RectTransform)go.transform;
            r.anchorMax = r.anchorMin = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(96f, 96f);
            // Placed at 136, above the band's top edge at 85.
            r.anchoredPosition = new Vector2(0f, 136f);
            icon = go.GetComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            // Stays off until an entry brings a sprite.
            icon.enabled = false;

            // The rows stack from the caption at 52, through the title at 8, to the detail at -44.
            caption = Text("caption", 19f, Caption, 52f, FontStyles.UpperCase);
            caption.characterSpacing = 18f;
            title = Text("title", 44f, Gold, 8f, FontStyles.Normal);
            detail = Text("detail", 22f, Parchment, -44f, FontStyles.Normal);
            ApplyFont(DefaultFont());
        }

        private Image Line(string name, float y)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(root, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(900f, 2f);
            r.anchoredPosition = new Vector2(0f, y);
            var img = go.GetComponent<Image>();
            img.sprite = Band();
            img.raycastTarget = false;
            img.color = Color.clear;
            return img;
        }

        private TMP_Text Text(string name, float size, Color color, float y, FontStyles style)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(root, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            // The row height is 1.6 times the font size, e.g. 70.4 for the 44 title.
            r.sizeDelta = new Vector2(1000f, size * 1.6f);
            r.anchoredPosition = new Vector2(0f, y);
            var t = go.AddComponent<TextMeshProUGUI>();
            t.fontSize = size;
            t.color = color;
            t.alignment = TextAlignmentOptions.Center;
            t.fontStyle = style;
            // Keep each line on one row; the backing is sized to the text's
            // preferred width.
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            return t;
        }

        // Follow the engine's own default so the panel matches the rest of
        // the UI.
        public void ApplyFont(TMP_FontAsset f)
        {
            if (f == null) return;
            // A font is assigned only when it differs, so repeated calls cost nothing.
            foreach (var t in new[] { caption, title, detail })
                if (t != null && t.font != f) t.font = f;
        }

        private static TMP_FontAsset DefaultFont()
        {
            try
            {
                if (MessageHud.instance != null && MessageHud.instance.m_messageText != null
                    && MessageHud.instance.m_messageText.font != null)
                    return MessageHud.instance.m_messageText.font;
            }
            catch (System.Exception ex) { RhSafe.Swallowed(ex, "IxleVik\\TalismanPopup.cs", 123, "DefaultFont"); }
            // The fallback when the message HUD or its font is missing, or reading it throws.
            return TMP_Settings.defaultFontAsset;
        }

        // --- run ----------------------------------------------------------
        private void Next()
        {
            // Empty queue: the banner goes idle and hidden. Sparks still tick out in LateUpdate.
            if (waiting.Count == 0)
            {
                start = -1f;
                group.alpha = 0f;
                return;
            }
            var entry = waiting.Dequeue();
            string capT = entry.caption, titT = entry.title,
                   detT = entry.detail, tid = entry.id;
            Talismans.Def d = Talismans.Find(tid);
            // A keepsake is looked up only when no talisman matches the id.
            Keepsakes.Def k = d == null ? Keepsakes.Find(tid) : null;

            // The title and the rule lines take the item's tier colour.
            titleColor = Gold;
            // A tier colour string that fails to parse leaves the title Gold.
            if (d != null && ColorUtility.TryParseHtmlString(Talismans.TierColor(d.Tier), out var tier))
                titleColor = tier;
            else if (k != null && ColorUtility.TryParseHtmlString(Talismans.TierColor(k.Tier), out var kt))
                titleColor = kt;

            // Strip rich-text tags from the caption and title.
            capT = Regex.Replace(capT, @"<.*?>", "");
            // The non-greedy pattern removes each tag separately. The detail keeps its tags.
            titT = Regex.Replace(titT, @"<.*?>", "");
            Sprite sprite = d != null ? Talismans.Icon(d.Id)
                          : k != null ? Keepsakes.Icon(k.Id) : null;
            icon.sprite = sprite;
            icon.enabled = sprite != null;
            title.color = titleColor;

            caption.text = capT;
            title.text = titT;
            detail.text = detT;
            // An empty caption or detail is switched off. LateUpdate skips inactive rows when it
            // measures and animates.
            caption.gameObject.SetActive(capT.Length > 0);
            detail.gameObject.SetActive(detT.Length > 0);

            // Size the backing band to the text so it always frames it.
            float textW = Mathf.Max(title.GetPreferredValues(titT).x,
                (detail.gameObject.activeSelf ? detail.GetPreferredValues(detT).x : 0f));
            // The band is the text width plus 420, from 700 to 1600. Text 500 wide gives 920; text
            // 100 gives 700; text 1400 gives 1600. The lines take 80% of it.
            float w = Mathf.Clamp(textW + 420f, 700f, 1600f);
            ((RectTransform)backing.transform).sizeDelta = new Vector2(w, 170f);
            foreach (var line in new[] { lineTop, lineBottom })
                ((RectTransform)line.transform).sizeDelta = new Vector2(w * 0.8f, 2f);

            // Unscaled time keeps the banner running while the game is paused or slowed.
            start = Time.unscaledTime;
            burnSounded = false;
            group.alpha = 1f;
            Sound(AppearSounds);
        }

        // Plays the first of the named effects that exists, at the local player.
        private static void Sound(string[] names)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Only the first name the catalog holds plays; if none exists the entry is silent.
            foreach (string n in names)
                if (EffectCatalog.Get(n) != null) { EffectCatalog.Play(n, p, true); return; }
        }

        private void LateUpdate()
        {
            // Runs before the idle check so the embers of a finished entry still age and vanish.
            TickSparks();
            if (start < 0f) return;

            float t = Time.unscaledTime - start;
            // Burn stays 0 until 4.1 s and reaches 1 at 5.8 s; at t = 4.95 it is 0.5.
            float burn = Mathf.Clamp01((t - FadeIn - Hold) / Burn);
            if (burn > 0f && !burnSounded) { burnSounded = true; Sound(BurnSounds); }

            // The burn edge overshoots both ends, so the sweep starts and
            // finishes off the text.
            float edge = Mathf.Lerp(-0.12f, 1.18f, burn);

            // The burn sweeps along the text's own width, so measure it.
            float minX = float.MaxValue, maxX = float.MinValue;
            foreach (var txt in new[] { caption, title, detail })
            {
                if (!txt.gameObject.activeSelf) continue;
                // Rebuilding the mesh each frame restores the untouched vertices, so Animate's
                // offsets and colours never build up across frames.
                txt.ForceMeshUpdate();
                Bounds b = txt.textBounds;
                if (b.size.x <= 0f) continue;
                // TMP measures in the text's local space; bring the bounds
                // into the root's space so all lines share one scale.
                float lx1 = root.InverseTransformPoint(txt.transform.TransformPoint(b.min)).x;
                float lx2 = root.InverseTransformPoint(txt.transform.TransformPoint(b.max)).x;
                minX = Mathf.Min(minX, lx1);
                maxX = Mathf.Max(maxX, lx2);
            }
            // If no row gave bounds, a small default span stands in, which keeps the division in
            // Animate finite.
            if (minX > maxX) { minX = -1f; maxX = 1f; }

            // Counts visible characters across all rows, so their staggered appearance runs on
            // from caption to title to detail.
            int order = 0;
            foreach (var txt in new[] { caption, title, detail })
            {
                if (!txt.gameObject.activeSelf) continue;
                Animate(txt, t, burn, edge, minX, maxX, ref order);
            }

            // Rises over the fade-in, then falls with a smooth curve as the burn goes from 0 to 1.
            float fade = Mathf.Clamp01(t / FadeIn) * (1f - Mathf.SmoothStep(0f, 1f, burn));
            backing.color = new Color(backing.color.r, backing.color.g, backing.color.b,
                0.62f * fade);
            // Tiered items use their tier colour for the lines; untiered ones use the muted
            // caption colour.
            Color lc = titleColor != Gold ? titleColor : Caption;
            lc.a = 0.85f * fade;
            lineTop.color = lineBottom.color = lc;
            icon.color = new Color(1f, 1f, 1f, fade);

            // Embers break off the leading edge as it goes.
            if (burn > 0f && burn < 1f)
                SpawnSparks(Mathf.Lerp(minX, maxX, Mathf.Clamp01(edge)));

            // A finished burn moves on to the next entry, or to idle.
            if (burn >= 1f) Next();
        }

        private void Animate(TMP_Text txt, float t, float burn, float edge,
            float minX, float maxX, ref int order)
        {
            TMP_TextInfo info = txt.textInfo;
            Color baseColor = txt.color;

            for (int i = 0; i < info.characterCount; i++)
            {
                TMP_CharacterInfo ch = info.characterInfo[i];
                if (!ch.isVisible) continue;

                int mat = ch.materialReferenceIndex;
                int v0 = ch.vertexIndex;
                Vector3[] verts = info.meshInfo[mat].vertices;
                Color32[] cols = info.meshInfo[mat].colors32;

                // Each character starts Stagger later than the one before and takes 0.54 s to
                // settle; the tenth starts at 0.18 s.
                float appear = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - order++ * Stagger) / 0.54f));
                float drop = (1f - appear) * -10f;  // starts slightly low and rises into place
                // Hash lies between -1 and 1, so a character's burn position shifts by up to 0.07
                // of the width. This makes the burning edge ragged.
                float jitter = Hash(i + txt.GetInstanceID()) * 0.07f;

                for (int q = 0; q < 4; q++)
                {
                    Vector3 p = verts[v0 + q];
                    Vector3 world = txt.transform.TransformPoint(p);
                    Vector3 local = root.InverseTransformPoint(world);
                    // x runs from 0 at the left of the measured span to 1 at its right, plus
                    // jitter. The Max guards against a zero span.
                    float x = (local.x - minX) / Mathf.Max(1f, maxX - minX) + jitter;

                    Color c32gl = baseColor;
                    float alpha = appear;
                    float dy = drop;
                    if (burn > 0f)
                    {
                        // Positive means the edge has not reached this character yet. A character
                        // up to 0.07 ahead glows from hot toward its own colour. Up to 0.05
                        // behind, it turns from hot to ember. Further back it chars and fades, and
                        // is gone by 0.15 behind. At 0.10 behind it is fully Char at half alpha.
                        float behind = x - edge;
                        if (behind < 0.07f && behind >= 0f)
                            c32gl = Color.Lerp(Hot, baseColor, behind / 0.07f);
                        else if (behind < 0f && behind >= -0.05f)
                            c32gl = Color.Lerp(Hot, Ember, -behind / 0.05f);
                        else if (behind < -0.05f)
                        {
                            c32gl = Color.Lerp(Ember, Char, Mathf.Clamp01((-behind - 0.05f) / 0.05f));
                            alpha *= 1f - Mathf.Clamp01((-behind - 0.05f) / 0.1f);
                        }
                        // Char lifts off the line before it fades.
                        if (behind < 0f) dy += (-behind) * 60f;
                    }

                    // The lift is 60 for each unit behind the edge, so a character 0.15 behind has
                    // risen 9 as it vanishes.
                    verts[v0 + q] = p + new Vector3(0f, dy, 0f);
                    cols[v0 + q] = c32gl * new Color(1, 1, 1, alpha);
                }
            }
            // Without this push, the edited vertices and colours would not reach the screen.
            txt.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices | TMP_VertexDataUpdateFlags.Colors32);
        }

        // Deterministic per character, so the ragged edge stays put from
        // frame to frame rather than shimmering.
        private static float Hash(int n)
        {
            n = (n << 13) ^ n;
            return 1f - ((n * (n * n * 15731 + 789221) + 1376312589) & 0x7fffffff) / 1073741824f;
        }

        private void SpawnSparks(float x)
        {
            // The spawn rate is tied to real time, not frames, so frame rate does not change how
            // many embers appear.
            sparkDebt += Time.unscaledDeltaTime * 70f;
            while (sparkDebt >= 1f)
            {
                sparkDebt -= 1f;
                Spark s = null;
                // Reuses the first inactive spark; a new one is made only when all are in flight.
                foreach (var o in sparks)
                    if (!o.R.gameObject.activeSelf) { s = o; break; }
                if (s == null)
                {
                    var go = new GameObject("ember", typeof(RectTransform), typeof(Image));
                    go.transform.SetParent(root, false);
                    s = new Spark { R = (RectTransform)go.transform, I = go.GetComponent<Image>() };
                    s.I.sprite = Dot();
                    s.I.raycastTarget = false;
                    sparks.Add(s);
                }
                s.R.gameObject.SetActive(true);
                float size = Random.Range(3f, 8f);
                s.R.sizeDelta = new Vector2(size, size);
                // Sparks scatter 14 either side of the edge and over the band's height.
                s.R.anchoredPosition = new Vector2(x + Random.Range(-14f, 14f),
                    Random.Range(-60f, 66f));
                // Mostly upward, with a little sideways wander, rather than
                // radiating in all directions.
                s.V = new Vector2(Random.Range(-18f, 28f), Random.Range(40f, 120f));
                s.Age = 0f;
                // Each spark lives 0.6 to 1.4 s before TickSparks deactivates it for reuse.
                s.Life = Random.Range(0.6f, 1.4f);
            }
        }

        private void TickSparks()
        {
            float dt = Time.unscaledDeltaTime;
            foreach (var s in sparks)
            {
                if (!s.R.gameObject.activeSelf) continue;
                s.Age += dt;
                if (s.Age >= s.Life) { s.R.gameObject.SetActive(false); continue; }
                float a = s.Age / s.Life;
                // A sine term sways it sideways, and a steady 10 a second accelerates it upward.
                s.V += new Vector2(Mathf.Sin((s.Age + s.Life) * 9f) * 40f, 10f) * dt;
                s.R.anchoredPosition += s.V * dt;
                Color c = Color.Lerp(Hot, Ember, a);
                // 1 - a² keeps the spark bright most of its life, then fades it fast at the end.
                c.a = 1f - (a * a);
                s.I.color = c;
            }
        }

        private static Sprite Dot()
        {
            if (dot != null) return dot;
            // A white disc whose alpha falls off from the centre and is squared, giving a soft
            // glow.
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16f, 16f)) / 16f;
                    float a = Mathf.Clamp01(1f - d);
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
                }
            t.Apply();
            return dot = Sprite.Create(t, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
        }

        private static Sprite Band()
        {
            if (band != null) return band;
            var t = new Texture2D(256, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 256; x++)
                {
                    // Both terms peak at the texture's centre. The multipliers let the middle
                    // reach full alpha while the edges feather out smoothly.
                    float horiz = 1f - Mathf.Abs((x + 0.5f) / 256f * 2f - 1f);
                    float vert = 1f - Mathf.Abs((y + 0.5f) / 64f * 2f - 1f);
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(horiz * 2.2f))
                            * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(vert * 1.6f));
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            t.Apply();
            return band = Sprite.Create(t, new Rect(0, 0, 256, 64), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Only the live instance clears the static field, so the next Show builds a fresh banner.
        /// </summary>
        private void OnDestroy() { if (instance == this) instance = null; }
    }
}
