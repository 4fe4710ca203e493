// Stand-in for the Unity engine (not the real library): only what the plug-in calls, written from its calls.
// Materials, shaders, textures and sprites hold what they are given.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<int, string> idNames = new Dictionary<int, string>();
        // Property names this shader declares (the host may fill them); Material.HasProperty answers from them.
        public readonly HashSet<string> properties = new HashSet<string>();
        /// <summary>
        /// Any name gives a shader here, made on first request and then reused; Unity returns null
        /// when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out var s)) found[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            int id = Animator.StringToHash(name);
            idNames[id] = name;
            return id;
        }
        internal static string NameOf(int id) => idNames.TryGetValue(id, out var n) ? n : "#" + id;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(int id, Color value) => values[Shader.NameOf(id)] = value;
    }

    public class Material : Object
    {
        // Properties by name; int ids map back to names through Shader.PropertyToID.
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        T Get<T>(string n) => values.TryGetValue(n, out var v) && v is T t ? t : default;
        public readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader;
        public int renderQueue = -1;
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
        }
        /// <summary>
        /// A name that was only set on the material counts here too; Unity answers from the
        /// shader's properties alone.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(name) || (shader && shader.properties.Contains(name));
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => Get<float>(name);
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => Get<Color>(name);
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name);
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => Get<Vector2>("_MainTex_Offset"); set => values["_MainTex_Offset"] = value; }
        public Vector2 mainTextureScale { get => values.ContainsKey("_MainTex_Scale") ? Get<Vector2>("_MainTex_Scale") : Vector2.one; set => values["_MainTex_Scale"] = value; }
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public TextureFormat format;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.format = format; Reinitialize(width, height);
        }
        internal void Reinitialize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        int Index(int x, int y)
        {
            // Out-of-range coordinates follow the wrap mode, as a sampler would.
            if (wrapMode == TextureWrapMode.Clamp) { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); }
            else { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            return y * width + x;
        }
        public void SetPixel(int x, int y, Color c) => pixels[Index(x, y)] = c;
        public Color GetPixel(int x, int y) => pixels[Index(x, y)];
        public void SetPixels(Color[] colors) { if (colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, pixels, pixels.Length); }
        // Pixels are used as they are set; there is no GPU copy to upload.
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    public static class ImageConversion
    {
        // Reads the PNG header's size; the pixels stay blank (nothing in the plug-in reads them back).
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Reinitialize(w, h);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture ? texture.name : "" };
    }

    public static class Graphics
    {
        public struct DrawMeshCall
        {
            public Mesh mesh; public Matrix4x4 matrix; public Material material; public int layer; public Camera camera;
            public int submeshIndex; public MaterialPropertyBlock properties; public Rendering.ShadowCastingMode castShadows; public bool receiveShadows;
        }
        public static DrawMeshCall lastDrawMesh;
        public static int drawMeshCount;
        /// <summary>
        /// Nothing is drawn: the stub counts calls and keeps only the latest one's arguments, where
        /// Unity queues the mesh to be rendered.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, Rendering.ShadowCastingMode castShadows, bool receiveShadows)
        {
            drawMeshCount++;
            lastDrawMesh = new DrawMeshCall { mesh = mesh, matrix = matrix, material = material, layer = layer, camera = camera,
                submeshIndex = submeshIndex, properties = properties, castShadows = castShadows, receiveShadows = receiveShadows };
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CullMode { Off, Front, Back }
}
