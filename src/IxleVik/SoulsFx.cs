/*
 * Builds additive particle materials from PNG files in an "fx" folder beside the plugin, caching
 * each one by name. Also provides helpers that make a ParticleSystem show one random tile of a
 * horizontal sheet, or spin with an enlarged start size.
 */
using System.IO;
using System.Reflection;
using UnityEngine;

namespace IxleVik
{
    internal static class SoulsFx
    {
        private static readonly System.Collections.Generic.Dictionary<string, Material> mats =
            new System.Collections.Generic.Dictionary<string, Material>();
        /// <summary>
        /// Resolved by reflection; when the type or method cannot be found this stays null and
        /// Additive yields no material.
        /// </summary>
        private static readonly MethodInfo LoadImage = System.Type
            .GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
            ?.GetMethod("LoadImage", new System.Type[] { typeof(Texture2D), typeof(byte[]) });

        /// <summary>
        /// A cached material is reused. A cached null or destroyed material fails the check, so a
        /// failed load is retried on each call, and any exception only logs a warning.
        /// </summary>
        public static Material Additive(string name)
        {
            Material m;
            if (mats.TryGetValue(name, out m) && m != null) return m;
            m = null;
            try
            {
                string dir = System.IO.Path.GetDirectoryName(Plugin.Instance.Info.Location);
                string file = System.IO.Path.Combine(dir, "fx", name + ".png");
                Shader s = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive");
                if (File.Exists(file) && s != null && LoadImage != null)
                {
                    var t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name };
                    t.wrapMode = TextureWrapMode.Clamp;
                    LoadImage.Invoke(null, new object[] { t, File.ReadAllBytes(file) });
                    m = new Material(s) { name = name, mainTexture = t };
                    if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Effect art " + name + ": " + e.Message);
            }
            mats[name] = m;
            return m;
        }

        public static Material Flare() { return Additive("rs_fx_flare"); }

        /// <summary>
        /// With frameOverTime at 0 each particle holds its start frame, picked from 0 to
        /// tiles-0.01; with 4 tiles that range floors to frames 0 through 3, one whole tile each.
        /// </summary>
        public static void RandomTile(ParticleSystem ps, int tiles)
        {
            var s = ps.textureSheetAnimation;
            s.enabled = true;
            s.numTilesX = tiles;
            s.numTilesY = 1;
            s.animation = ParticleSystemAnimationType.WholeSheet;
            s.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            s.startFrame = new ParticleSystem.MinMaxCurve(0f, tiles - 0.01f);
            s.cycleCount = 1;
        }

        /// <summary>
        /// Start size is scaled only when it is a constant or two constants; other curve modes are
        /// left alone. Each particle also gets a random start angle within a full turn and a spin
        /// between -1.2 and 1.2 per second.
        /// </summary>
        public static void Twinkle(ParticleSystem ps, float sizeMult = 2.4f)
        {
            var main = ps.main;
            var sz = main.startSize;
            if (sz.mode == ParticleSystemCurveMode.TwoConstants)
                main.startSize = new ParticleSystem.MinMaxCurve(sz.constantMin * sizeMult, sz.constantMax * sizeMult);
            else if (sz.mode == ParticleSystemCurveMode.Constant)
                main.startSize = sz.constant * sizeMult;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.283f);
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-1.2f, 1.2f);
        }
    }
}
