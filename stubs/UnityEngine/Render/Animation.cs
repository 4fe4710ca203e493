// Stand-in for the Unity engine (not the real library): only what the plug-in calls, written from its calls.
// Animator: holds parameters (by name and hash), layer weights and the state last played per layer.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AnimatorControllerParameter
    {
        public string name;
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash, fullPathHash;
        public float normalizedTime;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == shortNameHash || h == fullPathHash; }
    }

    public class Animator : Behaviour
    {
        // What the controller has; the host fills these for the placeholder art.
        public List<string> layerNames = new List<string> { "Base Layer" };
        // Empty means the states are not known, and HasState answers true.
        public List<string> stateNames = new List<string>();
        public List<AnimatorControllerParameter> parameterList = new List<AnimatorControllerParameter>();
        public float speed = 1f;
        public bool applyRootMotion;

        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        readonly Dictionary<int, AnimatorStateInfo> current = new Dictionary<int, AnimatorStateInfo>();
        readonly Dictionary<int, float> transitionEnds = new Dictionary<int, float>();
        public readonly List<string> playLog = new List<string>();

        // Java-style string hash: stable across runs, unlike string.GetHashCode. Names seen are kept to label hash-only plays.
        static readonly Dictionary<int, string> hashedNames = new Dictionary<int, string>();
        public static int StringToHash(string name)
        {
            int h = 0;
            foreach (char c in name ?? "") h = unchecked(h * 31 + c);
            hashedNames[h] = name ?? "";
            return h;
        }

        public AnimatorControllerParameter[] parameters => parameterList.ToArray();
        public int layerCount => layerNames.Count;
        public int GetLayerIndex(string layerName) => layerNames.IndexOf(layerName);
        string GetLayerName(int layer) => layer >= 0 && layer < layerNames.Count ? layerNames[layer] : "";
        public float GetLayerWeight(int layer) => weights.TryGetValue(layer, out var w) ? w : layer == 0 ? 1f : 0f;
        public bool HasState(int layer, int stateHash) =>
            stateNames.Count == 0 || stateNames.Any(s => StringToHash(s) == stateHash || StringToHash(GetLayerName(layer) + "." + s) == stateHash);

        T Get<T>(int id) => values.TryGetValue(id, out var v) && v is T t ? t : default;
        void Set(string name, object v) => values[StringToHash(name)] = v;
        public void SetFloat(string name, float value) => Set(name, value);
        // The damped overload moves toward the value as a first-order filter over dampTime.
        public void SetFloat(string name, float value, float dampTime, float deltaTime)
        {
            float cur = GetFloat(name);
            Set(name, dampTime <= 0f ? value : cur + (value - cur) * Mathf.Clamp01(deltaTime / dampTime));
        }
        public float GetFloat(string name) => Get<float>(StringToHash(name));
        public void SetBool(string name, bool value) => Set(name, value);

        void Record(int stateHash, int layer, float normalizedTime, float transition, string label)
        {
            if (layer < 0) layer = 0;
            current[layer] = new AnimatorStateInfo { shortNameHash = stateHash, fullPathHash = StringToHash(GetLayerName(layer) + "." + label),
                normalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime };
            transitionEnds[layer] = Time.time + transition;
            playLog.Add(GetLayerName(layer) + "/" + label);
        }
        string Label(int hash) => hashedNames.TryGetValue(hash, out var n) ? n : hash.ToString();
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Record(StringToHash(stateName), layer, normalizedTime, 0f, stateName);
        /// <summary>
        /// fixedTimeOffset is ignored here, where Unity starts the target state that many seconds
        /// in; the target also becomes current at once, while Unity keeps reporting the source
        /// state as current until the transition ends.
        /// </summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
            => Record(StringToHash(stateName), layer, 0f, fixedTransitionDuration, stateName);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
            => Record(stateHashName, layer, 0f, fixedTransitionDuration, Label(stateHashName));
        /// <summary>
        /// normalizedTime stays at the value recorded by the last play in this stub; in Unity it
        /// advances as the state plays.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => current.TryGetValue(layerIndex, out var s) ? s : default;
        public bool IsInTransition(int layerIndex) => transitionEnds.TryGetValue(layerIndex, out var end) && Time.time < end;
    }
}
