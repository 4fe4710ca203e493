// Stand-in for Unity's UNet networking (not the real library): only what the plug-in calls, written from its calls.
// One process acting as host: server and client are both active; objects are found by netId through a registry.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public static class NetworkServer { public static bool active { get; set; } = true; }
    public static class NetworkClient { public static bool active { get; set; } = true; }

    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public static readonly NetworkInstanceId Invalid = new NetworkInstanceId(uint.MaxValue);
        public override string ToString() => Value.ToString();
    }

    public class NetworkIdentity : MonoBehaviour
    {
        static readonly Dictionary<uint, NetworkIdentity> registry = new Dictionary<uint, NetworkIdentity>();
        static uint lastId;
        uint id;
        public bool hasAuthority { get; set; } = true;

        // A copied component carries its original's id; it gets a fresh one the first time it is asked.
        public NetworkInstanceId netId
        {
            get
            {
                if (id == 0 || !registry.TryGetValue(id, out var owner) || !ReferenceEquals(owner, this)) Assign();
                return new NetworkInstanceId(id);
            }
        }

        void Assign() { id = ++lastId; registry[id] = this; }
        void Awake() => Assign();
        void OnDestroy() { if (registry.TryGetValue(id, out var o) && ReferenceEquals(o, this)) registry.Remove(id); }

        // The live identity with this id, or null; while a message is read on the other player's machine, its copy.
        public static NetworkIdentity Find(NetworkInstanceId netId) =>
            (onOtherMachine ? otherMachine : registry).TryGetValue(netId.Value, out var ni) && ni ? ni : null;

        // The other player's machine, for the host's part: there the object 'original' is 'copy', owned from elsewhere.
        static readonly Dictionary<uint, NetworkIdentity> otherMachine = new Dictionary<uint, NetworkIdentity>();
        internal static bool onOtherMachine;
        internal static bool HasOtherMachine { get { foreach (var ni in otherMachine.Values) if (ni) return true; return false; } }
        public static void SeenOnOtherMachine(NetworkIdentity original, NetworkIdentity copy) { copy.hasAuthority = false; otherMachine[original.netId.Value] = copy; }
    }

    // The game's networked components; their authority comes from the object's NetworkIdentity (the host's without one).
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool hasAuthority { get { var ni = GetComponent<NetworkIdentity>(); return ni ? ni.hasAuthority : NetworkServer.active; } }
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream); }
        public void Write(bool v) => w.Write(v);
        public void Write(byte v) => w.Write(v);
        public void Write(sbyte v) => w.Write(v);
        public void Write(float v) => w.Write(v);
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public void Write(NetworkInstanceId v) => w.Write(v.Value);
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer)); }
        public bool ReadBoolean() => r.ReadBoolean();
        public byte ReadByte() => r.ReadByte();
        public sbyte ReadSByte() => r.ReadSByte();
        public float ReadSingle() => r.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(r.ReadUInt32());
    }
}
