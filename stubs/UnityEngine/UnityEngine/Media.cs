// Stand-in for the Unity engine (namespace UnityEngine): audio, asset bundles, resources, images and screenshots.
// Plain: an AudioSource holds its settings and whether it plays (nothing is heard); asset bundles load only from a
// file that exists and then hold no assets (the mod's bundles are not in this repository).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioType { VORBIS = 14 }
    public enum AudioDataLoadState { Unloaded = 0, Loaded = 2, Failed = 3 }
    public enum AudioClipLoadType { DecompressOnLoad = 0 }
    public enum AudioRolloffMode { Linear = 1 }

    /// <summary>A sound. The stand-in decodes no audio, so a clip has no samples.</summary>
    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
        public int samples { get; internal set; }
        public int channels { get; internal set; }
        public int frequency { get; internal set; }
        public AudioDataLoadState loadState { get; internal set; } = AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType { get; internal set; } = AudioClipLoadType.DecompressOnLoad;
        public bool LoadAudioData() { if (loadState == AudioDataLoadState.Unloaded) loadState = AudioDataLoadState.Loaded; return true; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool bypassReverbZones { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public float time { get; set; }
        /// <summary>True from Play until Stop (a clip never runs out, since nothing plays).</summary>
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = clip != null; time = 0f; }
    }

    /// <summary>A bundle of assets read from a file; the stand-in reads none out of it.</summary>
    public class AssetBundle : Object
    {
        /// <summary>Null when the file is missing, as in Unity.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) { Debug.LogError("Unable to open archive file: " + path); return null; }
            return new AssetBundle { name = Path.GetFileName(path) };
        }
        public T LoadAsset<T>(string name) where T : Object => null;
    }

    public static class Resources
    {
        /// <summary>Every object of a type, inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Find(typeof(T), true).OfType<T>().ToArray();

        private static readonly Dictionary<string, Object> s_Builtin = new Dictionary<string, Object>();
        /// <summary>Unity's built-in resources (the default font): a plain object of the type, one per path.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!s_Builtin.TryGetValue(path, out Object o) || !(o is T))
            {
                var t = (T)Activator.CreateInstance(typeof(T), true);
                t.name = Path.GetFileNameWithoutExtension(path);
                s_Builtin[path] = o = t;
            }
            return (T)o;
        }
    }

    /// <summary>There is no screen to capture: a screenshot writes no file.</summary>
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) { }
    }

    /// <summary>
    /// Image files into textures. The stand-in reads a PNG's size from its header and gives the texture that size;
    /// the pixels are not decoded (nothing draws them). Other formats are not read.
    /// </summary>
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < sig.Length; i++) if (data[i] != sig[i]) return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            return tex.Reinitialize(w, h);
        }
    }
}
