/*
 * Builds a floating crystal from static meshes and materials that Init creates once and all
 * crystals share. Create runs Init, places the object and calls Build, which stacks mesh parts,
 * edge lines and a glow under a child visual, then sets its scale to zero. Update grows the visual
 * in, bobs and spins it, and keeps a line down to the ground and a beam upward aligned with it.
 * Shatter destroys the crystal at once and leaves separate shard particles, while Fizzle starts a
 * 0.35 s shrink that Update finishes by destroying the object.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Rei
{
    /// <summary>
    /// Floating trial crystal built from procedural meshes: diamond tip,
    /// pink ring, core, glass body, dark band and cap, and an arrow on top.
    /// </summary>
    public class ReiTrialCrystal : MonoBehaviour
    {
        /// <summary>
        /// Size times Shape gives the visual's full scale of (0.972, 1.62, 0.972); the mesh heights
        /// below are in units before that scale.
        /// </summary>
        public const float Size = 1.35f;
        private static readonly Vector3 Shape = new Vector3(0.72f, 1.2f, 0.72f);

        /// <summary>
        /// Shared by every crystal and built on first use by Init.
        /// </summary>
        private static Mesh mTip, mRing, mGlass, mCore, mBand, mCap, mStem, mArrowLo, mArrowHi, mShard;
        private static readonly Color Cyan = new Color(0.25f, 0.95f, 1f);
        private static readonly Color Pink = new Color(1f, 0.38f, 0.72f);
        private static readonly Color ArrowCol = new Color(0.75f, 0.88f, 1f);

        private static Material matCore, matDark, matPink, matArrow, matGlass, matLine;

        private Transform visual;
        private LineRenderer groundLine, beam;
        private float groundY, age, seed;

        /// <summary>
        /// Center follows the bobbing visual, so effects and lines line up with what is seen.
        /// </summary>
        public Vector3 Center => visual ? visual.position : transform.position;

        private static void Init()
        {
            // A built mGlass means Init has already run.
            if (mGlass) return;
            // Frustum arguments are sides, bottom radius, top radius, bottom y and top y; the
            // parts stack from the tip point at -1.25 up to the arrowhead apex at 1.82, and the
            // tip widens from radius 0 to 0.30.
            mTip = Frustum(6, 0, 0.30f, -1.25f, -0.86f);
            mRing = Frustum(6, 0.52f, 0.52f, -0.86f, -0.74f);
            mGlass = Frustum(6, 0.44f, 0.44f, -0.74f, 0.62f);
            mCore = Frustum(6, 0.31f, 0.31f, -0.70f, 0.22f);
            mBand = Frustum(6, 0.47f, 0.47f, 0.62f, 0.80f);
            mCap = Frustum(6, 0.47f, 0.12f, 0.80f, 0.95f);
            mStem = Frustum(4, 0.045f, 0.045f, 0.95f, 1.28f);
            mArrowLo = Frustum(4, 0f, 0.23f, 1.24f, 1.50f);
            mArrowHi = Frustum(4, 0.23f, 0f, 1.50f, 1.82f);
            // A three-sided pyramid with a 0.5 base radius and 1.6 height, used as the particle
            // mesh for shards.
            mShard = Frustum(3, 0.5f, 0f, 0f, 1.6f);

            // Solid returns null when bladeMaterial is missing, and the checks below then fall
            // back to the glass material; a part whose material is still null is skipped in Build.
            Material src = ReiAssets.bladeMaterial;
            matCore = Solid(src, Cyan, Cyan, 3.5f);
            matDark = Solid(src, new Color(0.05f, 0.06f, 0.10f), new Color(0.02f, 0.03f, 0.06f), 0.15f);
            matPink = Solid(src, Pink, Pink, 3f);
            matArrow = Solid(src, ArrowCol, ArrowCol, 4f);
            if (ReiFX.GlowMat)
            {
                matGlass = new Material(ReiFX.GlowMat);
                if (matGlass.HasProperty("_TintColor"))
                    matGlass.SetColor("_TintColor", new Color(0.55f, 0.95f, 1f, 0.5f));
            }

            matLine = ReiAssets.speedTrailMaterial;

            if (!matCore) matCore = matGlass;
            if (!matDark) matDark = matGlass;
            if (!matPink) matPink = matGlass;
            if (!matArrow) matArrow = matGlass;
        }

        /// <summary>
        /// Clones src and swaps a shader whose name starts with "standard" for
        /// Modules.Materials.hotpoo when that is set, clears textures, and sets colour and emission
        /// only on properties the shader has.
        /// </summary>
        private static Material Solid(Material src, Color col, Color em, float power)
        {
            if (!src) return null;
            var m = new Material(src);
            if (m.shader && m.shader.name.ToLowerInvariant().StartsWith("standard") && Modules.Materials.hotpoo)
                m.shader = Modules.Materials.hotpoo;
            m.mainTexture = null;
            if (m.HasProperty("_EmTex")) m.SetTexture("_EmTex", null);
            if (m.HasProperty("_Color")) m.SetColor("_Color", col);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", col);
            if (m.HasProperty("_EmColor")) m.SetColor("_EmColor", em);
            if (m.HasProperty("_EmPower")) m.SetFloat("_EmPower", power);
            return m;
        }

        /// <summary>
        /// Every triangle gets its own three vertices, so RecalculateNormals gives flat, hard-edged
        /// facets; the 30° phase for hexagons and 45° for squares places the corners off the axes.
        /// </summary>
        private static Mesh Frustum(int sides, float r0, float r1, float y0, float y1)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var uvs = new List<Vector2>();
            var cols = new List<Color>();
            float phase = sides == 6 ? 30f : 45f;
            Vector3 P(int k, float r, float y)
            {
                float a = Mathf.Deg2Rad * (phase + 360f * k / sides);
                return new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
            }
            void Tri(Vector3 a, Vector3 p, Vector3 s)
            {
                int i = verts.Count;
                verts.Add(a); verts.Add(p); verts.Add(s);
                tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
            }
            for (int k = 0; k < sides; k++)
            {
                int k1 = (k + 1) % sides;
                Vector3 a0 = P(k, r0, y0), a1 = P(k1, r0, y0);
                Vector3 b0 = P(k, r1, y1), b1 = P(k1, r1, y1);
                // With both radii nonzero, each side is a quad of two triangles; if the top radius
                // is 0, only the first triangle is kept and it reaches the apex; if the bottom
                // radius is 0, a0, b0 and b1 form the side. Caps are added only at nonzero-radius
                // ends.
                if (r0 > 0) Tri(a0, b0, a1);
                if (r1 > 0) Tri(a1, b0, b1);
                if (r0 <= 0) Tri(a0, b0, b1);
                if (r0 > 0) Tri(new Vector3(0f, y0, 0f), a0, a1);
                if (r1 > 0) Tri(new Vector3(0f, y1, 0f), b1, b0);
            }
            for (int i = 0; i < verts.Count; i++)
            {
                // Every vertex gets the same UV and white vertex colour, so any texture is read at
                // a single point.
                uvs.Add(new Vector2(0.5f, 0.74f));
                cols.Add(Color.white);
            }
            var m = new Mesh();
            m.SetVertices(verts);
            m.SetTriangles(tris, 0);
            m.SetUVs(0, uvs);
            m.SetColors(cols);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Parts use sharedMesh and sharedMaterial, so all crystals reference the same static
        /// assets.
        /// </summary>
        private GameObject Part(Mesh mesh, Material mat, Transform parent)
        {
            var g = new GameObject("part");
            g.transform.SetParent(parent, false);
            var mf = g.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return g;
        }

        /// <summary>
        /// World-space lines are repositioned by Update each frame; local-space lines follow the
        /// visual's scale and spin.
        /// </summary>
        private LineRenderer Line(Transform parent, int count, bool world, float width, Color a, Color b)
        {
            var g = new GameObject("line");
            g.transform.SetParent(parent, false);
            var lr = g.AddComponent<LineRenderer>();
            lr.material = matLine;
            lr.useWorldSpace = world;
            lr.positionCount = count;
            lr.widthMultiplier = width;
            lr.startColor = a;
            lr.endColor = b;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        public static ReiTrialCrystal Create(Vector3 pos, float groundY)
        {
            Init();
            var go = new GameObject("ReiTrialCrystal");
            go.transform.position = pos;
            var c = go.AddComponent<ReiTrialCrystal>();
            // basePos is the centre Update bobs around.
            c.basePos = pos;
            c.groundY = groundY;
            // The random seed offsets bob and spin phase so nearby crystals do not move in step.
            c.seed = Random.value * 10f;
            c.Build();
            return c;
        }

        private Vector3 basePos;

        private void Build()
        {
            visual = new GameObject("visual").transform;
            visual.SetParent(transform, false);
            visual.localScale = Shape * Size;

            if (matCore) Part(mTip, matCore, visual);         // diamond tip
            if (matPink) Part(mRing, matPink, visual);        // pink ring
            if (matCore) Part(mCore, matCore, visual);        // core
            if (matGlass) Part(mGlass, matGlass, visual);     // glass body
            if (matDark) Part(mBand, matDark, visual);
            if (matDark) Part(mCap, matDark, visual);
            if (matArrow)
            {
                Part(mStem, matArrow, visual);
                Part(mArrowLo, matArrow, visual);
                Part(mArrowHi, matArrow, visual);
            }
            if (matLine)
            {
                var hi = new Color(0.85f, 1f, 1f, 0.95f);
                // 6 vertical edge lines along the glass body
                for (int i = 0; i < 6; i++)
                {
                    // The edge lines sit at radius 0.45, just outside the glass body's 0.44, and
                    // use the same 30° corner phase as the hexagon meshes.
                    float a = Mathf.Deg2Rad * (30 + 60 * i);
                    var p = new Vector3(Mathf.Cos(a) * 0.45f, 0f, Mathf.Sin(a) * 0.45f);
                    var v = Line(visual, 2, false, 0.04725f, hi, hi);
                    v.SetPosition(0, p + Vector3.up * -0.74f);
                    v.SetPosition(1, p + Vector3.up * 0.62f);
                }
                // bottom and top edge rings (radius 0.45)
                foreach (float ry in new[] { -0.74f, 0.62f })
                {
                    var rg = Line(visual, 6, false, 0.04725f, hi, hi);
                    rg.loop = true;
                    for (int i = 0; i < 6; i++)
                    {
                        float a = Mathf.Deg2Rad * (30 + 60 * i);
                        rg.SetPosition(i, new Vector3(Mathf.Cos(a) * 0.45f, ry, Mathf.Sin(a) * 0.45f));
                    }
                }
                // The ground line and beam hang off the root rather than the visual, so they are
                // neither scaled nor spun.
                groundLine = Line(transform, 2, true, 0.05f, new Color(Cyan.r, Cyan.g, Cyan.b, 0.8f), new Color(Cyan.r, Cyan.g, Cyan.b, 0.15f));
                beam = Line(transform, 2, true, 0.35f, new Color(Cyan.r, Cyan.g, Cyan.b, 0.3f), new Color(Cyan.r, Cyan.g, Cyan.b, 0f));
            }

            if (ReiFX.GlowMat)
            {
                var gg = new GameObject("glow");
                gg.transform.SetParent(visual, false);
                var ps = gg.AddComponent<ParticleSystem>();
                // The system is stopped and cleared so the settings below are applied before Play
                // starts it.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.loop = true;
                main.startLifetime = 0.25f;
                main.startSpeed = 0f;
                // Particles sit in local space at 3.105 size and live 0.25 s at 16 per second,
                // which reads as a steady glow around the crystal.
                main.startSize = 2.07f * 1.5f;
                main.startColor = new Color(Cyan.r, Cyan.g, Cyan.b, 0.28f);
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                var emission = ps.emission;
                emission.rateOverTime = 16f;
                var r = gg.GetComponent<ParticleSystemRenderer>();
                r.material = ReiFX.GlowMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ps.Play();
            }

            // Starts at zero scale; Update grows it in.
            visual.localScale = Vector3.zero;
        }

        /// <summary>
        /// -1 means alive; a value of zero or more is the time since Fizzle started.
        /// </summary>
        private float dieAge = -1f;
        private bool fizzle;

        private void Update()
        {
            age += Time.deltaTime;
            if (dieAge >= 0f)
            {
                dieAge += Time.deltaTime;
                // Shrink factor s * (1 + 0.3 * (1 - s)): halfway through, s = 0.5 gives 0.575 of
                // full size, and it reaches 0 at 0.35 s, when the object is destroyed.
                float t = Mathf.Clamp01(dieAge / 0.35f);
                float s = 1f - t;
                if (visual) visual.localScale = Shape * Size * s * (1f + 0.3f * (1f - s));
                if (dieAge >= 0.35f) Object.Destroy(gameObject);
                return;
            }

            // eased = buildT + 0.25 * sin(π * buildT), which rises steadily from 0 to exactly 1
            // over 0.3 s; at 0.15 s it is 0.75.
            float buildT = Mathf.Clamp01(age / 0.3f);
            float eased = 1f + 0.25f * Mathf.Sin(buildT * Mathf.PI) - (1f - buildT);
            if (visual)
            {
                visual.localScale = Shape * Size * Mathf.Max(0f, eased);
                // Bobs ±0.18 units and spins 40° per second.
                visual.position = basePos + Vector3.up * (0.18f * Mathf.Sin((age + seed) * 2.2f));
                visual.rotation = Quaternion.Euler(0f, (age + seed) * 40f, 0f);
            }
            // At full scale this is the tip point, 1.25 * 1.35 * 1.2 ≈ 2.03 below Center; Min
            // keeps the line from rising when groundY is above the tip.
            var bottom = Center + Vector3.down * (1.25f * Size * Shape.y);
            if (groundLine)
            {
                groundLine.SetPosition(0, bottom);
                groundLine.SetPosition(1, new Vector3(bottom.x, Mathf.Min(groundY, bottom.y), bottom.z));
            }
            if (beam)
            {
                // The beam starts about 3.0 above Center, just past the arrow apex, and runs 30
                // units up.
                var top = Center + Vector3.up * 1.85f * Size * Shape.y;
                beam.SetPosition(0, top);
                beam.SetPosition(1, top + Vector3.up * (30f));
            }
        }

        /// <summary>
        /// Bursts the crystal into shards with an effect and destroys it.
        /// </summary>
        public void Shatter(bool final)
        {
            // A final shatter makes the effect, shard speed and shard size 1.4 times larger;
            // shards are separate objects, so they outlive the crystal destroyed below.
            Vector3 origin = Center;
            float s = final ? 1.4f : 1f;
            if (ReiFX.GooBurst)
                EffectManager.SpawnEffect(ReiFX.GooBurst, new EffectData { origin = origin, scale = s }, false);
            Shards(origin, matCore, 6, s);
            Shards(origin, matPink, 2, s);
            Shards(origin, matDark, 2, s);
            Object.Destroy(gameObject);
        }

        /// <summary>
        /// Shrinks the crystal away over a short time with a small hit puff.
        /// </summary>
        public void Fizzle()
        {
            // Once a fizzle has started, later calls are ignored.
            if (dieAge >= 0f) return;
            dieAge = 0f;
            fizzle = true;
            if (groundLine) groundLine.enabled = false;
            if (beam) beam.enabled = false;
            if (ReiFX.BlueHit)
                EffectManager.SpawnEffect(ReiFX.BlueHit, new EffectData
                {
                    origin = Center,
                    scale = 0.7f
                }, false);
        }

        private static void Shards(Vector3 p, Material mat, int count, float s)
        {
            // Each call makes its own short-lived particle object, destroyed after 1.6 s, which is
            // longer than the 0.1 s duration plus the 1.2 s maximum lifetime.
            if (!mat || count <= 0) return;
            var go = new GameObject("ReiCrystalShards");
            go.transform.position = p;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.duration = 0.1f;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(5f * s, 12f * s);
            main.startSize = new ParticleSystem.MinMaxCurve(0.18f * s, 0.42f * s);
            main.startRotation3D = true;
            main.startRotationX = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startRotationZ = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.gravityModifier = 1.6f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // Zero rate with one burst at time 0 emits exactly count shards.
            emission.SetBursts(new[]
            {
                new ParticleSystem.Burst(0f, (short)count)
            });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.4f;
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.separateAxes = true;
            rot.x = new ParticleSystem.MinMaxCurve(-8f, 8f);
            rot.y = new ParticleSystem.MinMaxCurve(-8f, 8f);
            rot.z = new ParticleSystem.MinMaxCurve(-8f, 8f);
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Shards hold full size, drop to 0.8 at 70% of their life, then shrink to 0.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.7f, 0.8f), new Keyframe(1f, 0f)));
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Mesh;
            // Mesh render mode draws each particle as the shared pyramid shard in the given
            // material.
            r.mesh = mShard;
            r.material = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
            Object.Destroy(go, 1.6f);
        }
    }
}
