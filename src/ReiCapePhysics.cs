/*
 * Simulates two bone chains, cape and hair, after animation has run each frame, and bends the
 * bones to follow the result. Start builds both chains and a set of sphere obstacles at body
 * joints, scaled by the chest-to-hips distance. Each LateUpdate, Step reads the animated bone
 * positions as targets. It moves each free point using Verlet velocity, damping, gravity and a
 * pull toward its target. It then restores segment lengths, pushes cape points out of the spheres,
 * and rotates each bone toward its simulated child point.
 */
using UnityEngine;

namespace EvriNia.Survivors.Rei
{
    public class ReiCapePhysics : MonoBehaviour
    {
        /// <summary>
        /// Per-chain state: pos and prev give each point's Verlet velocity, len holds the distance
        /// to the parent point, rest is the local rotation captured in Make, and written is the
        /// local rotation Step set last frame, so the next frame can tell whether animation changed
        /// the bone.
        /// </summary>
        private class Chain
        {
            public Transform[] bones;
            public Vector3[] pos, prev;
            public float[] len;
            public Quaternion[] rest, written;
            public float stiffness, damping, gravity;
            public bool init;
        }

        private Chain cape, hair;

        // Sphere obstacles at skeleton joints; each radius is scaled by unit.
        private Transform[] colliders;
        private float[] radii;
        private float unit = 0.3f;
        private Vector3[] animBuf;

        /// <summary>
        /// Depth-first search by exact name that checks t itself first and returns the first match
        /// found, or null.
        /// </summary>
        private static Transform FindDeep(Transform t, string n)
        {
            if (t.name == n) return t;
            foreach (Transform c in t)
            {
                var r = FindDeep(c, n);
                if (r) return r;
            }
            return null;
        }

        /// <summary>
        /// Bones are looked up as prefix plus a two-digit index plus "_Jnt", so "Cape_01_" with
        /// count 7 finds Cape_01_01_Jnt to Cape_01_07_Jnt; a single missing bone returns null, and
        /// Step then skips that chain.
        /// </summary>
        private Chain Make(string prefix, int count, float stiffness, float damping, float gravity)
        {
            var bones = new Transform[count];
            for (int i = 0; i < count; i++)
            {
                bones[i] = FindDeep(transform, prefix + (i + 1).ToString("00") + "_Jnt");
                if (!bones[i]) return null;
            }
            var c = new Chain { bones = bones, stiffness = stiffness, damping = damping, gravity = gravity };
            c.pos = new Vector3[count]; c.prev = new Vector3[count]; c.len = new float[count];
            c.rest = new Quaternion[count]; c.written = new Quaternion[count];
            for (int i = 0; i < count; i++)
            {
                c.rest[i] = bones[i].localRotation;
                c.written[i] = new Quaternion(9, 9, 9, 9);
            }
            return c;
        }

        private void Start()
        {
            // The cape uses lower stiffness, higher damping and full gravity, while the hair uses
            // 0.12 stiffness, 0.9 damping and 0.6 gravity.
            cape = Make("Cape_01_", 7, 0.06f, 0.94f, 1f);
            hair = Make("Hair_01_", 6, 0.12f, 0.9f, 0.6f);

            // names and rad are parallel arrays; a joint that is not found is dropped together
            // with its radius, so colliders and radii stay index-aligned.
            var names = new[] { "Spine_Top_Jnt", "Spine_01_Jnt", "ROOT_Jnt", "LF_Leg_Hip_Jnt", "RT_Leg_Hip_Jnt", "LF_Leg_Knee_Jnt", "RT_Leg_Knee_Jnt" };
            float[] rad = { 0.55f, 0.5f, 0.55f, 0.36f, 0.36f, 0.3f, 0.3f };
            var list = new System.Collections.Generic.List<Transform>();
            var rlist = new System.Collections.Generic.List<float>();
            for (int i = 0; i < names.Length; i++)
            {
                var t = FindDeep(transform, names[i]);
                if (t) { list.Add(t); rlist.Add(rad[i]); }
            }
            colliders = list.ToArray();
            radii = rlist.ToArray();

            // For example, a chest-to-hips distance of 1.2 makes the Spine_Top_Jnt sphere 0.55 *
            // 1.2 = 0.66; if either joint is missing, unit stays at 0.3.
            var chest = FindDeep(transform, "Spine_Top_Jnt");
            var hips = FindDeep(transform, "ROOT_Jnt");
            if (chest && hips)
                unit = Mathf.Max(0.05f, Vector3.Distance(chest.position, hips.position));
        }

