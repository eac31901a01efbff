/*
 * Checks the plugin against AutoItemPickup's grant and LookingGlass's ping notification, both
 * called directly while the host is server and local player.
 */
using System.Linq;
using LookingGlass.ItemStatsNameSpace;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace PersonalEulogy.Tests
{
    public class OtherPluginTests : PluginTest
    {
        [Fact]
        public void AutoItemPickupGivesALunarToAPlayerWhoSeesTheOriginalOrLeavesIt()
        {
            StartGame();
            GenericPickupController reassigned = ChestDrop("Syringe", Vector3.zero);
            // The host's 20 stacks give it a lunar view, so the grant aimed at the host is
            // expected to go to the remote player, who sees the Syringe.
            AutoItemPickup.AutoItemPickup.GrantItem(reassigned, HostPlayer);
            Assert.Equal(1, Count(RemotePlayer, "Syringe"));

            // Once the remote player also holds 20 stacks, no player sees the original. The grant
            // must then leave the pickup lying and give nobody a Syringe.
            RemotePlayer.inventory.GiveItemPermanent(DLC1Content.Items.RandomlyLunar.itemIndex, 20);
            GenericPickupController left = ChestDrop("Syringe", new Vector3(40f, 0f, 0f));
            AutoItemPickup.AutoItemPickup.GrantItem(left, HostPlayer);

            Assert.True(left != null);
            Assert.Equal(0, Count(HostPlayer, "Syringe"));
            Assert.Equal(1, Count(RemotePlayer, "Syringe"));
        }

        [Fact]
        public void LookingGlassNotificationNamesThePingersViewAndSkipsMastersWithoutAuthority()
        {
            StartGame();
            GenericPickupController pickup = ChestDrop("Syringe", Vector3.zero);
            PickupIndex hostView = pickup.pickupDisplay.shownPickup;
            PickupIndex hoof = Host.Pickup("Hoof");
            PickupIndex behemoth = Host.Pickup("Behemoth");
            // Seeds both queues so that the order afterwards shows what changed: host [Hoof],
            // remote [Hoof, Behemoth].
            CharacterMasterNotificationQueue.PushPickupNotification(HostPlayer, hoof, false, 0);
            CharacterMasterNotificationQueue.PushPickupNotification(RemotePlayer, hoof, false, 0);
            CharacterMasterNotificationQueue.PushPickupNotification(RemotePlayer, behemoth, false, 0);
            PingerController.PingInfo ping = new PingerController.PingInfo { targetGameObject = pickup.gameObject };

            ItemStats.ItemPinged(HostPlayer.GetComponent<PingerController>(), ping);
            ItemStats.ItemPinged(RemotePlayer.GetComponent<PingerController>(), ping);

            Assert.True(IsLunar(hostView));
            // The host's ping is expected to add one notification naming the host's view and put
            // it first. The remote master has no authority here, so its queue must come back
            // unchanged.
            Assert.Equal(new[] { hostView, hoof }, HostPlayer.GetComponent<CharacterMasterNotificationQueue>().notifications);
            Assert.Equal(new[] { hoof, behemoth }, RemotePlayer.GetComponent<CharacterMasterNotificationQueue>().notifications);
        }
    }
}
