// Stand-in for UnityEngine.Networking (UNet): server state, spawning, network ids, connections and the byte writer and reader.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        private static uint nextNetId = 1;

        public static bool active { get; set; }

        public static void Spawn(GameObject obj)
        {
            // Unlike UNet, which logs an error and spawns nothing when the object has no
            // NetworkIdentity or the server is not active, this stub adds the component itself and
            // never checks active.
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>() ?? obj.AddComponent<NetworkIdentity>();
            identity.netId = new NetworkInstanceId(nextNetId++);
            NetworkIdentity.Spawned[identity.netId.Value] = identity;
            foreach (NetworkBehaviour behaviour in obj.Components.OfType<NetworkBehaviour>().ToArray())
                behaviour.OnStartServer();
        }
    }

    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public static readonly NetworkInstanceId Invalid = new NetworkInstanceId(uint.MaxValue);

        public NetworkInstanceId(uint value)
        {
            Value = value;
        }

        public uint Value { get; }

        public bool Equals(NetworkInstanceId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
    }

    public sealed class NetworkIdentity : Component
    {
        internal static readonly Dictionary<uint, NetworkIdentity> Spawned = new Dictionary<uint, NetworkIdentity>();

        public NetworkInstanceId netId { get; internal set; }

        public bool hasAuthority { get; set; }

        public NetworkConnection connectionToClient { get; set; }

        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            return Spawned.TryGetValue(netId.Value, out NetworkIdentity identity) && identity != null ? identity.gameObject : null;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId => GetComponent<NetworkIdentity>()?.netId ?? default(NetworkInstanceId);

        public bool hasAuthority => GetComponent<NetworkIdentity>()?.hasAuthority ?? false;

        public NetworkConnection connectionToClient => GetComponent<NetworkIdentity>()?.connectionToClient;

        public virtual void OnStartServer()
        {
        }
    }

    public class NetworkConnection
    {
        public readonly Queue<byte[]> sentMessages = new Queue<byte[]>();
    }

    public class NetworkWriter
    {
        private readonly List<byte> buffer = new List<byte>();

        public void Write(byte value)
        {
            buffer.Add(value);
        }

        public void Write(int value)
        {
            buffer.AddRange(BitConverter.GetBytes(value));
        }

        public void Write(NetworkInstanceId value)
        {
            // UNet writes a network id as a packed variable-length integer; this stub always
            // writes four bytes in the machine's byte order, and ReadNetworkId reads them back the
            // same way.
            buffer.AddRange(BitConverter.GetBytes(value.Value));
        }

        public byte[] ToArray()
        {
            return buffer.ToArray();
        }
    }

    public class NetworkReader
    {
        private readonly byte[] buffer;
        private int position;

        public NetworkReader(byte[] buffer)
        {
            this.buffer = buffer;
        }

        public byte ReadByte()
        {
            return buffer[position++];
        }

        public int ReadInt32()
        {
            int value = BitConverter.ToInt32(buffer, position);
            position += 4;
            return value;
        }

        public NetworkInstanceId ReadNetworkId()
        {
            uint value = BitConverter.ToUInt32(buffer, position);
            position += 4;
            return new NetworkInstanceId(value);
        }
    }
}
