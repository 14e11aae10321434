// Stand-in for Jotunn.Utils.AssetUtils: loading a texture from an image file.
using System.IO;
using UnityEngine;

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        /// <summary>
        /// Loads an image file into a new texture; a relative path is taken from BepInEx's plugins folder.
        /// A missing or unreadable file gives null.
        /// </summary>
        public static Texture2D LoadTexture(string texturePath, bool relativePath = true)
        {
            string path = relativePath ? Path.Combine(BepInEx.Paths.PluginPath, texturePath) : texturePath;
            if (!File.Exists(path)) return null;
            var texture = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(path) };
            return ImageConversion.LoadImage(texture, File.ReadAllBytes(path)) ? texture : null;
        }
    }
}
