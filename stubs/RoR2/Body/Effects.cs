// Stand-in for the game's utilities, effects, sounds and chat (not the real library): only what the plug-in calls, written from its calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2.Audio;

namespace RoR2
{
    public static class Util
    {
        // Sounds are recorded: each play is printed and kept (latest last), and gets a fresh id.
        public static readonly List<string> playedSounds = new List<string>();
        static uint nextSoundId;
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (string.IsNullOrEmpty(soundString)) return 0;
            Console.WriteLine("[sound] " + soundString);
            playedSounds.Add(soundString);
            if (playedSounds.Count > 500) playedSounds.RemoveAt(0);
            return ++nextSoundId;
        }
        /// <summary>
        /// attackSpeedStat is ignored here. The game's version passes it to the sound so that
        /// playback follows attack speed.
        /// </summary>
        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat) => PlaySound(soundString, gameObject);

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward.sqrMagnitude > 1e-10f ? Quaternion.LookRotation(forward) : Quaternion.identity;

        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId) { var ni = NetworkIdentity.Find(networkInstanceId); return ni ? ni.gameObject : null; }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public GameObject rootObject;
    }

    public static class EffectManager
    {
        // Effects are recorded, not drawn: the prefab's name and where it was asked for.
        public static readonly List<string> spawned = new List<string>();
        static void Record(string what) { spawned.Add(what); if (spawned.Count > 500) spawned.RemoveAt(0); }
        /// <summary>
        /// transmit, rotation and scale are ignored, so nothing is sent to clients. In the game,
        /// the effect is transmitted when transmit is true.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (effectPrefab && effectData != null) Record(effectPrefab.name + " @ " + effectData.origin);
        }
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            if (effectPrefab && obj) Record(effectPrefab.name + " @ " + obj.name + "/" + muzzleName);
        }
        /// <summary>
        /// position and transmit are ignored, and the sound is only recorded by name.
        /// </summary>
        public static void SimpleSoundEffect(NetworkSoundEventIndex soundEventIndex, Vector3 position, bool transmit)
            => Util.PlaySound(NetworkSoundEventCatalog.GetEventNameFromNetworkIndex(soundEventIndex), null);
    }

    public class EffectComponent : MonoBehaviour
    {
        public string soundName;
        public bool parentToReferencedTransform = true, applyScale;
        void Start() => Util.PlaySound(soundName, gameObject);
    }

    public class TemporaryVisualEffect : MonoBehaviour { }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }
        public enum VFXIntensity { Low, Medium, High }
        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
        public bool DoNotPool;
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        float age;
        void FixedUpdate() { age += Time.fixedDeltaTime; if (age >= duration) Destroy(gameObject); }
    }

    public struct Wave { public float amplitude, frequency, cycleOffset; }

    // A shake source that lives for its duration at a place; nothing is shaken in the stand-in.
    public class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
        public float duration, radius;
        public bool scaleShakeRadiusWithLocalScale;
        float age;
        void Update() { age += Time.deltaTime; if (age >= duration) Destroy(gameObject); }
        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool scaleShakeRadiusWithLocalScale)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            var s = go.AddComponent<ShakeEmitter>();
            s.wave = wave; s.duration = duration; s.radius = radius; s.scaleShakeRadiusWithLocalScale = scaleShakeRadiusWithLocalScale;
            return s;
        }
    }

    public static class Chat
    {
        public static readonly List<string> lines = new List<string>();
        public static void AddMessage(string message)
        {
            Console.WriteLine("[chat] " + message);
            lines.Add(message);
            if (lines.Count > 100) lines.RemoveAt(0);
        }
    }
}
