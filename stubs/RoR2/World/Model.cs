// Stand-in for the game's character model parts (not the real library): only what the plug-in calls, written from its calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public int invisibilityCount;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        internal readonly List<TemporaryOverlayInstance> overlays = new List<TemporaryOverlayInstance>();

        void Awake() { if (!body) body = GetComponentInParent<CharacterBody>(); }
        void Start() { if (!body) body = GetComponentInParent<CharacterBody>(); }

        // Overlays age with the frame loop and drop off once their duration has passed.
        void Update()
        {
            // Overlays here only count down and leave the list: no material is laid over any
            // renderer, and animateShaderAlpha, alphaCurve and destroyComponentOnEnd are never
            // read, while the game's overlays draw their material on the model's renderers.
            for (int i = overlays.Count - 1; i >= 0; i--)
            {
                var o = overlays[i];
                o.stopwatch += Time.deltaTime;
                if (o.stopwatch >= o.duration) overlays.RemoveAt(i);
            }
        }
    }

    public class TemporaryOverlayInstance
    {
        public readonly GameObject gameObject;
        public float duration = 1f, stopwatch;
        public bool animateShaderAlpha, destroyComponentOnEnd;
        public AnimationCurve alphaCurve;
        public Material originalMaterial;
        public CharacterModel inspectorCharacterModel;
        public TemporaryOverlayInstance(GameObject owner) { gameObject = owner; }
        public void AddToCharacterModel(CharacterModel model)
        {
            if (!model || model.overlays.Contains(this)) return;
            inspectorCharacterModel = model;
            model.overlays.Add(this);
        }
    }

    public static class TemporaryOverlayManager
    {
        public static TemporaryOverlayInstance AddOverlay(GameObject owner) => new TemporaryOverlayInstance(owner);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform;
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair { public string name; public Transform transform; }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];

        public int FindChildIndex(string childName)
        {
            for (int i = 0; i < transformPairs.Length; i++) if (transformPairs[i].name == childName) return i;
            return -1;
        }
        public Transform FindChild(int index) => index >= 0 && index < transformPairs.Length ? transformPairs[index].transform : null;
        public Transform FindChild(string childName) => FindChild(FindChildIndex(childName));
        public GameObject FindChildGameObject(string childName) { var t = FindChild(childName); return t ? t.gameObject : null; }
    }

    public class SkinDef : ScriptableObject
    {
        [Serializable]
        public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];

        // Applies this skin's renderer infos (materials, shadows) and activations. References made
        // against rootObject are resolved by hierarchy path under the given model, so a copy of the model works too.
        public void Apply(GameObject model)
        {
            if (!model) return;
            Transform root = rootObject ? rootObject.transform : null;
            var cm = model.GetComponent<CharacterModel>();
            if (rendererInfos != null && rendererInfos.Length > 0)
            {
                var infos = new CharacterModel.RendererInfo[rendererInfos.Length];
                for (int i = 0; i < infos.Length; i++)
                {
                    infos[i] = rendererInfos[i];
                    Renderer r = Map(rendererInfos[i].renderer, root, model.transform);
                    infos[i].renderer = r;
                    if (r) { r.sharedMaterial = infos[i].defaultMaterial; r.shadowCastingMode = infos[i].defaultShadowCastingMode; }
                }
                if (cm) cm.baseRendererInfos = infos;
            }
            if (gameObjectActivations != null)
                foreach (var a in gameObjectActivations)
                {
                    var t = Map(a.gameObject ? a.gameObject.transform : null, root, model.transform);
                    if (t) t.gameObject.SetActive(a.shouldActivate);
                }
        }

        static Renderer Map(Renderer r, Transform root, Transform model)
        {
            if (!r) return null;
            var t = Map(r.transform, root, model);
            if (!t) return null;
            if (t == r.transform) return r;
            var all = r.GetComponents<Renderer>();
            int k = Array.IndexOf(all, r);
            var mapped = t.GetComponents<Renderer>();
            return k >= 0 && k < mapped.Length ? mapped[k] : null;
        }

        // Same place in the model as t holds under root; t itself when it is not under root.
        static Transform Map(Transform t, Transform root, Transform model)
        {
            if (!t || !root || root == model) return t;
            var path = new List<int>();
            Transform c = t;
            while (c && c != root)
            {
                Transform p = c.parent;
                if (!p) return t;
                int idx = 0;
                while (idx < p.childCount && p.GetChild(idx) != c) idx++;
                path.Add(idx);
                c = p;
            }
            if (!c) return t;
            Transform m = model;
            for (int i = path.Count - 1; i >= 0; i--)
            {
                if (path[i] >= m.childCount) return null;
                m = m.GetChild(path[i]);
            }
            return m;
        }
    }

    public enum ItemDisplayRuleType { ParentedPrefab }

    [Serializable]
    public struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public GameObject followerPrefab;
        public string childName;
        public Vector3 localPos, localAngles, localScale;
    }

    [Serializable]
    public struct DisplayRuleGroup { public ItemDisplayRule[] rules; }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        [Serializable]
        public struct KeyAssetRuleGroup { public UnityEngine.Object keyAsset; public DisplayRuleGroup displayRuleGroup; }
        public KeyAssetRuleGroup[] keyAssetRuleGroups = new KeyAssetRuleGroup[0];
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;
        // A body's model wears its loadout's skin (the default, index 0) from its first frame.
        void Start() { var cm = GetComponent<CharacterModel>(); if (cm && cm.body && currentSkinIndex < 0) ApplySkin(0); }
        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }
}
