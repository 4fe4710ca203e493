/*
 * Pins a model's ROOT_Jnt bone to its recorded local position while a hold window is open. Static
 * helpers find the pin on the body's model, or create it there, and either open the window or
 * close it. The bone blends toward the recorded position over 0.06 s and releases it over 0.2 s.
 */
using RoR2;
using RoR2.Skills;
using RoR2.Stats;
using RoR2.UI;
using KinematicCharacterController;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine;

namespace EvriNia.Survivors.Rei
{
    // Holds the model's ROOT_Jnt at its rest position while a hold window is
    // open, fading in and out so the bone never snaps.
    [DefaultExecutionOrder(-500)]
    public class ReiPosePin : MonoBehaviour
    {
        private Transform root;
        private Vector3 rest;
        private bool haveRest;
        private float until = -1f;
        private float weight;
        private const float FadeIn = 0.06f;
        private const float FadeOut = 0.2f;

        public static void Hold(GameObject body, float seconds)
        {
            var p = Get(body);
            // Max only ever extends a window. Holding for 0.5 s at time 10 and then for 0.2 s at
            // time 10.1 leaves the window ending at 10.5.
            if (p) p.until = Mathf.Max(p.until, Time.time + seconds);
        }

        public static void Release(GameObject body)
        {
            var p = Get(body);
            if (p) p.until = Mathf.Min(p.until, Time.time);
        }

        public static void Ensure(GameObject body)
        {
            Get(body);
        }

        private static ReiPosePin Get(GameObject body)
        {
            var ml = body ? body.GetComponent<ModelLocator>() : null;
            var t = ml ? ml.modelTransform : null;
            if (!t) return null;
            var p = t.GetComponent<ReiPosePin>();
            // The component lives on the model transform rather than the body. Any call that finds
            // no pin attaches one.
            return p ? p : t.gameObject.AddComponent<ReiPosePin>();
        }

        private void Awake()
        {
            root = Find(transform, "ROOT_Jnt");
            if (!root) Log.Warning("[Rei] pose pin: ROOT_Jnt not found");
        }

        private static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int c = 0; c < t.childCount; c++)
            {
                var r = Find(t.GetChild(c), name);
                if (r) return r;
            }
            return null;
        }

        private void LateUpdate()
        {
            if (!root) return;
            bool hold = Time.time < until;
            weight = Mathf.MoveTowards(weight, hold ? 1f : 0f,
                Time.deltaTime / (hold ? FadeIn : FadeOut));
            if (weight <= 0f)
            {
                // Remember where the clip left it, so the pin can return there rather
                // than snapping when the window opens again.
                rest = root.localPosition;
                haveRest = true;
                return;
            }
            if (!haveRest) { rest = root.localPosition; haveRest = true; }
            // At a weight of 1 the bone sits fully on the recorded position. At 0.5 it sits
            // halfway between where the animation placed it and that position.
            root.localPosition = Vector3.Lerp(root.localPosition, rest, weight);
        }
    }
}
