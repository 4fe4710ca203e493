/*
 * Plays a cosmetic dart that flies in an arc from a point to a target or fallback position. It
 * spawns a hit effect on arrival, and a replay is also registered with ReiEcho.ReplayNear. The
 * dart deals no damage. FlightTime helps callers choose a duration from distance and speed.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Rei
{
    /// <summary>Visual-only dart flight along an arc toward its target.</summary>
    public class ReiNeedleVisual : MonoBehaviour
    {
        public enum Kind { Dart }

        private Transform target;
        private Vector3 start, end;
        private float duration, age;
        private float arc;
        private GameObject endFx;
        private float endScale;
        private TrailRenderer trail;

        /// <summary>
        /// Distance divided by speed, with speed floored at 1 and the result at least min. For
        /// example, 30 units at speed 60 gives 0.5 s, which beats a min of 0.2.
        /// </summary>
        public static float FlightTime(Vector3 from, Vector3 to, float speed, float min) =>
            Mathf.Max(min, Vector3.Distance(from, to) / Mathf.Max(1f, speed));

        public static void Fly(Kind kind, Vector3 from, HurtBox target, Vector3 fallback, float duration)
        {
            GameObject template = ReiFX.DartTemplate;
            if (!template) return;

            // The replay calls Fly again with the same start point, target and fallback.
            ReiEcho.ReplayNear(from, () => Fly(kind, from, target, fallback, duration));

            Vector3 to = target ? target.transform.position : fallback;
            GameObject go = Object.Instantiate(template, from, Util.QuaternionSafeLookRotation(to - from));
            ReiNeedleVisual v = go.AddComponent<ReiNeedleVisual>();
            v.target = target ? target.transform : null;
            v.start = from;
            v.end = to;
            // The 0.05 s floor keeps the age / duration division in Update finite.
            v.duration = Mathf.Max(0.05f, duration);
            v.arc = 0.6f;
            v.endFx = ReiFX.SlashHit;
            v.endScale = 1.1f;
            v.trail = go.GetComponentInChildren<TrailRenderer>();
            go.SetActive(true);
            // Clearing after activation drops any trail points carried over from the template.
            if (v.trail) v.trail.Clear();
        }

        void Update()
        {
            age += Time.deltaTime;
            // The end point follows a live target. If the target is gone, the last known position
            // is kept. The sine lift peaks at 0.6 units halfway through the flight.
            if (target) end = target.position;
            float p = Mathf.Clamp01(age / duration);
            Vector3 pos = Vector3.Lerp(start, end, p) + Vector3.up * (arc * Mathf.Sin(p * Mathf.PI));
            Vector3 travel = pos - transform.position;
            if (travel.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(travel);
            transform.position = pos;
            if (p >= 1f) Arrive();
        }

        private void Arrive()
        {
            // The arrival effect is spawned locally only and is not transmitted.
            if (endFx) EffectManager.SpawnEffect(endFx, new EffectData { origin = end, rotation = transform.rotation, scale = endScale }, false);
            if (trail) { trail.transform.SetParent(null, true); trail.emitting = false; Destroy(trail.gameObject, trail.time + 0.05f); }
            Destroy(gameObject);
        }
    }
}
