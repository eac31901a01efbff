using System;
using System.Linq;
using PersonalEulogy;
using RoR2;
using StandIn;
using UnityEngine;

Host.Reset();
Host.LoadPlugin<Plugin>();
Host.StartRun(20261210UL);
CharacterMaster host = Host.AddPlayer("Host", true, 20);
CharacterMaster remote = Host.AddPlayer("Remote", false, 0);

ChestBehavior hostChest = Host.Spawn<ChestBehavior>("Chest", new Vector3(0f, 0f, 0f));
hostChest.currentPickup = new UniquePickup(Host.Pickup("Syringe"));
ChestBehavior remoteChest = Host.Spawn<ChestBehavior>("Chest", new Vector3(40f, 0f, 0f));
remoteChest.currentPickup = new UniquePickup(Host.Pickup("Hoof"));
EngineLoop.Tick(20);
hostChest.ItemDrop();
remoteChest.ItemDrop();
EngineLoop.Tick(50);

GenericPickupController hostPickup = PickupNear(hostChest.transform.position);
GenericPickupController remotePickup = PickupNear(remoteChest.transform.position);
Console.WriteLine("Host is shown: " + hostPickup.pickupDisplay.shownPickup + " and " + remotePickup.pickupDisplay.shownPickup + ".");
Host.PlayAs(remote, false);
EngineLoop.Tick(15);
Console.WriteLine("Remote is shown: " + hostPickup.pickupDisplay.shownPickup + " and " + remotePickup.pickupDisplay.shownPickup + ".");
Host.PlayAs(host, true);

hostPickup.AttemptGrant(host.GetBody());
remotePickup.AttemptGrant(remote.GetBody());
Console.WriteLine("Host takes its chest's item and receives: " + Received(host) + ".");
Console.WriteLine("Remote takes its chest's item and receives: " + Received(remote) + ".");

static GenericPickupController PickupNear(Vector3 position)
{
    return UnityEngine.Object.FindObjectsOfType<GenericPickupController>().OrderBy(p => (p.transform.position - position).sqrMagnitude).First();
}

static string Received(CharacterMaster master)
{
    string[] names = PickupCatalog.allPickups
        .Where(p => p.itemIndex != ItemIndex.None && p.itemIndex != DLC1Content.Items.RandomlyLunar.itemIndex && master.inventory.GetItemCountEffective(p.itemIndex) > 0)
        .Select(p => p.pickupIndex.ToString())
        .ToArray();
    return names.Length > 0 ? string.Join(", ", names) : "nothing";
}
