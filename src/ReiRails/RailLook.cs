using UnityEngine;
using UnityEngine.AddressableAssets;
using RoR2;

namespace ReiRails
{
    // Material factory for rail nodes / trails. Everything runs on the vanilla
    // matGenericFlash material fed procedural alpha gradient textures so
    // additive blending reads as glow, not flat paint. Every call returns a
    // fresh Material instance.
    public static class RailLook
    {
        static Material src;
        static Texture2D soft, ramp, dash;
        static Shader hg;
        static Texture2D white;
        static Mesh sphere;

        public static Material Material(Color c)
        {
            // Built only on the first call after a successful load. If the load fails, src stays
            // null and every call retries the load and returns null, so callers must handle null.
            if (!src)
            {
                // Soft gradient <tex>, linear remap ramp, _Cloud1/_Cloud2
                // nulled (no grid overlay), tint color = c.
                try
                {
                    src = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matGenericFlash.mat").WaitForCompletion();
                }
                catch { }
                if (!src) return null;
                soft = new Texture2D(64, 64, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
                for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
                {
                    // d is distance from the texture's vertical center: about 0.02 at the middle
                    // rows and 0.98 at the top and bottom rows. Alpha varies along y only.
                    float d = Mathf.Abs((y + 0.5f) / 32f - 1f);
                    float r = Mathf.Clamp01(1f - d);
                    // Eases the falloff, e.g. r=0.5 gives 0.25*0.8=0.2 and r=1 stays 1, so the
                    // glow stays tight around the center line.
                    r = r * r * (0.6f + 0.4f * r);
                    soft.SetPixel(x, y, new Color(1, 1, 1, r));
                }
                soft.Apply(true);
                ramp = new Texture2D(256, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                // Identity ramp (k = x/255), so _RemapTex leaves the source alpha unchanged.
                for (int x = 0; x < 256; x++) { float k = x / 255f; ramp.SetPixel(x, 0, new Color(k, k, k, k)); }
                ramp.Apply();
            }
            // A new instance per call, so tinting one never changes another.
            var m = new Material(src) { mainTexture = soft };
            if (m.HasProperty("_RemapTex")) m.SetTexture("_RemapTex", ramp);
            if (m.HasProperty("_Cloud1Tex")) m.SetTexture("_Cloud1Tex", null);
            if (m.HasProperty("_Cloud2Tex")) m.SetTexture("_Cloud2Tex", null);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            return m;
        }

        // Solid lit material on HGStandard with an emissive drive; falls back
        // to Material() when the shader can't be loaded.
        public static Material Solid(Color c, float glow = 1f)
        {
            // Cached after the first success; a failed load is retried on the next call.
            if (!hg) hg = LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard");
            if (!hg) return Material(c);
            var m = new Material(hg);
            // Lighten so the ball-end reads brighter than the glowing rails
            // instead of flat base color.
            m.SetColor("_Color", Color.Lerp(c, Color.white, 0.75f));
            m.SetFloat("_Smoothness", 0.85f);
            m.SetFloat("_SpecularStrength", 0.6f);
            // Flat white _EmTex so the emission is uniform, scaled by _EmColor
            // (color × glow); _EmPower stays a neutral 1.
            if (!white) { white = new Texture2D(4, 4); var px = new Color[16]; for (int i = 0; i < 16; i++) px[i] = Color.white; white.SetPixels(px); white.Apply(); }
            m.SetTexture("_EmTex", white);
            // With glow=1, emission is 0.55 of the color, e.g. (1,0.5,0) gives (0.55,0.275,0).
            m.SetColor("_EmColor", c * 0.55f * glow);
            m.SetFloat("_EmPower", 1f);
            return m;
        }

        // Flow ribbon: same material as Material() at 0.85 alpha, with a
        // repeating texture holding one hot spot near the leading edge and a
        // fading tail after it, feathered toward the ribbon's edges.
        public static Material Flow(Color c)
        {
            var m = Material(new Color(c.r, c.g, c.b, 0.85f));
            if (!m) return null;
            if (!dash)
            {
                dash = new Texture2D(64, 32, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
                for (int y = 0; y < 32; y++) for (int x = 0; x < 64; x++)
                {
                    float u = x / 63f;
                    // y spans 32 rows, so the half-height is 16.
                    float v = Mathf.Abs((y + 0.5f) / 16f - 1f); // 0 center → 1 edge
                    // Peaks at u=0.12 and is zero outside 0.02 to 0.22.
                    float core = Mathf.Clamp01(1f - Mathf.Abs(u - 0.12f) / 0.1f);
                    // Drops from 0.5 at u=0.12 to 0 at u=0.55, quadratically.
                    float wisp = u > 0.12f && u < 0.55f ? Mathf.Pow(1f - (u - 0.12f) / 0.43f, 2f) * 0.5f : 0f;
                    // Max, not sum, so the tail never brightens the hot spot past 1.
                    float a = Mathf.Max(core, wisp) * Mathf.Clamp01(1f - v * v);
                    dash.SetPixel(x, y, new Color(1, 1, 1, a));
                }
                dash.Apply(true);
            }
            m.mainTexture = dash;
            return m;
        }

        // Unity's built-in sphere mesh, taken once from a temporary primitive.
        public static Mesh Sphere
        {
            get
            {
                if (!sphere)
                {
                    var g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    sphere = g.GetComponent<MeshFilter>().sharedMesh;
                    // The built-in sphere mesh is a shared asset and stays valid after the
                    // temporary object is destroyed.
                    UnityEngine.Object.DestroyImmediate(g);
                }
                return sphere;
            }
        }
    }
}
