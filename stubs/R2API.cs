// Stand-in for R2API's networking: message registration, sending a message into a connection, receiving it back, and the compatibility attribute.
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }
}

namespace R2API.Networking
{
    public static class NetworkingAPI
    {
        private static readonly Dictionary<int, Type> MessageTypes = new Dictionary<int, Type>();

        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new()
        {
            MessageTypes[TypeCode(typeof(TMessage))] = typeof(TMessage);
            return true;
        }

        public static void ReceiveMessages(NetworkConnection connection)
        {
            while (connection.sentMessages.Count > 0)
            {
                NetworkReader reader = new NetworkReader(connection.sentMessages.Dequeue());
                if (!MessageTypes.TryGetValue(reader.ReadInt32(), out Type type))
                    continue;
                INetMessage message = (INetMessage)Activator.CreateInstance(type);
                message.Deserialize(reader);
                message.OnReceived();
            }
        }

        internal static int TypeCode(Type type)
        {
            int code = 17;
            foreach (char c in type.FullName)
                code = unchecked(code * 31 + c);
            return code;
        }
    }

    public static class NetMessageExtensions
    {
        /// <summary>
        /// Instead of sending over the network as R2API does, the message is written into the
        /// target connection's queue, tagged with its type code, for ReceiveMessages to decode.
        /// </summary>
        public static void Send(this INetMessage message, NetworkConnection target)
        {
            NetworkWriter writer = new NetworkWriter();
            writer.Write(NetworkingAPI.TypeCode(message.GetType()));
            message.Serialize(writer);
            target.sentMessages.Enqueue(writer.ToArray());
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel
    {
        NoNeedForSync,
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        DifferentModVersionsAreOk,
        EveryoneNeedSameModVersion
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.DifferentModVersionsAreOk)
        {
        }
    }
}
