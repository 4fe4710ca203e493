/*
 * Spawns a short-lived effect made of two rings expanding along the ground and a tall light
 * pillar, all fading out over 0.75 s. Spawn builds the root object and its three line renderers,
 * Update animates them every frame, and the object destroys itself just after its life ends.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Rei.SkillStates
{
    // An expanding ground wave and a vertical light pillar. Pure cosmetic,
    // self-expiring.
    public class ReiShockwave : MonoBehaviour
    {
        private LineRenderer ring;
        private LineRenderer ring2;
        private LineRenderer pillar;
        private float age;
        private float radius;

        private static readonly Color Gold = new Color(1f, 0.82f, 0.35f);
        private static readonly Color White = new Color(1f, 0.97f, 0.88f);
        private const float Life = 0.75f;

        public static void Spawn(Vector3 p, float radius)
        {
            // ReiEcho.ReplayNear gets a callback that repeats this spawn at the same point and
            // radius. Without the trail material, no visuals are built.
            ReiEcho.ReplayNear(p, delegate { Spawn(p, radius); });
            if (!ReiAssets.speedTrailMaterial)
                return;
            var go = new GameObject("ReiShockwave");
            go.transform.position = p + Vector3.up * 0.2f;
            var s = go.AddComponent<ReiShockwave>();
            s.radius = radius;
            s.ring = s.Line("ring", 64, true, 0.6f);
            s.ring2 = s.Line("ring2", 64, true, 0.25f);
            s.pillar = s.Line("pillar", 2, false, 2.2f);
            s.pillar.SetPosition(0, Vector3.zero);
            s.pillar.SetPosition(1, Vector3.up * 40f);
            // Destroyed 0.1 s after the animation reaches its final state.
            Destroy(go, Life + 0.1f);
        }

        private LineRenderer Line(string n, int count, bool loop, float width)
        {
            var o = new GameObject(n);
            o.transform.SetParent(transform, false);
            var lr = o.AddComponent<LineRenderer>();
            lr.material = ReiAssets.speedTrailMaterial;
            // Local-space points move with the root, which sits 0.2 above the spawn point.
            lr.useWorldSpace = false;
            lr.loop = loop;
            lr.positionCount = count;
            lr.widthMultiplier = width;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return lr;
        }

        private void Update()
        {
            age += Time.deltaTime;
            float u = Mathf.Clamp01(age / Life);
            // Quadratic ease-out: at u = 0.5 the ease is 0.75, so the rings expand fast and then
            // slow down.
            float ease = 1f - (1f - u) * (1f - u);

            SetRing(ring, Mathf.Lerp(1f, radius * 1.4f, ease), Gold, 1f - u);
            // The inner ring uses ease × 1.3, so it reaches 0.9 × radius once ease passes about
            // 0.77, while the outer ring keeps growing to 1.4 × radius.
            SetRing(ring2, Mathf.Lerp(0.5f, radius * 0.9f, Mathf.Clamp01(ease * 1.3f)), White, 1f - u);

            // The pillar fades 1.4 times faster than the rings and is gone by about 0.54 s.
            float a = Mathf.Clamp01(1f - u * 1.4f);
            pillar.widthMultiplier = Mathf.Lerp(2.6f, 0.2f, u);
            pillar.startColor = new Color(White.r, White.g, White.b, a);
            pillar.endColor = new Color(Gold.r, Gold.g, Gold.b, 0f);
        }

        private static void SetRing(LineRenderer lr, float r, Color c, float a)
        {
            int n = lr.positionCount;
            for (int i = 0; i < n; i++)
            {
                // Points are evenly spaced around a horizontal circle, 5.625 degrees apart with 64
                // points, and loop joins the last point to the first.
                float angle = i * Mathf.PI * 2f / n;
                lr.SetPosition(i, new Vector3(Mathf.Cos(angle) * r, 0f, Mathf.Sin(angle) * r));
            }
            var col = new Color(c.r, c.g, c.b, a);
            lr.startColor = col;
            lr.endColor = col;
        }
    }
}
