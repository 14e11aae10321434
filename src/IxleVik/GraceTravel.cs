/*
 * Provides map fast-travel between discovered Sites of Grace and a floating marker over a dropped
 * grave. Begin arms a one-shot flag. While it is set, Harmony prefixes on the minimap's left and
 * double click, plus a pad confirm seen in Tick, send the pointed screen position to PickAt.
 * PickAt finds the nearest discovered grace and calls Travel to teleport. Tick must run each frame
 * for the pad pick and the disarm on map close to happen. GraveGlow, built through Create, hangs
 * up to two orbs under a pivot; LateUpdate turns, scales, lays out and fades them, and Recover
 * detaches the marker, bursts it and lets it destroy itself.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IxleVik
{
    /// <summary>
    /// Map fast-travel between Sites of Grace the player has discovered. In Elden Ring mode
    /// Begin arms a one-shot flag; while it is armed, a map click (or the pad's confirm) on a
    /// discovered grace travels there instead of acting on the map.
    /// </summary>
    public static class GraceTravel
    {
        /// <summary>
        /// The one-shot arm read by both click prefixes and by Tick. It is cleared by Travel, by an
        /// exception in PickAt, or by Tick once the map is closed.
        /// </summary>
        public static bool Active { get; private set; }
        /// <summary>
        /// The Time.time of the last Begin. Tick ignores a pad confirm in the first 0.3 s and waits
        /// 0.6 s before treating a closed map as an abandoned pick.
        /// </summary>
        private static float since;
        /// <summary>
        /// Handles to non-public Minimap members, resolved once when the class is first used.
        /// PickAt falls back to a 100-unit slop when the radius property handle is null.
        /// </summary>
        private static readonly MethodInfo ScreenToWorld =
            AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
        private static readonly PropertyInfo PinRadius =
            AccessTools.Property(typeof(Minimap), "PinInteractRadius");

        /// <summary>
        /// Each precondition returns before anything is armed, in this order: a local player and a
        /// minimap exist, Elden Ring mode is on, and the player can teleport. Travel repeats the
        /// teleport check at pick time.
        /// </summary>
        public static void Begin()
        {
            Player player = Player.m_localPlayer;
            if (player == null || Minimap.instance == null) { return; }
            if (!Plugin.EldenRingMode.Value) { return; }
            if (!player.IsTeleportable()) { player.Message(MessageHud.MessageType.Center, "You can't travel while carrying ore or metals"); return; }
            LevelScreen.Hide();   // the rune screen over a fullscreen map eats every click
            Active = true;
            since = Time.time;
            // Points the map at the player, so a pad pick at the screen centre starts from where
            // the player stands.
            Minimap.instance.ShowPointOnMap(player.transform.position);
            player.Message(MessageHud.MessageType.Center,
                RhPadUsing
                    ? RuneheimCore.RhPad.Say("Move the map onto a Site of Grace and press {A} to travel there")
                    : "Click a Site of Grace to travel there");
        }

        // Confirm on a pad: picks the grace at the map's centre, the same as a click there.
        public static void Tick()
        {
            // A pad pick needs all of these: the arm set for more than 0.3 s, the map open, the
            // pad in use, and Confirm pressed.
            if (Active && Time.time - since > 0.3f && Minimap.IsOpen() && RhPadUsing && RuneheimCore.RhPad.Down(RuneheimCore.RhPad.Button.Confirm) && Minimap.instance != null)
            {
                // This is the screen centre in pixels; for example, 1920×1080 gives (960, 540).
                PickAt(Minimap.instance, new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
            }
            // Map closed without a pick: drop the arm, and bring the rest screen back if resting.
            if (Active && Time.time - since > 0.6f && !Minimap.IsOpen())
            {
                // If the map is closed 0.2 s after arming, the arm is still kept until 0.6 s have
                // passed.
                Active = false;
                // Begin hid the level screen. When the player is still resting at a grace, it is
                // reopened here in its at-grace form.
                if (GraceRest.Active) { LevelScreen.Open(atGrace: true); }
            }
        }

        /// <summary>Pick whichever grace is near a map point and travel - one codepath for
        /// the click and the pad's confirm.</summary>
        private static void PickAt(Minimap __instance, Vector2 screen)
        {
            // Any exception here, such as a failed reflective invoke or unboxing, is logged and
            // disarms travel.
            try
            {
                // The screen point becomes a Vector3 with z = 0, and the boxed result is unboxed
                // to the world point under it.
                Vector3 world = (Vector3)ScreenToWorld.Invoke(__instance, new object[] { (Vector3)screen });
                // The allowed miss distance is 1.5 times the pin radius; for example, a radius of
                // 20 gives 30 world units.
                float slop = PinRadius != null ? (float)PinRadius.GetValue(__instance, null) * 1.5f : 100f;
                Vector3 grace = Vector3.zero;
                float best = float.MaxValue;
                // A linear scan for the nearest grace measured in the XZ plane only, so height
                // differences are ignored. With no discovered graces, best stays float.MaxValue
                // and the miss message is shown.
                foreach (Vector3 g in SoulsData.DiscoveredGraces())
                {
                    float d = new Vector2(g.x - world.x, g.z - world.z).magnitude;
                    // The strict < keeps the first of two equally near graces.
                    if (d < best) { best = d; grace = g; }
                }

                if (best <= slop)
                {
                    // This check uses the full 3D distance. Here and in the miss branch Active
                    // stays set, so the player can pick again without re-arming.
                    if (Player.m_localPlayer != null && Vector3.Distance(grace, Player.m_localPlayer.transform.position) < 8f)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "You are already here");
                    }
                    else { Travel(grace); }
                }
                else
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        RhPadUsing ? "Move onto a Site of Grace you have discovered"
                                   : "Click a Site of Grace you have discovered");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Map travel failed: " + e);
                Active = false;
            }
        }

        // Only while the one-shot is armed - everywhere else the map behaves.
        [HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
        internal static class DoubleClickPatch
        {
            /// <summary>
            /// In Harmony a false prefix result skips the original method, so double clicks do
            /// nothing only while armed.
            /// </summary>
            private static bool Prefix() { return !Active; }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        internal static class ClickPatch
        {
            /// <summary>
            /// While armed, the left click is consumed and turned into a pick at the pointer.
            /// Otherwise the original handler runs unchanged.
            /// </summary>
            private static bool Prefix(Minimap __instance)
            {
                if (!Active) { return true; }
                PickAt(__instance, ZInput.pointerPosition);
                return false;
            }
        }

        /// <summary>
        /// Any exception from reading the pad state counts as no pad, so the prompts fall back to
        /// the mouse wording.
        /// </summary>
        private static bool RhPadUsing
        {
            get
            {
                try { return RuneheimCore.RhPad.Using; }
                catch { return false; }
            }
        }

        /// <summary>Teleport to a Site of Grace, two metres out from its centre in a random direction.</summary>
        private static void Travel(Vector3 grace)
        {
            // Active is cleared first, so every early return below still leaves travel disarmed.
            Player player = Player.m_localPlayer;
            Active = false;
            if (player == null) { return; }
            if (!Plugin.EldenRingMode.Value) { return; }
            // Resting ends before the teleport check, so a refused travel still ends the rest.
            GraceRest.End();
            if (!player.IsTeleportable()) { player.Message(MessageHud.MessageType.Center, "You can't travel while carrying ore or metals"); return; }
            // Switches the map to small mode before teleporting.
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            // The landing point is a random yaw, 2 m out and 0.5 m up. For example, a yaw of 90°
            // turns forward into (1,0,0), giving grace + (2, 0.5, 0).
            Vector3 dest = grace + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * 2f + Vector3.up * 0.5f;
            // The player keeps their current facing.
            player.TeleportTo(dest, player.transform.rotation, true);
            Plugin.Log.LogInfo("Traveled to " + SoulsData.GraceDisplayName(grace));
        }
    }

    /// <summary>
    /// A grave's marker: one floating orb per dropped pool (gold runes, blue craft runes),
    /// each with its amount as a number, a glow, rising sparks, a swirl and a light.
    /// </summary>
    public class GraveGlow : MonoBehaviour
    {
        /// <summary>
        /// Used for the particles and the light, and lightened 55% toward white for the number.
        /// </summary>
        public static readonly Color RuneGold = new Color(1f, 0.78f, 0.36f, 1f);
        public static readonly Color CraftBlue = new Color(0.6f, 0.82f, 1f, 1f);
        /// <summary>Height of the orbs above the grave.</summary>
        private const float Height = 1.9f;
        /// <summary>Gap between the two orbs (scales with distance like the numbers).</summary>
        private const float Gap = 0.35f;
        /// <summary>
        /// Full visibility up to 60 m and none beyond 80 m, linear in between; for example, 70 m
        /// gives 0.5.
        /// </summary>
        private const float FadeNear = 60f, FadeFar = 80f;
        private const float MinWidth = 0.3f;                 // so a zero amount still has something to look at
        /// <summary>
        /// Added to the typeset text width to get an orb's layout width.
        /// </summary>
        private const float PadX = 0.12f;
        /// <summary>
        /// One pool's objects and sizes. Width is the unscaled layout width, TextH the text height,
        /// and Phase offsets the bob and flicker.
        /// </summary>
        private class Orb
        {
            public Transform Root;
            public Light Light;
            public TMPro.TextMeshPro Text;
            public ParticleSystem Core, Sparks, Swirl;
            public Color Colour;
            public float Phase, Width, TextH;
        }
        /// <summary>
        /// Each orb is null when its amount is not above zero. LateUpdate, Tick and Recover all
        /// skip null orbs.
        /// </summary>
        private Orb runes, craft;
        private Transform pivot;
        /// <summary>
        /// Visibility multiplier: it follows distance until Recover sets leaving, then ramps to
        /// zero. gone makes sure the delayed Destroy is scheduled once.
        /// </summary>
        private float fade = 1f;
        private bool leaving, gone;

        /// <summary>
        /// The holder keeps its local pose under the grave, so it moves with the grave until
        /// Recover detaches it.
        /// </summary>
        public static GraveGlow Create(Transform parent, long runeAmount, long craftAmount)
        {
            GameObject holder = new GameObject("IxleVik_GraveGlow");
            holder.transform.SetParent(parent, false);
            var g = holder.AddComponent<GraveGlow>();
            g.Build(runeAmount, craftAmount);
            return g;
        }

        private void Build(long runeAmount, long craftAmount)
        {
            // Only the pivot is yawed toward the camera, so the orbs' local x offsets stay side by
            // side on screen.
            pivot = new GameObject("Orbs").transform;
            pivot.SetParent(transform, false);
            pivot.localPosition = Vector3.up * Height;

            Material mat = SiteOfGrace.SparkMaterial();
            float phase = 0f;
            if (runeAmount > 0) { runes = MakeOrb("Runes", runeAmount, RuneGold, mat, phase); }
            // The craft orb's 1.7 phase offset makes the two orbs bob and flicker out of step.
            if (craftAmount > 0) { craft = MakeOrb("CraftRunes", craftAmount, CraftBlue, mat, phase + 1.7f); }
        }

        /// <summary>
        /// The text is built first because the glow, spark and swirl sizes all derive from its
        /// typeset width and height.
        /// </summary>
        private Orb MakeOrb(string name, long amount, Color colour, Material mat, float phase)
        {
            var o = new Orb { Colour = colour, Phase = phase };
            o.Root = new GameObject(name).transform;
            o.Root.SetParent(pivot, false);

            // Billboarded number (faces the camera in LateUpdate).
            var textGo = new GameObject("IxleVik_GraveNumber");
            textGo.transform.SetParent(o.Root, false);
            o.Text = textGo.AddComponent<TMPro.TextMeshPro>();
            TMPro.TMP_FontAsset font = DefaultFont();
            if (font != null) { o.Text.font = font; }
            // N0 with the invariant culture groups thousands with commas; for example, 12345
            // becomes "12,345".
            o.Text.text = amount.ToString("N0", Ci);
            o.Text.fontSize = 3.2f;
            o.Text.alignment = TMPro.TextAlignmentOptions.Center;
            o.Text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            o.Text.color = Color.Lerp(colour, Color.white, 0.55f);
            o.Text.outlineWidth = 0.22f;
            o.Text.outlineColor = new Color32(20, 14, 6, 230);   // dark, so it reads against the glow
            // Forces layout now so preferredWidth and preferredHeight describe the new text before
            // anything is sized from them.
            o.Text.ForceMeshUpdate();
            float tw = Mathf.Max(0.2f, o.Text.preferredWidth);
            float th = Mathf.Max(0.2f, o.Text.preferredHeight);
            o.Text.rectTransform.sizeDelta = new Vector2(tw + 0.2f, th);
            // For example, tw = 1.0 gives a Width of 1.12, and the 0.2 floor gives at least 0.32,
            // which already clears MinWidth.
            o.Width = Mathf.Max(MinWidth, tw + PadX);
            o.TextH = th;
            // A queue of 3600 draws after the default transparent queue (3000).
            o.Text.fontMaterial.renderQueue = 3600;
            var mr = textGo.GetComponent<MeshRenderer>();
            if (mr != null) { mr.sortingOrder = 10; }            // over the particles behind it

            // Without the spark material only the number and the light are made. Core, Sparks and
            // Swirl then stay null, and Refit and Recover check for that.
            if (mat != null)
            {
                o.Core = Particles(o.Root, "Glow", mat);
                var main = o.Core.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.0f);
                main.startSize = new ParticleSystem.MinMaxCurve(o.TextH * 1.3f, o.TextH * 1.7f);
                main.startColor = new Color(colour.r, colour.g, colour.b, 0.09f);
                main.maxParticles = 60;
                var em = o.Core.emission;
                // Emission scales with the text's aspect ratio; for example, tw = 1.0 and th = 0.5
                // give 2 + 6 = 8 particles per second.
                em.rateOverTime = 2f + 3f * tw / th;
                var shape = o.Core.shape;
                shape.shapeType = ParticleSystemShapeType.Box;   // width = the text's
                // The box is narrowed by th because each glow particle is itself 1.3–1.7 text
                // heights wide. For example, 1.0 − 0.5 gives a 0.5-wide box; the 0.02 floor covers
                // text taller than it is wide.
                shape.scale = new Vector3(Mathf.Max(0.02f, tw - th), th * 0.15f, 0.02f);
                var life = o.Core.colorOverLifetime;
                life.enabled = true;
                life.color = FadeInOut(0.35f);
                var core = o.Core.sizeOverLifetime;
                core.enabled = true;
                // Each glow particle grows from 0.7 to 1.15 of its start size, easing in and out.
                core.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.7f, 1f, 1.15f));
                o.Core.Play();

                // Sparks rising off the orb in its colour.
                o.Sparks = Particles(o.Root, "Sparks", mat);
                var sm = o.Sparks.main;
                sm.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.8f);
                sm.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
                sm.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(colour.r, colour.g, colour.b, 0.6f),
                    new Color(colour.r, colour.g, colour.b, 0.85f));
                sm.maxParticles = 160;
                var esm = o.Sparks.emission;
                // For example, a Width of 1.12 gives about 24 sparks per second.
                esm.rateOverTime = 14f + 9f * o.Width;
                var ssh = o.Sparks.shape;
                ssh.shapeType = ParticleSystemShapeType.Box;   // dusts the whole orb, not its middle
                ssh.scale = new Vector3(o.Width, th * 0.6f, 0.1f);
                var vel = o.Sparks.velocityOverLifetime;
                vel.enabled = true;
                // World-space velocity makes sparks rise straight up, whatever the pivot's yaw.
                vel.space = ParticleSystemSimulationSpace.World;
                vel.x = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
                vel.z = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
                vel.y = new ParticleSystem.MinMaxCurve(0.35f, 0.8f);
                var sl = o.Sparks.colorOverLifetime;
                sl.enabled = true;
                sl.color = FadeInOut(0.15f);
                var ssz = o.Sparks.sizeOverLifetime;
                ssz.enabled = true;
                ssz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));
                var flare = SoulsFx.Flare();
                if (flare != null)
                {
                    o.Sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial = flare;
                    SoulsFx.Twinkle(o.Sparks, 2.4f);
                }
                o.Sparks.Play();

                // The swirl behind the number, tinted to the orb.
                var swirlMat = SoulsFx.Additive("rs_fx_swirl");
                if (swirlMat != null)
                {
                    o.Swirl = Particles(o.Root, "Swirl", swirlMat);
                    var wm = o.Swirl.main;
                    // Unlike the world-space glow and sparks, the swirl simulates locally, so it
                    // follows the orb's bob and scale.
                    wm.simulationSpace = ParticleSystemSimulationSpace.Local;
                    wm.startLifetime = new ParticleSystem.MinMaxCurve(3f, 4f);
                    wm.startSize = new ParticleSystem.MinMaxCurve(o.TextH * 2.6f, o.TextH * 3.2f);
                    // 6.283 is about 2π radians, so each swirl starts at a random full-turn
                    // rotation.
                    wm.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.283f);
                    wm.startColor = new Color(colour.r, colour.g, colour.b, 0.16f);
                    wm.maxParticles = 4;
                    var ems = o.Swirl.emission;
                    ems.rateOverTime = 0.8f;
                    var wsh = o.Swirl.shape;
                    wsh.enabled = false;   // centred on the orb
                    var rot = o.Swirl.rotationOverLifetime;
                    rot.enabled = true;
                    // Both bounds are negative, so every swirl spins the same way at 0.3–0.5
                    // radians per second.
                    rot.z = new ParticleSystem.MinMaxCurve(-0.5f, -0.3f);
                    var wl = o.Swirl.colorOverLifetime;
                    wl.enabled = true;
                    wl.color = FadeInOut(0.4f);
                    SoulsFx.RandomTile(o.Swirl, 2);
                    // A higher sorting fudge sorts the swirl behind the other transparent
                    // particles.
                    o.Swirl.GetComponent<ParticleSystemRenderer>().sortingFudge = 10f;
                    o.Swirl.Play();
                }
            }

            var lg = new GameObject("Light");
            lg.transform.SetParent(o.Root, false);
            // The intensity set here is overwritten every frame by Tick.
            o.Light = lg.AddComponent<Light>();
            o.Light.type = LightType.Point;
            o.Light.color = colour;
            o.Light.range = 5f;
            o.Light.intensity = 0.9f;
            o.Light.shadows = LightShadows.None;
            return o;
        }

        /// <summary>
        /// Stops and clears the freshly added system so the callers can configure it before calling
        /// Play. Hierarchy scaling makes the Root's localScale, set in Tick, scale the particles
        /// too.
        /// </summary>
        private static ParticleSystem Particles(Transform parent, string name, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startSpeed = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            return ps;
        }

        /// <summary>
        /// Alpha is 0 at birth, 1 at inAt, 0.7 at 65% of the lifetime, and 0 at death. The colour
        /// keys are white, so each system's start colour tint is kept.
        /// </summary>
        private static Gradient FadeInOut(float inAt)
        {
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, inAt), new GradientAlphaKey(0.7f, 0.65f), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        /// <summary>
        /// Formatting with the invariant culture keeps the number's separators the same on every
        /// machine.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Ci = System.Globalization.CultureInfo.InvariantCulture;
        private static TMPro.TMP_FontAsset font;
        /// <summary>
        /// Tries the message HUD's font, then any loaded font whose name contains "Norse", then
        /// TextMeshPro's default. Only a non-null result is cached, so a null result is looked up
        /// again on the next call.
        /// </summary>
        private static TMPro.TMP_FontAsset DefaultFont()
        {
            if (font != null) { return font; }
            try
            {
                if (MessageHud.instance != null && MessageHud.instance.m_messageText != null &&
                    MessageHud.instance.m_messageText.font != null)
                { return font = MessageHud.instance.m_messageText.font; }
            }
            catch (Exception e)
            {
                RhSafe.Swallowed(e);
            }
            foreach (TMPro.TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>())
            {   // a Norse font, if one is loaded
                if (f != null && f.name.IndexOf("Norse", StringComparison.OrdinalIgnoreCase) >= 0) { font = f; break; }
            }
            return font = font ?? TMPro.TMP_Settings.defaultFontAsset;
        }

        private void LateUpdate()
        {
            Camera cam = Utils.GetMainCamera();
            if (cam == null || pivot == null) { return; }
            Vector3 toCam = cam.transform.position - pivot.position;
            toCam.y = 0f;
            // Yaw only. The rotation is skipped when the camera is within about 3 cm horizontally,
            // where the direction would be unstable.
            if (toCam.sqrMagnitude > 0.001f) { pivot.rotation = Quaternion.LookRotation(-toCam.normalized, Vector3.up); }

            float dist = Vector3.Distance(cam.transform.position, pivot.position);
            // For example, 28 m gives a scale of 2; anything under 14 m stays at 1, and anything
            // beyond 42 m is capped at 3.
            float scale = Mathf.Clamp(dist / 14f, 1f, 3f);
            float live = 1f - Mathf.InverseLerp(FadeNear, FadeFar, dist);
            // Once leaving, distance is ignored and fade drops 1.6 per second, so a full fade
            // takes about 0.63 s.
            fade = leaving ? Mathf.MoveTowards(fade, 0f, Time.deltaTime * 1.6f) : live;

            float wr = runes != null ? runes.Width * scale : 0f;
            float wc = craft != null ? craft.Width * scale : 0f;
            float gap = runes != null && craft != null ? Gap * scale : 0f;
            // Centres the pair on the pivot. For example, at scale 1 with wr = 1.12, wc = 0.8 and
            // a gap of 0.35, the total is 2.27, giving centres at −0.575 and +0.735 with 0.35
            // between their edges. A single orb sits at 0.
            float total = wr + gap + wc;
            Tick(runes, cam, scale, -total / 2f + wr / 2f);
            Tick(craft, cam, scale, total / 2f - wc / 2f);

            if (leaving && fade <= 0.001f && !gone)
            {
                gone = true;
                // Destroy is scheduled once; gone stops later frames from scheduling it again.
                Destroy(gameObject, 2.5f);   // out past the last of the fade
            }
        }

        private void Tick(Orb o, Camera cam, float scale, float x)
        {
            if (o == null) { return; }
            float t = Time.time + o.Phase;
            Refit(o);
            o.Root.localScale = Vector3.one * scale;
            // Each orb bobs ±0.08 × scale at 1.3 radians per second, offset by its phase.
            o.Root.localPosition = new Vector3(x, Mathf.Sin(t * 1.3f) * 0.08f * scale, 0f);
            // The light flickers between 0.6 and 1.0 times fade.
            o.Light.intensity = fade * (0.8f + 0.2f * Mathf.Sin(t * 2.2f));
            // The number copies the camera's full rotation, including pitch, while the pivot only
            // yaws.
            o.Text.transform.rotation = cam.transform.rotation;
            Color c = o.Text.color; c.a = fade; o.Text.color = c;   // the number fades with it
        }

        /// <summary>Keep the text-derived sizes (text box, particle shapes, emission and sizes)
        /// in step with the typeset width: a cheap compare per frame, a full refit only when the
        /// width actually changed.</summary>
        private static void Refit(Orb o)
        {
            float tw = Mathf.Max(0.2f, o.Text.preferredWidth);
            float width = Mathf.Max(MinWidth, tw + PadX);
            // A change under 0.05 in layout width skips the refit, so tiny typesetting jitter
            // costs only this compare.
            if (Mathf.Abs(width - o.Width) < 0.05f) { return; }
            o.Width = width;
            // Keeps the box height set in Build and only widens or narrows it.
            o.Text.rectTransform.sizeDelta = new Vector2(tw + 0.2f, o.Text.rectTransform.sizeDelta.y);
            float th = Mathf.Max(0.2f, o.Text.preferredHeight);
            o.TextH = th;
            if (o.Core != null)
            {
                var shape = o.Core.shape;
                shape.scale = new Vector3(Mathf.Max(0.02f, tw - th), th * 0.15f, 0.02f);
                var em = o.Core.emission;
                em.rateOverTime = 2f + 3f * tw / th;
                var main = o.Core.main;
                main.startSize = new ParticleSystem.MinMaxCurve(th * 1.3f, th * 1.7f);
            }
            if (o.Swirl != null)
            {
                var main = o.Swirl.main;
                main.startSize = new ParticleSystem.MinMaxCurve(th * 2.6f, th * 3.2f);
            }
            if (o.Sparks != null)
            {
                var shape = o.Sparks.shape;
                shape.scale = new Vector3(width, th * 0.6f, 0.1f);
                var em = o.Sparks.emission;
                em.rateOverTime = 14f + 9f * width;
            }
        }

        /// <summary>The grave was recovered: emission stops, a last burst of sparks rises,
        /// and the marker fades out and destroys itself.</summary>
        public void Recover()
        {
            // Repeated calls do nothing after the first.
            if (leaving) { return; }
            leaving = true;
            // Keeping the world position leaves the marker in place when it is unparented.
            transform.SetParent(null, true);   // world space, so it outlives the grave
            foreach (Orb o in new[] { runes, craft })
            {
                // Orbs without particle systems, and missing orbs, are skipped; they still fade
                // through Tick.
                if (o?.Sparks == null) { continue; }
                var emc = o.Core.emission;
                emc.enabled = false;
                if (o.Swirl != null) { var sm = o.Swirl.emission; sm.enabled = false; }
                var sEm = o.Sparks.emission;
                sEm.enabled = false;
                var sMain = o.Sparks.main;
                // Raises maxParticles to 300.
                sMain.maxParticles = 300;              // room for the final burst
                // applyShapeToPosition spreads the burst over the sparks' box shape instead of its
                // centre.
                var burstParams = new ParticleSystem.EmitParams { applyShapeToPosition = true };
                // The burst size grows with width; for example, a Width of 1.12 gives 70 + 33 =
                // 103 sparks.
                for (int i = 0; i < 70 + (int)(30f * o.Width); i++)
                {
                    burstParams.velocity = new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), UnityEngine.Random.Range(1.5f, 3.5f), UnityEngine.Random.Range(-0.6f, 0.6f));
                    o.Sparks.Emit(burstParams, 1);
                }
            }
        }
    }
}
