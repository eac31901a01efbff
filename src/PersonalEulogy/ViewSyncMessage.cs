/*
 * Network message for R2API networking that carries five values: a kind byte, a NetworkInstanceId,
 * a slot, a pickup type byte and a catalog index. The sender fills them through the full
 * constructor and Serialize writes them. The receiver starts from the empty constructor,
 * Deserialize refills the fields, and OnReceived passes them unchanged to Plugin.ReceiveViewSync.
 */
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace PersonalEulogy
{
    public sealed class ViewSyncMessage : INetMessage
    {
        private byte Kind;
        private NetworkInstanceId NetId;
        private int Slot;
        private byte PickupType;
        private int CatalogIndex;

        public ViewSyncMessage()
        {
        }

        public ViewSyncMessage(byte kind, NetworkInstanceId netId, int slot, byte pickupType, int catalogIndex)
        {
            Kind = kind;
            NetId = netId;
            Slot = slot;
            PickupType = pickupType;
            CatalogIndex = catalogIndex;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(Kind);
            writer.Write(NetId);
            writer.Write(Slot);
            writer.Write(PickupType);
            writer.Write(CatalogIndex);
        }

        /// <summary>
        /// Reads each field with the same type and in the same order that Serialize writes it; a
        /// mismatch in either method shifts every later read.
        /// </summary>
        public void Deserialize(NetworkReader reader)
        {
            Kind = reader.ReadByte();
            NetId = reader.ReadNetworkId();
            Slot = reader.ReadInt32();
            PickupType = reader.ReadByte();
            CatalogIndex = reader.ReadInt32();
        }

        public void OnReceived()
        {
            Plugin.ReceiveViewSync(Kind, NetId, Slot, PickupType, CatalogIndex);
        }
    }
}
