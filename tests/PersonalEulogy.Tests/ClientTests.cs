/*
 * Tests what the local player is shown and can take, first as host and then after Host.PlayAs
 * turns the game into the remote player's client. Pickups, shop terminals, pickers, pings and
 * inspect text are expected to name the local player's view. The pickup's stored original is
 * expected to stay unchanged on the server. Each test starts from PluginTest.StartGame, where by
 * default the host holds 20 Eulogy Zero stacks and the remote player none.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using StandIn;
using UnityEngine;
using Xunit;

namespace PersonalEulogy.Tests
{
    public class ClientTests : PluginTest
    {
        [Fact]
        public void RemoteClientShowsItsOwnView()
        {
            // Reverses the default stacks. The host, who plays first, should see the original
            // Syringe, while the remote player's 20 stacks (100% at the logged 5% per stack)
            // should give it a lunar view.
            StartGame(hostStacks: 0, remoteStacks: 20);
            GenericPickupController pickup = ChestDrop("Syringe", Vector3.zero);
            ShopTerminalBehavior terminal = Terminal("Hoof", new Vector3(30f, 0f, 0f));
            PickupPickerController picker = Host.Spawn<PickupPickerController>("VoidPotential", new Vector3(-30f, 0f, 0f));
            picker.options = new[] { new PickupPickerController.Option { pickup = Unique("Behemoth"), available = true } };
            EngineLoop.Tick(20);
            // Still the server, and the host holds 0 stacks, so the host's display must keep the
            // original.
            Assert.Equal(Host.Pickup("Syringe"), pickup.pickupDisplay.shownPickup);

            // Host.PlayAs clears NetworkServer.active and gives authority only to the remote
            // master. Because the remote user has a client connection, it also delivers whatever
            // messages were queued for that connection through NetworkingAPI.ReceiveMessages.
            Host.PlayAs(RemotePlayer, false);
            EngineLoop.Tick(15);
            PickupIndex view = pickup.pickupDisplay.shownPickup;
            picker.OnDisplayBegin();

            Assert.True(IsLunar(view));
            // On the client, the pickup's pickupIndex, display name and context string all report
            // the client's lunar view rather than the Syringe the chest dropped.
            Assert.Equal(view, pickup.pickupIndex);
            Assert.Equal(view.ToString(), pickup.GetDisplayName());
            Assert.Equal("Pick up " + view, pickup.GetContextString(null));
            // The terminal display and the picker's only panel option are expected to be lunar
            // too, so all three kinds of object follow the same player's view.
            Assert.True(IsLunar(terminal.pickupDisplay.shownPickup));
            Assert.True(IsLunar(picker.panelOptions.Single()));
        }

        [Fact]
        public void PlayerWhoSeesALunarTakesItByHandNotOnContact()
        {
            // Default stacks: the host (20) should see a lunar, and the remote player (0) the
            // original Syringe.
            StartGame();
            GenericPickupController forHost = ChestDrop("Syringe", Vector3.zero);
            GenericPickupController forRemote = ChestDrop("Syringe", new Vector3(40f, 0f, 0f));
            PickupIndex hostView = forHost.pickupDisplay.shownPickup;
            CharacterBody hostBody = HostPlayer.GetBody();
            int before = CountOf(HostPlayer, hostView);

            // Both players touch a pickup, but only the remote player, whose view is the original,
            // is expected to collect on contact.
            forHost.OnTriggerStay(hostBody.GetComponent<Collider>());
            forRemote.OnTriggerStay(RemotePlayer.GetBody().GetComponent<Collider>());
            // Unity's overloaded != reports a destroyed object as null, so this checks that the
            // host's touch left the pickup in the world.
            Assert.True(forHost != null);
            // The pickup must still offer a normal interaction, which is how the host takes the
            // lunar it sees.
            Assert.Equal(Interactability.Available, forHost.GetInteractability(hostBody.GetComponent<Interactor>()));
            forHost.OnInteractionBegin(hostBody.GetComponent<Interactor>());

            // The host gains one of the lunar it saw and no Syringe, while the remote player got
            // the Syringe by contact.
            Assert.Equal(before + 1, CountOf(HostPlayer, hostView));
            Assert.Equal(1, Count(RemotePlayer, "Syringe"));
            Assert.Equal(0, Count(HostPlayer, "Syringe"));
        }

        [Fact]
        public void PingAndInspectNameTheLocalPlayersView()
        {
            StartGame();
            GenericPickupController pickup = ChestDrop("Syringe", Vector3.zero);
            PickupIndex hostView = pickup.pickupDisplay.shownPickup;

            // Pinging from the host is expected to create exactly one PingIndicator, which Single
            // asserts.
            HostPlayer.GetComponent<PingerController>().SetCurrentPing(new PingerController.PingInfo { targetGameObject = pickup.gameObject });
            PingIndicator indicator = UnityEngine.Object.FindObjectsOfType<PingIndicator>().Single();
            string pinged = indicator.pingText;
            // Clearing pingText and rebuilding checks that the text is produced again from the
            // view, not only set once when the ping starts.
            indicator.pingText = null;
            indicator.RebuildPing();

            Assert.True(IsLunar(hostView));
            Assert.Equal("Found: " + hostView, pinged);
            Assert.Equal("Found: " + hostView, indicator.pingText);
            Assert.Equal(hostView.ToString(), ((IInspectInfoProvider)pickup).GetInfo());
            Assert.Equal(hostView.ToString(), pickup.GetDisplayName());
            // On the server only what is shown and named changes; the pickup's stored pickup is
            // still the Syringe.
            Assert.Equal(Host.Pickup("Syringe"), pickup.pickup.pickupIndex);
        }

        [Fact]
        public void PickupsWithNoViewKeepTheirOwnNames()
        {
            // GoldOnHit is expected to get no view even with the host's 20 stacks, so every name
            // below stays its own.
            StartGame();
            PickupIndex crown = Host.Pickup("GoldOnHit");
            GenericPickupController pickup = ChestDrop("GoldOnHit", Vector3.zero);
            ShopTerminalBehavior terminal = Terminal("GoldOnHit", new Vector3(30f, 0f, 0f));
            PingerController pinger = HostPlayer.GetComponent<PingerController>();
            pinger.SetCurrentPing(new PingerController.PingInfo { targetGameObject = pickup.gameObject });
            // The test expects each new ping to leave exactly one indicator, the one for the
            // latest target.
            string pickupPing = UnityEngine.Object.FindObjectsOfType<PingIndicator>().Single().pingText;
            pinger.SetCurrentPing(new PingerController.PingInfo { targetGameObject = terminal.gameObject });
            string terminalPing = UnityEngine.Object.FindObjectsOfType<PingIndicator>().Single().pingText;

            Assert.Equal(crown.ToString(), pickup.GetDisplayName());
            Assert.Equal(crown.ToString(), ((IInspectInfoProvider)pickup).GetInfo());
            Assert.Equal("Found: " + crown, pickupPing);
            Assert.Equal("Found: " + crown, terminalPing);

            // As the remote client, a picker with no participant master is expected to list the
            // three originals in the helper's order, with no player's view applied.
            Host.PlayAs(RemotePlayer, false);
            PickupPickerController picker = Picker(new Vector3(-30f, 0f, 0f), null);
            picker.OnDisplayBegin();

            Assert.Equal(crown, pickup.pickupIndex);
            Assert.Equal(new[] { Host.Pickup("Syringe"), Host.Pickup("Hoof"), Host.Pickup("Behemoth") }, picker.panelOptions);
        }
    }
}
