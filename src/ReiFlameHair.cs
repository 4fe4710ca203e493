/*
 * Draws the flame hair as a procedural mesh rebuilt on every Build call from a world-space spine
 * of points. Create makes the GameObject, a dynamic mesh and a shadowless renderer, and it must
 * run before the other methods, which rely on the renderer it stores. SetStyle chooses a pair of
 * materials whose order matches the two submeshes, outer shell first. Build smooths the points
 * with Catmull-Rom, sweeps two oval tubes along them, and writes positions in this object's local
 * space. Show gates Build, because Build returns early while the renderer is disabled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EvriNia.Survivors.Rei
{
    // The hair is a flame made of geometry: two nested tube hulls along a spline through the
    // given points, with shadows off. The style decides the materials. Only the geometry and
    // the vertex alpha animate over time.
    public class ReiFlameHair : MonoBehaviour
    {
        /// <summary>
        /// Ring is the number of vertices around each cross-section and Sub the number of spline
        /// samples per control segment; 5 points give (5-1)*3+1 = 13 samples and 13*14+1 = 183
        /// vertices per shell.
        /// </summary>
        const int Ring = 14, Sub = 3;

        Mesh mesh;
        MeshRenderer mr;
        Material[] mats;
        /// <summary>
        /// Starting at -1 means the first SetStyle call, including with 0, always builds materials.
        /// </summary>
        int style = -1;
        /// <summary>The blank emission texture, made once and shared by every solid material.</summary>
        static Texture2D white;

        readonly List<Vector3> v = new List<Vector3>();
        readonly List<Vector3> nrm = new List<Vector3>();
        readonly List<Color> col = new List<Color>();
        readonly List<Vector2> uv = new List<Vector2>();
        readonly List<int> tris1 = new List<int>();
        readonly List<int> tris2 = new List<int>();

        public static ReiFlameHair Create(Transform parent)
        {
            var go = new GameObject("ReiFlameHair");
            go.transform.SetParent(parent, false);
            var h = go.AddComponent<ReiFlameHair>();
            h.mesh = new Mesh { name = "ReiFlameHair" };
            h.mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = h.mesh;
            h.mr = go.AddComponent<MeshRenderer>();
            h.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return h;
        }

        public void SetStyle(int s)
        {
            // Repeating the current style returns before any material is destroyed or recreated.
            if (s == style) return;
            style = s;
            // Materials are created for this instance, so the old pair is destroyed before it is
            // replaced.
            if (mats != null) foreach (var m in mats) if (m) Destroy(m);

            // Style 2 takes two translucent RailLook materials; every other value gets the two
            // HGStandard solids.
            if (s == 2)
            {
                mats = new Material[] {
                    ReiRails.RailLook.Material(new Color(0.55f, 0.28f, 1f, 0.55f)),
                    ReiRails.RailLook.Material(new Color(1f, 0.82f, 1f, 0.65f)), };
            }
            else
            {
                Shader hg = RoR2.LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard");
                // Culling is off so both faces of each shell render, and a white emission texture
                // lets _EmColor apply evenly across the surface.
                Material Solid(Color col, Color em)
                {
                    var m = new Material(hg);
                    m.SetColor("_Color", col);
                    m.SetFloat("_Smoothness", 0.2f);
                    m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                    // The static texture is created lazily, only once, and OnDestroy leaves it
                    // alone because other instances may use it.
                    if (!white)
                    {
                        white = new Texture2D(2, 2);
                        white.SetPixels(new[] { Color.white, Color.white, Color.white, Color.white });
                        white.Apply();
                    }
                    m.SetTexture("_EmTex", white);
                    m.SetColor("_EmColor", em);
                    m.SetFloat("_EmPower", 1f);
                    return m;
                }
                mats = new Material[] {
                    Solid(new Color(0.95f, 0.94f, 0.98f), new Color(0.12f, 0.1f, 0.16f)),
                    Solid(Color.white, new Color(0.30f, 0.28f, 0.34f)), };
            }
            // Index 0 goes to submesh 0, the outer shell, and index 1 to submesh 1, the inner one;
            // when the renderer is missing the materials are only stored.
            if (mr) mr.sharedMaterials = mats;
        }

        // The mesh and materials are this hair's own, so they go with it.
        void OnDestroy()
        {
            if (mesh) Destroy(mesh);
            if (mats != null) foreach (var m in mats) if (m) Destroy(m);
        }

        /// <summary>
        /// The renderer is written only when the state actually changes.
        /// </summary>
        public void Show(bool on) { if (mr && mr.enabled != on) mr.enabled = on; }

        /// <summary>
        /// This is the uniform Catmull-Rom form: t = 0 returns b and t = 1 returns c, and a and d
        /// shape the tangents.
        /// </summary>
        static Vector3 CatmullRom(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
            => 0.5f * (2f * b + (-a + c) * t + (2f * a - 5f * b + 4f * c - d) * t * t + (-a + 3f * b - 3f * c + d) * t * t * t);

        /// <summary>
        /// pts runs from the root to the tip in world space, unit scales the radius, time drives
        /// the flicker, and back seeds the first frame's orientation.
        /// </summary>
        public void Build(Vector3[] pts, float unit, float time, Vector3 back)
        {
            // At least three points are required, and nothing is rebuilt while hidden, so the mesh
            // keeps its last shape.
            if (!mesh || pts == null || pts.Length < 3 || !mr.enabled) return;
            int n0 = pts.Length, n = (n0 - 1) * Sub + 1;

            var s = new Vector3[n];
            // Clamping the neighbour indices repeats the first and last points as the outer
            // control points of the end segments.
            for (int i = 0; i < n0 - 1; i++)
                for (int k = 0; k < Sub; k++)
                    s[i * Sub + k] = CatmullRom(pts[Mathf.Max(0, i - 1)], pts[i], pts[i + 1], pts[Mathf.Min(n0 - 1, i + 2)], k / (float)Sub);
            // The loop only produces samples with t below 1, so the tip is set to the final point
            // directly.
            s[n - 1] = pts[n0 - 1];

            v.Clear(); nrm.Clear(); col.Clear(); uv.Clear(); tris1.Clear(); tris2.Clear();
            // The spine is in world space, while the mesh vertices and normals must be in this
            // transform's local space.
            var w2l = transform.worldToLocalMatrix;
            float span = unit * 0.62f;

            for (int layer = 0; layer < 2; layer++)
            {
                int b0 = v.Count;
                float mul = layer == 0 ? 1f : 0.5f;   // inner shell at half the size of the outer one
                // The first frame's normal is perpendicular to both the first segment and back; if
                // the two are parallel the cross product vanishes and right is used instead.
                var bn = Vector3.Cross(s[1] - s[0], back).normalized; if (bn.sqrMagnitude < 1e-4f) bn = Vector3.right;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)(n - 1);
                    // A central difference gives the direction in the middle, with a one-sided
                    // difference at each end because of the clamped indices.
                    var fwd = (s[Mathf.Min(n - 1, i + 1)] - s[Mathf.Max(0, i - 1)]).normalized; if (fwd.sqrMagnitude < 1e-8f) fwd = Vector3.up;
                    // carry the frame along the spine so the tube doesn't twist
                    bn = Vector3.Cross(fwd, Vector3.Cross(bn, fwd)).normalized; if (bn.sqrMagnitude < 1e-4f) bn = Vector3.right;
                    var right = Vector3.Cross(bn, fwd);
                    // widens toward the middle, tapers to a point at the tip
                    float taper = Mathf.Lerp(0.85f, 1.55f, Mathf.Sin(Mathf.Min(1f, t * 1.6f) * Mathf.PI * 0.5f)) * Mathf.Sqrt(Mathf.Max(0f, 1f - t * t * t));
                    float flicker = 1f + 0.07f * Mathf.Sin(time * 4.2f + t * 9f) + 0.04f * Mathf.Sin(time * 7.3f - t * 13f);
                    // With unit 1 at t = 0, taper is 0.85 and r is about 0.527 times flicker; at t
                    // = 0.625 the sine reaches 1 and taper is 1.55*0.87 ≈ 1.35; at t = 1 the
                    // square root is 0, so the tip collapses to a point.
                    float r = span * taper * flicker * mul;
                    // Alpha falls from 1 at the root to 0 at the tip, with the inner shell capped
                    // at 0.9.
                    float alpha = Mathf.Clamp01(1f - Mathf.Pow(t, 4f)) * (layer == 0 ? 1f : 0.9f);

                    for (int k = 0; k < Ring; k++)
                    {
                        float ang = k * Mathf.PI * 2f / Ring;
                        // slightly oval cross-section
                        var cs = bn * Mathf.Cos(ang) * 1.15f + right * Mathf.Sin(ang) * 0.8f;
                        v.Add(w2l.MultiplyPoint3x4(s[i] + cs * r));
                        nrm.Add(w2l.MultiplyVector(cs.normalized));
                        col.Add(new Color(1f, 1f, 1f, alpha));
                        // U runs from 0 to 1 along the length, and V is fixed at the centre.
                        uv.Add(new Vector2(t, 0.5f));
                    }
                }
                var tris = layer == 0 ? tris1 : tris2;
                for (int i = 0; i < n - 1; i++)
                    for (int k = 0; k < Ring; k++)
                    {
                        // Each quad joins ring i to ring i+1, and (k+1) % Ring wraps the last
                        // column back to the first; the b0 offset keeps the inner shell's indices
                        // on its own vertices.
                        int a = b0 + i * Ring + k, an = b0 + i * Ring + (k + 1) % Ring, c = a + Ring, cn = an + Ring;
                        tris.Add(a); tris.Add(c); tris.Add(an); tris.Add(an); tris.Add(c); tris.Add(cn);
                    }
                // each shell gets its own submesh and its own base cap
                int m0 = v.Count;
                // A single centre vertex at the root fans out to the first ring, with its normal
                // pointing back along the first segment; no tip cap is needed because the radius
                // there is zero.
                v.Add(w2l.MultiplyPoint3x4(s[0]));
                nrm.Add(w2l.MultiplyVector(-(s[1] - s[0]).normalized));
                col.Add(Color.white); uv.Add(new Vector2(0f, 0.5f));
                for (int k = 0; k < Ring; k++) { tris.Add(m0); tris.Add(b0 + (k + 1) % Ring); tris.Add(b0 + k); }
            }

            // Clear drops the old index buffers before the vertex count changes, so the old
            // triangles never point past the new vertex list.
            mesh.Clear();
            mesh.SetVertices(v); mesh.SetNormals(nrm); mesh.SetColors(col); mesh.SetUVs(0, uv);
            mesh.subMeshCount = 2; mesh.SetTriangles(tris1, 0); mesh.SetTriangles(tris2, 1);
            // Bounds are recomputed because the vertices move on every call, and stale bounds
            // could cull the hair.
            mesh.RecalculateBounds();
        }
    }
}