        private void LateUpdate()
        {
            // The clamp stops a long frame from stepping more than 0.05 s, which is one 20 fps
            // frame.
            float dt = Mathf.Clamp(Time.deltaTime, 0.001f, 0.05f);
            Step(cape, dt, true);   // cape collides with the body colliders
            Step(hair, dt, false);  // hair does not collide
        }

        private void Step(Chain c, float dt, bool collide)
        {
            if (c == null) return;
            int n = c.bones.Length;

            // If the local rotation still equals what Step wrote, animation did not touch the bone
            // this frame, so it returns to rest; without this the rotations would pile up frame
            // after frame.
            for (int i = 0; i < n; i++)
                if (c.bones[i].localRotation == c.written[i]) c.bones[i].localRotation = c.rest[i];

            // One buffer is shared by both chains and grows to the longest one, which works
            // because each Step is done with it before the next begins.
            if (animBuf == null || animBuf.Length < n) animBuf = new Vector3[n];
            Vector3[] target = animBuf;
            for (int i = 0; i < n; i++) target[i] = c.bones[i].position;
            // Segment lengths come from the current animated pose every frame; len[0] is never
            // used.
            for (int i = 1; i < n; i++) c.len[i] = Vector3.Distance(target[i - 1], target[i]);

            // On the first frame, points start at their targets with prev equal to pos, so they
            // have no initial velocity.
            if (!c.init)
            {
                for (int i = 0; i < n; i++) { c.pos[i] = c.prev[i] = target[i]; }
                c.init = true;
            }

            c.pos[0] = c.prev[0] = target[0];
            // f rescales per-frame constants to 60 fps: at dt = 1/30, f = 2, so the cape keeps
            // 0.94^2 ≈ 0.884 of its velocity and blends 1 - 0.94^2 ≈ 0.116 of the way to its
            // target.
            float f = dt * 60f;
            // This is the gravity displacement for one Verlet step (g * dt²), scaled by the
            // chain's gravity factor.
            Vector3 grav = Vector3.down * 9.81f * c.gravity * dt * dt;
            for (int i = 1; i < n; i++)
            {
                Vector3 vel = (c.pos[i] - c.prev[i]) * Mathf.Pow(c.damping, f);
                c.prev[i] = c.pos[i];
                c.pos[i] += vel + grav;
                c.pos[i] = Vector3.Lerp(c.pos[i], target[i], 1f - Mathf.Pow(1f - c.stiffness, f));
            }

            // Three relaxation passes run root to tip; a collision push can break a segment
            // length, and the next pass partly restores it.
            for (int it = 0; it < 3; it++)
            {
                for (int i = 1; i < n; i++)
                {
                    Vector3 seg = c.pos[i] - c.pos[i - 1];
                    float m = seg.magnitude;
                    if (m > 1e-5f) c.pos[i] = c.pos[i - 1] + seg * (c.len[i] / m);

                    if (!collide || colliders == null) continue;
                    for (int j = 0; j < colliders.Length; j++)
                    {
                        if (!colliders[j]) continue;
                        float rr = radii[j] * unit;
                        Vector3 away = c.pos[i] - colliders[j].position;
                        float d = away.magnitude;
                        // A point at the exact sphere centre is left alone because the push
                        // direction is undefined.
                        if (d < rr && d > 1e-5f)
                            c.pos[i] = colliders[j].position + away * (rr / d);
                    }
                }
            }

            // Each bone is turned in world space by the smallest rotation that carries its current
            // child direction onto the simulated child point; this also moves the child, so the
            // next bone reads its updated position.
            for (int i = 0; i < n - 1; i++)
            {
                Vector3 oldDir = c.bones[i + 1].position - c.bones[i].position;
                Vector3 newDir = c.pos[i + 1] - c.bones[i].position;
                if (oldDir.sqrMagnitude > 1e-8f && newDir.sqrMagnitude > 1e-8f)
                    c.bones[i].rotation = Quaternion.FromToRotation(oldDir, newDir) * c.bones[i].rotation;
                c.written[i] = c.bones[i].localRotation;
            }
            // The tip bone has no child to aim at, so only its rotation is recorded.
            c.written[n - 1] = c.bones[n - 1].localRotation;
        }
    }
}
