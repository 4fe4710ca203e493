/*
 * Loads PNG files from an Icons folder next to the plugin. The file name is given without its
 * extension, and the result is returned as a texture or as a centred sprite. A missing file logs a
 * warning and yields null or the caller's fallback.
 */
using System.IO;
using UnityEngine;

namespace EvriNia.Survivors.Rei
{
    // Icon PNGs live in an Icons folder beside the plugin, loaded at runtime.
    public static class ReiIcons
    {
        private static string Dir => Path.Combine(Path.GetDirectoryName(HenryPlugin.instance.Info.Location), "Icons");

        public static Texture2D Tex(string name)
        {
            string path = Path.Combine(Dir, name + ".png");
            if (!File.Exists(path)) { Log.Warning("[Rei] missing icon " + path); return null; }
            // The 2×2 size is only a placeholder, because LoadImage resizes the texture to match
            // the PNG. Clamp wrap stops the edges from bleeding at the borders.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(t, File.ReadAllBytes(path));
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = name;
            return t;
        }

        public static Sprite Sprite(string name, Sprite fallback = null)
        {
            Texture2D t = Tex(name);
            if (!t) return fallback;
            // The pivot is centred, at 100 pixels per unit.
            return UnityEngine.Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
