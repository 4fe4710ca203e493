// Stand-in for the Unity engine (not the real library): only what the plug-in calls, written from its calls.
// Meshes (normals and bounds computed for real), renderers, lines and trails holding what they are given.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        readonly List<int[]> subMeshes = new List<int[]> { new int[0] };
        public Bounds bounds;
        public bool isDynamic;
        public int vertexCount => vertices.Length;
        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); if (value >= 0 && subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }
        // All sub-meshes' indices in order; assigning makes one sub-mesh.
        public int[] triangles
        {
            get => subMeshes.SelectMany(t => t).ToArray();
            set { subMeshes.Clear(); subMeshes.Add((int[])value.Clone()); }
        }
        static T[] Part<T>(IList<T> src, int start, int length) { var a = new T[length]; for (int i = 0; i < length; i++) a[i] = src[start + i]; return a; }
        public void SetVertices(IList<Vector3> v) => vertices = Part(v, 0, v.Count);
        public void SetVertices(IList<Vector3> v, int start, int length) => vertices = Part(v, start, length);
        public void SetNormals(IList<Vector3> n) => normals = Part(n, 0, n.Count);
        public void SetColors(IList<Color> c) => colors = Part(c, 0, c.Count);
        public void SetColors(IList<Color> c, int start, int length) => colors = Part(c, start, length);
        public void SetUVs(int channel, IList<Vector2> u) => SetUVs(channel, u, 0, u.Count);
        /// <summary>
        /// Channels other than 0 are dropped here; Unity keeps them as further UV sets.
        /// </summary>
        public void SetUVs(int channel, IList<Vector2> u, int start, int length) { if (channel == 0) uv = Part(u, start, length); }
        public void SetTriangles(IList<int> t, int submesh) => SetTriangles(t, 0, t.Count, submesh);
        /// <summary>
        /// Bounds stay as they were, while Unity's SetTriangles recalculates them by default;
        /// indices are not checked against the vertex count either.
        /// </summary>
        public void SetTriangles(IList<int> t, int start, int length, int submesh)
        {
            // An index past the last sub-mesh grows the count here; Unity reports an error and
            // sets nothing.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            subMeshes[submesh] = Part(t, start, length);
        }
        public void Clear()
        {
            vertices = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0];
            subMeshes.Clear(); subMeshes.Add(new int[0]); bounds = default;
        }
        public void MarkDynamic() => isDynamic = true;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        // Each vertex gets the normalised sum of its triangles' (area-weighted) face normals.
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            foreach (var t in subMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
        internal void CopyFrom(Mesh m, Vector3 scale)
        {
            vertices = m.vertices.Select(v => Vector3.Scale(v, scale)).ToArray();
            normals = (Vector3[])m.normals.Clone(); uv = (Vector2[])m.uv.Clone(); colors = (Color[])m.colors.Clone();
            subMeshes.Clear(); subMeshes.AddRange(m.subMeshes.Select(t => (int[])t.Clone()));
            RecalculateBounds();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        // Auto-properties, so that Instantiate's copy keeps them (it copies public fields and property backing fields).
        Material[] mats { get; set; } = new Material[0];
        Material instance;
        public bool enabled = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; }
        }
        // Reading material gives this renderer its own copy of the shared one, once.
        public Material material
        {
            get
            {
                var m = sharedMaterial;
                if (m && m != instance) { instance = new Material(m) { name = m.name + " (Instance)" }; sharedMaterial = instance; }
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value == null ? new Material[0] : (Material[])value.Clone(); }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        // No skinning here: the baked mesh is the shared mesh as it is, scaled when asked.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (sharedMesh) mesh.CopyFrom(sharedMesh, useScale ? transform.lossyScale : Vector3.one);
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Color color = Color.white;
    }

    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public class LineRenderer : Renderer
    {
        Vector3[] positions { get; set; } = new Vector3[0];
        public int positionCount { get => positions.Length; set { var p = positions; Array.Resize(ref p, Math.Max(0, value)); positions = p; } }
        public void SetPosition(int index, Vector3 p) => positions[index] = p;
        public bool useWorldSpace = true, loop;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public int numCapVertices, numCornerVertices;
        public LineTextureMode textureMode;
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5f, minVertexDistance = 0.1f;
        public AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0f, 1f));
        public Color startColor = Color.white, endColor = Color.white;
        public Gradient colorGradient = new Gradient();
        public bool emitting = true;
        public LineAlignment alignment;
        public int clearCount;
        /// <summary>
        /// Only counted here; Unity removes the trail's points.
        /// </summary>
        public void Clear() => clearCount++;
    }

    [Serializable] public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable] public struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable] public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
    }

    [Serializable] public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable] public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = (keys ?? new Keyframe[0]).OrderBy(k => k.time).ToArray(); }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }
}
