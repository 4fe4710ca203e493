// Stand-in for the game's camera rig and HUD (not the real library): only what the plug-in calls, written from its calls.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    public interface ICameraStateProvider
    {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);
        bool IsUserLookAllowed(CameraRigController cameraRigController);
        bool IsUserControlAllowed(CameraRigController cameraRigController);
        bool IsHudAllowed(CameraRigController cameraRigController);
    }

    public class LocalUser { }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static IReadOnlyList<CameraRigController> readOnlyInstancesList => instances;

        public GameObject target;
        public Camera sceneCam;
        public LocalUser localUserViewer;
        public CameraState currentCameraState;
        ICameraStateProvider overrideCam;
        public float overrideCamLerpDuration;

        void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        void OnDisable() { instances.Remove(this); }

        /// <summary>
        /// The override state is applied in full every frame: lerpDuration is only stored, fov is
        /// never set on sceneCam, and the provider's IsUserLookAllowed, IsUserControlAllowed and
        /// IsHudAllowed are never asked, while the game's rig blends into an override camera and
        /// honours those answers.
        /// </summary>
        public void SetOverrideCam(ICameraStateProvider newOverrideCam, float lerpDuration = 1f)
        {
            overrideCam = newOverrideCam;
            overrideCamLerpDuration = lerpDuration;
        }
        public bool IsOverrideCam(ICameraStateProvider cameraStateProvider) => overrideCam == cameraStateProvider;

        // The override camera, while one is set and alive, decides the camera state each frame.
        void LateUpdate()
        {
            if (overrideCam == null) return;
            if (overrideCam is Object o && !o) { overrideCam = null; return; }
            var s = currentCameraState;
            overrideCam.GetCameraState(this, ref s);
            currentCameraState = s;
            if (sceneCam) { sceneCam.transform.position = s.position; sceneCam.transform.rotation = s.rotation; }
        }
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public float fovOverride = -1f;
    }
}

namespace RoR2.UI
{
    public class SkillIcon : MonoBehaviour { }

    public class HUD : MonoBehaviour
    {
        static readonly List<HUD> instances = new List<HUD>();
        public static IReadOnlyList<HUD> readOnlyInstanceList => instances;

        public GameObject targetBodyObject;
        public GameObject mainContainer;
        public SkillIcon[] skillIcons = new SkillIcon[0];
        public CameraRigController cameraRigController;

        void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        void OnDisable() { instances.Remove(this); }
    }
}

namespace RoR2.Stats
{
    // The plug-in only imports this namespace; nothing in it is called.
    internal static class StatsNamespace { }
}
