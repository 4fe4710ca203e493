using UnityEngine;

namespace EvriNia.Survivors.Rei
{
    // A thin, glowing crescent sliced out of space by the blade.
    //
    // Generated once as a ribbon between an inner and outer ring (24 cells) and
    // animated: over the first quarter of its life the vertex colours step around
    // the arc so the crescent reads as a single sweep. It expands a little and
    // fades through the remaining life, then cleans itself up.
    public class ReiSlashArc : MonoBehaviour
    {
        /// <summary>
        /// Reveal is the sweep time and Life the total, so the fade runs over the 0.18 s between
        /// them.
        /// </summary>
        const int Segments = 24;
        const float Reveal = 0.06f;
        const float Life = 0.24f;

        Mesh mesh;
        Vector3[] verts;
        Color[] cols;

        float age;
        float arcDegrees;
        float inner, outer;
        bool reverse;
        Color colA, colB;

        // One finished crescent. `forward` is the direction of the cut and `roll` is
        // the blade angle, so the cut matches the swing that preceded it.
        //
        // Two passes: a wide magenta body and, riding over it, a narrow near-white core.
        public static void Spawn(Vector3 center, Vector3 forward, float roll, bool reverse,
                                  float scale, bool amped, bool core = false, bool magenta = false)
        {
            // A near-zero direction cannot be normalized into a look rotation, so nothing is
            // drawn.
            if (forward.sqrMagnitude < 0.0001f) return;

            // The cut is echoed nearby. In Toon the crescent is drawn by ReiToonArc,
            // so the mesh ribbon stands down.
            if (ReiFX.Toon || !core)
                ReiEcho.ReplayNear(center, () => Spawn(center, forward, roll, reverse, scale, amped, core, magenta));
            // Returning here also skips the core pass at the end, so in Toon the core flag goes to
            // ReiToonArc instead.
            if (ReiFX.Toon) { ReiToonArc.Spawn(center, forward, roll, reverse, scale, amped, core, magenta); return; }

            var mat = ReiAssets.slashTrailMaterial;
            if (!mat) return;

            var go = new GameObject("ReiSlashArc");
            go.transform.position = center;
            // The ribbon lies in the local XZ plane centred on +Z, so the cut faces forward and
            // roll tilts that plane about the cut direction.
            go.transform.rotation = Quaternion.LookRotation(forward.normalized, Vector3.up) * Quaternion.Euler(0f, 0f, roll);

            var a = go.AddComponent<ReiSlashArc>();
            a.arcDegrees = core ? 160f : 170f;
            // The core is a narrower band that stays inside the body's outer edge.
            a.inner = (core ? 1.60f : 0.55f) * scale; a.outer = (core ? 2.42f : 2.5f) * scale;
            a.reverse = reverse;
            a.colA = core ? Color.white : (amped ? new Color(1f, 0.85f, 1f) : new Color(0.8f, 1f, 1f));
            a.colB = core
                ? (amped ? new Color(1f, 0.6f, 0.9f)  : new Color(0.6f, 1f, 1f))
                : (amped ? new Color(1f, 0.10f, 0.6f) : ReiAssets.Magenta);
            // Magenta overrides both the amped and the plain colours.
            if (magenta)
            {
                a.colA = core ? Color.white : new Color(1f, 0.55f, 0.9f);
                a.colB = core ? new Color(1f, 0.7f, 0.95f) : ReiAssets.Magenta;
            }

            var mf = go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            a.Build(mf);

            // The core is spawned after the body with core set, which ends the recursion and keeps
            // the core out of the echo; replaying the body brings its core back.
            if (!core) Spawn(center, forward, roll, reverse, scale, amped, true, magenta);
        }

        void Build(MeshFilter mf)
        {
            mesh = new Mesh { name = "ReiSlashArc" };
            mesh.MarkDynamic();

            // There are Segments + 1 vertex pairs: even indices are the inner edge, odd ones the
            // outer edge.
            int n = Segments + 1;
            verts = new Vector3[n * 2];
            cols = new Color[n * 2];
            var uvs = new Vector2[n * 2];
            // Each cell gets both quad windings (12 indices), so the ribbon shows from either
            // side.
            var tris = new int[Segments * 12];

            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Segments;
                float ang = Mathf.Deg2Rad * Mathf.Lerp(-arcDegrees * 0.5f, arcDegrees * 0.5f, t);
                float bulge = Mathf.Sin(t * Mathf.PI);

                // The crescent is a thin sliver rather than a constant-width ring:
                // the inner edge tapers toward the ends and is widest at the apex.
                // The outer edge stays at full radius.
                float oR = outer;
                // For the body at scale 1, the ends sit at 2.01 (0.49 wide) and the apex at 0.55
                // (1.95 wide).
                float iR = Mathf.Lerp(outer, inner, 0.25f + 0.75f * bulge);

                var dir = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                verts[i * 2]     = dir * iR;
                verts[i * 2 + 1] = dir * oR;

                uvs[i * 2]     = new Vector2(t, 0f);
                uvs[i * 2 + 1] = new Vector2(t, 1f);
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
            mesh.uv = uvs;
            mesh.triangles = tris;

            // Colours go in after the vertices so their count matches. At age 0 only the starting
            // end is visible.
            UpdateColors();
            mesh.RecalculateBounds();
            mf.sharedMesh = mesh;
        }

        void UpdateColors()
        {
            int n = Segments + 1;
            float reveal = Mathf.Clamp01(age / Reveal);
            // Fade holds at 1 until the reveal ends. At age 0.15 it is 1 - 0.09/0.18 = 0.5.
            float fade = 1f - Mathf.Clamp01((age - Reveal) / (Life - Reveal));

            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Segments;
                // Cells up to the front edge of the sweep are shown; once the reveal
                // is done the whole arc fades out together.
                float progress = reverse ? t : 1f - t;
                // This is a hard step: cells ahead of the front stay fully transparent.
                float front = progress <= reveal ? 1f : 0f;

                // A leading highlight chases the front edge, brighter, overshooting
                // toward colA so the sweep has a hot tip that bleeds off into colB.
                float head = Mathf.Clamp01(1f - Mathf.Abs(progress - reveal) * 4f);

                // Everything behind the front edge is already being revealed, but
                // not all of it at once. Without this the tail reads as a static
                // base with one flickering frontier.
                float behind = Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(1f - (reveal - progress)));

                var emission = Color.Lerp(colB, colA, Mathf.Max(head, behind * 0.6f));
                emission.a = front * fade * behind;

                // Colour multiplication is per channel, so only the inner edge's alpha drops to
                // 35%, fading the band inward.
                cols[i * 2]     = emission * new Color(1f, 1f, 1f, 0.35f); // inner
                cols[i * 2 + 1] = emission;                                // outer
            }

            mesh.colors = cols;
        }

        void Update()
        {
            age += Time.deltaTime;
            if (age >= Life)
            {
                // A mesh made at runtime is not freed with its GameObject, so it is destroyed
                // explicitly.
                Destroy(mesh);
                Destroy(gameObject);
                return;
            }

            // The arc swells to 1.15 by the end of its life, about the spawn centre.
            transform.localScale = Vector3.one * (1f + 0.15f * Mathf.Clamp01(age / Life));
            UpdateColors();
        }
    }
}
