/*
 * Animates a status buildup bar made of a back image and a fill image. A component on the back
 * keeps the fill's width in step with a 0–1 target each frame. It eases or snaps to the target,
 * flares and drains when a high bar drops low, and pulses a glow when the bar is near full. For
 * attaches the component once and adds the glow child; the caller then calls Step every frame with
 * the current buildup. Bind must run before Step, since Step reads the three static toggles.
 * Capsule sprites are generated at runtime and cached by size in one static table shared by all
 * bars.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
namespace IxleVik
{
    // Polish for the status buildup bars: smoothing, near-full glow, a burst
    // when a bar procs, and pill rounding.
    public class BuildupFx : MonoBehaviour
    {
        public static ConfigEntry<bool> Ease;
        public static ConfigEntry<bool> Glow;
        public static ConfigEntry<bool> Burst;
        /// <summary>
        /// Burst length in seconds: burstT falls from 1 to 0 by dt / BurstTime each frame.
        /// </summary>
        const float BurstTime = 0.45f;

        public static void Bind(ConfigFile c)
        {
            Ease = c.Bind("Status buildup bars", "Smooth bars", true,
                "Buildup bars glide as they build and drain instead of stepping.");
            Glow = c.Bind("Status buildup bars", "Near-full glow", true,
                "A bar above 80% glows in its status color.");
            Burst = c.Bind("Status buildup bars", "Burst on proc", true,
                "When a bar fills, it bursts bright and drains away quickly instead of vanishing.");
        }
        /// <summary>
        /// -1 means unset. For shown, it makes the next Step snap to the target instead of gliding
        /// up from empty. For fillW, it makes the first Round build a fill sprite, since a rounded
        /// width is never -1.
        /// </summary>
        float shown = -1, fillW = -1;
        float burstT;
        Image back, fill, glow;
        Color color;

        /// <summary>
        /// Returns the component already on back if there is one, and then the fill argument is
        /// ignored. The status color is read from fill only when the component is created.
        /// </summary>
        public static BuildupFx For(Image back, Image fill)
        {
            var f = back.GetComponent<BuildupFx>();
            if (f != null) return f;
            f = back.gameObject.AddComponent<BuildupFx>();
            f.back = back; f.fill = fill; f.color = fill.color;
            // A soft glow behind the pill, padded outward in Step.
            var go = new GameObject("Glow", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(back.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(-6, -6); rt.offsetMax = new Vector2(6, 6);
            f.glow = go.GetComponent<Image>();
            f.glow.raycastTarget = false; f.glow.color = Color.clear;
            // Placed first among back's children, so the other children draw over the glow.
            go.transform.SetAsFirstSibling();
            return f;
        }
        /// <summary>
        /// Makes the next Step snap to its target and cancels any burst under way.
        /// </summary>
        public void Reset() { shown = -1; burstT = 0; }

        // Glides the fill toward the target and keeps the bar rounded.
        // Returns true while it bursts.
        public bool Step(float target)
        {
            float dt = Time.deltaTime;
            target = Mathf.Clamp01(target);
            if (shown < 0) shown = target;
            // Buildup that just procked: burst bright and drain away fast.
            if (Burst.Value && shown > 0.8f && target < 0.2f && burstT <= 0)
                burstT = 1f;
            if (burstT > 0)
            {
                burstT = Mathf.Max(0f, burstT - dt / BurstTime);
                // Squared so most of the drain comes early: at burstT 0.5 with target 0, shown is
                // 0.25.
                shown = Mathf.Lerp(target, 1f, burstT * burstT);
            }
            else
            {
                // Easing that doesn't depend on frame rate: at 60 fps each frame closes 1 -
                // e^-0.2, about 18% of the gap.
                shown = Ease.Value
                    ? Mathf.Lerp(shown, target, 1f - Mathf.Exp(-dt * 12f))
                    : target;
            }
            // Snaps the last sliver so the value settles exactly on the target.
            if (Mathf.Abs(shown - target) < 0.002f && burstT <= 0) shown = target;

            var rt = (RectTransform)fill.transform;
            rt.anchorMax = new Vector2(shown, 1f);
            rt.offsetMax = new Vector2(-1f, -1f);
            Round();

            // Glow: a burst flares bright and swells, then settles; near-full
            // buildup just breathes.
            float glowA = 0f, glowGrow = 0f;
            if (burstT > 0) { glowA = 0.9f * burstT; glowGrow = 10f * (1f - burstT); }
            else if (Glow.Value && shown > 0.8f)
                glowA = 0.25f + 0.15f * Mathf.Sin(Time.time * 6f) * ((shown - 0.8f) / 0.2f);
            var gc = color; gc.a = glowA;
            glow.color = gc;
            var g = glow.rectTransform;
            g.offsetMin = new Vector2(-6 - glowGrow, -6 - glowGrow * 0.5f);
            g.offsetMax = new Vector2(6 + glowGrow, 6 + glowGrow * 0.5f);
            if (glow.sprite == null || glowSize != g.rect.size)
            {
                glowSize = g.rect.size;
                glow.sprite = Soft(g.rect.width, g.rect.height);
            }
            return burstT > 0;
        }
        // Sizes the glow and back sprites were last built for.
        Vector2 glowSize, backSize;
        // Rounds the back and the fill into pills; the fill's sprite is rebuilt
        // only when its width changes by whole steps.
        void Round()
        {
            var brt = (RectTransform)back.transform;
            float w = brt.rect.width, h = brt.rect.height;
            if (w < 2f || h < 2f) return;
            if (back.sprite == null || backSize != brt.rect.size)
            {
                backSize = brt.rect.size;
                back.sprite = Pill(w, h);
            }
            // Rounded to even units, so the fill sprite is rebuilt at most once per 2 units of
            // width change.
            float fw = Mathf.Round(((RectTransform)fill.transform).rect.width / 2) * 2f;
            if (Mathf.Approximately(fw, fillW)) return;
            fillW = fw;
            // Width is kept at least equal to the height so the end caps stay round; under 2 units
            // the fill gets no sprite.
            fill.sprite = fw >= 2 ? Pill(Mathf.Max(fw, h - 2f), h - 2f) : null;
        }
        static readonly Dictionary<string, Sprite> cache = new();

        static Sprite Pill(float w, float h)
        {
            // Textures are built at twice the rect size, at least 2 pixels each way.
            int iw = Mathf.Max(2, Mathf.RoundToInt(w * 2)), ih = Mathf.Max(2, Mathf.RoundToInt(h * 2));
            string key = "pill" + iw + "x" + ih;
            if (cache.TryGetValue(key, out var s)) return s;
            float r = ih / 2f;
            return cache[key] = Make(iw, ih, (x, y) =>
            {
                float cx = Mathf.Clamp(x + 0.5f, r, iw - r);
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, r));
                // d is the distance from the pixel centre to the capsule's centre line. Alpha
                // fades over one pixel around radius r; for example, d = r gives 0.5.
                return Mathf.Clamp01(r - d + 0.5f);
            });
        }
        static Sprite Soft(float w, float h)
        {
            int iw = Mathf.Max(4, Mathf.RoundToInt(w)), ih = Mathf.Max(4, Mathf.RoundToInt(h));
            string key = "soft" + iw + "x" + ih;
            if (cache.TryGetValue(key, out var s)) return s;
            float r = ih / 2f;
            return cache[key] = Make(iw, ih, (x, y) =>
            {
                float cx = Mathf.Clamp(x + 0.5f, r, iw - r);
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, r)) / r;
                // Alpha falls from 1 on the centre line to 0 at distance r, then is squared for a
                // softer falloff.
                float a = Mathf.Clamp01(1f - d);
                return a * a;
            });
        }
        static Sprite Make(int w, int h, System.Func<int, int, float> alpha)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = new Color32(255, 255, 255, (byte)(alpha(x, y) * 255));
            t.SetPixels32(px);
            // Uploads without mipmaps and drops the CPU copy of the pixels.
            t.Apply(false, true);
            return Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 200f);
        }
    }
}
