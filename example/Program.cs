/*
 * Plays out a scripted scene with the plugin loaded: a run with seed 2, two players, and two
 * chests holding Syringe and Hoof. Both chests drop their items, and the engine is ticked until
 * the droplets land as ground pickups. It prints the shown pickups while the host views, and again
 * after PlayAs switches the view to the remote player. It then switches back, has each player take
 * one pickup, and prints what each one gained.
 */
using System;
using System.Linq;
using PersonalEulogy;
using RoR2;
using StandIn;
using UnityEngine;

Host.Reset();
Host.LoadPlugin<Plugin>();
Host.StartRun(2UL);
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

Console.WriteLine("Host takes its chest's item and receives: " + Received(host, hostPickup) + ".");
Console.WriteLine("Remote takes its chest's item and receives: " + Received(remote, remotePickup) + ".");

static GenericPickupController PickupNear(Vector3 position)
{
    // Takes the pickup nearest the point by squared distance; First throws if there are none.
    return UnityEngine.Object.FindObjectsOfType<GenericPickupController>().OrderBy(p => (p.transform.position - position).sqrMagnitude).First();
}

static string Received(CharacterMaster master, GenericPickupController pickup)
{
    PickupDef[] items = PickupCatalog.allPickups.Where(p => p.itemIndex != ItemIndex.None).ToArray();
    int[] before = items.Select(p => master.inventory.GetItemCountEffective(p.itemIndex)).ToArray();
    pickup.AttemptGrant(master.GetBody());
    // Only catalog items whose count rose are named, so a gained equipment is reported as nothing.
    string[] names = items.Where((p, i) => master.inventory.GetItemCountEffective(p.itemIndex) > before[i]).Select(p => p.pickupIndex.ToString()).ToArray();
    return names.Length > 0 ? string.Join(", ", names) : "nothing";
}
