// Stand-in for R2API, HG and KinematicCharacterController (not the real libraries): only what the plug-in calls,
// written from its calls. Network messages are delivered in one process: serialized, read into a new instance, received.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using R2API.Networking.Interfaces;

namespace R2API
{
    public static class PrefabAPI
    {
        // A deep copy of the hierarchy kept aside as a prefab. A networked clone gets a NetworkIdentity so it can be found by netId.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            var clone = UnityEngine.Object.CloneHierarchy(g, nameToSet);
            if (registerNetwork && !clone.GetComponent<NetworkIdentity>()) clone.AddComponent<NetworkIdentity>();
            return clone;
        }
    }

    public static class SoundAPI
    {
        public static class SoundBanks
        {
            public static readonly List<string> Added = new List<string>();
            public static void Add(string path) => Added.Add(path);
        }
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.AddToken(key, value);
    }

    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            public float moveSpeedMultAdd, attackSpeedMultAdd, armorAdd;
        }
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        // For CharacterBody.RecalculateStats: asks every subscriber for its share for this body.
        internal static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }

    public static class DamageAPI
    {
        public enum ModdedDamageType { }
        static int reserved;
        // The flags live beside the attack or DamageInfo that carries them.
        static readonly ConditionalWeakTable<object, HashSet<ModdedDamageType>> flags = new ConditionalWeakTable<object, HashSet<ModdedDamageType>>();

        public static ModdedDamageType ReserveDamageType() => (ModdedDamageType)reserved++;
        public static void AddModdedDamageType(this DamageInfo d, ModdedDamageType t) => flags.GetOrCreateValue(d).Add(t);
        public static void AddModdedDamageType(this BlastAttack a, ModdedDamageType t) => flags.GetOrCreateValue(a).Add(t);
        public static void AddModdedDamageType(this OverlapAttack a, ModdedDamageType t) => flags.GetOrCreateValue(a).Add(t);
        public static bool HasModdedDamageType(this DamageInfo d, ModdedDamageType t) => d != null && flags.TryGetValue(d, out var s) && s.Contains(t);

        // For the attacks: the DamageInfo an attack deals carries the attack's flags.
        internal static void CopyModdedDamageTypes(object from, object to)
        {
            if (from != null && to != null && flags.TryGetValue(from, out var s)) flags.GetOrCreateValue(to).UnionWith(s);
        }
    }
}

namespace R2API.Networking
{
    [Flags] public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        static readonly HashSet<Type> registered = new HashSet<Type>();
        public static void RegisterMessageType<T>() where T : INetMessage, new() => registered.Add(typeof(T));

        // Host and client are this one process, so a message reaches one receiver: here. A message to the clients
        // also reaches the other player's machine when the host has set one up (NetworkIdentity.SeenOnOtherMachine).
        internal static void Deliver(INetMessage message, NetworkDestination destination)
        {
            Type t = message.GetType();
            if (!registered.Contains(t)) throw new InvalidOperationException("Network message type not registered: " + t.FullName);
            var w = new NetworkWriter();
            message.Serialize(w);
            byte[] bytes = w.ToArray();
            Receive(t, bytes);
            if ((destination & NetworkDestination.Clients) == 0 || !NetworkIdentity.HasOtherMachine) return;
            NetworkIdentity.onOtherMachine = true; NetworkServer.active = false;
            try { Receive(t, bytes); } finally { NetworkIdentity.onOtherMachine = false; NetworkServer.active = true; }
        }
        static void Receive(Type t, byte[] bytes)
        {
            var received = (INetMessage)Activator.CreateInstance(t);
            received.Deserialize(new NetworkReader(bytes));
            received.OnReceived();
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }
    public interface INetMessage : ISerializableObject { void OnReceived(); }

    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination) => NetworkingAPI.Deliver(message, destination);
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness) { }
    }
}

namespace HG.Reflection
{
    public class SearchableAttribute : Attribute
    {
        [AttributeUsage(AttributeTargets.Assembly)] public class OptInAttribute : Attribute { }
    }
}

namespace KinematicCharacterController
{
    // Holds the two requests the plug-in makes of the motor; CharacterMotor reads them.
    public class KinematicCharacterMotor : MonoBehaviour
    {
        float mustUngroundUntil = float.NegativeInfinity;
        public bool MustUnground => Time.time < mustUngroundUntil;
        public bool MovementCollisionsSolvingActive { get; private set; } = true;
        public void ForceUnground(float time = 0.1f) => mustUngroundUntil = Time.time + time;
        public void SetMovementCollisionsSolvingActivation(bool active) => MovementCollisionsSolvingActive = active;
    }
}
