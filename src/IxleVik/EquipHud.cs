/*
 * Draws a bottom-left equipment panel on Jotunn's front GUI canvas: two hand slots around a
 * vertical three-slot quick-item reel, plus the chosen item's name. Update hides the panel
 * whenever a player, layout or HUD condition fails. It also builds the panel when first needed,
 * rescales it to the screen height, moves it clear of a SoulsCounter element once a second, and
 * redraws the contents every 0.1 s. A change in QuickItems.Version starts a short animation that
 * slides the reel's slots up one row. Refresh reads the hands from WeaponSlots and the hidden-item
 * fields, and the reel from QuickItems. An exception destroys the panel, which a later frame
 * rebuilds, and delays the next refresh by 5 s.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using RuneheimCore;
using UnityEngine;
using UnityEngine.UI;

namespace IxleVik
{
    /// <summary>Elden Ring-style equipment slots in the bottom left: the quick-item carousel with the chosen item in the middle and its neighbours above and below, the right and left hand either side of it, and the chosen item's name.</summary>
    public class EquipHud : MonoBehaviour
    {
        /// <summary>
        /// Set caches the last sprite, dim factor and count text, so unchanged values don't touch
        /// the UI components on each refresh; Dim starts at -1 so the first Set always writes a
        /// colour.
        /// </summary>
        private class Slot
        {
            public RectTransform Rt;
            public Image Back, Edge, Icon;
            public Text Count;
            public Sprite Shown;
            public string CountShown;
            public float Dim = -1;

            public void Set(Sprite icon, string count, bool dim)
            {
                if (icon != Shown)
                {
                    Shown = icon;
                    Icon.sprite = icon;
                    Icon.enabled = icon != null;
                }
                // Dimmed icons draw at 45% alpha; Refresh dims a hand only when it came from a
                // hidden or fallback item.
                float k = dim ? 0.45f : 1f;
                if (k != Dim)
                {
                    Dim = k;
                    Icon.color = new Color(1f, 1f, 1f, k);
                }
                // A null count shows as empty text.
                if (count != CountShown) { CountShown = count; Count.text = count ?? ""; }
            }
        }

        /// <summary>
        /// Accessors for Humanoid's hidden-hand fields, read by Refresh when the visible hand is
        /// empty.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight =
            RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft =
            RhSafe.FieldRef<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");

        public static ConfigEntry<bool> On;
        /// <summary>Seconds a roll of the carousel takes; 0 turns the animation off.</summary>
        public static float RollTime = 0.18f;

        /// <summary>
        /// Slot side in reference units at a 1080-pixel screen height.
        /// </summary>
        public const float S = 56f;
        public const float Gap = 4f;
        /// <summary>
        /// Alpha of the reel's outer rows; Small is their scale.
        /// </summary>
        private const float Faded = 0.4f;
        private const float Small = 0.78f;

        GameObject root;
        RectTransform reel;
        Slot left, right;
        Slot prev, cur, next;
        /// <summary>Each slot's own, so they fade independently.</summary>
        CanvasGroup prevFade, curFade, nextFade;
        Text itemName;
        /// <summary>How far along the last roll of the carousel is; 1 is at rest.</summary>
        float rollT = 1;
        /// <summary>
        /// -1 means no version seen yet, so the first one settles the reel at once instead of
        /// rolling it.
        /// </summary>
        int seenVersion = -1;
        float refreshAt;
        /// <summary>
        /// Screen height the root was last scaled for; 0 forces a rescale.
        /// </summary>
        int scaledFor;
        float clearAt;
        Transform counter;

        static Sprite outline;

        /// <summary>
        /// Reel poses pack three numbers into a Vector3: x is the anchored y position, y the scale,
        /// z the alpha, and Pose unpacks them the same way.
        /// </summary>
        private static float MidY => 88f;
        static Vector3 Mid => new Vector3(MidY, 1, 1);
        // previous above and next below, smaller and faded; Below is where the next one comes in from
        static Vector3 Top => new Vector3(MidY + 28 + Gap + 21.84f, Small, Faded);
        /// <summary>
        /// 21.84 is half a slot at scale 0.78 (56 × 0.78 / 2), so each small row sits Gap from the
        /// middle slot's edge: Top at 88 + 28 + 4 + 21.84 = 141.84, Bottom at 34.16.
        /// </summary>
        static Vector3 Bottom => new Vector3(MidY - 28 - Gap - 21.84f, Small, Faded);
        /// <summary>
        /// One more small-slot step down, 34.16 − 43.68 − 4 = −13.52, at scale 0.624 and alpha 0,
        /// so the incoming slot fades in from beneath the reel.
        /// </summary>
        static Vector3 Below => new Vector3(Bottom.x - 43.68f - Gap, 0.624f, 0);

        public static void Init(ConfigFile c)
        {
            On = c.Bind("Controller", "Equipment HUD", true,
                "Needs the Elden Ring controller layout. Elden Ring's equipment slots in the bottom "
                + "left while the Elden Ring combat runs: your item carousel (D-pad Down rolls it, X uses "
                + "the middle one) with your right and left hand beside it.");
        }

        void Update()
        {
            try
            {
                var p = Player.m_localPlayer;
                // The panel shows only while all of these hold; any failing one only deactivates
                // the root, so the built slots are kept for when it returns.
                if (On == null || !On.Value || !EldenheimCompat.Active || ErPad.Layout == null || !ErPad.Layout.Value || p == null || p.IsDead()
                    || Hud.instance == null || Hud.IsUserHidden() || InventoryGui.IsVisible()
                    || Minimap.IsOpen() || Menu.IsVisible()
                    || (Chat.instance != null && Chat.instance.HasFocus())
                    || LevelScreen.IsOpen || ClassScreen.IsOpen)
                {
                    if (root != null && root.activeSelf) root.SetActive(false);
                    return;
                }
                // Build returns false while the front GUI canvas is absent, and Update tries again
                // next frame.
                if (root == null && !Build()) return;
                if (!root.activeSelf)
                {
                    root.SetActive(true);
                    refreshAt = 0;
                    rollT = 1; // back on screen: rest, not mid-roll
                }
                // Scales the whole panel to a 1080-pixel reference height; at 1440 the factor is
                // about 1.333 and the 40-unit margin becomes about 53.3 each way.
                if (Screen.height != scaledFor)
                {
                    scaledFor = Screen.height;
                    float k = Screen.height / 1080f;
                    var rt = (RectTransform)root.transform;
                    rt.localScale = new Vector3(k, k, 1);
                    rt.anchoredPosition =
                        new Vector2(40f, 40f) * k;
                }
                // The overlap check against the souls counter runs at most once per second of
                // unscaled time.
                if (Time.unscaledTime >= clearAt)
                {
                    clearAt = Time.unscaledTime + 1f;
                    ClearCounter();
                }
                if (QuickItems.Version != seenVersion)
                {
                    bool first = seenVersion < 0;
                    seenVersion = QuickItems.Version;
                    // Forcing a refresh this frame fills the slots with the new items as the roll
                    // starts.
                    refreshAt = 0;
                    rollT = first || RollTime <= 0 ? 1 : 0;
                    if (rollT >= 1) Settle();
                }
                // The roll advances every frame, independent of the 0.1 s content refresh below.
                if (rollT < 1) Roll();
                if (Time.unscaledTime < refreshAt) return;
                refreshAt = Time.unscaledTime + 0.1f;
                Refresh(p);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Equipment HUD: " + e.Message);
                if (root != null) Destroy(root);
                root = null;
                refreshAt = Time.unscaledTime + 5f; // wait before refreshing again
            }
        }

        void Roll()
        {
            // rollT advances by frame time over RollTime, with RollTime floored at 0.01 s; at 60
            // fps and 0.18 s a roll takes about 11 frames.
            rollT = Mathf.Min(1, rollT + Time.unscaledDeltaTime / Mathf.Max(0.01f, RollTime));
            // Cubic ease-out, e = 1 − (1 − t)³: at t = 0.5 the slots are already 87.5% of the way.
            float e = 1 - (1 - rollT) * (1 - rollT) * (1 - rollT);
            Pose(prev, prevFade, Mid, Top, e);
            Pose(cur, curFade, Bottom, Mid, e);
            Pose(next, nextFade, Below, Bottom, e);
        }

        static void Pose(Slot s, CanvasGroup fade, Vector3 from, Vector3 to, float t)
        {
            Vector3 v = Vector3.Lerp(from, to, t);
            // Only the vertical position changes; x stays where Build put the reel column.
            s.Rt.anchoredPosition = new Vector2(s.Rt.anchoredPosition.x, v.x);
            s.Rt.localScale = new Vector3(v.y, v.y, 1);
            fade.alpha = v.z;
        }

        void Settle()
        {
            // Does nothing until Build has created the reel.
            if (reel == null) return;
            Pose(prev, prevFade, Top, Top, 1);
            Pose(cur, curFade, Mid, Mid, 1);
            Pose(next, nextFade, Bottom, Bottom, 1);
        }


        void OnDestroy()
        {
            if (root != null) Destroy(root);
        }

        /// <summary>Moves the panel up above the souls counter while that is showing and the two would overlap.</summary>
        void ClearCounter()
        {
            // Each call measures from the home position at the current scale, so the lift is
            // worked out afresh rather than added up.
            var rt = (RectTransform)root.transform;
            float k = Screen.height / 1080f;
            var home = new Vector2(40f, 40f) * k;
            // The counter is searched for by name among active children of the front canvas and
            // kept once found; until then the search repeats on each call.
            if (counter == null && GUIManager.CustomGUIFront != null)
                foreach (var r in GUIManager.CustomGUIFront
                    .GetComponentsInChildren<RectTransform>(false))
                    if (r.name == "SoulsCounter") { counter = r; break; }
            float lift = 0;
            if (counter != null && counter.gameObject.activeInHierarchy
                && counter is RectTransform cr)
            {
                var a = new Vector3[4];
                var b = new Vector3[4];
                cr.GetWorldCorners(a);
                rt.anchoredPosition = home;
                rt.GetWorldCorners(b);
                // World corners run bottom-left, top-left, top-right, bottom-right, so this tests
                // two axis-aligned rectangles for overlap.
                bool hit = a[0].x < b[2].x && a[2].x > b[0].x
                    && a[0].y < b[1].y && a[1].y > b[0].y;
                // Raises the panel's bottom to the counter's top plus an 8-unit margin at
                // reference scale; with k 1, counter top 300 and panel bottom 250 give lift 58.
                if (hit) lift = a[1].y - b[0].y + 8f * k;
            }
            Vector2 want = home + new Vector2(0, lift);
            // Writes the position only when it moves by more than about 0.7 units, a squared
            // distance of 0.5.
            if ((rt.anchoredPosition - want).sqrMagnitude > 0.5f) rt.anchoredPosition = want;
        }

        bool Build()
        {
            var gui = GUIManager.CustomGUIFront;
            if (gui == null) return false;
            // Root, slots and name all anchor and pivot at the bottom-left, laid out on the
            // 60-unit grid below.
            root = new GameObject("IxleVik_EquipHud", typeof(RectTransform));
            var rt = (RectTransform)root.transform;
            rt.SetParent(gui.transform, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
            const float s = 60f; // the panel's grid step
            rt.sizeDelta = new Vector2(176f, 176f);
            scaledFor = 0; // rebuilt root, fresh scale: Update sets it this frame

            // the hands either side of the carousel
            left = MakeSlot(rt, "Slot left", new Vector2(0, s));
            // Hands sit in columns 0 and 2 of the middle row, with the reel in column 1.
            right = MakeSlot(rt, "Slot right", new Vector2(2 * s, s));

            var rc = new GameObject("Reel", typeof(RectTransform));
            reel = (RectTransform)rc.transform;
            reel.SetParent(rt, false);
            reel.anchorMin = Vector2.zero;
            reel.anchorMax = Vector2.one;
            reel.offsetMax = reel.offsetMin = Vector2.zero;

            prev = MakeSlot(reel, "Slot previous", new Vector2(s, 2 * s));
            cur = MakeSlot(reel, "Slot item", new Vector2(s, s));
            next = MakeSlot(reel, "Slot next", new Vector2(s, 0));
            foreach (var r in new[] { prev, cur, next })
            {
                r.Rt.pivot = new Vector2(0.5f, 0.5f);
                // A centred pivot makes scaling shrink a slot about its centre, so x moves by half
                // a slot (28) to keep the same column; Pose sets y afterwards.
                r.Rt.anchoredPosition = new Vector2(s + 28f, r.Rt.anchoredPosition.y);
            }
            // One group per reel slot lets Pose fade the whole slot, covering its icon, edge and
            // count.
            prevFade = prev.Rt.gameObject.AddComponent<CanvasGroup>();
            curFade = cur.Rt.gameObject.AddComponent<CanvasGroup>();
            nextFade = next.Rt.gameObject.AddComponent<CanvasGroup>();
            foreach (var g in new[] { prevFade, curFade, nextFade })
            {
                g.blocksRaycasts = false;
                g.interactable = false;
            }
            Settle(); // three where the rows will be, faded like theirs

            itemName = GUIManager.Instance.CreateText("", rt, Vector2.zero,
                Vector2.zero, new Vector2(3 * s + 6, s + 28f), // right of the panel, level with the middle slot
                GUIManager.Instance.AveriaSerifBold, 17, new Color(0.93f, 0.88f, 0.76f),
                true, new Color(0, 0, 0, 0.9f), 150f, 40f, false).GetComponent<Text>();
            // The left-centre pivot makes the name grow to the right and stay centred on the
            // middle slot's row.
            itemName.rectTransform.pivot = new Vector2(0, 0.5f);
            itemName.alignment = TextAnchor.MiddleLeft;
            itemName.raycastTarget = false;
            itemName.name = "Name";
            itemName.horizontalOverflow = HorizontalWrapMode.Wrap;
            itemName.verticalOverflow = VerticalWrapMode.Truncate;
            itemName.lineSpacing = 0.85f;
            itemName.resizeTextForBestFit = true; // shrinks to the space when an item name is long
            itemName.resizeTextMinSize = 12;
            itemName.resizeTextMaxSize = 17;
            return true;
        }

        /// <summary>
        /// Layers are created in sibling order Back, Icon, Edge, count, so the outline and count
        /// draw over the icon.
        /// </summary>
        static Slot MakeSlot(RectTransform parent, string name, Vector2 at)
        {
            var s = new Slot();
            // Each layer stretches over the slot and ignores raycasts; Img reads s.Rt when called,
            // so it must only run after s.Rt is assigned below.
            Image Img(string n, Color col)
            {
                var o = new GameObject(n, typeof(RectTransform), typeof(Image));
                var r = (RectTransform)o.transform;
                r.SetParent(s.Rt, false);
                r.anchorMin = Vector2.zero;
                r.anchorMax = Vector2.one;
                r.offsetMin = r.offsetMax = Vector2.zero;
                var i = o.GetComponent<Image>();
                i.color = col;
                i.raycastTarget = false;
                return i;
            }
            var go = new GameObject(name, typeof(RectTransform));
            s.Rt = (RectTransform)go.transform;
            s.Rt.SetParent(parent, false);
            s.Rt.anchorMin = s.Rt.anchorMax = s.Rt.pivot = Vector2.zero;
            s.Rt.sizeDelta = new Vector2(S, S);
            s.Rt.anchoredPosition = at;

            s.Back = Img("Back", new Color(0.03f, 0.03f, 0.035f, 0.62f));
            s.Icon = Img("Icon", Color.white);
            s.Icon.preserveAspect = true;
            s.Icon.enabled = false;
            // inset the icon on every side
            ((RectTransform)s.Icon.transform).offsetMin = new Vector2(7f, 7f);
            ((RectTransform)s.Icon.transform).offsetMax = new Vector2(-7f, -7f);
            s.Edge = Img("Edge", new Color(0.86f, 0.7f, 0.42f, 0.7f));
            s.Edge.sprite = Outline();
            // Sliced with a 3-pixel border and no centre fill, the 8×8 outline sprite draws only a
            // frame at any slot size.
            s.Edge.type = Image.Type.Sliced;
            s.Edge.fillCenter = false;

            s.Count = GUIManager.Instance.CreateText("", s.Rt, new Vector2(1f, 0),
                new Vector2(1f, 0), new Vector2(-4f, 10f), // just inside the bottom right corner
                GUIManager.Instance.AveriaSerifBold, 15, Color.white, true,
                new Color(0, 0, 0, 0.95f), 50f, 20f, false).GetComponent<Text>();
            s.Count.rectTransform.pivot = new Vector2(1, 0.5f);
            s.Count.alignment = TextAnchor.MiddleRight;
            s.Count.raycastTarget = false;
            s.Count.name = "Count";
            return s;
        }

        static Sprite Outline()
        {
            // Built once and cached in the static outline field for all slots.
            if (outline != null) return outline;
            var tex = new Texture2D(8, 8) { filterMode = FilterMode.Point };
            var px = new Color32[64];
            // Pixels in row or column 0 or 7 are opaque white and the rest transparent; the Edge
            // image's colour tints the frame.
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    px[y * 8 + x] = x == 0 || y == 0 || x == 7 || y == 7
                        ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
            tex.SetPixels32(px);
            tex.Apply();
            return outline = Sprite.Create(tex, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f),
                100f, 0, SpriteMeshType.FullRect, new Vector4(3, 3, 3, 3));
        }

        /// <summary>Fills the two hands, the carousel's three slots and the chosen item's name.</summary>
        void Refresh(Player p)
        {
            // Each hand falls back first to the hidden item, then to WeaponSlots.Primary or
            // Secondary, and a hand filled that way is shown dimmed.
            var right = WeaponSlots.RightItem(p);
            bool countedRight = false;
            if (right == null)
            {
                right = HiddenRight(p);
                countedRight = right != null;
            }
            if (right == null)
            {
                right = WeaponSlots.Primary(p);
                countedRight = right != null;
            }
            var left = WeaponSlots.LeftItem(p);
            bool countedLeft = false;
            if (left == null)
            {
                left = HiddenLeft(p);
                countedLeft = left != null;
            }
            if (left == null)
            {
                left = WeaponSlots.Secondary(p);
                countedLeft = left != null;
            }
            if (left != null && right != null && left == right) left = null; // a two-hander is the right hand's only

            // Hands never show a count.
            this.right.Set(right != null ? right.GetIcon() : null, null, countedRight);
            this.left.Set(left != null ? left.GetIcon() : null, null, countedLeft);

            var list = QuickItems.Entries(p);
            void Show(Slot s, int k)
            {
                // A negative index clears the slot, which covers the neighbours of a list with
                // fewer than two items and a negative chosen index.
                if (k < 0) s.Set(null, null, false);
                else s.Set(list[k].Icon, list[k].Count, false);
            }

            int chosen = QuickItems.Chosen(list); // the item in its slot; the others wait on either side of it
            int n = list.Count;
            Show(cur, chosen);
            // Neighbours wrap around the list: with 5 items and chosen 0, previous is 4 and next
            // is 1; with 2 items both neighbours show the other item.
            Show(prev, n >= 2 ? (chosen - 1 + n) % n : -1);
            Show(next, n >= 2 ? (chosen + 1) % n : -1);

            string nm = chosen >= 0 ? list[chosen].Name : "";
            // Text is assigned only when it differs, like the caching in Slot.Set.
            if (itemName.text != nm) itemName.text = nm;
        }
    }
}
