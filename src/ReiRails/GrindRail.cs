/*
 * Turns control points, or anchor positions when two or more anchors are set, into a Catmull-Rom
 * curve. Rebuild stores the curve as evenly stepped samples with running arc lengths and a
 * bounding sphere. Point, Closest and UnderAim answer arc-length, proximity and aim queries from
 * that data. UpdateLine redraws the tube mesh, glow and flow lines, end caps and beads from the
 * same samples. OnEnable and OnDisable keep the static All list current. Start runs Rebuild before
 * the first UpdateLine because all drawing reads samples and Length.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ReiRails
{
    // A multi-anchor spline the player can ride. Points are sampled into a Catmull-Rom curve for movement, and
    // drawn as a tube rebuilt by hand with real per-vertex normals so the light facets it. The rail may instead
    // follow a set of anchor Transforms, in which case the line re-bends around them every frame.
    public class GrindRail : MonoBehaviour
    {
        /// <summary>
        /// Read by Rebuild only when the rail is not following anchors; fewer than two points leave
        /// the rail empty.
        /// </summary>
        public Vector3[] points;
        public Transform[] anchors;            // optional: the line re-bends around these every frame
        /// <summary>
        /// Added to every anchor's world position before it becomes a control point.
        /// </summary>
        public Vector3 anchorOffset;
        public float minSpeed = 12f;           // slowest you ever get on it
        public float cruise = 20f;             // what you settle to on flat ground
        public float slopeGravity = 1f;        // how much climbing/descending costs you
        public float width = 0.7f;
        public Color color = new Color(0.25f, 0.95f, 1f, 1f);
        public bool loop;

        /// <summary>
        /// World-space curve samples; arc has one entry per sample, starting at 0 and never
        /// decreasing, and its last entry equals Length.
        /// </summary>
        public readonly List<Vector3> samples = new List<Vector3>();
        public readonly List<float> arc = new List<float>();
        public static readonly List<GrindRail> All = new List<GrindRail>();
        public float Length { get; private set; }

        /// <summary>
        /// Centre of the axis-aligned box around the samples; the radius is half the box diagonal
        /// plus 4.
        /// </summary>
        Vector3 boundsCenter;        // lets us skip every rail that's obviously nowhere near you
        float boundsRadius;
        LineRenderer lr;
        /// <summary>
        /// Beads are only ever added; when fewer are wanted, the extras are deactivated and reused
        /// later.
        /// </summary>
        readonly List<Transform> beads = new List<Transform>();   // evenly spaced beads along the line
        bool moving;
        MeshFilter tubeMf;
        Mesh tube;
        LineRenderer glow;       // soft wide pass along the same curve
        LineRenderer flow;       // the bright trail that travels down it
        Transform[] caps;        // glowing discs at the two open ends
        Material flowMat;
        float flowOffset;

        /// <summary>
        /// Vertices per ring, so the tube holds samples.Count * Sides vertices.
        /// </summary>
        const int Sides = 8;
        const float BeadEvery = 9f;
        /// <summary>
        /// Scratch buffers shared by every rail; UpdateLine clears and refills them before copying
        /// them into the mesh, so they carry nothing between calls.
        /// </summary>
        static readonly List<Vector3> tv = new List<Vector3>();
        static readonly List<Vector3> tn = new List<Vector3>();
        static readonly List<int> tt = new List<int>();

        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        void Start()
        {
            // Decided once here, so anchors assigned after Start never make the rail follow them.
            moving = anchors != null && anchors.Length > 1;
            Rebuild();
            var tubeGo = new GameObject("Tube");
            tubeGo.transform.SetParent(transform, false);
            tubeMf = tubeGo.AddComponent<MeshFilter>();
            tube = new Mesh { name = "RailTube" };
            // The mesh is rewritten every LateUpdate on anchored rails.
            tube.MarkDynamic();
            tubeMf.sharedMesh = tube;
            var tubeMr = tubeGo.AddComponent<MeshRenderer>();
            tubeMr.sharedMaterial = RailLook.Solid(color, 1.0f);
            tubeMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            glow = Line("Glow", width * 1.5f, RailLook.Material(new Color(color.r, color.g, color.b, 0.22f)));
            flowMat = RailLook.Flow(Color.Lerp(color, Color.white, .55f));
            flow = Line("Flow", width * .8f, flowMat);
            flow.textureMode = LineTextureMode.Tile;
            Mesh sphere = RailLook.Sphere;
            // Open rails get a sphere cap with a halo at each end; looped rails leave caps null,
            // and UpdateLine checks for that.
            if (!loop)
            {
                caps = new Transform[2];
                for (int i = 0; i < 2; i++)
                {
                    var cap = new GameObject("RailEnd");
                    cap.transform.SetParent(transform, false);
                    cap.AddComponent<MeshFilter>().sharedMesh = sphere;
                    var m = cap.AddComponent<MeshRenderer>();
                    m.sharedMaterial = RailLook.Solid(Color.Lerp(color, Color.white, .3f), 2.2f);
                    m.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // Parented to the cap, so the halo's local endpoints at -0.6 and +0.6 scale
                    // with the cap.
                    cap.transform.localScale = Vector3.one * width * 1.3f;
                    var ring = new GameObject("Halo");
                    ring.transform.SetParent(cap.transform, false);
                    var rl = ring.AddComponent<LineRenderer>();
                    rl.useWorldSpace = false;
                    rl.positionCount = 2;
                    rl.SetPosition(0, Vector3.down * .6f);
                    rl.SetPosition(1, Vector3.up * .6f);
                    rl.widthMultiplier = width * 2.6f;
                    rl.material = RailLook.Material(new Color(color.r, color.g, color.b, .5f));
                    rl.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    caps[i] = cap.transform;
                }
            }
            // The first and only draw for rails built from fixed points; anchored rails redraw
            // every LateUpdate.
            UpdateLine();
        }

        /// <summary>
        /// World-space positions let samples go in unchanged; parenting makes OnDestroy find the
        /// line through GetComponentsInChildren.
        /// </summary>
        LineRenderer Line(string name, float w, Material m)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.loop = false;
            lr.widthMultiplier = w;
            lr.numCapVertices = 3;
            lr.numCornerVertices = 2;
            lr.material = m;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return lr;
        }

        void Update()
        {
            // flowMat stays null until Start has run.
            if (!flowMat) return;
            flowOffset -= Time.deltaTime * .9f;
            flowMat.mainTextureOffset = new Vector2(flowOffset, 0);
        }

        void FixedUpdate() { if (moving) Rebuild(); }       // anchors moved: recompute the sampled curve

        void LateUpdate() { if (moving) { Rebuild(); UpdateLine(); } }   // draw after they've actually moved

        void OnDestroy()
        {
            // Covers glow, flow and each cap halo, since all are LineRenderer children.
            foreach (var l in GetComponentsInChildren<LineRenderer>())
                if (l && l.material) UnityEngine.Object.Destroy(l.material);
            if (tube) UnityEngine.Object.Destroy(tube);
        }

        void UpdateLine()
        {
            // With fewer than two samples, the geometry from the previous draw is left as it was.
            if (!glow || samples.Count < 2) return;
            int n = samples.Count;
            glow.positionCount = n;
            flow.positionCount = n;
            for (int i = 0; i < n; i++) { glow.SetPosition(i, samples[i]); flow.SetPosition(i, samples[i]); }
            flowMat.mainTextureScale = new Vector2(1f / 6f, 1);

            tv.Clear(); tn.Clear(); tt.Clear();
            // A quarter-ring radius of 0.3 * width; the default width of 0.7 gives 0.21.
            float r = width * 0.3f;
            Vector3 prevNormal = Vector3.zero;
            Matrix4x4 worldToLocal = transform.worldToLocalMatrix;
            for (int i = 0; i < n; i++)
            {
                // A central difference of the neighbouring samples; the ends fall back to a
                // one-sided difference, e.g. ring 0 uses samples 0 and 1.
                Vector3 p0 = samples[Mathf.Max(0, i - 1)];
                Vector3 p1 = samples[Mathf.Min(n - 1, i + 1)];
                Vector3 d = (p1 - p0);
                if (d.sqrMagnitude < 1e-6f) d = Vector3.forward;
                d.Normalize();

                // Parallel transport instead of an arbitrary axis per ring, so the tube doesn't twist and
                // leave the side that's facing the camera half-dark. Seeded with an up that isn't along
                // the tangent so a vertical stretch can't go degenerate.
                Vector3 up;
                if (i == 0)
                {
                    // When the tangent is nearly vertical (|y| > 0.9), crossing with up would be
                    // close to zero, so right is used instead.
                    Vector3 seed = Mathf.Abs(d.y) > 0.9f ? Vector3.right : Vector3.up;
                    up = Vector3.Cross(d, seed).normalized;
                }
                else
                {
                    // d × (prevNormal × d) equals prevNormal minus its component along d, which
                    // carries the previous ring's normal into this ring's plane with no twist.
                    up = Vector3.Cross(d, Vector3.Cross(prevNormal, d)).normalized;
                }
                Vector3 normal = up;
                // Guards the case where the previous normal was parallel to the tangent.
                if (normal.sqrMagnitude < 1e-6f) normal = Vector3.right;
                prevNormal = normal;
                // Completes the frame; off traces a unit circle, so it also serves as the outward
                // vertex normal.
                Vector3 cross = Vector3.Cross(normal, d);
                for (int k = 0; k < Sides; k++)
                {
                    float a = k * Mathf.PI * 2f / Sides;
                    Vector3 off = normal * Mathf.Cos(a) + cross * Mathf.Sin(a);
                    // The mesh lives under this transform, so world positions are converted to
                    // local.
                    tv.Add(worldToLocal.MultiplyPoint3x4(samples[i] + off * r));
                    tn.Add(worldToLocal.MultiplyVector(off));
                }
                if (i > 0)
                {
                    for (int k = 0; k < Sides; k++)
                    {
                        // Joins ring i-1 to ring i; (k+1) % Sides closes the seam. With Sides = 8,
                        // i = 1 and k = 7: a = 7, b = 0, c = 15, d2 = 8.
                        int a = (i - 1) * Sides + k, b = (i - 1) * Sides + (k + 1) % Sides;
                        int c = i * Sides + k, d2 = i * Sides + (k + 1) % Sides;
                        tt.Add(a); tt.Add(c); tt.Add(b); tt.Add(b); tt.Add(c); tt.Add(d2);
                    }
                }
            }
            // Clearing first lets the vertex count change without the old triangles indexing past
            // the new vertices.
            tube.Clear();
            tube.SetVertices(tv);
            tube.SetNormals(tn);
            tube.SetTriangles(tt, 0);
            tube.RecalculateBounds();
            if (caps != null) { caps[0].position = samples[0]; caps[1].position = samples[n - 1]; }

            // evenly spaced beads along it
            int want = Mathf.Max(0, Mathf.FloorToInt(Length / BeadEvery) - 1);
            while (beads.Count < want)
            {
                var b = new GameObject("Bead");
                b.transform.SetParent(transform, false);
                b.AddComponent<MeshFilter>().sharedMesh = RailLook.Sphere;
                var mr = b.AddComponent<MeshRenderer>();
                mr.sharedMaterial = RailLook.Solid(Color.Lerp(color, Color.white, .5f), 1.6f);
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                b.transform.localScale = new Vector3(width * .75f, width * .75f, width * .75f);
                beads.Add(b.transform);
            }
            for (int i = 0; i < beads.Count; i++)
            {
                // Beads beyond want are hidden rather than destroyed, for when the rail shortens.
                bool on = i < want;
                beads[i].gameObject.SetActive(on);
                if (on) beads[i].position = Point((i + 1) * Length / (want + 1), out _);
            }
        }

        public void Rebuild()
        {
            var cp = new List<Vector3>();
            if (moving)
            {
                // Destroyed anchors are skipped, so the curve bends around the ones still alive.
                foreach (var a in anchors) if (a) cp.Add(a.position + anchorOffset);
            }
            else if (points != null) cp.AddRange(points);
            samples.Clear(); arc.Clear(); Length = 0;
            // An empty result makes Point return transform.position and Closest return
            // float.MaxValue.
            if (cp.Count < 2) return;

            // ghost control points at the ends so the curve actually reaches them instead of bending short.
            // If the rail wraps (loop), they're the neighbouring points instead, so the join is smooth too.
            int n = cp.Count;
            // Looping wraps negative indices too (k = -1, n = 4 gives 3). Open ends reflect the
            // neighbour through the end point, e.g. cp[0] * 2 - cp[1].
            Vector3 P(int k) { return loop ? cp[((k % n) + n) % n] : (k < 0 ? cp[0] * 2 - cp[1] : k >= n ? cp[n - 1] * 2 - cp[n - 2] : cp[k]); }

            // The extra segment on a looped rail runs from the last control point back to the
            // first.
            int segs = loop ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                Vector3 a = P(i - 1), b = P(i), c = P(i + 1), d = P(i + 2);
                // chordal knot spacing, so the spline doesn't jump around when two points sit close together
                float t0 = 0, t1 = t0 + Mathf.Sqrt(Mathf.Max(Vector3.Distance(a, b), .001f));
                float t2 = t1 + Mathf.Sqrt(Mathf.Max(Vector3.Distance(b, c), .001f));
                float t3 = t2 + Mathf.Sqrt(Mathf.Max(Vector3.Distance(c, d), .001f));
                // Steps 0..13 start at t1 and stop short of t2, which is the next segment's first
                // sample; this gives segs * 14 + 1 samples once the closing sample is added.
                for (int step = 0; step < 14; step++)
                {
                    float t = Mathf.Lerp(t1, t2, step / 14f);     // emit only the [t1,t2] portion of each span
                    // Three linear blends, then two, then one, weighted by knot distances; at t =
                    // t1 the result is exactly b.
                    Vector3 A1 = (t1 - t) / (t1 - t0) * a + (t - t0) / (t1 - t0) * b;
                    Vector3 A2 = (t2 - t) / (t2 - t1) * b + (t - t1) / (t2 - t1) * c;
                    Vector3 A3 = (t3 - t) / (t3 - t2) * c + (t - t2) / (t3 - t2) * d;
                    Vector3 B1 = (t2 - t) / (t2 - t0) * A1 + (t - t0) / (t2 - t0) * A2;
                    Vector3 B2 = (t3 - t) / (t3 - t1) * A2 + (t - t1) / (t3 - t1) * A3;
                    samples.Add((t2 - t) / (t2 - t1) * B1 + (t - t1) / (t2 - t1) * B2);
                }
            }
            // The closing sample: on a looped rail it repeats the first sample to shut the curve,
            // and on an open rail it is the exact last control point.
            samples.Add(loop ? samples[0] : cp[n - 1]);

            arc.Add(0);
            Vector3 lo = samples[0], hi = samples[0];
            for (int i = 1; i < samples.Count; i++)
            {
                Length += Vector3.Distance(samples[i - 1], samples[i]);
                arc.Add(Length);
                lo = Vector3.Min(lo, samples[i]); hi = Vector3.Max(hi, samples[i]);
            }
            boundsCenter = (lo + hi) * .5f;
            // The 4-unit pad lets nearby points pass the early reject in Closest.
            boundsRadius = (hi - lo).magnitude * .5f + 4f;
        }

        Vector3 Raw(float s)
        {
            // Wraps into [0, Length) on looped rails, e.g. Length 50 and s = -5 give 45; open
            // rails are clamped instead.
            if (loop) { s %= Length; if (s < 0) s += Length; }
            s = Mathf.Clamp(s, 0, Length);
            int lo = 0, hi = arc.Count - 1;
            // Keeps arc[lo] <= s and ends with hi = lo + 1, bracketing the segment that contains
            // s.
            while (hi - lo > 1) { int m = (lo + hi) / 2; if (arc[m] <= s) lo = m; else hi = m; }
            float seg = arc[hi] - arc[lo];
            // Duplicate samples give a zero-length segment, which returns the lower sample instead
            // of dividing by zero.
            return seg <= 1e-4f ? samples[lo] : Vector3.Lerp(samples[lo], samples[hi], (s - arc[lo]) / seg);
        }

        public Vector3 Point(float s, out Vector3 tangent)
        {
            tangent = Vector3.forward;
            if (samples.Count < 2 || Length <= 0) return transform.position;
            Vector3 p = Raw(s);
            // The tangent is sampled ±1 unit away, or ±a quarter of the length on short rails
            // (Length 2 gives 0.5). Open rails clamp at the ends, so the difference becomes
            // one-sided there.
            float step = Mathf.Min(1f, Length * .25f);
            Vector3 d = Raw(loop ? s + step : Mathf.Min(s + step, Length)) - Raw(loop ? s - step : Mathf.Max(s - step, 0f));
            if (d.sqrMagnitude > 1e-6f) tangent = d.normalized;
            return p;
        }

        // Distance from p to the sampled curve, with the arc-length where it's closest
        public float Closest(Vector3 p, out float sOut, out Vector3 point)
        {
            sOut = 0; point = Vector3.zero;
            // Points more than boundsRadius + 6 from the centre are rejected without scanning
            // segments; sOut and point stay zero.
            if (samples.Count < 2 || (p - boundsCenter).sqrMagnitude > (boundsRadius + 6f) * (boundsRadius + 6f))
                return float.MaxValue;
            float best = float.MaxValue;
            for (int i = 0; i < samples.Count - 1; i++)
            {
                Vector3 a = samples[i], ab = samples[i + 1] - a;
                // Projects p onto the segment, clamped to its ends; sOut then interpolates the arc
                // length by the same fraction.
                float k = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-5f));
                Vector3 q = a + ab * k;
                float d = (p - q).sqrMagnitude;
                if (d < best) { best = d; point = q; sOut = Mathf.Lerp(arc[i], arc[i + 1], k); }
            }
            // Squared distances are compared in the loop, and only the winner is square-rooted.
            return Mathf.Sqrt(best);
        }

        // Which rail, if any, you're pointing at. Rejects it when world geometry blocks the line of sight well
        // short of the point on the rail.
        public static bool UnderAim(Ray aim, float range, float maxAngle, out GrindRail rail, out float s, out Vector3 point, out float angle)
        {
            // Seeding angle with maxAngle admits only samples inside the cone, and the smallest
            // angle across every rail wins, not the nearest sample.
            rail = null; s = 0; point = Vector3.zero; angle = maxAngle;
            foreach (var r in All)
            {
                if (!r || r.samples.Count < 2) continue;
                for (int i = 0; i < r.samples.Count; i++)
                {
                    Vector3 to = r.samples[i] - aim.origin;
                    float d = to.magnitude;
                    // Samples within 3 units of the origin or beyond range are skipped.
                    if (d < 3f || d > range) continue;
                    float a = Vector3.Angle(aim.direction, to);
                    if (a >= angle) continue;
                    angle = a; rail = r; point = r.samples[i]; s = r.arc[i];
                }
            }
            // A world hit within 3 units of the chosen sample still passes, so rails laid against
            // walls stay targetable.
            if (rail && Physics.Linecast(aim.origin, point, out RaycastHit h, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                && (h.point - point).sqrMagnitude > 3f * 3f) rail = null;
            return rail;
        }

        /// <summary>
        /// AddComponent runs OnEnable at once, so the rail joins All before Start has built any
        /// samples; points is stored as given, not copied.
        /// </summary>
        public static GrindRail Make(Transform parent, string name, Vector3[] pts, bool loop = false)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, true);
            var r = go.AddComponent<GrindRail>();
            r.points = pts; r.loop = loop;
            return r;
        }
    }
}
