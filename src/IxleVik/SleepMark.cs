/*
 * Keeps a sleep marker on a character: a purple point light, an aura from StatusFx, and a stream
 * of floating "Z" letters that rise over its head. Put adds or refreshes the component and sets
 * its end time, and Update removes it once that time passes or the character is gone or dead.
 * OnDestroy then clears the aura and the light, while each Z object times itself out.
 */
using UnityEngine;

namespace IxleVik
{
    // Little purple Z's over your head while a sleep effect lasts.
    public class SleepMark : MonoBehaviour
    {
        private static readonly Color Purple = new Color(0.62f, 0.3f, 1f, 1f);
        /// <summary>
        /// Loaded on the first Z spawn and kept for every later one, across all marks.
        /// </summary>
        private static Font font;

        private Character who;
        private float until;
        private float nextZ;
        private GameObject aura;
        private Light glow;

        // Shows the marks on 'c' for a while, adding on to any already there.
        public static void Put(Character c, float seconds)
        {
            if (c == null) return;
            SleepMark m = c.GetComponent<SleepMark>();
            if (m == null) m = c.gameObject.AddComponent<SleepMark>();
            m.who = c;
            // Calling again resets the end time to now plus seconds; it does not add the new
            // seconds to what was left.
            m.until = Time.time + seconds;
            // Zero makes the first Z appear on the very next Update.
            m.nextZ = 0f;
            // The aura and light are made only once per component, so a refresh keeps the existing
            // ones.
            if (m.aura == null) m.aura = StatusFx.SleepAura(c, seconds);
            if (m.glow == null)
            {
                GameObject g = new GameObject("RS_SleepGlow");
                g.transform.SetParent(c.transform, false);
                // The light is a child of the character, one metre above its origin, so it follows
                // it around.
                g.transform.localPosition = Vector3.up * 1f;
                m.glow = g.AddComponent<Light>();
                m.glow.type = LightType.Point;
                m.glow.color = Purple;
                m.glow.range = 3.5f;
                m.glow.intensity = 2f;
                m.glow.shadows = LightShadows.None;
            }
        }

        public static void Remove(Character c)
        {
            SleepMark m = c != null ? c.GetComponent<SleepMark>() : null;
            if (m != null) Destroy(m);
        }

        private void Update()
        {
            // A missing or dead character ends the mark at once, and so does the end time passing.
            if (who == null || who.IsDead() || Time.time >= until) { Destroy(this); return; }
            // Pulses the light between 1.1 and 2.1 intensity.
            if (glow != null) glow.intensity = 1.6f + Mathf.Sin(Time.time * 2.5f) * 0.5f;
            if (Time.time >= nextZ)
            {
                // One Z every 0.7 seconds, and each Z lives 1.8 seconds, so two or three are in
                // the air at once.
                nextZ = Time.time + 0.7f;
                Z.Spawn(Head(), Purple);
            }
        }

        /// <summary>
        /// Spawns the letters 0.45 m above the character's head point.
        /// </summary>
        private Vector3 Head() { return who.GetHeadPoint() + Vector3.up * 0.45f; }

        private void OnDestroy()
        {
            if (aura != null) Destroy(aura);
            if (glow != null) Destroy(glow.gameObject);
        }

        // A "Z" that floats up, drifts and fades out.
        private class Z : MonoBehaviour
        {
            private TextMesh text;
            private float born;
            private Vector3 from;
            private Vector3 drift;
            private Color col;
            private const float Life = 1.8f;

            public static void Spawn(Vector3 at, Color c)
            {
                if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                // Without the built-in font no Z is made; the rest of the mark still shows.
                if (font == null) return;
                GameObject go = new GameObject("RS_SleepZ");
                go.transform.position = at;
                Z z = go.AddComponent<Z>();
                z.text = go.AddComponent<TextMesh>();
                z.text.text = "Z";
                z.text.font = font;
                z.text.fontSize = 64;
                z.text.characterSize = 0.035f;
                z.text.anchor = TextAnchor.MiddleCenter;
                z.text.fontStyle = FontStyle.Bold;
                // The text mesh needs the font's material to draw its glyphs.
                go.GetComponent<MeshRenderer>().material = font.material;
                // The letter is 45% of the way from the given colour toward white.
                z.col = Color.Lerp(c, Color.white, 0.45f);
                z.text.color = z.col;
                z.born = Time.time;
                z.from = at;
                z.drift = new Vector3(Random.Range(-0.35f, 0.35f), 0f, Random.Range(-0.35f, 0.35f));
            }

            private void LateUpdate()
            {
                // p is the fraction of life used, from 0 at spawn to 1 at 1.8 seconds.
                float p = (Time.time - born) / Life;
                if (p >= 1f) { Destroy(gameObject); return; }
                // Rises 0.9 m over its life, moves by its random drift of up to 0.35 m on each
                // flat axis, and sways 0.08 m side to side.
                transform.position = from + Vector3.up * (p * 0.9f) + drift * p
                    + Vector3.right * Mathf.Sin(p * 6f) * 0.08f;
                transform.localScale = Vector3.one * Mathf.Lerp(0.6f, 1.4f, p);
                Camera cam = Camera.main;
                // Points the letter along the line from the camera, so it keeps facing the viewer.
                if (cam != null) transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
                // Alpha fades in over the first 20% of life and out over the rest; at p = 0.1 it
                // is 0.5, and at p = 0.6 it is 1 - 0.4/0.8 = 0.5.
                text.color = new Color(col.r, col.g, col.b, p < 0.2f ? p / 0.2f : 1f - (p - 0.2f) / 0.8f);
            }
        }
    }
}
