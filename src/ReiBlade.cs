/*
 * Drives a pair of forearm-aligned blade meshes on a rigged character, plus a swing trail for each
 * hand and short-lived slash imprints. Public calls such as Swing, Flash, SetAmp and Lance only
 * set per-hand state (target, hold, lengthMult, trailing). LateUpdate then runs Tick for each
 * hand, which eases the blade out or in, poses it from the elbow, wrist and knuckle joints,
 * samples the trail and rebuilds the trail mesh. Imprint copies the current trail samples into a
 * ReiSlashImprint, which widens and fades its own mesh and then destroys itself. Colour state
 * (amped, flash) is shared by both hands and pushed into each blade's own material copy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EvriNia.Survivors.Rei
{
    /// <summary>
    /// Hard-light blades on both hands. Each blade is a small faceted mesh that starts at the knuckle
    /// joint and follows the forearm direction. It extends while a swing holds it and retracts when
    /// the hand is free again. Each hand also draws a swing trail from the recent blade positions,
    /// and can leave a slash imprint built from that trail.
    /// </summary>
    public class ReiBlade : MonoBehaviour
    {
        /// <summary>
        /// Sampling runs at 120 Hz, so 40 samples could cover 0.33 s, but TrailLife trims them
        /// first; at 60 fps a sample is pushed every frame and about 16 stay alive.
        /// </summary>
        private const int TrailSamples = 40;               // trail path: 40 vertex pairs per hand
        private const float TrailLife = 0.26f;             // seconds each trail sample survives
        /// <summary>
        /// Tick pushes at most one sample per LateUpdate and resets the clock to zero, so below 120
        /// fps the rate becomes one sample per frame.
        /// </summary>
        private const float SampleEvery = 1f / 120f;

        /// <summary>
        /// Each hand stays null when its elbow or wrist joint is missing, and every method checks
        /// for that before using the hand.
        /// </summary>
        private Blade right;
        private Blade left;
        private static Mesh bladeMesh;
        private bool amped;
        /// <summary>
        /// Seconds of flash left; divided by flashTime it gives a heat that runs from 1 down to 0.
        /// </summary>
        private float flash;
        private float flashTime = 0.30f;
        /// <summary>
        /// Shared by both hands; Start replaces it with a value taken from the right forearm.
        /// </summary>
        private float length = 1.05f;

        public static Mesh SharedMesh
        {
            get
            {
                // Built on first use and kept in a static field, so every instance draws the same
                // mesh.
                if (!bladeMesh) bladeMesh = BuildBladeMesh();
                return bladeMesh;
            }
        }

        /// <summary>
        /// Depth-first search that checks a node before its children and returns the first exact
        /// name match, or null.
        /// </summary>
        private static Transform FindDeep(Transform t, string n)
        {
            if (t.name == n) return t;
            foreach (Transform c in t)
            {
                var f = FindDeep(c, n);
                if (f) return f;
            }
            return null;
        }

        /// <summary>
        /// Only the right forearm sets the length: an elbow-to-wrist distance of 0.25 gives 0.25 ×
        /// 4.2 = 1.05, and 0.1 gives 0.42, which is clamped up to 0.7.
        /// </summary>
        private void Start()
        {
            right = Make("RT");
            left = Make("LF");
            if (right != null && right.elbow && right.wrist)
                length = Mathf.Clamp(Vector3.Distance(right.elbow.position, right.wrist.position) * 4.2f, 0.7f, 1.6f);
        }

        private Blade Make(string side)
        {
            var b = new Blade
            {
                elbow = FindDeep(transform, side + "_Arm_Elbow_Jnt"),
                wrist = FindDeep(transform, side + "_Arm_Wrist_Jnt"),
                knuckle = FindDeep(transform, side + "_Finger_02_01_Jnt"),
            };
            // Without both joints no forearm direction exists, so the hand gets no blade and stays
            // null.
            if (!b.elbow || !b.wrist)
            {
                return null;
            }
            // A missing knuckle joint falls back to the wrist, so the blade root moves to the
            // wrist.
            if (!b.knuckle) b.knuckle = b.wrist;

            if (!bladeMesh) bladeMesh = BuildBladeMesh();
            b.go = new GameObject("ReiBlade" + side);
            b.go.transform.SetParent(transform, false);
            b.go.AddComponent<MeshFilter>().sharedMesh = bladeMesh;
            b.mr = b.go.AddComponent<MeshRenderer>();
            // Each blade gets its own material copy, so ColorBlade changes only this hand;
            // OnDestroy destroys the copy.
            b.mr.sharedMaterial = ReiAssets.bladeMaterial ? new Material(ReiAssets.bladeMaterial) : null;
            b.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The blade starts hidden; Tick turns it on once shown rises above 0.01.
            b.go.SetActive(false);

            // The swing trail: a ribbon mesh rebuilt from the sampled blade positions every frame.
            var trailGo = new GameObject("ReiBladeTrail" + side);
            trailGo.transform.SetParent(transform, false);
            b.trailMesh = new Mesh { name = "ReiBladeTrail" };
            // The trail is rewritten every frame in BuildTrail, so the mesh is marked dynamic.
            b.trailMesh.MarkDynamic();
            trailGo.AddComponent<MeshFilter>().sharedMesh = b.trailMesh;
            b.trailMr = trailGo.AddComponent<MeshRenderer>();
            b.trailMr.sharedMaterial = ReiAssets.slashTrailMaterial;
            b.trailMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return b;
        }

        // 4-sided hard-light sliver with a diamond cross-section; the flat faces give faceted normals.
        private static Mesh BuildBladeMesh()
        {
            // Local +Z runs from the pommel point at z 0, through a diamond ring at z 0.12 and a
            // ring scaled to 80% at z 0.8, to the tip at z 1. Tick sets the z scale to the blade
            // length.
            var m = new Mesh { name = "ReiHardLightBlade" };
            float r = 0.045f, thick = 0.012f;
            var v = new Vector3[]
            {
                new Vector3(0, 0, 0),
                new Vector3(r, 0, 0.12f), new Vector3(0, thick, 0.12f), new Vector3(-r, 0, 0.12f), new Vector3(0, -thick, 0.12f),
                new Vector3(r * 0.8f, 0, 0.8f), new Vector3(0, thick * 0.8f, 0.8f), new Vector3(-r * 0.8f, 0, 0.8f), new Vector3(0, -thick * 0.8f, 0.8f),
                new Vector3(0, 0, 1.0f),
            };
            var t = new List<int>();
            // Each of the 4 sides adds a pommel triangle, a two-triangle flap and a tip triangle,
            // so 48 indices in all; the modulo wraps the fourth side back to vertex 1 and 5.
            for (int q = 0; q < 4; q++)
            {
                int a = 1 + q, b = 1 + (q + 1) % 4, c = 5 + q, d = 5 + (q + 1) % 4;
                t.AddRange(new[] { 0, b, a });          // pommel fan
                t.AddRange(new[] { a, b, d, a, d, c }); // flap quad
                t.AddRange(new[] { c, d, 9 });          // tip fan
            }
            m.vertices = v; m.triangles = t.ToArray();
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// hold is replaced, not maxed, so a call with a short holdTime can also shorten an
        /// earlier, longer hold.
        /// </summary>
        public void Swing(bool rightHand, bool leftHand, float holdTime)
        {
            // Called on every swing frame: does not reset `shown`, so the blade doesn't pop;
            // it only keeps the blade held out.
            if (rightHand && right != null)
            {
                right.target = 1f;
                right.hold = holdTime;
            }
            if (leftHand && left != null)
            {
                left.target = 1f;
                left.hold = holdTime;
            }
        }
        private static readonly Vector3[] verts = new Vector3[80];
        private static readonly Color[] cols = new Color[80];
        private static readonly Vector2[] uvs = new Vector2[80];

        /// <summary>
        /// Turns the current trail samples of one hand into a standalone imprint object. reach sets
        /// how far along each base-to-tip segment the outer edge lies.
        /// </summary>
        public void Imprint(bool rightHand, float reach, bool magenta)
        {
            var b = rightHand ? right : left;
            // Needs at least 4 trail samples and the trail material; otherwise nothing is spawned.
            if (b == null || b.count < 4 || !ReiAssets.slashTrailMaterial) return;
            int n = b.count;
            var go = new GameObject("ReiSlashImprint");
            var mf = go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            // The imprint turns magenta when requested or while the blades are amped.
            bool hot = magenta || amped;
            var toon = ReiFX.Toon ? ReiFX.ToonMat("fxs_slash", hot ? Pal.Magenta : Pal.Cyan) : null;
            mr.sharedMaterial = toon ? toon : ReiAssets.slashTrailMaterial;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            var inner = new Vector3[n];
            var outer = new Vector3[n];
            var centre = Vector3.zero;
            // With a base at 0.35 and a tip at 1.07 of the blade length, inner lands at 0.35 + 0.3
            // × 0.72 ≈ 0.57 of the length, and reach 1 puts outer exactly on the tip.
            for (int i = 0; i < n; i++)
            {
                var seg = b.tips[i] - b.bases[i];
                inner[i] = b.bases[i] + seg * 0.30f;
                outer[i] = b.bases[i] + seg * reach;
                centre += outer[i];
            }
            // The mean of the outer points is the origin the imprint scales away from as it ages.
            centre /= n;
            var imprint = go.AddComponent<ReiSlashImprint>();
            imprint.toon = toon;
            imprint.Init(mf, inner, outer, centre, hot);

            // Hand a copy of the same arc to the echo replay of the body.
            var cm = GetComponent<RoR2.CharacterModel>();
            if (cm && cm.body)
            {
                // The closure captures clones, so the replayed imprint keeps arrays separate from
                // the ones the first imprint holds.
                var echoInner = (Vector3[])inner.Clone();
                var echoOuter = (Vector3[])outer.Clone();
                ReiEcho.Replay(cm.body.gameObject, () => SpawnImprint(echoInner, echoOuter, centre, hot, toon));
            }
        }

        /// <summary>
        /// Builds an imprint from arcs that are already computed, with the same renderer setup as
        /// Imprint.
        /// </summary>
        private static void SpawnImprint(Vector3[] inner, Vector3[] outer, Vector3 centre, bool hot, Material toon)
        {
            var go = new GameObject("ReiSlashImprint");
            var mf = go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = toon ? toon : ReiAssets.slashTrailMaterial;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            var imprint = go.AddComponent<ReiSlashImprint>();
            imprint.toon = toon;
            imprint.Init(mf, inner, outer, centre, hot);
        }

        /// <summary>Temporarily scale a blade's length (the lance).</summary>
        public void Lance(bool rightHand, float mult)
        {   // reset to 1 in Tick once the blade has retracted
            // Tick resets lengthMult to 1 only after the hand is free and shown has dropped below
            // 0.05, so the longer length lasts through the whole retraction.
            if (rightHand && right != null) right.lengthMult = mult;
            if (!rightHand && left != null) left.lengthMult = mult;
        }

        /// <summary>Blade-tip velocity, low-passed, for the clash test.</summary>
        public Vector3 Sweep(bool rightHand)
        {
            var b = rightHand ? right : left;
            // Returns zero for a missing hand.
            return b != null ? b.sweep : Vector3.zero;
        }

        public Vector3 TipPosition(bool rightHand)
        {
            var b = rightHand ? right : left;
            // A missing hand reports this object's own position instead of a tip.
            return b != null ? b.lastTip : transform.position;
        }

        /// <summary>
        /// Amp: recolor both blades and hold them out while it lasts.
        /// </summary>
        public void SetAmp(bool on)
        {
            amped = on;
            // Keeps any flash that is running at its current fraction while swapping the base
            // palette.
            ApplyColors(flash > 0f ? Mathf.Clamp01(flash / flashTime) : 0f);
            if (on)
            {
                foreach (var blade in new[] { right, left })
                    if (blade != null) { blade.target = 1f; blade.hold = Mathf.Max(blade.hold, 0.30f); }
            }
        }

        public bool Amped => amped;

        /// <summary>Arm/disarm the swing trail.</summary>
        public void SetTrail(bool rightHand, bool leftHand, bool on)
        {
            if (rightHand && right != null) right.trailing = on;
            if (leftHand && left != null) left.trailing = on;
        }

        private void OnDestroy()
        {
            foreach (var b in new[] { right, left })
                if (b != null)
                {
                    // Destroys the per-blade material copy made in Make and the trail mesh this
                    // component created.
                    if (b.mr && b.mr.sharedMaterial && b.mr.sharedMaterial != ReiAssets.bladeMaterial)
                        Destroy(b.mr.sharedMaterial);
                    if (b.trailMesh) Destroy(b.trailMesh);
                }
        }

        private void LateUpdate()
        {
            // Blades are posed before the flash decays, so the trail this frame uses the colours
            // set last frame.
            Tick(right);
            Tick(left);
            if (flash > 0f)
            {
                flash -= Time.deltaTime;
                // On the frame flash drops below zero, Clamp01 gives 0 and restores the base
                // colours, after which this branch stops running.
                ApplyColors(Mathf.Clamp01(flash / flashTime));
            }
        }

        /// <summary>Flash: hot white burst over the normal colours for <paramref name="time"/>.</summary>
        public void Flash(float time)
        {
            // Sets both the time left and the duration, so the heat ratio starts at exactly 1.
            flash = flashTime = Mathf.Max(0.05f, time);
            foreach (var blade in new[] { right, left })
                if (blade != null) { blade.target = 1f; blade.hold = Mathf.Max(blade.hold, time); }
            ApplyColors(1f);
        }

        private void ApplyColors(float hot)
        {
            // With hot at 0.5 the core is halfway to white and the edge is halfway to white × 4,
            // which brightens the edge beyond plain white.
            var em = amped ? new Color(1f, 0.25f, 0.8f) : new Color(0.55f, 1f, 1f);       // edge
            var col = amped ? new Color(1f, 0.3f, 0.85f) : Color.white;                    // core
            if (hot > 0f)
            {
                em = Color.Lerp(em, Color.white * 4f, hot);
                col = Color.Lerp(col, Color.white, hot);
            }
            ColorBlade(right, em, col);
            ColorBlade(left, em, col);
        }

        private static void ColorBlade(Blade b, Color em, Color col)
        {
            // Writes only the properties the material's shader has, so a material lacking either
            // one keeps its value.
            if (b == null || !b.mr || !b.mr.sharedMaterial) return;
            var m = b.mr.sharedMaterial;
            if (m.HasProperty("_EmColor")) m.SetColor("_EmColor", em);
            if (m.HasProperty("_Color")) m.SetColor("_Color", col);
        }

        // ---- runtime ----

        private void Tick(Blade b)
        {
            // Runs once per hand per frame: the hold countdown, easing shown, posing the blade,
            // updating sweep, and sampling and rebuilding the trail.
            if (b == null) return;
            float dt = Time.deltaTime;

            // hold can go below zero here; any value ≤ 0 means the hand is free.
            b.hold -= dt;
            // Amp keeps the blades presented as long as it is on, not just through a swing hold.
            if (amped) b.hold = Mathf.Max(b.hold, 0.10f);

            if (b.hold <= 0f)
            {   // free hand: retract; snap the lance back to neutral once it has fully folded away
                b.target = 0f;
                if (b.shown < 0.05f) b.lengthMult = 1f;
            }
            // ~0.07 s to extend, ~0.25 s to retract
            b.shown = Mathf.MoveTowards(b.shown, b.target, dt * (b.target > b.shown ? 14f : 4f));

            bool active = b.shown > 0.01f;
            // SetActive is called only when the state changes.
            if (b.go.activeSelf != active) b.go.SetActive(active);

            // The blade follows the elbow-to-wrist direction, so it turns with the forearm and not
            // with the hand.
            var dir = (b.wrist.position - b.elbow.position).normalized;
            // The root sits 0.02 behind the knuckle, along the forearm.
            var root = b.knuckle.position - dir * 0.02f;
            // shown scales the length, so at shown 0.5 with length 1.05 and lengthMult 1 the blade
            // is 0.525 long.
            float blen = length * b.lengthMult * b.shown;
            var tip = root + dir * blen;
            // Mixes half the new frame velocity into sweep each frame; the growth in length while
            // the blade extends also shows up as tip motion. A zero dt skips the update, which
            // avoids dividing by zero.
            if (dt > 0f) b.sweep = Vector3.Lerp(b.sweep, (tip - b.lastTip) / dt, 0.5f);
            b.lastTip = tip;

            if (active)
            {
                b.go.transform.position = root;
                // The up vector is perpendicular to both the forearm and the character's right;
                // when those are nearly parallel, the cross product is too small and world up is
                // used instead.
                b.go.transform.rotation = Quaternion.LookRotation(dir,
                    Vector3.Cross(dir, transform.right).sqrMagnitude > 0.01f
                        ? Vector3.Cross(dir, transform.right) : Vector3.up);
                // Thickness grows 0.6 for each unit of lengthMult above 1 (1.5 gives 1.3), and z
                // is the blade length because the mesh runs from 0 to 1.
                b.go.transform.localScale = new Vector3(1f + 0.6f * (b.lengthMult - 1f), 1f + 0.6f * (b.lengthMult - 1f), blen);
            }

            // ---- the swing trail: sampled path of the blade, newest first ----
            // A new sample is pushed every 1/120 s; between samples slot 0 is refreshed in place,
            // so the young end of the trail tracks the arm at render rate.
            for (int i = 0; i < b.count; i++) b.ages[i] += dt;
            while (b.count > 0 && b.ages[b.count - 1] > TrailLife) b.count--;

            // The clock keeps counting while the trail is off, so the first push after arming
            // happens at once.
            b.sampleClock += dt;
            if (b.trailing && active)
            {
                // An empty trail always takes a sample at once, so the ribbon starts without
                // waiting for the clock.
                if (b.sampleClock >= SampleEvery || b.count == 0)
                {
                    b.sampleClock = 0f;
                    // Shifts older samples back by one; when all 40 slots are full, the oldest is
                    // overwritten.
                    for (int i = Mathf.Min(b.count, TrailSamples - 1); i > 0; i--)
                    {
                        b.bases[i] = b.bases[i - 1]; b.tips[i] = b.tips[i - 1]; b.ages[i] = b.ages[i - 1];
                    }
                    // The ribbon covers 0.35 to 1.07 of the current blade length, so it reaches
                    // slightly past the tip.
                    b.bases[0] = root + dir * blen * 0.35f;
                    b.tips[0] = root + dir * blen * 1.07f;
                    b.ages[0] = 0f;
                    // Ages only grow with index, so the trim loop above can drop expired samples
                    // from the end alone.
                    b.count = Mathf.Min(b.count + 1, TrailSamples);
                }
                else if (b.count > 0)
                {
                    // Between pushes the newest sample keeps following the blade without adding a
                    // slot.
                    b.bases[0] = root + dir * blen * 0.35f;
                    b.tips[0] = root + dir * blen * 1.07f;
                }
            }

            // Runs even when the hand is not trailing, so existing samples keep ageing out and the
            // ribbon fades away.
            BuildTrail(b);
        }

        /// <summary>
        /// Writes two vertices per sample (base, then tip) into reused buffers and joins
        /// neighbouring pairs into double-sided quads.
        /// </summary>
        private void BuildTrail(Blade b)
        {
            var m = b.trailMesh;
            if (b.count < 2)
            {
                // With fewer than 2 samples there is no quad; trailEmpty keeps the mesh from being
                // cleared again every frame.
                if (!b.trailEmpty) { m.Clear(); b.trailEmpty = true; }
                return;
            }
            m.Clear();   // whole-mesh rewrite: Clear + Set*(0..n) leaves no phantom tail of old verts
            b.trailEmpty = false;

            int n = b.count;
            var v = b.tv;
            var c = b.tc;
            var uv = b.tuv;
            // The toon material is looked up every frame because the amped state can change it
            // from cyan to magenta.
            var toon = ReiFX.Toon ? ReiFX.ToonMat("fxs_slash", amped ? Pal.Magenta : Pal.Cyan) : null;
            if (toon)
            {
                // Toon trail: UVs from the first sheet cell, white vertex colour faded by age.
                if (b.trailMr.sharedMaterial != toon) b.trailMr.sharedMaterial = toon;
                var speedCell = ReiFX.Cell(3, 3, 0);
                for (int i = 0; i < n; i++)
                {
                    float t = b.ages[i] / TrailLife;
                    // Samples are stored in world space, so they are turned into the trail
                    // object's local space before rendering.
                    v[i * 2] = b.trailMr.transform.InverseTransformPoint(b.bases[i]);
                    v[i * 2 + 1] = b.trailMr.transform.InverseTransformPoint(b.tips[i]);
                    // u spans 4% to 96% of the cell width, newest to oldest; at n = 2 the two
                    // samples sit at 0.04 and 0.96.
                    float u = speedCell.x + speedCell.width * (0.04f + 0.92f * i / (n - 1));
                    uv[i * 2] = new Vector2(u, speedCell.y);
                    uv[i * 2 + 1] = new Vector2(u, speedCell.yMax);
                    // Alpha stays 1 until an age of about 9% of TrailLife, then falls to 0 at the
                    // end of its life.
                    c[i * 2] = c[i * 2 + 1] = new Color(1, 1, 1, Mathf.Clamp01(1.1f - t * 1.1f));
                }
            }
            else
            {
                for (int i = 0; i < n; i++)
                {
                    float t = b.ages[i] / TrailLife;
                    v[i * 2] = b.trailMr.transform.InverseTransformPoint(b.bases[i]);
                    v[i * 2 + 1] = b.trailMr.transform.InverseTransformPoint(b.tips[i]);

                    // The square root moves colour quickly at first: a sample at a quarter of its
                    // life is already halfway to the old colour.
                    Color col = amped
                        ? Color.Lerp(new Color(1f, 0.85f, 1f), new Color(1f, 0.10f, 0.55f), Mathf.Sqrt(t))
                        : Color.Lerp(new Color(0.85f, 1f, 1f), ReiAssets.Magenta, Mathf.Sqrt(t));
                    // An age of half the life gives an alpha of 0.575; the clamp keeps the
                    // youngest samples at 1.
                    col.a = Mathf.Clamp01(1.15f - t * 1.15f);
                    // The base row gets 75% of the tip alpha, so the ribbon is fainter toward the
                    // hand.
                    c[i * 2] = col * new Color(1, 1, 1, 0.75f);
                    c[i * 2 + 1] = col;

                    // U runs along the swing, newest to oldest.
                    uv[i * 2] = new Vector2((float)i / (n - 1), 0f);
                    uv[i * 2 + 1] = new Vector2((float)i / (n - 1), 1f);
                }
            }

            var tris = b.tt;   // quads + both-sided copies so no backsurface cull kills a facet
            for (int i = 0; i < n - 1; i++)
            {
                // k and a are this sample's base and tip, and c3 and d are the next sample's; the
                // second pair of triangles repeats the first with reversed winding.
                int k = i * 2, a = k + 1, c3 = k + 2, d = k + 3, o = i * 12;
                tris[o + 0] = k; tris[o + 1] = a; tris[o + 2] = c3;
                tris[o + 3] = c3; tris[o + 4] = a; tris[o + 5] = d;
                tris[o + 6] = c3; tris[o + 7] = a; tris[o + 8] = k;
                tris[o + 9] = d; tris[o + 10] = a; tris[o + 11] = c3;
            }
            // Vertices go in before triangles so the indices always point into the current vertex
            // count.
            m.SetVertices(v, 0, n * 2);
            m.SetColors(c, 0, n * 2);
            m.SetUVs(0, uv, 0, n * 2);
            m.SetTriangles(tris, 0, (n - 1) * 12, 0);
            m.RecalculateBounds();
        }

        /// <summary>
        /// Per-hand state: joint references, the blade object, easing values and the trail ring
        /// buffers. All buffers are allocated once at TrailSamples size and reused every frame.
        /// </summary>
        private class Blade
        {
            public Transform elbow;
            public Transform wrist;
            public Transform knuckle;
            public GameObject go;
            public MeshRenderer mr;
            /// <summary>
            /// Current extension from 0 (folded) to 1 (full), eased toward target.
            /// </summary>
            public float shown;
            public float target;
            public float hold;            // swing time credit; 0 = not swinging

            // trail: sample chain, newest first
            public bool trailing;
            public Mesh trailMesh;
            public MeshRenderer trailMr;
            public readonly Vector3[] bases = new Vector3[TrailSamples];
            public readonly Vector3[] tips = new Vector3[TrailSamples];
            public readonly float[] ages = new float[TrailSamples];
            /// <summary>
            /// Number of live samples at the front of bases, tips and ages.
            /// </summary>
            public int count;
            public Vector3 lastTip;
            public Vector3 sweep;         // tip velocity, low-passed (clash sweep test)
            public float lengthMult = 1f; // > 1 = lanced longer than normal
            public float sampleClock;
            public bool trailEmpty;       // mesh already cleared; don't Clear() it again
            public readonly Vector3[] tv = new Vector3[TrailSamples * 2];
            public readonly Color[] tc = new Color[TrailSamples * 2];
            public readonly Vector2[] tuv = new Vector2[TrailSamples * 2];
            public readonly int[] tt = new int[(TrailSamples - 1) * 12];  // 39 quads, double-sided
        }
    }

    /// <summary>
    /// Short-lived slash mark built from a blade's swing path: cyan normally, magenta when hot.
    /// </summary>
    public class ReiSlashImprint : MonoBehaviour
    {
        /// <summary>
        /// Seconds before the imprint destroys itself, one value for the plain path and one for the
        /// toon path.
        /// </summary>
        private const float Life = 0.30f;
        private const float ToonLife = 0.32f;
        /// <summary>
        /// Last sheet cell written into the UVs; −1 forces the first toon rebuild to write them.
        /// </summary>
        private int frame = -1;
        private Mesh mesh;
        private Vector3[] inner, outer, verts;
        private Color[] cols;
        private Vector2[] uvs;
        private Vector3 centre;
        private bool magenta;
        private float age;
        public bool toon;

        /// <summary>
        /// Stores the arcs, creates the index layout once and fills vertices through Rebuild.
        /// Imprint passes at least 4 samples.
        /// </summary>
        public void Init(MeshFilter mf, Vector3[] inner, Vector3[] outer, Vector3 centre, bool magenta)
        {
            this.inner = inner; this.outer = outer; this.centre = centre; this.magenta = magenta;
            int n = inner.Length;
            mesh = new Mesh { name = "ReiSlashImprint" };
            mesh.MarkDynamic();
            verts = new Vector3[n * 3];
            cols = new Color[n * 3];
            var uv = new Vector2[n * 3];
            var t = new List<int>();
            // Three vertex rows per sample (inner, middle, outer) joined by two double-sided quad strips.
            for (int i = 0; i < n; i++)
            {
                // Rows per sample have v = 0 (middle), 0.75 and 1 (outer edge).
                float u = i / (float)(n - 1);
                uv[i * 3] = new Vector2(u, 0f);
                uv[i * 3 + 1] = new Vector2(u, 0.75f);
                uv[i * 3 + 2] = new Vector2(u, 1f);
                // The last sample has no next sample, so it adds only UVs and no quads.
                if (i == n - 1) continue;
                for (int l = 0; l < 2; l++)
                {
                    // l = 0 joins rows 0 and 1, and l = 1 joins rows 1 and 2, of samples i and i +
                    // 1; each quad is written with both windings, 12 indices.
                    int a = i * 3 + l, b = a + 1, c = a + 3, d = a + 4;
                    t.AddRange(new[] { a, b, c, c, b, d, c, b, a, d, b, c });
                }
            }
            uvs = uv;
            // Rebuild assigns the vertices before the triangles are set, so the indices are
            // checked against a full vertex array.
            Rebuild();
            mesh.uv = uv;
            mesh.triangles = t.ToArray();
            mesh.RecalculateBounds();
            mf.sharedMesh = mesh;
        }

        private void Rebuild()
        {
            if (toon) { RebuildToon(); return; }

            int n = inner.Length;
            // k goes from 0 to 1 over Life; the mesh grows 12% about the centre, and fade = 1 − k²
            // is 0.75 at k = 0.5.
            float k = Mathf.Clamp01(age / Life);
            float scale = 1f + 0.12f * k;
            float fade = 1f - k * k;
            Color edge = magenta ? new Color(1f, 0.20f, 0.70f) : new Color(0.25f, 0.95f, 1f);
            Color hot = magenta ? new Color(1f, 0.80f, 0.95f) : new Color(0.9f, 1f, 1f);
            for (int i = 0; i < n; i++)
            {
                // along is a sine bump over the arc: about 0.16 at the newest end, about 1 near
                // the middle and 0 at the oldest end, so the band tapers to the outer edge at both
                // ends.
                float u = i / (float)(n - 1), along = Mathf.Sin(Mathf.Clamp01(u * 0.95f + 0.05f) * Mathf.PI);
                float wing = Mathf.Lerp(1f, 0.55f, u);
                // Each point is scaled away from the centre, so the whole arc spreads outward as
                // it ages.
                var o = centre + (outer[i] - centre) * scale;
                var middle = Vector3.Lerp(o, centre + (inner[i] - centre) * scale, along);
                // Row 1 sits 18% of the way from the outer edge toward the middle row, giving a
                // narrow bright edge band.
                verts[i * 3] = middle; verts[i * 3 + 1] = Vector3.Lerp(o, middle, 0.18f); verts[i * 3 + 2] = o;
                // Alpha combines the age fade, a falloff from 1 to 0.55 toward the oldest sample,
                // and the along bump; row 0 gets 35% of it.
                var a = fade * wing * Mathf.Lerp(0.35f, 1f, along);
                cols[i * 3] = new Color(edge.r, edge.g, edge.b, a * 0.35f);
                cols[i * 3 + 1] = new Color(edge.r, edge.g, edge.b, a);
                cols[i * 3 + 2] = new Color(hot.r, hot.g, hot.b, a);
            }
            mesh.vertices = verts;
            mesh.colors = cols;
        }

        private void RebuildToon()
        {
            int n = inner.Length;
            float k = Mathf.Clamp01(age / ToonLife);
            float scale = 1f + 0.1f * k;
            // Full opacity for the first half of life, then a smooth drop to 0.55 at the end.
            float fade = 1f - 0.45f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 1f, k));
            for (int i = 0; i < n; i++)
            {
                float along = Mathf.Sin(Mathf.Clamp01(i / (float)(n - 1) * 0.95f + 0.05f) * Mathf.PI);
                var o = centre + (outer[i] - centre) * scale;
                // The inner row never comes closer to the outer edge than 35% of the gap, so the
                // toon band keeps a minimum width at both ends.
                var roof = Vector3.Lerp(o, centre + (inner[i] - centre) * scale, Mathf.Lerp(0.35f, 1f, along));
                verts[i * 3] = roof; verts[i * 3 + 1] = Vector3.Lerp(o, roof, 0.45f); verts[i * 3 + 2] = o;
                var c = new Color(1, 1, 1, fade * Mathf.Lerp(0.75f, 1f, along));
                cols[i * 3] = cols[i * 3 + 1] = cols[i * 3 + 2] = c;
            }
            mesh.vertices = verts;
            mesh.colors = cols;

            // The cell index rises with k^0.75, stepping faster early on: k = 0.5 gives
            // floor(0.595 × 8) = 4, and it is capped at 7.
            int f = Mathf.Min(7, Mathf.FloorToInt(Mathf.Pow(k, 0.75f) * 8f));
            // UVs are rewritten only when the cell changes.
            if (f != frame && mesh)
            {
                frame = f; var cell = ReiFX.Cell(3, 3, f);
                for (int i = 0; i < n; i++)
                {
                    // u runs backward across the cell, from the newest sample at the right edge to
                    // the oldest at the left.
                    float u = cell.x + cell.width * (1f - i / (float)(n - 1));
                    uvs[i * 3] = new Vector2(u, cell.y);
                    uvs[i * 3 + 1] = new Vector2(u, cell.y + cell.height * 0.55f);
                    uvs[i * 3 + 2] = new Vector2(u, cell.yMax);
                }
                mesh.uv = uvs;
            }
        }

        private void Update()
        {
            age += Time.deltaTime;
            // At end of life the mesh made in Init is destroyed along with the object.
            if (age >= (toon ? ToonLife : Life)) { Destroy(mesh); Destroy(gameObject); return; }
            Rebuild();
        }
    }
}
