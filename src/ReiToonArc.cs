using UnityEngine;

namespace EvriNia.Survivors.Rei
{
    // The toon version of the slash: a ribbon mesh textured from an atlas strip.
    //
    // It is revealed along the arc, steps through its frames, dims to half toward the
    // end of its life and drifts along the direction of the cut.
    public class ReiToonArc : MonoBehaviour
    {
        const int Segments = 28;

        /// <summary>
        /// The value -1 forces the first Refresh to write uvs, which Build relies on.
        /// </summary>
        int frame = -1;

        // One finished strand. `edge` is the narrow outer arm that rides along the bend
        // over the swept trail — kept much finer than the trail.
        public static void Spawn(Vector3 center, Vector3 forward, float roll, bool reverse,
                                  float scale, bool amped, bool core, bool magenta)
        {
            var rot = Quaternion.LookRotation(forward.normalized, Vector3.up) * Quaternion.Euler(0f, 0f, roll);
            var pal = (magenta || amped) ? Pal.Pink : Pal.Red;

            // The coloured wake and its edge are two strands, animated as one.
            if (!core)
                Make(center, rot, forward, reverse, false, ReiFX.ToonMat("fxs_slash", pal), 170f, 1.00f * scale, 2.60f * scale, 0.34f, scale);
            // The edge spans 176° at radii 2.35–2.95 with a 0.26 s life, so it ends before the
            // 0.34 s wake.
            Make(center, rot, forward, reverse, true, ReiFX.ToonMat("fxs_edge", core ? pal : Pal.Mono), 176f, 2.35f * scale, 2.95f * scale, 0.26f, scale);
        }

        static void Make(Vector3 center, Quaternion rot, Vector3 fwd, bool reverse, bool edge,
                         Material mat, float arc, float inner, float outer, float life, float scale)
        {
            // Only this strand is skipped; the other one may still appear.
            if (!mat) return;
            var go = new GameObject(edge ? "ReiArcEdge" : "ReiArcSwipe");
            go.transform.position = center;
            go.transform.rotation = rot;
            var a = go.AddComponent<ReiToonArc>();
            a.reverse = reverse; a.edge = edge;
            a.arcDegrees = arc; a.inner = inner; a.outer = outer; a.life = life;
            a.reveal = edge ? 0.04f : 0.05f;
            // The frame count stays within tx × ty: 12 of 16 cells for the edge, 8 of 9 for the
            // wake.
            a.tx = edge ? 2 : 3; a.ty = edge ? 8 : 3; a.frames = edge ? 12 : 8;
            // Speed grows with the square root of scale, floored at 0.1. Scale 4 gives 5 units/s,
            // and tiny scales give about 0.79.
            a.drift = 2.5f * Mathf.Sqrt(Mathf.Max(0.1f, scale));
            a.driftDir = fwd.normalized;
            var mf = go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            a.Build(mf);
        }

        Mesh mesh;
        Vector3[] verts;
        Vector2[] uvs;
        Color[] cols;

        float age, life, reveal;
        float arcDegrees, inner, outer, drift;
        int tx, ty, frames;
        bool reverse, edge;
        Vector3 driftDir;

        void Build(MeshFilter mf)
        {
            mesh = new Mesh { name = "ReiToonArc" };
            mesh.MarkDynamic();

            int n = Segments + 1;
            verts = new Vector3[n * 2];
            uvs = new Vector2[n * 2];
            cols = new Color[n * 2];
            var tris = new int[Segments * 12];

            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Segments;
                float ang = Mathf.Deg2Rad * Mathf.Lerp(-arcDegrees * 0.5f, arcDegrees * 0.5f, t);
                // The wake tapers toward its ends; the edge arm keeps its full width.
                float bulge = edge ? 1f : Mathf.Lerp(0.30f, 1f, Mathf.Sin(t * Mathf.PI));
                // For the wake at scale 1, the ends sit at 2.12 and the apex at 1.0. The edge
                // holds at inner.
                float inR = Mathf.Lerp(outer, inner, bulge);

                var dir = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                verts[i * 2]     = dir * inR;
                verts[i * 2 + 1] = dir * outer;
            }

            for (int i = 0; i < Segments; i++)
            {
                int a = i * 2, b = a + 1, c = a + 2, d = a + 3;
                int k = i * 12;
                tris[k + 0] = a; tris[k + 1] = b; tris[k + 2] = c;
                tris[k + 3] = c; tris[k + 4] = b; tris[k + 5] = d;
                tris[k + 6] = c; tris[k + 7] = b; tris[k + 8] = a;
                tris[k + 9] = d; tris[k + 10] = b; tris[k + 11] = c;
            }

            mesh.vertices = verts;
            // Refresh comes after the vertices so the uv and colour arrays match the vertex count.
            Refresh();
            mesh.triangles = tris;
            mesh.RecalculateBounds();
            mf.sharedMesh = mesh;
        }

        // Drives the animation: which atlas frame is shown, how much of the arc is
        // revealed, and how bright it is. Only a frame change rewrites the uvs.
        // Past `Peak` of its life the strand dims smoothly to half brightness.
        const float Peak = 0.55f;
        void Refresh()
        {
            float p = Mathf.Clamp01(age / life);

            // The 0.75 power hurries the early frames, and the cap stops p = 1 from indexing past
            // the last frame. With 8 frames, p = 0.5 gives frame 4.
            int f = Mathf.Min(frames - 1, Mathf.FloorToInt(Mathf.Pow(p, 0.75f) * frames));
            int n = Segments + 1;
            if (f != frame)
            {
                frame = f;
                var cell = ReiFX.Cell(tx, ty, f);
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)Segments;
                    // u runs across the cell from the sweep's starting end.
                    float along = reverse ? t : 1f - t;
                    uvs[i * 2]     = new Vector2(cell.x + along * cell.width, cell.y);
                    uvs[i * 2 + 1] = new Vector2(cell.x + along * cell.width, cell.yMax);
                }
                mesh.uv = uvs;
            }

            float head = Mathf.Clamp01(age / reveal);
            // Brightness stays full until 55% of life, then eases to 0.5. The strand is removed
            // while still at half brightness.
            float fade = 1f - 0.5f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(Peak, 1f, p));

            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Segments;
                float along = reverse ? t : 1f - t;
                // This gives a 0.15-wide soft front. The 1.15 factor makes the far end reach full
                // alpha exactly when head reaches 1.
                float revealAlpha = Mathf.Clamp01((head * 1.15f - along) / 0.15f);
                // Alpha alone; the colour comes from the atlas frame.
                var c = new Color(1f, 1f, 1f, revealAlpha * fade);
                cols[i * 2] = c;
                cols[i * 2 + 1] = c;
            }
            mesh.colors = cols;
        }

        void Update()
        {
            age += Time.deltaTime;
            // A runtime mesh outlives its GameObject unless it is destroyed.
            if (age >= life) { Destroy(mesh); Destroy(gameObject); return; }
            // It drifts along the direction of the cut.
            transform.position += driftDir * drift * Time.deltaTime;
            // Whole-effect swell only; the ribbon width is set up once and held.
            transform.localScale = Vector3.one * (1f + 0.12f * Mathf.Clamp01(age / life));
            Refresh();
        }
    }
}
