/*
 * Camera override that, while active, places the player's camera to one side of and behind the
 * pair formed by a body and a target point, looking across them. Begin finds the rig that follows
 * the body, creates a holder object with this component, picks an orbit side once and installs it
 * as the override. GetCameraState then computes each frame's position, rotation and field of view.
 * Punch briefly widens the view. End releases the override and destroys the holder, and it also
 * runs on its own once the body is gone.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Rei.SkillStates
{
    // While Finale is engaged, Rei's own camera pivots to the target's side and
    // closes in, riding the action. Installed as the player's camera override so
    // vanilla pan/pitch can't fight it; torn down through End.
    public class ReiFinaleCam : MonoBehaviour, ICameraStateProvider
    {
        private CameraRigController rig;
        private CharacterBody body;
        /// <summary>
        /// Called on every camera update, so the framing follows a moving target.
        /// </summary>
        private System.Func<Vector3> target;
        private float punch;

        /// <summary>
        /// Returns null, with nothing installed, if the body is missing or no camera rig targets
        /// it. The override blends in over 0.6 s.
        /// </summary>
        public static ReiFinaleCam Begin(CharacterBody body, System.Func<Vector3> target)
        {
            if (!body)
                return null;

            foreach (CameraRigController r in CameraRigController.readOnlyInstancesList)
            {
                if (r && r.target == body.gameObject)
                {
                    var cam = new GameObject("ReiFinaleCam").AddComponent<ReiFinaleCam>();
                    cam.rig = r;
                    cam.body = body;
                    cam.target = target;
                    cam.PickSide();
                    r.SetOverrideCam(cam, 0.6f);
                    return cam;
                }
            }
            return null;
        }

        // Orbit on whichever side has open space, so blade lances and geo don't
        // occlude the pair.
        private void PickSide()
        {
            Vector3 p = body.corePosition;
            Vector3 toT = target() - p;
            toT.y = 0f;
            if (toT.sqrMagnitude < 0.01f)
                toT = body.transform.forward;
            Vector3 right = Vector3.Cross(Vector3.up, toT.normalized);

            // Each side is probed 12 units on the world layer; the side with the farther clear
            // distance wins, and ties go right.
            float leftOpen = Physics.Raycast(p, -right, out RaycastHit h1, 12f, LayerIndex.world.mask)
                ? h1.distance : 12f;
            float rightOpen = Physics.Raycast(p, right, out RaycastHit h2, 12f, LayerIndex.world.mask)
                ? h2.distance : 12f;
            side = rightOpen >= leftOpen ? 1f : -1f;
        }

        /// <summary>
        /// The field of view jumps to 66 and decays back to 60 over 0.4 s.
        /// </summary>
        public void Punch() => punch = 1f;

        public void End()
        {
            // Repeat calls do nothing. The override is cleared only if this camera still holds it,
            // so a newer override isn't removed. The 1.2 s delay outlasts the 0.8 s blend back.
            if (ended)
                return;
            ended = true;
            if (rig && rig.IsOverrideCam(this))
                rig.SetOverrideCam(null, 0.8f);
            Destroy(gameObject, 1.2f);
        }

        private bool ended;

        private void Update()
        {
            if (!ended && !body)
                End();
        }

        public void GetCameraState(CameraRigController cameraRig, ref CameraState state)
        {
            if (!body)
                return;
            // Unscaled time keeps the camera moving under time scaling, and clamping to 0.1 s
            // limits the jump after a stall.
            float dt = Mathf.Clamp(Time.unscaledTime - lastTime, 0f, 0.1f);
            lastTime = Time.unscaledTime;

            Vector3 bodyPos = body.corePosition;
            Vector3 tPos = target();
            Vector3 toT = tPos - bodyPos;
            toT.y = 0f;
            if (toT.sqrMagnitude < 0.01f)
                toT = body.transform.forward;
            toT.Normalize();

            Vector3 right = Vector3.Cross(Vector3.up, toT) * side;
            Vector3 mid = Vector3.Lerp(bodyPos, tPos, 0.5f);
            // A distance of 6.5 + 0.45 × span, with span clamped to 4–14, puts the camera 8.3 to
            // 12.8 units from the midpoint, plus 2.6 up.
            float span = Mathf.Clamp(Vector3.Distance(bodyPos, tPos), 4f, 14f);

            Vector3 offset = (right * 0.7f - toT * 0.75f).normalized;
            Vector3 desired = mid + offset * (6.5f + span * 0.45f) + Vector3.up * 2.6f;

            Vector3 head = mid + Vector3.up;
            Vector3 sphereOrigin = head;
            Vector3 sphereDir = (desired - head);
            float sphereDist = sphereDir.magnitude;
            sphereDir /= Mathf.Max(sphereDist, 0.01f);
            float sphereRadius = 0.4f;
            // A sphere cast from just above the midpoint pulls the camera in front of walls,
            // keeping it at least 1.5 units out.
            if (Physics.SphereCast(sphereOrigin, sphereRadius, sphereDir, out RaycastHit s, sphereDist,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                desired = head + sphereDir * Mathf.Max(1.5f, s.distance - 0.3f);
            }

            Vector3 floorProbeOrigin = desired + Vector3.up * 3f;
            Vector3 floorProbeDir = Vector3.down;
            float floorProbeMax = 30f;
            // The downward probe keeps the camera at least 1.2 units above the ground beneath it.
            if (Physics.Raycast(floorProbeOrigin, floorProbeDir, out RaycastHit floor, floorProbeMax,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                desired.y = Mathf.Max(desired.y, floor.point.y + 1.2f);
            }

            // The first frame snaps to the goal; after that, position and look point are smoothed
            // from the previous state.
            Vector3 pos = hasLast ? Vector3.SmoothDamp(last.position, desired, ref vel, 0.3f, 60f, Mathf.Max(dt, 0.001f)) : desired;

            // Looks at the point 45% of the way from just above the target toward the body.
            Vector3 lookTarget = Vector3.Lerp(tPos + Vector3.up * 0.8f, bodyPos, 0.45f);
            lookAt = hasLast ? Vector3.SmoothDamp(lookAt, lookTarget, ref lookVel, 0.12f, Mathf.Infinity, Mathf.Max(dt, 0.001f)) : lookTarget;

            punch = Mathf.MoveTowards(punch, 0f, dt * 2.5f);

            state.position = pos;
            state.rotation = Util.QuaternionSafeLookRotation(lookAt - pos);
            state.fov = 60f + 6f * punch;

            last = state;
            hasLast = true;
        }

        /// <summary>
        /// Player look, input and HUD are all suppressed while the override runs.
        /// </summary>
        public bool IsUserLookAllowed(CameraRigController cameraRig) => false;
        public bool IsUserControlAllowed(CameraRigController cameraRig) => false;
        public bool IsHudAllowed(CameraRigController cameraRig) => false;

        private float side = 1f;
        private float lastTime;
        private bool hasLast;
        private CameraState last;
        private Vector3 vel;
        private Vector3 lookAt;
        private Vector3 lookVel;
    }
}
