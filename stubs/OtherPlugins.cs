// Stand-in for the two plug-ins Personal Eulogy supports: AutoItemPickup's grant and LookingGlass's item ping notification.
using RoR2;

namespace AutoItemPickup
{
    public class AutoItemPickup
    {
        public static void GrantItem(GenericPickupController item, CharacterMaster master)
        {
            item.AttemptGrant(master.GetBody());
        }
    }
}

namespace LookingGlass.ItemStatsNameSpace
{
    public class ItemStats
    {
        public static void ItemPinged(PingerController self, PingerController.PingInfo pingInfo)
        {
            self.SetCurrentPing(pingInfo);
            GenericPickupController pickup = pingInfo.targetGameObject != null ? pingInfo.targetGameObject.GetComponent<GenericPickupController>() : null;
            CharacterMaster master = self.GetComponent<CharacterMaster>();
            if (pickup == null || master == null)
                return;
            CharacterMasterNotificationQueue.PushPickupNotification(master, pickup.pickupIndex, false, 0);
            PutLastNotificationFirst(master);
        }

        private static void PutLastNotificationFirst(CharacterMaster master)
        {
            CharacterMasterNotificationQueue queue = master.GetComponent<CharacterMasterNotificationQueue>();
            if (queue == null || queue.notifications.Count < 2)
                return;
            PickupIndex last = queue.notifications[queue.notifications.Count - 1];
            queue.notifications.RemoveAt(queue.notifications.Count - 1);
            queue.notifications.Insert(0, last);
        }
    }
}
